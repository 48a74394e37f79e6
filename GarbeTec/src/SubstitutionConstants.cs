/*
 * Defines the fixed placeholder texts for dates, times, weeks, months and Qtr boundaries as string
 * constants. Each one is its spaced name wrapped in percent signs, such as "%Current Year%". The
 * class holds no methods or state. It has no access modifier, so it is internal to its assembly.
 */
namespace GarbeTec
{
    /// <summary>
    /// Member names follow the token text, with underscores in place of spaces and of the slashes
    /// in a format suffix. MM_DD_YYYY stands for "MM/DD/YYYY", YYYY_MM_DD for "YYYY/MM/DD",
    /// YYYYMMDD appears as written, and a name with no suffix has a bare token.
    /// </summary>
    class SubstitutionConstants
    {
        /// <summary>
        /// The four year and day tokens have no format variants. Many of the date tokens below come
        /// in several spellings that differ only in their trailing format text.
        /// </summary>
        public const string Current_Year = "%Current Year%";
        public const string Current_Day = "%Current Day%";
        public const string Last_Year = "%Last Year%";
        public const string Next_Year = "%Next Year%";
        /// <summary>
        /// These are the first tokens with a format suffix: MM/DD/YYYY forms for today, yesterday,
        /// and a week ahead or back. Tomorrow_Date_MM_DD_YYYY is declared much further down, beside
        /// the other tomorrow tokens.
        /// </summary>
        public const string Current_Date_MM_DD_YYYY = "%Current Date MM/DD/YYYY%";
        public const string Yesterday_Date_MM_DD_YYYY = "%Yesterday Date MM/DD/YYYY%";
        public const string Next_Week_Date_MM_DD_YYYY = "%Next Week Date MM/DD/YYYY%";
        public const string Last_Week_Date_MM_DD_YYYY = "%Last Week Date MM/DD/YYYY%";
        /// <summary>
        /// YYYYMMDD forms have no separators inside the token. This group adds a tomorrow token
        /// that the MM/DD/YYYY group above lacks.
        /// </summary>
        public const string Current_Date_YYYYMMDD = "%Current Date YYYYMMDD%";
        public const string Yesterday_Date_YYYYMMDD = "%Yesterday Date YYYYMMDD%";
        public const string Next_Week_Date_YYYYMMDD = "%Next Week Date YYYYMMDD%";
        public const string Last_Week_Date_YYYYMMDD = "%Last Week Date YYYYMMDD%";
        public const string Tomorrow_Date_YYYYMMDD = "%Tomorrow Date YYYYMMDD%";
        /// <summary>
        /// Seven Last weekday tokens, Monday through Sunday, in YYYYMMDD form. The Next weekday set
        /// that follows mirrors them.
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
        /// Qtr start and end tokens for the current, next and last Qtr, then month start and end
        /// tokens for next, last and current month, all in YYYYMMDD form.
        /// </summary>
        public const string Current_Qtr_Start_Date_YYYYMMDD = "%Current Qtr Start Date YYYYMMDD%";
        public const string Current_Qtr_End_Date_YYYYMMDD = "%Current Qtr End Date YYYYMMDD%";
        public const string Next_Qtr_Start_Date_YYYYMMDD = "%Next Qtr Start Date YYYYMMDD%";
        public const string Next_Qtr_End_Date_YYYYMMDD = "%Next Qtr End Date YYYYMMDD%";
        public const string Last_Qtr_Start_Date_YYYYMMDD = "%Last Qtr Start Date YYYYMMDD%";
        public const string Last_Qtr_End_Date_YYYYMMDD = "%Last Qtr End Date YYYYMMDD%";
        public const string Next_Month_Start_Date_YYYYMMDD = "%Next Month Start Date YYYYMMDD%";
        public const string Next_Month_End_Date_YYYYMMDD = "%Next Month End Date YYYYMMDD%";
        public const string Last_Month_Start_Date_YYYYMMDD = "%Last Month Start Date YYYYMMDD%";
        public const string Last_Month_End_Date_YYYYMMDD = "%Last Month End Date YYYYMMDD%";
        public const string Current_Month_Start_Date_YYYYMMDD = "%Current Month Start Date YYYYMMDD%";
        public const string Current_Month_End_Date_YYYYMMDD = "%Current Month End Date YYYYMMDD%";
        /// <summary>
        /// Bare tokens with no format suffix start here. No token occurs inside another: every
        /// token begins and ends with its only percent signs. For example, "%Current Date%" is not
        /// found in "%Current Date Time%", which has a space where the shorter one has its closing
        /// %.
        /// </summary>
        public const string Current_Date = "%Current Date%";
        public const string Current_Date_Time = "%Current Date Time%";
        public const string Current_Date_YYYY_MM_DD = "%Current Date YYYY/MM/DD%";
        public const string Current_Time =  "%Current Time%";
        public const string Current_Time_Military = "%Current Time Military%";
        /// <summary>
        /// Differs from the token above only by " Max" before the closing percent sign.
        /// </summary>
        public const string Current_Time_Military_Max = "%Current Time Military Max%";
        public const string Current_Qtr_Start_Date_YYYY_MM_DD = "%Current Qtr Start Date YYYY/MM/DD%";
        public const string Current_Qtr_End_Date_YYYY_MM_DD = "%Current Qtr End Date YYYY/MM/DD%";
        /// <summary>
        /// Hour, minute and month, each as a bare token.
        /// </summary>
        public const string Current_Hour = "%Current Hour%";
        public const string Current_Minute = "%Current Minute%";
        public const string Current_Month = "%Current Month%";
        public const string Current_Qtr_Start_Date = "%Current Qtr Start Date%";
        public const string Current_Qtr_End_Date = "%Current Qtr End Date%";
        /// <summary>
        /// The yesterday, next-week and last-week groups each give a bare, a Date Time and a
        /// YYYY/MM/DD token. Tomorrow also adds MM/DD/YYYY, and next and last month appear as bare
        /// tokens between the groups.
        /// </summary>
        public const string Yesterday_Date = "%Yesterday Date%";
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
        /// <summary>
        /// From here to Next_Sunday, each weekday has four tokens in a fixed order: bare, Date
        /// Time, YYYY/MM/DD and MM/DD/YYYY. The Last days come first, Monday through Sunday.
        /// </summary>
        public const string Last_Monday_Date = "%Last Monday Date%";
        public const string Last_Monday_Date_Time = "%Last Monday Date Time%";
        public const string Last_Monday_Date_YYYY_MM_DD = "%Last Monday Date YYYY/MM/DD%";
        public const string Last_Monday_Date_MM_DD_YYYY = "%Last Monday Date MM/DD/YYYY%";
        public const string Last_Tuesday_Date = "%Last Tuesday Date%";
        public const string Last_Tuesday_Date_Time = "%Last Tuesday Date Time%";
        public const string Last_Tuesday_Date_YYYY_MM_DD = "%Last Tuesday Date YYYY/MM/DD%";
        public const string Last_Tuesday_Date_MM_DD_YYYY = "%Last Tuesday Date MM/DD/YYYY%";
        public const string Last_Wednesday_Date = "%Last Wednesday Date%";
        public const string Last_Wednesday_Date_Time = "%Last Wednesday Date Time%";
        public const string Last_Wednesday_Date_YYYY_MM_DD = "%Last Wednesday Date YYYY/MM/DD%";
        public const string Last_Wednesday_Date_MM_DD_YYYY = "%Last Wednesday Date MM/DD/YYYY%";
        public const string Last_Thursday_Date = "%Last Thursday Date%";
        public const string Last_Thursday_Date_Time = "%Last Thursday Date Time%";
        public const string Last_Thursday_Date_YYYY_MM_DD = "%Last Thursday Date YYYY/MM/DD%";
        public const string Last_Thursday_Date_MM_DD_YYYY = "%Last Thursday Date MM/DD/YYYY%";
        public const string Last_Friday_Date = "%Last Friday Date%";
        public const string Last_Friday_Date_Time = "%Last Friday Date Time%";
        public const string Last_Friday_Date_YYYY_MM_DD = "%Last Friday Date YYYY/MM/DD%";
        public const string Last_Friday_Date_MM_DD_YYYY = "%Last Friday Date MM/DD/YYYY%";
        public const string Last_Saturday_Date = "%Last Saturday Date%";
        public const string Last_Saturday_Date_Time = "%Last Saturday Date Time%";
        public const string Last_Saturday_Date_YYYY_MM_DD = "%Last Saturday Date YYYY/MM/DD%";
        public const string Last_Saturday_Date_MM_DD_YYYY = "%Last Saturday Date MM/DD/YYYY%";
        public const string Last_Sunday_Date = "%Last Sunday Date%";
        public const string Last_Sunday_Date_Time = "%Last Sunday Date Time%";
        public const string Last_Sunday_Date_YYYY_MM_DD = "%Last Sunday Date YYYY/MM/DD%";
        public const string Last_Sunday_Date_MM_DD_YYYY = "%Last Sunday Date MM/DD/YYYY%";
        /// <summary>
        /// The Next weekday block, with the same four spellings per day as the Last block above.
        /// </summary>
        public const string Next_Monday_Date = "%Next Monday Date%";
        public const string Next_Monday_Date_Time = "%Next Monday Date Time%";
        public const string Next_Monday_Date_YYYY_MM_DD = "%Next Monday Date YYYY/MM/DD%";
        public const string Next_Monday_Date_MM_DD_YYYY = "%Next Monday Date MM/DD/YYYY%";
        public const string Next_Tuesday_Date = "%Next Tuesday Date%";
        public const string Next_Tuesday_Date_Time = "%Next Tuesday Date Time%";
        public const string Next_Tuesday_Date_YYYY_MM_DD = "%Next Tuesday Date YYYY/MM/DD%";
        public const string Next_Tuesday_Date_MM_DD_YYYY = "%Next Tuesday Date MM/DD/YYYY%";
        public const string Next_Wednesday_Date = "%Next Wednesday Date%";
        public const string Next_Wednesday_Date_Time = "%Next Wednesday Date Time%";
        public const string Next_Wednesday_Date_YYYY_MM_DD = "%Next Wednesday Date YYYY/MM/DD%";
        public const string Next_Wednesday_Date_MM_DD_YYYY = "%Next Wednesday Date MM/DD/YYYY%";
        public const string Next_Thursday_Date = "%Next Thursday Date%";
        public const string Next_Thursday_Date_Time = "%Next Thursday Date Time%";
        public const string Next_Thursday_Date_YYYY_MM_DD = "%Next Thursday Date YYYY/MM/DD%";
        public const string Next_Thursday_Date_MM_DD_YYYY = "%Next Thursday Date MM/DD/YYYY%";
        public const string Next_Friday_Date = "%Next Friday Date%";
        public const string Next_Friday_Date_Time = "%Next Friday Date Time%";
        public const string Next_Friday_Date_YYYY_MM_DD = "%Next Friday Date YYYY/MM/DD%";
        public const string Next_Friday_Date_MM_DD_YYYY = "%Next Friday Date MM/DD/YYYY%";
        public const string Next_Saturday_Date = "%Next Saturday Date%";
        public const string Next_Saturday_Date_Time = "%Next Saturday Date Time%";
        public const string Next_Saturday_Date_YYYY_MM_DD = "%Next Saturday Date YYYY/MM/DD%";
        public const string Next_Saturday_Date_MM_DD_YYYY = "%Next Saturday Date MM/DD/YYYY%";
        public const string Next_Sunday_Date = "%Next Sunday Date%";
        public const string Next_Sunday_Date_Time = "%Next Sunday Date Time%";
        public const string Next_Sunday_Date_YYYY_MM_DD = "%Next Sunday Date YYYY/MM/DD%";
        public const string Next_Sunday_Date_MM_DD_YYYY = "%Next Sunday Date MM/DD/YYYY%";
        /// <summary>
        /// Next and Last Qtr start and end tokens, bare and YYYY/MM/DD. Their MM/DD/YYYY forms
        /// follow the month groups.
        /// </summary>
        public const string Next_Qtr_Start_Date = "%Next Qtr Start Date%";
        public const string Next_Qtr_End_Date = "%Next Qtr End Date%";
        public const string Next_Qtr_Start_Date_YYYY_MM_DD = "%Next Qtr Start Date YYYY/MM/DD%";
        public const string Next_Qtr_End_Date_YYYY_MM_DD = "%Next Qtr End Date YYYY/MM/DD%";
        public const string Last_Qtr_Start_Date = "%Last Qtr Start Date%";
        public const string Last_Qtr_End_Date = "%Last Qtr End Date%";
        public const string Last_Qtr_Start_Date_YYYY_MM_DD = "%Last Qtr Start Date YYYY/MM/DD%";
        public const string Last_Qtr_End_Date_YYYY_MM_DD = "%Last Qtr End Date YYYY/MM/DD%";
        /// <summary>
        /// Month start and end tokens for next, last and current month, bare and YYYY/MM/DD. The
        /// MM/DD/YYYY forms come after.
        /// </summary>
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
        /// MM/DD/YYYY forms for the Next and Last Qtr and month boundaries. They complete the sets
        /// whose bare and YYYY/MM/DD tokens appear above.
        /// </summary>
        public const string Next_Qtr_Start_Date_MM_DD_YYYY = "%Next Qtr Start Date MM/DD/YYYY%";
        public const string Next_Qtr_End_Date_MM_DD_YYYY = "%Next Qtr End Date MM/DD/YYYY%";
        public const string Last_Qtr_Start_Date_MM_DD_YYYY = "%Last Qtr Start Date MM/DD/YYYY%";
        public const string Last_Qtr_End_Date_MM_DD_YYYY = "%Last Qtr End Date MM/DD/YYYY%";
        public const string Next_Month_Start_Date_MM_DD_YYYY = "%Next Month Start Date MM/DD/YYYY%";
        public const string Next_Month_End_Date_MM_DD_YYYY = "%Next Month End Date MM/DD/YYYY%";
        public const string Last_Month_Start_Date_MM_DD_YYYY = "%Last Month Start Date MM/DD/YYYY%";
        public const string Last_Month_End_Date_MM_DD_YYYY = "%Last Month End Date MM/DD/YYYY%";
        /// <summary>
        /// The one token here not tied to a calendar position. Its name has Date_Time where the
        /// text has "Date/Time", so this slash sits between two words, not in a format suffix.
        /// </summary>
        public const string Last_Date_Time_Event_Checked = "%Last Date/Time Event Checked%";
        /// <summary>
        /// Current month MM/DD/YYYY forms, then current Qtr MM/DD/YYYY forms. They sit after the
        /// last-checked token rather than beside their bare and YYYY/MM/DD counterparts earlier in
        /// the list.
        /// </summary>
        public const string Current_Month_Start_Date_MM_DD_YYYY = "%Current Month Start Date MM/DD/YYYY%";
        public const string Current_Month_End_Date_MM_DD_YYYY = "%Current Month End Date MM/DD/YYYY%";
        public const string Current_Qtr_Start_Date_MM_DD_YYYY = "%Current Qtr Start Date MM/DD/YYYY%";
        public const string Current_Qtr_End_Date_MM_DD_YYYY = "%Current Qtr End Date MM/DD/YYYY%";
    }
}
