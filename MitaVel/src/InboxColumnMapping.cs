/*
 * Parses and rebuilds one inbox parsing rule: a start token, an end delimiter and an optional
 * database column, stored as three fields separated by U+0002. The end delimiter is held as an
 * InboxColumnDelimiters value plus, for user text, the text itself. EndToken converts between that
 * pair and display labels such as "*Space*". ToStringDB writes the fields back in the order the
 * constructor reads them.
 */
namespace MitaVel
{
    using System;

    //Inbox column mapping object, to house tokens for parsing, and the database column to map to
    public class InboxColumnMapping
    {
        private const char MAPPING_SEPARATOR = '\u0002'; //chr(2), STX

        //Used when parsing data.
        public string StartToken { get; set; }
        public string EndToken
        {
            get
            {
                // Known delimiters return their label, USER_DEFINED returns the stored user text,
                // and any other enum value returns an empty string.
                switch (_delim)
                {
                    case InboxColumnDelimiters.CARRIAGE_RETURN:
                        return "*Carriage Return*";
                    case InboxColumnDelimiters.END_SUBJECT_MESSAGE:
                        return "*End of subject/message*";
                    case InboxColumnDelimiters.LINE_FEED:
                        return "*Line Feed*";
                    case InboxColumnDelimiters.SPACE:
                        return "*Space*";
                    case InboxColumnDelimiters.END_MESSAGE:
                        return "*End of message*";
                    case InboxColumnDelimiters.END_SUBJECT:
                        return "*End of subject*";
                    case InboxColumnDelimiters.USER_DEFINED:
                        return _userDefinedValue;
                    default:
                        return "";
                }
            }
            set
            {
                if(String.IsNullOrEmpty(value))
                {
                    return;
                }
                // Labels match case-sensitively, so "*space*", or any other text such as "Total:",
                // becomes USER_DEFINED with that text kept. Null or empty leaves the previous
                // delimiter unchanged.
                switch (value)
                {
                    case "*Carriage Return*":
                        _delim = InboxColumnDelimiters.CARRIAGE_RETURN;
                        break;
                    case "*Line Feed*":
                        _delim = InboxColumnDelimiters.LINE_FEED;
                        break;
                    case "*Space*":
                        _delim = InboxColumnDelimiters.SPACE;
                        break;
                    case "*End of subject*":
                        _delim = InboxColumnDelimiters.END_SUBJECT;
                        break;
                    case "*End of message*":
                        _delim = InboxColumnDelimiters.END_MESSAGE;
                        break;
                    case "*End of subject/message*":
                        _delim = InboxColumnDelimiters.END_SUBJECT_MESSAGE;
                        break;
                    default:
                        _delim = InboxColumnDelimiters.USER_DEFINED;
                        _userDefinedValue = value;
                        break;
                }
            }
        }
        
        private InboxColumnDelimiters _delim; //matches token to *delimiter*
        private string _userDefinedValue;

        //Only used for search/update related data mapping
        public string DatabaseColumn { get; set; }



        public InboxColumnMapping(string strToParse)
        {
            if(String.IsNullOrEmpty(strToParse))
            {
                return;
            }

            string[] mappings = strToParse.Split(MAPPING_SEPARATOR);

            if (mappings.Length >= 1)
            {
                StartToken = mappings[0];
            }
            if (mappings.Length >= 2)
            {
                EndToken = mappings[1];
            }
            if (mappings.Length >= 3)
            {
                DatabaseColumn = mappings[2];
            }
        }

        public string ToStringDB()
        {
            return StartToken + MAPPING_SEPARATOR + EndToken + MAPPING_SEPARATOR + DatabaseColumn;
        }
    }
}
