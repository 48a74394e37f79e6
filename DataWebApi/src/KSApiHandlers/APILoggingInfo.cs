/*
 * Holds request details captured by the message inspector and renders them as a multi-line block
 * of "KEY: value " pairs for logging.
 */
using System;
using System.Linq;
using System.Text;


namespace DataWebApi.KSApiHandlers
{
    public class APILoggingInfo
    {
        private const string MSGFORMAT = "{{0}}: {{1}}";

        public string HttpMethod { get; set; }
        public string UriAccessed { get; set; }
        public string IPAddress { get; set; }
        public string Headers { get; set; }
        public string Contents { get; set; }

        /// <summary>
        /// Yields the class's namespace and name in key/value form, giving
        /// "DataWebApi.KSApiHandlers: APILoggingInfo ".
        /// </summary>
        public string AppName
        {
            get
            {
                return this.getFormatedKeyValue(this.GetType().Namespace, this.GetType().Name);
            }
        }

        /// <summary>
        /// Fields come out in a fixed order separated by Environment.NewLine, with no newline after
        /// the last one. A null property shows as an empty value because string.Format renders null
        /// as empty.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.getFormatedKeyValue("HTTP METHOD", this.HttpMethod));
            sb.Append(Environment.NewLine);
            sb.Append(this.getFormatedKeyValue("URI ACCESSED", this.UriAccessed));
            sb.Append(Environment.NewLine);
            sb.Append(this.getFormatedKeyValue("IP ADDRESS", this.IPAddress));
            sb.Append(Environment.NewLine);
            sb.Append(this.getFormatedKeyValue("HEADERS", this.Headers));
            sb.Append(Environment.NewLine);
            sb.Append(this.getFormatedKeyValue("CONTENTS", this.Contents));
            return sb.ToString();
        }

        
        /// <summary>
        /// Each pair ends with a trailing space, e.g. ("HTTP METHOD", "GET") gives "HTTP METHOD:
        /// GET ".
        /// </summary>
        private string getFormatedKeyValue(string key, string value)
        {
            return string.Format("{0}: {1} ", key, value);
        }

    }
}
