/*
 * Turns named date tokens, such as the constant strings below, into text for the local clock's
 * current moment, and substitutes such tokens written inside braces within larger strings.
 * ReplaceVariablesWithValues first fills in a caller-supplied value for the last-event-checked
 * token, then finds every brace pair with a regex and hands each inner name to
 * TranslateDateVariable. TranslateDateVariable matches the name against the constants in one large
 * switch, shifts the current date by days, weeks, weekdays, months or quarters, and formats the
 * result. Quarter cases rely on FirstDayOfQuarter and LastDayOfQuarter. No state is kept between
 * calls, so each token reads the clock afresh. GetTimeFormat and GetSqlDateTime are standalone
 * helpers.
 */
namespace GarbeTec
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Holds the token names, the translator and its helpers as static members; nothing here reads
    /// or writes instance state, so the class is used without creating an object.
    /// </summary>
    public class DateCalculation
    {
        /// <summary>
        /// Each constant's value is the exact key TranslateDateVariable switches on, percent signs
        /// and spaces included. A template must contain the same text, e.g. "{%Current Year%}", so
        /// changing any value here changes what existing templates must spell. The names group by
        /// base date (current, yesterday, tomorrow, next or last week, weekday, month, quarter) and
        /// by output layout.
        /// </summary>
        public const string Current_Year = "%Current Year%";
        /// <summary>
        /// Produces the day of the month with no leading zero, so day 5 gives "5" and day 25 gives
        /// "25".
        /// </summary>
        public const string Current_Day = "%Current Day%";
        /// <summary>
        /// Produces the year number only; the previous and next variants shift the date by one year
        /// before reading the year.
        /// </summary>
        public const string Last_Year = "%Last Year%";
        public const string Next_Year = "%Next Year%";
        /// <summary>
        /// The MM/DD/YYYY and DD/MM/YYYY families are formatted with the invariant culture, so
        /// their slash separators and digit order stay fixed whatever the machine's regional
        /// settings are.
        /// </summary>
        public const string Current_Date_MM_DD_YYYY = "%Current Date MM/DD/YYYY%";
        public const string Current_Date_DD_MM_YYYY = "%Current Date DD/MM/YYYY%";
        public const string Yesterday_Date_MM_DD_YYYY = "%Yesterday Date MM/DD/YYYY%";
        public const string Yesterday_Date_DD_MM_YYYY = "%Yesterday Date DD/MM/YYYY%";
        public const string Next_Week_Date_MM_DD_YYYY = "%Next Week Date MM/DD/YYYY%";
        public const string Next_Week_Date_DD_MM_YYYY = "%Next Week Date DD/MM/YYYY%";
        public const string Last_Week_Date_MM_DD_YYYY = "%Last Week Date MM/DD/YYYY%";
        public const string Last_Week_Date_DD_MM_YYYY = "%Last Week Date DD/MM/YYYY%";
        /// <summary>
        /// The YYYYMMDD family yields eight digits with no separators, e.g. day 7 of month 3 gives
        /// the year followed by "0307", which keeps the values sortable as plain text.
        /// </summary>
        public const string Current_Date_YYYYMMDD = "%Current Date YYYYMMDD%";
        public const string Yesterday_Date_YYYYMMDD = "%Yesterday Date YYYYMMDD%";
        public const string Next_Week_Date_YYYYMMDD = "%Next Week Date YYYYMMDD%";
        public const string Last_Week_Date_YYYYMMDD = "%Last Week Date YYYYMMDD%";
        public const string Tomorrow_Date_YYYYMMDD = "%Tomorrow Date YYYYMMDD%";
        /// <summary>
        /// Weekday tokens look strictly before or after today: "Last" walks back from yesterday and
        /// "Next" walks forward from tomorrow, so the answer is never today even when today is that
        /// weekday.
        /// </summary>
        public const string Last_Monday_Date_YYYYMMDD = "%Last Monday Date YYYYMMDD%";
        public const string Last_Tuesday_Date_YYYYMMDD = "%Last Tuesday Date YYYYMMDD%";
        public const string Last_Wednesday_Date_YYYYMMDD = "%Last Wednesday Date YYYYMMDD%";
        public const string Last_Thursday_Date_YYYYMMDD = "%Last Thursday Date YYYYMMDD%";
        public const string Last_Friday_Date_YYYYMMDD = "%Last Friday Date YYYYMMDD%";
        public const string Last_Saturday_Date_YYYYMMDD = "%Last Saturday Date YYYYMMDD%";
        public const string Last_Sunday_Date_YYYYMMDD = "%Last Sunday Date YYYYMMDD%";
        public const string Next_Monday_Date_YYYYMMDD = "%Next Monday Date YYYYMMDD%";
        public const string Next_Tuesday_Date_YYYYMMDD = "%Next Tuesday Date YYYYMMDD%";
        public const string Next_Wednesday_Date_YYYYMMDD = "%Next Wednesday Date YYYYMMDD%";
        public const string Next_Thursday_Date_YYYYMMDD = "%Next Thursday Date YYYYMMDD%";
        public const string Next_Friday_Date_YYYYMMDD = "%Next Friday Date YYYYMMDD%";
        public const string Next_Saturday_Date_YYYYMMDD = "%Next Saturday Date YYYYMMDD%";
        public const string Next_Sunday_Date_YYYYMMDD = "%Next Sunday Date YYYYMMDD%";
        /// <summary>
        /// Quarter tokens treat months 1 to 3, 4 to 6, 7 to 9 and 10 to 12 as the four quarters of
        /// the calendar year; start and end come from FirstDayOfQuarter and LastDayOfQuarter.
        /// </summary>
        public const string Current_Qtr_Start_Date_YYYYMMDD = "%Current Qtr Start Date YYYYMMDD%";
        public const string Current_Qtr_End_Date_YYYYMMDD = "%Current Qtr End Date YYYYMMDD%";
        public const string Next_Qtr_Start_Date_YYYYMMDD = "%Next Qtr Start Date YYYYMMDD%";
        public const string Next_Qtr_End_Date_YYYYMMDD = "%Next Qtr End Date YYYYMMDD%";
        public const string Last_Qtr_Start_Date_YYYYMMDD = "%Last Qtr Start Date YYYYMMDD%";
        public const string Last_Qtr_End_Date_YYYYMMDD = "%Last Qtr End Date YYYYMMDD%";
        /// <summary>
        /// Month-bound tokens build the first day of a month directly and derive month ends by
        /// stepping a month forward and a day back, so month lengths and leap years come out right
        /// without tables.
        /// </summary>
        public const string Next_Month_Start_Date_YYYYMMDD = "%Next Month Start Date YYYYMMDD%";
        public const string Next_Month_End_Date_YYYYMMDD = "%Next Month End Date YYYYMMDD%";
        public const string Last_Month_Start_Date_YYYYMMDD = "%Last Month Start Date YYYYMMDD%";
        public const string Last_Month_End_Date_YYYYMMDD = "%Last Month End Date YYYYMMDD%";
        public const string Current_Month_Start_Date_YYYYMMDD = "%Current Month Start Date YYYYMMDD%";
        public const string Current_Month_End_Date_YYYYMMDD = "%Current Month End Date YYYYMMDD%";
        /// <summary>
        /// Tokens without a layout suffix use the current culture's short date pattern, and the
        /// "Date Time" ones add its short time pattern, so their output changes with regional
        /// settings.
        /// </summary>
        public const string Current_Date = "%Current Date%";
        public const string Current_Date_Time = "%Current Date Time%";
        public const string Current_Date_YYYY_MM_DD = "%Current Date YYYY/MM/DD%";
        /// <summary>
        /// Current_Time uses the culture's short time pattern, while the military variants always
        /// use a 24-hour pattern written in the code.
        /// </summary>
        public const string Current_Time = "%Current Time%";
        public const string Current_Time_Military = "%Current Time Military%";
        /// <summary>
        /// Produces hours, minutes and seconds followed by a literal ":00" suffix.
        /// </summary>
        public const string Current_Time_Military_Max = "%Current Time Military Max%";
        public const string Current_Qtr_Start_Date_YYYY_MM_DD = "%Current Qtr Start Date YYYY/MM/DD%";
        public const string Current_Qtr_End_Date_YYYY_MM_DD = "%Current Qtr End Date YYYY/MM/DD%";
        /// <summary>
        /// Hour and minute tokens give bare unpadded numbers: hour 0 to 23, minute 0 to 59.
        /// </summary>
        public const string Current_Hour = "%Current Hour%";
        public const string Current_Minute = "%Current Minute%";
        /// <summary>
        /// Gives the month number 1 to 12 without padding; Next_Month and Last_Month give the
        /// neighbouring month's number, wrapping from 12 to 1 and from 1 to 12.
        /// </summary>
        public const string Current_Month = "%Current Month%";
        public const string Current_Qtr_Start_Date = "%Current Qtr Start Date%";
        public const string Current_Qtr_End_Date = "%Current Qtr End Date%";
        public const string Yesterday_Date = "%Yesterday Date%";
        /// <summary>
        /// The "Date Time" variants keep the current time of day on the shifted date instead of
        /// truncating to midnight.
        /// </summary>
        public const string Yesterday_Date_Time = "%Yesterday Date Time%";
        public const string Yesterday_Date_YYYY_MM_DD = "%Yesterday Date YYYY/MM/DD%";
        public const string Next_Week_Date = "%Next Week Date%";
        public const string Next_Week_Date_Time = "%Next Week Date Time%";
        public const string Next_Week_Date_YYYY_MM_DD = "%Next Week Date YYYY/MM/DD%";
        public const string Next_Month = "%Next Month%";
        public const string Last_Week_Date = "%Last Week Date%";
        public const string Last_Week_Date_Time = "%Last Week Date Time%";
        public const string Last_Week_Date_YYYY_MM_DD = "%Last Week Date YYYY/MM/DD%";
        public const string Last_Month = "%Last Month%";
        public const string Tomorrow_Date = "%Tomorrow Date%";
        public const string Tomorrow_Date_Time = "%Tomorrow Date Time%";
        public const string Tomorrow_Date_YYYY_MM_DD = "%Tomorrow Date YYYY/MM/DD%";
        public const string Tomorrow_Date_MM_DD_YYYY = "%Tomorrow Date MM/DD/YYYY%";
        public const string Tomorrow_Date_DD_MM_YYYY = "%Tomorrow Date DD/MM/YYYY%";
        /// <summary>
        /// Weekday constants come in five layouts each: culture short date, culture date plus time,
        /// YYYY/MM/DD, MM/DD/YYYY and DD/MM/YYYY; YYYYMMDD and dash forms are declared elsewhere in
        /// this list.
        /// </summary>
        public const string Last_Monday_Date = "%Last Monday Date%";
        public const string Last_Monday_Date_Time = "%Last Monday Date Time%";
        public const string Last_Monday_Date_YYYY_MM_DD = "%Last Monday Date YYYY/MM/DD%";
        public const string Last_Monday_Date_MM_DD_YYYY = "%Last Monday Date MM/DD/YYYY%";
        public const string Last_Monday_Date_DD_MM_YYYY = "%Last Monday Date DD/MM/YYYY%";
        public const string Last_Tuesday_Date = "%Last Tuesday Date%";
        public const string Last_Tuesday_Date_Time = "%Last Tuesday Date Time%";
        public const string Last_Tuesday_Date_YYYY_MM_DD = "%Last Tuesday Date YYYY/MM/DD%";
        public const string Last_Tuesday_Date_MM_DD_YYYY = "%Last Tuesday Date MM/DD/YYYY%";
        public const string Last_Tuesday_Date_DD_MM_YYYY = "%Last Tuesday Date DD/MM/YYYY%";
        public const string Last_Wednesday_Date = "%Last Wednesday Date%";
        public const string Last_Wednesday_Date_Time = "%Last Wednesday Date Time%";
        public const string Last_Wednesday_Date_YYYY_MM_DD = "%Last Wednesday Date YYYY/MM/DD%";
        public const string Last_Wednesday_Date_MM_DD_YYYY = "%Last Wednesday Date MM/DD/YYYY%";
        public const string Last_Wednesday_Date_DD_MM_YYYY = "%Last Wednesday Date DD/MM/YYYY%";
        public const string Last_Thursday_Date = "%Last Thursday Date%";
        public const string Last_Thursday_Date_Time = "%Last Thursday Date Time%";
        public const string Last_Thursday_Date_YYYY_MM_DD = "%Last Thursday Date YYYY/MM/DD%";
        public const string Last_Thursday_Date_MM_DD_YYYY = "%Last Thursday Date MM/DD/YYYY%";
        public const string Last_Thursday_Date_DD_MM_YYYY = "%Last Thursday Date DD/MM/YYYY%";
        public const string Last_Friday_Date = "%Last Friday Date%";
        public const string Last_Friday_Date_Time = "%Last Friday Date Time%";
        public const string Last_Friday_Date_YYYY_MM_DD = "%Last Friday Date YYYY/MM/DD%";
        public const string Last_Friday_Date_MM_DD_YYYY = "%Last Friday Date MM/DD/YYYY%";
        public const string Last_Friday_Date_DD_MM_YYYY = "%Last Friday Date DD/MM/YYYY%";
        public const string Last_Saturday_Date = "%Last Saturday Date%";
        public const string Last_Saturday_Date_Time = "%Last Saturday Date Time%";
        public const string Last_Saturday_Date_YYYY_MM_DD = "%Last Saturday Date YYYY/MM/DD%";
        public const string Last_Saturday_Date_MM_DD_YYYY = "%Last Saturday Date MM/DD/YYYY%";
        public const string Last_Saturday_Date_DD_MM_YYYY = "%Last Saturday Date DD/MM/YYYY%";
        public const string Last_Sunday_Date = "%Last Sunday Date%";
        public const string Last_Sunday_Date_Time = "%Last Sunday Date Time%";
        public const string Last_Sunday_Date_YYYY_MM_DD = "%Last Sunday Date YYYY/MM/DD%";
        public const string Last_Sunday_Date_MM_DD_YYYY = "%Last Sunday Date MM/DD/YYYY%";
        public const string Last_Sunday_Date_DD_MM_YYYY = "%Last Sunday Date DD/MM/YYYY%";
        public const string Next_Monday_Date = "%Next Monday Date%";
        public const string Next_Monday_Date_Time = "%Next Monday Date Time%";
        public const string Next_Monday_Date_YYYY_MM_DD = "%Next Monday Date YYYY/MM/DD%";
        public const string Next_Monday_Date_MM_DD_YYYY = "%Next Monday Date MM/DD/YYYY%";
        public const string Next_Monday_Date_DD_MM_YYYY = "%Next Monday Date DD/MM/YYYY%";
        public const string Next_Tuesday_Date = "%Next Tuesday Date%";
        public const string Next_Tuesday_Date_Time = "%Next Tuesday Date Time%";
        public const string Next_Tuesday_Date_YYYY_MM_DD = "%Next Tuesday Date YYYY/MM/DD%";
        public const string Next_Tuesday_Date_MM_DD_YYYY = "%Next Tuesday Date MM/DD/YYYY%";
        public const string Next_Tuesday_Date_DD_MM_YYYY = "%Next Tuesday Date DD/MM/YYYY%";
        public const string Next_Wednesday_Date = "%Next Wednesday Date%";
        public const string Next_Wednesday_Date_Time = "%Next Wednesday Date Time%";
        public const string Next_Wednesday_Date_YYYY_MM_DD = "%Next Wednesday Date YYYY/MM/DD%";
        public const string Next_Wednesday_Date_MM_DD_YYYY = "%Next Wednesday Date MM/DD/YYYY%";
        public const string Next_Wednesday_Date_DD_MM_YYYY = "%Next Wednesday Date DD/MM/YYYY%";
        public const string Next_Thursday_Date = "%Next Thursday Date%";
        public const string Next_Thursday_Date_Time = "%Next Thursday Date Time%";
        public const string Next_Thursday_Date_YYYY_MM_DD = "%Next Thursday Date YYYY/MM/DD%";
        public const string Next_Thursday_Date_MM_DD_YYYY = "%Next Thursday Date MM/DD/YYYY%";
        public const string Next_Thursday_Date_DD_MM_YYYY = "%Next Thursday Date DD/MM/YYYY%";
        public const string Next_Friday_Date = "%Next Friday Date%";
        public const string Next_Friday_Date_Time = "%Next Friday Date Time%";
        public const string Next_Friday_Date_YYYY_MM_DD = "%Next Friday Date YYYY/MM/DD%";
        public const string Next_Friday_Date_MM_DD_YYYY = "%Next Friday Date MM/DD/YYYY%";
        public const string Next_Friday_Date_DD_MM_YYYY = "%Next Friday Date DD/MM/YYYY%";
        public const string Next_Saturday_Date = "%Next Saturday Date%";
        public const string Next_Saturday_Date_Time = "%Next Saturday Date Time%";
        public const string Next_Saturday_Date_YYYY_MM_DD = "%Next Saturday Date YYYY/MM/DD%";
        public const string Next_Saturday_Date_MM_DD_YYYY = "%Next Saturday Date MM/DD/YYYY%";
        public const string Next_Saturday_Date_DD_MM_YYYY = "%Next Saturday Date DD/MM/YYYY%";
        public const string Next_Sunday_Date = "%Next Sunday Date%";
        public const string Next_Sunday_Date_Time = "%Next Sunday Date Time%";
        public const string Next_Sunday_Date_YYYY_MM_DD = "%Next Sunday Date YYYY/MM/DD%";
        public const string Next_Sunday_Date_MM_DD_YYYY = "%Next Sunday Date MM/DD/YYYY%";
        public const string Next_Sunday_Date_DD_MM_YYYY = "%Next Sunday Date DD/MM/YYYY%";
        /// <summary>
        /// Next and last quarter tokens shift the current date by three months and then take that
        /// quarter's bounds, so they cross year boundaries correctly.
        /// </summary>
        public const string Next_Qtr_Start_Date = "%Next Qtr Start Date%";
        public const string Next_Qtr_End_Date = "%Next Qtr End Date%";
        public const string Next_Qtr_Start_Date_YYYY_MM_DD = "%Next Qtr Start Date YYYY/MM/DD%";
        public const string Next_Qtr_End_Date_YYYY_MM_DD = "%Next Qtr End Date YYYY/MM/DD%";
        public const string Last_Qtr_Start_Date = "%Last Qtr Start Date%";
        public const string Last_Qtr_End_Date = "%Last Qtr End Date%";
        public const string Last_Qtr_Start_Date_YYYY_MM_DD = "%Last Qtr Start Date YYYY/MM/DD%";
        public const string Last_Qtr_End_Date_YYYY_MM_DD = "%Last Qtr End Date YYYY/MM/DD%";
        public const string Next_Month_Start_Date = "%Next Month Start Date%";
        public const string Next_Month_End_Date = "%Next Month End Date%";
        public const string Next_Month_Start_Date_YYYY_MM_DD = "%Next Month Start Date YYYY/MM/DD%";
        public const string Next_Month_End_Date_YYYY_MM_DD = "%Next Month End Date YYYY/MM/DD%";
        public const string Last_Month_Start_Date = "%Last Month Start Date%";
        public const string Last_Month_End_Date = "%Last Month End Date%";
        public const string Last_Month_Start_Date_YYYY_MM_DD = "%Last Month Start Date YYYY/MM/DD%";
        public const string Last_Month_End_Date_YYYY_MM_DD = "%Last Month End Date YYYY/MM/DD%";
        public const string Current_Month_Start_Date = "%Current Month Start Date%";
        public const string Current_Month_End_Date = "%Current Month End Date%";
        public const string Current_Month_Start_Date_YYYY_MM_DD = "%Current Month Start Date YYYY/MM/DD%";
        public const string Current_Month_End_Date_YYYY_MM_DD = "%Current Month End Date YYYY/MM/DD%";
        /// <summary>
        /// These layout variants reuse the same quarter and month calculations; only the format
        /// string applied at the end differs.
        /// </summary>
        public const string Next_Qtr_Start_Date_MM_DD_YYYY = "%Next Qtr Start Date MM/DD/YYYY%";
        public const string Next_Qtr_Start_Date_DD_MM_YYYY = "%Next Qtr Start Date DD/MM/YYYY%";
        public const string Next_Qtr_End_Date_MM_DD_YYYY = "%Next Qtr End Date MM/DD/YYYY%";
        public const string Next_Qtr_End_Date_DD_MM_YYYY = "%Next Qtr End Date DD/MM/YYYY%";
        public const string Last_Qtr_Start_Date_MM_DD_YYYY = "%Last Qtr Start Date MM/DD/YYYY%";
        public const string Last_Qtr_Start_Date_DD_MM_YYYY = "%Last Qtr Start Date DD/MM/YYYY%";
        public const string Last_Qtr_End_Date_MM_DD_YYYY = "%Last Qtr End Date MM/DD/YYYY%";
        public const string Last_Qtr_End_Date_DD_MM_YYYY = "%Last Qtr End Date DD/MM/YYYY%";
        public const string Next_Month_Start_Date_MM_DD_YYYY = "%Next Month Start Date MM/DD/YYYY%";
        public const string Next_Month_Start_Date_DD_MM_YYYY = "%Next Month Start Date DD/MM/YYYY%";
        public const string Next_Month_End_Date_MM_DD_YYYY = "%Next Month End Date MM/DD/YYYY%";
        public const string Next_Month_End_Date_DD_MM_YYYY = "%Next Month End Date DD/MM/YYYY%";
        public const string Last_Month_Start_Date_MM_DD_YYYY = "%Last Month Start Date MM/DD/YYYY%";
        public const string Last_Month_Start_Date_DD_MM_YYYY = "%Last Month Start Date DD/MM/YYYY%";
        public const string Last_Month_End_Date_MM_DD_YYYY = "%Last Month End Date MM/DD/YYYY%";
        public const string Last_Month_End_Date_DD_MM_YYYY = "%Last Month End Date DD/MM/YYYY%";
        /// <summary>
        /// Unlike the other tokens, this one can be filled from outside: ReplaceVariablesWithValues
        /// substitutes the caller's value for "{%Last Date/Time Event Checked%}" before any date
        /// translation runs, and only falls back to the current date and time when no value is
        /// given.
        /// </summary>
        public const string Last_Date_Time_Event_Checked = "%Last Date/Time Event Checked%";
        public const string Current_Month_Start_Date_MM_DD_YYYY = "%Current Month Start Date MM/DD/YYYY%";
        public const string Current_Month_Start_Date_DD_MM_YYYY = "%Current Month Start Date DD/MM/YYYY%";
        public const string Current_Month_End_Date_MM_DD_YYYY = "%Current Month End Date MM/DD/YYYY%";
        public const string Current_Month_End_Date_DD_MM_YYYY = "%Current Month End Date DD/MM/YYYY%";
        public const string Current_Qtr_Start_Date_MM_DD_YYYY = "%Current Qtr Start Date MM/DD/YYYY%";
        public const string Current_Qtr_Start_Date_DD_MM_YYYY = "%Current Qtr Start Date DD/MM/YYYY%";
        public const string Current_Qtr_End_Date_MM_DD_YYYY = "%Current Qtr End Date MM/DD/YYYY%";
        public const string Current_Qtr_End_Date_DD_MM_YYYY = "%Current Qtr End Date DD/MM/YYYY%";
        /// <summary>
        /// The dash family writes year-month-day with hyphens; a hyphen is a literal character in
        /// .NET format strings, so these need no invariant culture to keep their separators.
        /// </summary>
        public const string Current_Date_YYYY_MM_DD_DASH = "%Current Date YYYY-MM-DD%";
        public const string Yesterday_Date_YYYY_MM_DD_DASH = "%Yesterday Date YYYY-MM-DD%";
        public const string Next_Week_Date_YYYY_MM_DD_DASH = "%Next Week Date YYYY-MM-DD%";
        public const string Last_Week_Date_YYYY_MM_DD_DASH = "%Last Week Date YYYY-MM-DD%";
        public const string Tomorrow_Date_YYYY_MM_DD_DASH = "%Tomorrow Date YYYY-MM-DD%";
        public const string Last_Monday_Date_YYYY_MM_DD_DASH = "%Last Monday Date YYYY-MM-DD%";
        public const string Last_Tuesday_Date_YYYY_MM_DD_DASH = "%Last Tuesday Date YYYY-MM-DD%";
        public const string Last_Wednesday_Date_YYYY_MM_DD_DASH = "%Last Wednesday Date YYYY-MM-DD%";
        public const string Last_Thursday_Date_YYYY_MM_DD_DASH = "%Last Thursday Date YYYY-MM-DD%";
        public const string Last_Friday_Date_YYYY_MM_DD_DASH = "%Last Friday Date YYYY-MM-DD%";
        public const string Last_Saturday_Date_YYYY_MM_DD_DASH = "%Last Saturday Date YYYY-MM-DD%";
        public const string Last_Sunday_Date_YYYY_MM_DD_DASH = "%Last Sunday Date YYYY-MM-DD%";
        public const string Next_Monday_Date_YYYY_MM_DD_DASH = "%Next Monday Date YYYY-MM-DD%";
        public const string Next_Tuesday_Date_YYYY_MM_DD_DASH = "%Next Tuesday Date YYYY-MM-DD%";
        public const string Next_Wednesday_Date_YYYY_MM_DD_DASH = "%Next Wednesday Date YYYY-MM-DD%";
        public const string Next_Thursday_Date_YYYY_MM_DD_DASH = "%Next Thursday Date YYYY-MM-DD%";
        public const string Next_Friday_Date_YYYY_MM_DD_DASH = "%Next Friday Date YYYY-MM-DD%";
        public const string Next_Saturday_Date_YYYY_MM_DD_DASH = "%Next Saturday Date YYYY-MM-DD%";
        public const string Next_Sunday_Date_YYYY_MM_DD_DASH = "%Next Sunday Date YYYY-MM-DD%";
        public const string Current_Qtr_Start_Date_YYYY_MM_DD_DASH = "%Current Qtr Start Date YYYY-MM-DD%";
        public const string Current_Qtr_End_Date_YYYY_MM_DD_DASH = "%Current Qtr End Date YYYY-MM-DD%";
        public const string Last_Qtr_Start_Date_YYYY_MM_DD_DASH = "%Last Qtr Start Date YYYY-MM-DD%";
        public const string Last_Qtr_End_Date_YYYY_MM_DD_DASH = "%Last Qtr End Date YYYY-MM-DD%";
        public const string Next_Qtr_Start_Date_YYYY_MM_DD_DASH = "%Next Qtr Start Date YYYY-MM-DD%";
        public const string Next_Qtr_End_Date_YYYY_MM_DD_DASH = "%Next Qtr End Date YYYY-MM-DD%";
        public const string Last_Month_Start_Date_YYYY_MM_DD_DASH = "%Last Month Start Date YYYY-MM-DD%";
        public const string Last_Month_End_Date_YYYY_MM_DD_DASH = "%Last Month End Date YYYY-MM-DD%";
        public const string Next_Month_Start_Date_YYYY_MM_DD_DASH = "%Next Month Start Date YYYY-MM-DD%";
        public const string Next_Month_End_Date_YYYY_MM_DD_DASH = "%Next Month End Date YYYY-MM-DD%";
        public const string Current_Month_Start_Date_YYYY_MM_DD_DASH = "%Current Month Start Date YYYY-MM-DD%";
        public const string Current_Month_End_Date_YYYY_MM_DD_DASH = "%Current Month End Date YYYY-MM-DD%";

        /// <summary>
        /// Returns the text for one token name, or the name itself when it is not recognised or
        /// translation throws. The key must match a constant exactly, with case, spaces and percent
        /// signs, because the switch compares whole strings. Every case reads the clock itself, so
        /// two tokens in one template may straddle midnight if evaluated at that moment.
        /// </summary>
        public static string TranslateDateVariable(string key)
        {
            // Starts empty but every switch branch, including the default, assigns it, so the
            // empty value is never returned from a normal run.
            string dateValue = string.Empty;
            // Captures the moment once at entry; only the Next_Month_End_Date_YYYY_MM_DD_DASH case
            // uses this snapshot, while all other cases call DateTime.Now or DateTime.Today
            // themselves.
            DateTime dt = DateTime.Now;
            try
            {
                // These three locals are left unassigned here; each case sets the one it reads
                // before using it, which the compiler checks per branch.
                DateTime date;
                DateTime dateFirst;
                DateTime dateLast;

                // The culture is read on each call, so a thread whose CurrentCulture changes gets
                // different short date and time patterns for the culture-dependent tokens.
                DateTimeFormatInfo dateFormat = CultureInfo.CurrentCulture.DateTimeFormat;
                // Combines short date and short time patterns with a space, e.g. under a US
                // English culture "M/d/yyyy h:mm tt", used by every "Date Time" token.
                string dateTimeValue = dateFormat.ShortDatePattern + " " + dateFormat.ShortTimePattern;
                // Cases are grouped by region, but the order has no effect because each key
                // matches exactly one case label; a duplicate value among the constants would stop
                // compilation.
                switch (key)
                {
                    #region Admin Region
                    // Year is written with ToString() under the current culture, giving plain
                    // digits such as a four-digit year.
                    case Current_Year:
                        date = DateTime.Now;
                        dateValue = date.Year.ToString();
                        break;
                    case Last_Year:
                        date = DateTime.Now;
                        // Moving the whole date back a year, rather than subtracting from the year
                        // number, keeps the same path as other shifts; AddYears clamps a 29
                        // February to 28, which does not affect the year read next.
                        date = DateTime.Now.AddYears(-1);
                        dateValue = date.Year.ToString();
                        break;
                    case Next_Year:
                        date = DateTime.Now;                        
                        // The first assignment is overwritten immediately; only the AddYears(1)
                        // result feeds the year.
                        date = DateTime.Now.AddYears(1);                        
                        dateValue = date.Year.ToString();
                        break;
                    #endregion
                    #region Day Logic
                    // Truncates to midnight before formatting, although the short date pattern
                    // shows no time anyway.
                    case Current_Date:
                        date = DateTime.Now;
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    // Formats the full current moment with the combined pattern built above, so
                    // the minutes and AM/PM marker depend on the culture.
                    case Current_Date_Time:
                        date = DateTime.Now;
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Current_Month:
                        date = DateTime.Now;
                        dateValue = date.Month.ToString();
                        break;
                    case Current_Day:
                        date = DateTime.Now;                       
                        dateValue = date.Day.ToString();                        
                        break;
                    case Next_Month:
                        date = DateTime.Now;
                        // AddMonths keeps the day where possible and clamps it to the month's
                        // length, but only the month number is used, so a day-31 start still
                        // reports the following month, and month 12 reports 1.
                        date = date.AddMonths(1);
                        dateValue = date.Month.ToString();
                        break;
                    case Last_Month:
                        date = DateTime.Now;
                        // Going back from month 1 wraps to month 12 of the previous year; only 12
                        // is returned.
                        date = date.AddMonths(-1);
                        dateValue = date.Month.ToString();
                        break;
                    // The slash in a .NET custom format is the culture's date separator, not a
                    // literal; passing the invariant culture forces a real "/" so the layout
                    // matches the token name on any machine.
                    case Current_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    // Formatted under the current culture; with no separators in the pattern, the
                    // culture only matters through its calendar.
                    case Current_Date_YYYYMMDD:
                        date = DateTime.Now;
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Current_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        // Invariant culture again pins the separator to "/"; for day 9 of month 4
                        // the text is "04/09/" followed by the four-digit year.
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Current_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        // Same date as above with day first, e.g. "09/04/" plus the year for day 9
                        // of month 4.
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Yesterday_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        // Subtracting one day rolls back across month and year ends, so day 1 of
                        // month 1 becomes day 31 of month 12 of the previous year.
                        date = date.AddDays(-1);
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Yesterday_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(-1);
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Yesterday_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(-1);
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Yesterday_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddDays(-1);
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Next_Week_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        // Next week means exactly seven days ahead of now, not the start of next
                        // week.
                        date = date.AddDays(7);
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Next_Week_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddDays(7);
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Next_Week_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(7);
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Week_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(7);
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Week_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        // Last week means exactly seven days before now; for day 3 of a month this
                        // lands in the previous month.
                        date = date.AddDays(-7);
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Last_Week_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddDays(-7);
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Last_Week_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(-7);
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Week_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(-7);
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Tomorrow_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        // One day ahead; after the last day of a month this gives day 1 of the
                        // next month.
                        date = date.AddDays(1);
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Tomorrow_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(1);
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Tomorrow_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddDays(1);
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Tomorrow_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddDays(1);
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    // Finds the most recent Monday strictly before today: step back to yesterday,
                    // then keep stepping back a day until the weekday matches. If today is Tuesday
                    // the answer is yesterday; if today is Monday the loop runs from Sunday back
                    // six more days, giving the Monday seven days ago.
                    case Last_Monday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        // Terminates within at most six further steps because the weekday cycles
                        // every seven days.
                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(-1);
                        }
                        // Drops the time of day; the result would print the same here, but it
                        // keeps the value at midnight like the other weekday cases.
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    // Same backward search as the Monday case with Tuesday as target; result lies
                    // 1 to 7 days before today.
                    case Last_Tuesday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Last_Wednesday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Last_Thursday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Last_Friday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Last_Saturday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Last_Sunday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    // Finds the first Monday strictly after today: step to tomorrow, then forward
                    // a day at a time. From Sunday the answer is tomorrow; from Monday it is seven
                    // days ahead.
                    case Next_Monday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        // Stops after at most six further steps, so the result is 1 to 7 days
                        // ahead.
                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    // Forward search for Tuesday, otherwise identical to the Monday case above.
                    case Next_Tuesday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Next_Wednesday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Next_Thursday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Next_Friday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Next_Saturday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    case Next_Sunday_Date_YYYY_MM_DD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                         break;
                    // The YYYYMMDD weekday cases repeat the same backward and forward searches;
                    // only the eight-digit, culture-formatted output differs.
                    case Last_Monday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         // Starting from yesterday rather than today keeps today excluded, so on a
                         // Monday this yields the Monday a full week back.
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Last_Tuesday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Last_Wednesday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Last_Thursday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Last_Friday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Last_Saturday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Last_Sunday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    // Forward weekday searches in eight-digit form; results are 1 to 7 days ahead.
                    case Next_Monday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Next_Tuesday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Next_Wednesday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Next_Thursday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Next_Friday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Next_Saturday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    case Next_Sunday_Date_YYYYMMDD:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                         break;
                    // The MM/DD/YYYY and DD/MM/YYYY weekday cases run the same searches and use
                    // the invariant culture so the slashes stay literal.
                    case Last_Monday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Monday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Tuesday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Tuesday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Wednesday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Wednesday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Thursday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Thursday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Friday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Friday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Saturday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Saturday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Sunday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Last_Sunday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(-1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    // Forward search again; for example from a Wednesday, Next Monday is five days
                    // ahead.
                    case Next_Monday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Monday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Tuesday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Tuesday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Wednesday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Wednesday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Thursday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Thursday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Friday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Friday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Saturday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Saturday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Sunday_Date_MM_DD_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                         break;
                    case Next_Sunday_Date_DD_MM_YYYY:
                         date = DateTime.Now;
                         date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                           date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                         break;
                    // Uses the culture's short time pattern, which may be 12-hour with an AM/PM
                    // marker or 24-hour depending on the culture.
                    case Current_Time:
                        date = DateTime.Now;
                        dateValue = date.ToString(dateFormat.ShortTimePattern);
                        break;
                    case Current_Time_Military:
                        date = DateTime.Now;
                        // "HH" gives a two-digit 24-hour hour; the colons are culture time
                        // separators because no culture is passed, so a culture with another
                        // separator would change them.
                        dateValue = date.ToString("HH:mm:ss"); //12:07:00 (Military Time)
                        break;
                    case Current_Time_Military_Max:
                        date = DateTime.Now;
                        // The trailing zeros are not format specifiers for DateTime and are copied
                        // literally, so the last field is always "00" rather than fractional
                        // seconds.
                        dateValue = date.ToString("HH:mm:ss:00");
                        break;
                    case Current_Hour:
                        date = DateTime.Now;
                        // Hour ranges 0 to 23 with no padding, so one in the morning gives "1".
                        dateValue = date.Hour.ToString();
                        break;
                    case Current_Minute:
                        date = DateTime.Now;
                        // Minute ranges 0 to 59 with no padding, so five past gives "5".
                        dateValue = date.Minute.ToString();
                        break;
                    case Yesterday_Date:
                        date = DateTime.Now;
                        // One day back, then truncated to midnight and written in the culture's
                        // short date form.
                        date = date.AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Yesterday_Date_Time:
                        date = DateTime.Now;
                        // Keeps the current time of day: yesterday at this very clock time, in the
                        // combined culture pattern.
                        date = date.AddDays(-1);
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Week_Date:
                        date = DateTime.Now;
                        // Seven days ahead, shown as a culture short date.
                        date = date.AddDays(7);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Week_Date_Time:
                        date = DateTime.Now;
                        // Seven days ahead with the current time of day kept.
                        date = date.AddDays(7);
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Last_Week_Date:
                        date = DateTime.Now;
                        // Seven days back, shown as a culture short date.
                        date = date.AddDays(-7);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Week_Date_Time:
                        date = DateTime.Now;
                        // Seven days back with the current time of day kept.
                        date = date.AddDays(-7);
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Tomorrow_Date:
                        date = DateTime.Now;
                        // Tomorrow shown as a culture short date.
                        date = date.AddDays(1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Tomorrow_Date_Time:
                        date = DateTime.Now;
                        // Tomorrow at the current clock time, in the combined culture pattern.
                        date = date.AddDays(1);
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    #endregion
                    #region Qtr logic
                    case Current_Qtr_Start_Date:
                        // Today is already midnight, and FirstDayOfQuarter returns day 1 of the
                        // quarter's first month; in month 8 that is day 1 of month 7.
                        date = DateTime.Today;
                        date = FirstDayOfQuarter(date);
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Current_Qtr_End_Date:
                        date = DateTime.Today;
                        // LastDayOfQuarter steps three months past the quarter start and one day
                        // back; in month 8 this gives day 30 of month 9.
                        date = LastDayOfQuarter(date);
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Current_Qtr_Start_Date_YYYY_MM_DD:
                        date = DateTime.Today;
                        date = FirstDayOfQuarter(date);
                        // Same current-quarter start, with the invariant culture keeping the
                        // slashes literal.
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Current_Qtr_End_Date_YYYY_MM_DD:
                        date = DateTime.Today;
                        date = LastDayOfQuarter(date);
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Current_Qtr_Start_Date_YYYYMMDD:
                        date = DateTime.Today;
                        date = FirstDayOfQuarter(date);
                        // Current-quarter start in eight digits, formatted under the current
                        // culture.
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Current_Qtr_End_Date_YYYYMMDD:
                        date = DateTime.Today;
                        date = LastDayOfQuarter(date);
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Current_Qtr_Start_Date_MM_DD_YYYY:
                        date = DateTime.Today;
                        date = FirstDayOfQuarter(date);
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Current_Qtr_Start_Date_DD_MM_YYYY:
                        date = DateTime.Today;
                        date = FirstDayOfQuarter(date);
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Current_Qtr_End_Date_MM_DD_YYYY:
                        date = DateTime.Today;
                        date = LastDayOfQuarter(date);
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Current_Qtr_End_Date_DD_MM_YYYY:
                        date = DateTime.Today;
                        date = LastDayOfQuarter(date);
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Qtr_Start_Date:
                        date = DateTime.Now;
                        // Moving three months ahead always lands in the next quarter, because
                        // AddMonths changes the month by exactly three and only clamps the day. In
                        // month 11, day 30, this gives day 28 or 29 of month 2 next year, whose
                        // quarter starts on day 1 of month 1 of that year.
                        date = date.AddMonths(3);
                        // FirstDayOfQuarter builds a new midnight date, so the time of day from
                        // Now does not reach the output.
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Qtr_End_Date:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        // End of next quarter: from month 5 the shifted date is in month 8, and
                        // the quarter ends on day 30 of month 9.
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Qtr_Start_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Next_Qtr_Start_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("yyyyMMdd");
                        break;
                    case Next_Qtr_Start_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Qtr_Start_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Qtr_End_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Next_Qtr_End_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("yyyyMMdd");
                        break;
                    case Next_Qtr_End_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Qtr_End_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Qtr_Start_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        // Three months back always lands in the previous quarter; from month 2
                        // this reaches month 11 of the previous year, whose quarter starts on day
                        // 1 of month 10.
                        date = date.AddMonths(-3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Last_Qtr_Start_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("yyyyMMdd");
                        break;
                    case Last_Qtr_Start_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Qtr_Start_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Qtr_End_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        // End of the previous quarter; from month 2 this is day 31 of month 12 of
                        // the previous year, since day 1 of month 10 plus three months is day 1 of
                        // month 1, minus one day.
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Last_Qtr_End_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("yyyyMMdd");
                        break;
                    case Last_Qtr_End_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Qtr_End_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    #endregion
                    #region Month logic
                    case Current_Month_Start_Date_YYYYMMDD:
                        date = DateTime.Now;
                        // Building the date from year and month with day 1 gives the month's first
                        // day at midnight without any arithmetic, so it cannot overflow into the
                        // next month.
                        int c_year_00 = DateTime.Now.Year;
                        date = new DateTime(c_year_00, DateTime.Now.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    // Previous-quarter start in the culture's short date form; this case sits in
                    // the month region but uses the same quarter logic as its sibling layouts.
                    case Last_Qtr_Start_Date:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString(dateFormat.ShortDatePattern);
                        break;
                    // Previous-quarter end in the culture's short date form.
                    case Last_Qtr_End_Date:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Current_Month_Start_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        int c_year_0 = DateTime.Now.Year;
                        // First day of the current month, with the invariant culture keeping the
                        // slashes literal.
                        date = new DateTime(c_year_0, DateTime.Now.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Current_Month_Start_Date:
                        date = DateTime.Now;
                        int c_year_1 = DateTime.Now.Year;
                        date = new DateTime(c_year_1, DateTime.Now.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Current_Month_End_Date:
                        date = DateTime.Now;
                        int c_year_2 = DateTime.Now.Year;
                        date = new DateTime(c_year_2, DateTime.Now.Month, 1);
                        // One month past the 1st, then one day back, gives the last day of the
                        // current month: for month 2 of a leap year this is day 29, for month 4 it
                        // is day 30.
                        date = date.AddMonths(1).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Current_Month_End_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        int c_year_3 = DateTime.Now.Year;
                        // Same month-end calculation done in one chain; the following Date
                        // truncation has no effect because the value is already at midnight.
                        date = new DateTime(c_year_3, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Current_Month_End_Date_YYYYMMDD:
                        date = DateTime.Now;
                        int c_year_4 = DateTime.Now.Year;
                        date = new DateTime(c_year_4, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Current_Month_Start_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        int c_year_5 = DateTime.Now.Year;
                        date = new DateTime(c_year_5, DateTime.Now.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Current_Month_Start_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        int c_year_6 = DateTime.Now.Year;
                        date = new DateTime(c_year_6, DateTime.Now.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Current_Month_End_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        int c_year_7 = DateTime.Now.Year;
                        date = new DateTime(c_year_7, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Current_Month_End_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        int c_year_8 = DateTime.Now.Year;
                        date = new DateTime(c_year_8, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Month_Start_Date:
                        date = DateTime.Now;
                        // The year is taken after stepping a month back, so from month 1 it
                        // becomes the previous year while the month becomes 12; both parts must
                        // come from the shifted date for the January case to work.
                        date = date.AddMonths(-1);
                        int p_year_0 = date.Year;
                        // Reads the clock again and re-applies the same one-month shift; only its
                        // month is used, paired with the year saved above, to build day 1.
                        date = DateTime.Now.AddMonths(-1);
                        date = new DateTime(p_year_0, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Month_End_Date:
                        date = DateTime.Now;
                        int p_year_1 = DateTime.Now.Year;
                        // The last day of the previous month is the current month's 1st minus one
                        // day; from month 3 this is day 28 or 29 of month 2, and from month 1 it
                        // is day 31 of month 12 of the previous year.
                        date = new DateTime(p_year_1, DateTime.Now.Month, 1);
                        date = date.AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Month_Start_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        date = date.AddMonths(-1);
                        int p_year_2 = date.Year;
                        date = DateTime.Now.AddMonths(-1);
                        date = new DateTime(p_year_2, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Last_Month_Start_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddMonths(-1);
                        int p_year_3 = date.Year;
                        date = DateTime.Now.AddMonths(-1);
                        date = new DateTime(p_year_3, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Last_Month_End_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        int p_year_4 = DateTime.Now.Year;
                        date = new DateTime(p_year_4, DateTime.Now.Month, 1);
                        date = date.AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Last_Month_End_Date_YYYYMMDD:
                        date = DateTime.Now;
                        int p_year_5 = DateTime.Now.Year;
                        date = new DateTime(p_year_5, DateTime.Now.Month, 1);
                        date = date.AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Last_Month_Start_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(-1);
                        int p_year_6 = date.Year;
                        date = DateTime.Now.AddMonths(-1);
                        date = new DateTime(p_year_6, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Month_Start_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(-1);
                        int p_year_7 = date.Year;
                        date = DateTime.Now.AddMonths(-1);
                        date = new DateTime(p_year_7, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Month_End_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        int p_year_8 = DateTime.Now.Year;
                        date = new DateTime(p_year_8, DateTime.Now.Month, 1);
                        date = date.AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Last_Month_End_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        int p_year_9 = DateTime.Now.Year;
                        date = new DateTime(p_year_9, DateTime.Now.Month, 1);
                        date = date.AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Month_Start_Date:
                        date = DateTime.Now;
                        // Year and month both come from the date one month ahead, so from month 12
                        // the result is day 1 of month 1 in the next year.
                        date = date.AddMonths(1);
                        int n_year_0 = date.Year;
                        date = DateTime.Now.AddMonths(1);
                        date = new DateTime(n_year_0, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Month_End_Date:
                        date = DateTime.Now;
                        int n_year_1 = DateTime.Now.Year;
                        // Two months past the current month's 1st, minus one day, is the last day
                        // of next month; from month 12 this gives day 31 of month 1 in the next
                        // year, and from month 1 the last day of month 2.
                        date = new DateTime(n_year_1, DateTime.Now.Month, 1);
                        date = date.AddMonths(2).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Month_Start_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        date = date.AddMonths(1);
                        int n_year_2 = date.Year;
                        date = DateTime.Now.AddMonths(1);
                        date = new DateTime(n_year_2, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Next_Month_Start_Date_YYYYMMDD:
                        date = DateTime.Now;
                        date = date.AddMonths(1);
                        int n_year_3 = date.Year;
                        date = DateTime.Now.AddMonths(1);
                        date = new DateTime(n_year_3, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Next_Month_End_Date_YYYY_MM_DD:
                        date = DateTime.Now;
                        int n_year_4 = DateTime.Now.Year;
                        date = new DateTime(n_year_4, DateTime.Now.Month, 1);
                        date = date.AddMonths(2).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                        break;
                    case Next_Month_End_Date_YYYYMMDD:
                        date = DateTime.Now;
                        int n_year_5 = DateTime.Now.Year;
                        date = new DateTime(n_year_5, DateTime.Now.Month, 1);
                        date = date.AddMonths(2).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("yyyyMMdd");
                        break;
                    case Next_Month_Start_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(1);
                        int n_year_6 = date.Year;
                        date = DateTime.Now.AddMonths(1);
                        date = new DateTime(n_year_6, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Month_Start_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        date = date.AddMonths(1);
                        int n_year_7 = date.Year;
                        date = DateTime.Now.AddMonths(1);
                        date = new DateTime(n_year_7, date.Month, 1);
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Month_End_Date_MM_DD_YYYY:
                        date = DateTime.Now;
                        int n_year_8 = DateTime.Now.Year;
                        date = new DateTime(n_year_8, DateTime.Now.Month, 1);
                        date = date.AddMonths(2).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                        break;
                    case Next_Month_End_Date_DD_MM_YYYY:
                        date = DateTime.Now;
                        int n_year_9 = DateTime.Now.Year;
                        date = new DateTime(n_year_9, DateTime.Now.Month, 1);
                        date = date.AddMonths(2).AddDays(-1);
                        date = date.Date;
                        dateValue = date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                        break;
                    #endregion
                    #region Weekday logic
                    // The weekday searches repeated with culture-dependent layouts: Date drops the
                    // time so the short date pattern prints only the day, and the range is 1 to 7
                    // days back.
                    case Last_Monday_Date:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Monday_Date_Time:
                        // Same backward Monday search, but the current time of day travels with
                        // the date into the combined date-time pattern.
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Last_Tuesday_Date:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Tuesday_Date_Time:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Last_Wednesday_Date:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Wednesday_Date_Time:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Last_Thursday_Date:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Thursday_Date_Time:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Last_Friday_Date:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Friday_Date_Time:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Last_Saturday_Date:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Saturday_Date_Time:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Last_Sunday_Date:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                            date = date.AddDays(-1);
                        }
                        // Unlike its siblings this formats without Date, but the same output
                        // results as long as the culture's short date pattern contains no time
                        // fields.
                        dateValue = date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Last_Sunday_Date_Time:
                        date = DateTime.Now.AddDays(-1);
                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Monday_Date:
                        // Forward search beginning tomorrow; result is 1 to 7 days ahead, printed
                        // as a culture short date.
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Monday_Date_Time:
                        // Forward search keeping the current time of day, printed with the
                        // combined pattern.
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Tuesday_Date:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Tuesday_Date_Time:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Wednesday_Date:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Wednesday_Date_Time:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Thursday_Date:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Thursday_Date_Time:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Friday_Date:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Friday_Date_Time:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Saturday_Date:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Saturday_Date_Time:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    case Next_Sunday_Date:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.Date.ToString(dateFormat.ShortDatePattern);
                        break;
                    case Next_Sunday_Date_Time:
                        date = DateTime.Now.AddDays(1);
                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                            date = date.AddDays(1);
                        }
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    #endregion
                    // Reached only when the token was not already replaced by
                    // ReplaceVariablesWithValues; it then falls back to the current moment in the
                    // combined culture date-time pattern.
                    case Last_Date_Time_Event_Checked:
                        date = DateTime.Now;
                        dateValue = date.ToString(dateTimeValue);
                        break;
                    #region Day Logic with Dash
                    case Current_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        // The hyphen is literal, so this gives year-month-day with two-digit month
                        // and day under the current culture's calendar.
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Yesterday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Week_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(7);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Week_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-7);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Tomorrow_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Monday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        // Backward weekday search in dash form; the time of day is not truncated
                        // here, but the format prints no time so the output is the same.
                        date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Tuesday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Wednesday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Thursday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Friday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Saturday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Sunday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(-1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                            date = date.AddDays(-1);
                        }
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Monday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        // Forward weekday search in dash form; the Date call below only clears the
                        // time, which the format does not print.
                        date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Monday)
                        {
                            date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Tuesday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Tuesday)
                        {
                            date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Wednesday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Wednesday)
                        {
                            date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Thursday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Thursday)
                        {
                            date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Friday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Friday)
                        {
                            date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Saturday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Saturday)
                        {
                            date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Sunday_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddDays(1);

                        while (date.DayOfWeek != DayOfWeek.Sunday)
                        {
                            date = date.AddDays(1);
                        }
                        date = date.Date;
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    #endregion
                    #region Qtr logic
                    case Current_Qtr_Start_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Today;
                        // Current-quarter start in dash form, e.g. from month 8 the output ends in
                        // "-07-01".
                        date = FirstDayOfQuarter(date);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Current_Qtr_End_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Today;
                        // Current-quarter end in dash form, e.g. from month 8 the output ends in
                        // "-09-30".
                        date = LastDayOfQuarter(date);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Qtr_Start_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        // Previous quarter via a three-month step back, then its start in dash
                        // form.
                        date = date.AddMonths(-3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("yyyy-MM-dd");
                        break;
                    case Last_Qtr_End_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddMonths(-3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("yyyy-MM-dd");
                        break;
                    case Next_Qtr_Start_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        // Next quarter via a three-month step ahead, then its start in dash form.
                        date = date.AddMonths(3);
                        dateFirst = FirstDayOfQuarter(date);
                        dateValue = dateFirst.ToString("yyyy-MM-dd");
                        break;
                    case Next_Qtr_End_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        date = date.AddMonths(3);
                        dateLast = LastDayOfQuarter(date);
                        dateValue = dateLast.ToString("yyyy-MM-dd");
                        break;
                    #endregion
                    #region Month logic
                    case Last_Month_Start_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        // Previous month's 1st in dash form; year and month both come from the
                        // date one month back, so month 1 yields month 12 of the prior year.
                        date = date.AddMonths(-1);
                        int p_year_dash_0 = date.Year;
                        date = DateTime.Now.AddMonths(-1);
                        date = new DateTime(p_year_dash_0, date.Month, 1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Last_Month_End_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        int p_year_dash_1 = DateTime.Now.Year;
                        // Current month's 1st minus a day gives the previous month's last day in
                        // dash form.
                        date = new DateTime(p_year_dash_1, DateTime.Now.Month, 1);
                        date = date.AddDays(-1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Month_Start_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        // Next month's 1st in dash form; from month 12 this rolls into month 1 of
                        // the next year.
                        date = date.AddMonths(1);
                        int n_year_dash_0 = date.Year;
                        date = DateTime.Now.AddMonths(1);
                        date = new DateTime(n_year_dash_0, date.Month, 1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Next_Month_End_Date_YYYY_MM_DD_DASH:
                        // Uses the moment captured at method entry rather than reading the clock
                        // again; first day of this month plus two months minus one day is the last
                        // day of next month.
                        date = new DateTime(dt.Year, dt.Month, 1);
                        date = date.AddMonths(2).AddDays(-1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Current_Month_Start_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        int c_year_dash_0 = DateTime.Now.Year;
                        // Current month's 1st in dash form.
                        date = new DateTime(c_year_dash_0, DateTime.Now.Month, 1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    case Current_Month_End_Date_YYYY_MM_DD_DASH:
                        date = DateTime.Now;
                        int c_year_dash_1 = DateTime.Now.Year;
                        // Current month's last day in dash form, found by stepping to next month's
                        // 1st and back one day.
                        date = new DateTime(c_year_dash_1, DateTime.Now.Month, 1).AddMonths(1).AddDays(-1);
                        dateValue = date.ToString("yyyy-MM-dd");
                        break;
                    #endregion
                    // Unknown names come back unchanged, so a caller substituting into a template
                    // sees the bare name instead of a date.
                    default:
                        dateValue = key;
                        break;
                }
            }
            catch (Exception)
            {
                dateValue = key;
            }

            // Always a string: the translated value, or the original key.
            return dateValue;
        }

        /// <summary>
        /// Computes the first day of the quarter by integer division: month 8 gives (8-1)/3 = 2,
        /// times 3 = 6, plus 1 = 7, so day 1 of month 7 of the same year. It gives the same result
        /// as FirstDayOfQuarter using a different arrangement of the arithmetic.
        /// </summary>
        public static DateTime QuarterStart(DateTime referenceDate)
        {
            int quarter = (referenceDate.Month - 1) / 3;
            quarter *= 3;
            quarter++;
            return new DateTime(referenceDate.Year, quarter, 1);
        }

        /// <summary>
        /// Quarter number is 1 to 4 from integer division, and 3*Qtr-2 maps it to month 1, 4, 7 or
        /// 10; for month 11 the quarter is (10/3)+1 = 4 and the month is 10. The time of day of the
        /// input is dropped because a new date is built at midnight.
        /// </summary>
        public static DateTime FirstDayOfQuarter(DateTime DateIn)
        {
            int Qtr = (((DateIn.Month - 1) / 3) + 1);
            return new DateTime(DateIn.Year, 3 * Qtr - 2, 1);
        }

        /// <summary>
        /// Adds three months to the quarter's first day and goes back one day, so quarter 1 ends on
        /// day 31 of month 3 and quarter 4 on day 31 of month 12; the variable named
        /// AnyDayInQuarter actually holds the quarter start.
        /// </summary>
        public static DateTime LastDayOfQuarter(DateTime DateIn)
        {
            DateTime AnyDayInQuarter = FirstDayOfQuarter(DateIn);
            return AnyDayInQuarter.AddMonths(3).AddDays(-1);
        }

        /// <summary>
        /// Replaces the variables with values.
        /// </summary>
        /// <param name="stringValue">The string value.</param>
        /// <param name="valueForLastEventChecked">The value for last event checked.</param>
        public static string ReplaceVariablesWithValues(string stringValue, string valueForLastEventChecked)
        {
            // The caller's value wins only when it has visible characters; a null, empty or
            // whitespace value leaves the token in place, and the regex pass below then fills in
            // the current date and time.
            if (!string.IsNullOrWhiteSpace(valueForLastEventChecked))
            {
                // The token is matched together with its braces, so "%Last Date/Time Event
                // Checked%" written without braces is not replaced here.
                string lastEventDateTimeVariable = "{" + Last_Date_Time_Event_Checked + "}";
                // String.Replace changes every occurrence, so repeated tokens all get the same
                // supplied value; a null stringValue would throw here.
                stringValue = stringValue.Replace(lastEventDateTimeVariable, valueForLastEventChecked);
            }

            // The lazy pattern takes the shortest text between an opening and the next closing
            // brace, so "{%Current Year%}-{%Current Month%}" yields two matches rather than one
            // spanning both.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("{(.*?)}"); //The regex
            // Matches are collected once from the text after the last-event replacement;
            // substitutions made in the loop are not rescanned, so dates inserted there are never
            // re-matched.
            System.Text.RegularExpressions.MatchCollection matches = regex.Matches(stringValue); //Match it to the regex

            //Check if any matches were found
            if (matches.Count > 0)
            {
                //Loop through each match (Variable name)
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    // Group 1 is the text inside the braces, which must include the percent signs
                    // to match a constant, e.g. "%Current Year%".
                    string var = match.Groups[1].Value; //The variable name (For reference)
                    // The whole match includes the braces, so they are removed together with the
                    // token when the value is inserted.
                    string val = match.Value; //The full variable name
                    // Replace handles every copy of this token at once; when the same token
                    // appears again in the match list, its later Replace finds nothing left and
                    // changes nothing. Unknown names are replaced by the bare inner text because
                    // TranslateDateVariable echoes the key.
                    stringValue = stringValue.Replace(val, TranslateDateVariable(var));
                }
            }
            // Returns the text with every brace pair substituted, whether or not its name was
            // recognised.
            return stringValue;
        }

        /// <summary>
        /// Formats a duration as hours, minutes, seconds and hundredths, each padded to two digits:
        /// 1 h 2 min 3 s 456 ms gives "01:02:03.45". Whole days in the span are not shown, so 1 day
        /// 2 h prints hours as "02".
        /// </summary>
        public static string GetTimeFormat(TimeSpan ts)
        {
            // Integer division by ten truncates milliseconds to hundredths, so 999 ms becomes 99
            // and never rounds up into the next second.
            return string.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, (ts.Milliseconds / 10));
        }

        /// <summary>
        /// Gets the SQL date time.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="isStart">if set to <c>true</c> [is start].</param>
        public static DateTime? GetSqlDateTime(DateTime? dateTime, bool isStart = true)
        {
            // Only a missing value is replaced; any supplied date, however early or late, passes
            // through unchanged.
            if (dateTime == null)
            {
                // The null substitute is day 1 of month 1 of year 1753, at midnight when isStart
                // is true and at 23:59:59 when false, so a start bound covers the whole day and an
                // end bound reaches its final second.
                return isStart ? new DateTime(1753, 1, 1, 0, 0, 0) : new DateTime(1753, 1, 1, 23, 59, 59);
            }

            // Returns the caller's value as given, including its time of day.
            return dateTime;
        }
    }
}
