/*
 * Gathers stateless string helpers in one static class: regex checks for e-mail, number, FTP/SFTP
 * and function-call text, path and quote padding, XML entity escaping, connection-string and
 * separator splitting, FTP port and host extraction, and XML/JSON conversion. Apart from the
 * public constants and the separator array, the methods share no state, so they can be called in
 * any order. Both XML readers pass content through DowngradeXml before parsing. ConvertJsonToXml
 * hands its document to BuildXMLDeclaration, which writes a declared, indented UTF-8 string. The
 * Has* checks return false for null or empty input, but several other methods throw on null
 * instead.
 */
using KSEnum;
namespace GarbeTec
{
    using System;
    using System.Xml;
    using System.Xml.Linq;
    using System.Text;
	using System.Linq;
	using Newtonsoft.Json;
	using System.Text.RegularExpressions;
    using System.Collections.Generic;
    /// <summary>
    /// Static, so the methods whose first parameter is marked with this (GetFolderWithBackslash,
    /// ParseStringToInt) can also be called as extension methods on a string.
    /// </summary>
    public static class StringUtility
    {
		public const string EMAIL_FORMAT = @"([\w\.\-]+)@([\w\-]+)((\.(\w){2,3})+)";
		public const string FTP_FORMAT = @"(?i)ftp:\/\/(?<user>\S+?):(?<passwd>\S+?)@(?<host>[^.\s]+\.[^.\s]+(.*))$";
		public const string SFTP_FORMAT = @"(?i)sftp:\/\/(?<user>\S+?):(?<passwd>\S+?)@(?<host>[^.\s]+\.[^.\s]+(.*))$";
		public const string PATTERNSFTPFTP = @"(ftp\:\/\/|sftp\:\/\/)?([-.\w]+[0-9a-zA-Z])+([:][0-9]*)?(\/?)([a-zA-Z0-9\-\.\?\'\/\\\+&%\$#_\ ]*)";
		/// <summary>
		/// Matches a label attribute whose quoted value is wrapped in angle brackets, together with
		/// the &gt; that follows the closing quote. The lazy group takes the shortest such run.
		/// </summary>
		public const string PATTERN_XML_SYNERGY = "label=\"<(.*?)>\">";
		/// <summary>
		/// A name of letters, underscores or hyphens, optional spaces, "(" and a later ")". The
		/// greedy [\s\S]* crosses line breaks, so the match runs to the last ")".
		/// START_FUNCTION_FORMAT below drops the closing parenthesis, so "sum(a" passes it but not
		/// this pattern.
		/// </summary>
		public const string FUNCTION_FORMAT = @"[a-zA-Z_-]+\s*\([\s\S]*\)";
		public const string START_FUNCTION_FORMAT = @"[a-zA-Z_-]+\s*\([\s\S]*";
		/// <summary>
		/// Every part but the final \d is optional and the pattern is unanchored. So any input
		/// containing a digit matches, such as "abc1", and input with no digit never does.
		/// </summary>
		public const string NUMBER_FORMAT = @"([+-])?([0-9])*([.])?([0-9])*\d";
		public const char BACKSLASH = '\\';
        public const char SLASH = '/';
        /// <summary>
        /// Comma and semicolon as one separator set, in the char[] form that
        /// GetStringArrayBySeparators takes.
        /// </summary>
        public static char[] FILE_SEPARATORS = new char[] { ',', ';' };
        /// <summary>
        /// Trim runs before the try, so null text throws there. Text that is empty after trimming
        /// stays empty. Otherwise quotes are added unless the text already both starts and ends
        /// with one. Examples: " a " gives "a" in quotes, and a text that opens with a quote but
        /// does not close with one gets a quote added at both ends, so it starts with two.
        /// </summary>
        public static string AddDoubleQuotesToString(string text)
        {
            string returnString = text.Trim();
            try
            {
                if (returnString != string.Empty)
                    if (!returnString.StartsWith("\"") || !returnString.EndsWith("\""))
                        returnString = "\"" + returnString + "\"";
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return returnString;
        }

        /// <summary>
        /// Quotes only what follows the first dot, trimmed, through AddDoubleQuotesToString.
        /// "dbo.Orders" becomes dbo."Orders", and "a.b.c" becomes a."b.c". Text without a dot is
        /// returned unchanged, and null or empty input gives an empty string.
        /// </summary>
        public static string AddDoubleQuotesAroundTableName(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            if (s.Contains("."))
            {
                s = s.Substring(0, s.IndexOf(".")) + "." + AddDoubleQuotesToString(s.Substring(s.IndexOf(".") + 1));
            }

            return s;
        }

        /// <summary>
        /// Null or empty input returns false before any Regex is built. Otherwise each call builds
        /// a new Regex from EMAIL_FORMAT.
        /// </summary>
        public static bool HasEmailFormat(string input)
        {
            if (String.IsNullOrEmpty(input))
                return false;

            Regex regExp = new Regex(EMAIL_FORMAT);
            return regExp.IsMatch(input);
        }

        /// <summary>
        /// NUMBER_FORMAT needs only one digit somewhere, so "v2.0 beta" also returns true.
        /// </summary>
        public static bool HasNumberFormat(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

			Regex regExp = new Regex(NUMBER_FORMAT);
            return regExp.IsMatch(input);
        }

        public static bool HasFtpFormat(string input)
        {
            if (String.IsNullOrEmpty(input))
                return false;

            Regex regExp = new Regex(FTP_FORMAT);
            return regExp.IsMatch(input);
        }

		public static bool HasSFtpFormat(string input)
		{
			if (String.IsNullOrEmpty(input))
				return false;

			Regex regExp = new Regex(SFTP_FORMAT);
			return regExp.IsMatch(input);
		}

		/// <summary>
		/// Returns every match of PATTERNSFTPFTP found in hostName. A null hostName makes
		/// Regex.Matches throw.
		/// </summary>
		public static MatchCollection GetPartsOfHostName(string hostName)
		{
			return Regex.Matches(hostName, PATTERNSFTPFTP);

		}

		/// <summary>
		/// Appends a backslash unless the last character already is one. "C:\data" becomes
		/// "C:\data\", and "C:\data\" is returned as is. Null or empty input gives an empty string
		/// rather than a lone backslash.
		/// </summary>
		public static string GetFolderWithBackslash(this string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                if (path[path.Length - 1] != BACKSLASH)
                    return path + BACKSLASH;
                else
                    return path;

            }

            return string.Empty;
        }
		/// <summary>
		/// Same rule with a forward slash, but without an empty check. An empty string makes
		/// path[path.Length - 1] throw IndexOutOfRangeException, and null throws
		/// NullReferenceException.
		/// </summary>
		public static string GetPathWithSlash(string path)
		{
			if (path[path.Length - 1] != SLASH)
				return path + SLASH;
			else
				return path;


		}

		/// <summary>
		/// Replaces each match of PATTERN_XML_SYNERGY with an empty label attribute.
		/// label="&lt;Name&gt;"&gt; becomes label="", and the text around the match is kept.
		/// </summary>
		public static string ReplaceInXMLSynergy(string xmlSynergy)
		{
			Regex regex = new Regex(PATTERN_XML_SYNERGY);
			return regex.Replace(xmlSynergy, "label=\"\"");

		}

		/// <summary>
		/// True when FUNCTION_FORMAT finds a name, "(" and a later ")" anywhere. The parentheses
		/// need not balance; IsACompleteFunction checks that separately by counting.
		/// </summary>
		public static bool HasFunctionFormat(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

            Regex regExp = new Regex(FUNCTION_FORMAT);
            return regExp.IsMatch(input);
        }

        /// <summary>
        /// Passes as soon as a name and "(" appear, whether or not the parenthesis is ever closed.
        /// </summary>
        public static bool IsTheBeginningFunction(string input)
        {
            if (string.IsNullOrEmpty(input))
                return false;

            Regex regExp = new Regex(START_FUNCTION_FORMAT);
            return regExp.IsMatch(input);
        }

        /// <summary>
        /// Compares counts only, not order or nesting: "f(a)" and ")(" are both complete, but
        /// "f((a)" is not. Text with no parentheses at all counts as complete, and null input
        /// throws from Enumerable.Count.
        /// </summary>
        public static bool IsACompleteFunction(string input)
        {
            int amountOfOpen = input.Count(f => f == '(');
            int amountOfClose = input.Count(f => f == ')');
            return amountOfOpen == amountOfClose;
        }

        /// <summary>
        /// Removes every {BEGIN*HTML} and {END*HTML} marker as literal text, and keeps whatever
        /// lies between them.
        /// </summary>
        public static string GetMessageWithoutHtmlTag(string message)
        {
            StringBuilder resultMessage = new StringBuilder(message);
            resultMessage.Replace("{BEGIN*HTML}", "");
            resultMessage.Replace("{END*HTML}", "");
            return resultMessage.ToString();
        }

        /// <summary>
        /// Null gives an empty string instead of throwing.
        /// </summary>
        public static string GetDefaultString(Object element)
        {
            if (element != null)
                return element.ToString();
            else
                return string.Empty;
        }

		/// <summary>
		/// Null or empty text is returned as given. Example: Tom's &lt;b&gt; becomes Tom&amp;apos;s
		/// &amp;lt;b&amp;gt;.
		/// </summary>
		public static string EscapeSpecialCharactersXML(string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				// The & must be replaced first. Done later, it would also hit the & of the
				// entities just produced, turning "<" into "&amp;lt;" instead of "&lt;".
				text = text.Replace("&", "&amp;");
				text = text.Replace("'", "&apos;");
				text = text.Replace("\"", "&quot;");
				text = text.Replace(">", "&gt;");
				text = text.Replace("<", "&lt;");
			}
			return text;
		}

		/// <summary>
		/// Reverses the five entities that EscapeSpecialCharactersXML writes. Numeric character
		/// references such as &amp;#38; are left as they are.
		/// </summary>
		public static string ReplaceSpecialCharactersXML(string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				text = text.Replace("&apos;", "'");
				text = text.Replace("&quot;", "\"");
				text = text.Replace("&gt;", ">");
				text = text.Replace("&lt;", "<");
				// "&amp;" must be decoded last, so "&amp;lt;" becomes "&lt;" rather than "<".
				text = text.Replace("&amp;", "&");
			}
			return text;
		}

		/// <summary>
		/// Built on Int32.TryParse, so null, "12x" and values beyond the int range such as
		/// "99999999999" all yield defaultIntValue. That default is 0 unless the caller passes one.
		/// </summary>
		public static int ParseStringToInt(this string value, int defaultIntValue = 0)
        {
            int returnValue;
            if (Int32.TryParse(value, out returnValue))
                return returnValue;
            return defaultIntValue;
        }

		/// <summary>
		/// Compares the first and last position of word. An absent word gives -1 twice and a single
		/// occurrence gives the same index twice, so both return false. Overlaps count: "aa" in
		/// "aaa" is found at 0 and at 1, so the result is true. A null message throws.
		/// </summary>
		public static bool ContainsDuplicates(string message, string word)
		{
			var firstApearance = message.IndexOf(word);
			var lastApearance = message.LastIndexOf(word);
			return (firstApearance != lastApearance);
		}

        /// <summary>
        /// Null or empty text returns an empty string. Otherwise the text goes through
        /// AESCryption.DecryptStringAES, with null for its other two arguments, and that result is
        /// passed on to KSCrypt.EncryptEmailPassword.
        /// </summary>
        public static string DecryptFrontendEncryptBackend(string text)
        {
			string returnString = string.Empty;
			if (!string.IsNullOrEmpty(text)) 
			{
				returnString = AESCryption.DecryptStringAES(text, null, null);
				returnString = KSCrypt.EncryptEmailPassword(returnString);
			}
			return returnString;
        }

        /// <summary>
        /// keyValue wins when it parses as an int. Otherwise defaultString is used, and if that
        /// fails too the result is 1. Examples: ("7","5") gives 7, ("x","5") gives 5 and ("x","y")
        /// gives 1.
        /// </summary>
        public static int GetIntSettingValue(string keyValue, string defaultString)
        {
            int defaultValue;
            if (!int.TryParse(defaultString, out defaultValue))
            {
                defaultValue = 1;
            }

            int returnValue;
            if (!int.TryParse(keyValue, out returnValue))
            {
                returnValue = defaultValue;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns each brace-delimited run with its braces kept: "a {Name} b {Id}" gives "{Name}"
        /// and "{Id}". The lazy .*? stops at the first closing brace, so "{a{b}" comes back whole
        /// as one item.
        /// </summary>
        public static List<string> GetColumnPropertyInsideCurlyBranckets(string value)
        {
            List<string> columnNames = new List<string>();

            Regex regex = new Regex("{(.*?)}");
            foreach (Match match in regex.Matches(value))
                columnNames.Add(match.Value);

            return columnNames;
        }

        /// <summary>
        /// Use this to parse a connection string. 
        /// Our connection strings are in the form:
        /// Data Source=server\instance;Initial Catalog=database;User ID=user;pwd=encryptedPassword
        /// </summary>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static Dictionary<string,string> GetDictionaryProperties(string connectionString)
        {
            // Keys are trimmed and lower-cased, so "User ID" and "user id" collide and the later
            // one wins. A piece without "=" is skipped. A value keeps the text after the first
            // "=": "pwd=ab=" stores "ab=".
            var result = new Dictionary<string, string>();
            // Null or empty input returns an empty dictionary.
            if (!string.IsNullOrEmpty(connectionString))
            {
                var pieces = connectionString.Split(new[] { ';' });
                foreach(var piece in pieces)
                {
                    var kvp = piece.Split(new[] { '=' }, 2);
                    if(kvp.Length > 1)
                    {
                        // The value is trimmed too, so "Data Source = srv ;" stores key "data
                        // source" with value "srv".
                        result[kvp[0].Trim().ToLower()] = kvp[1].Trim();
                    }
                }
            }
            return result;
        }

		/// <summary>
		/// Null, empty or whitespace-only input gives an empty array. Empty entries are removed but
		/// the others are not trimmed: splitting "a,,b; c;" on comma and semicolon gives "a", "b"
		/// and " c".
		/// </summary>
		public static string[] GetStringArrayBySeparators(char[] separators, string values)
		{
			string[] result = new string[0];
			if (!string.IsNullOrWhiteSpace(values))
			{
				result = values.Split(separators, StringSplitOptions.RemoveEmptyEntries);
			}
			return result;
		}

		/// <summary>
		/// A plain substring test, ordinal and case-insensitive, not a whole-word match, so "CAT"
		/// is found in "concatenate". Null or empty on either side gives false.
		/// </summary>
		public static bool IsWordInParagraph(string word, string paragraph)
		{
			if (string.IsNullOrEmpty(paragraph) || string.IsNullOrEmpty(word))
				return false;

			return paragraph.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public static bool BothAreEmptyOrNull(string word1, string word2)
		{
			return string.IsNullOrEmpty(word1) && string.IsNullOrEmpty(word2);
		}

		/// <summary>
		/// Regex.Escape makes every character of oldValue literal, but newValue is still a
		/// replacement pattern. So "$0" or "$1" inside it are substituted, and a literal $ must be
		/// written as $$. An empty oldValue matches at every position: "ab" with "" and "-" gives
		/// "-a-b-".
		/// </summary>
		public static string ReplaceInsensitive(string originalString,
            string oldValue, string newValue)
        {
            Regex regEx = new Regex(Regex.Escape(oldValue),
                        RegexOptions.IgnoreCase);
            return regEx.Replace(originalString, newValue);
        }

		/// <summary>
		/// The switch is case-sensitive, and an unlisted type or an empty value adds no detail.
		/// Example: ("SMS", "Nightly", "555") gives "SMS deliverable was not generated due to being
		/// outside the subscriber's allowed schedule for Event 'Nightly' - Number: 555".
		/// </summary>
		public static string GetDeliverableMessageLog(string deliverableType, string eventName, string value)
		{
			string result = deliverableType + " deliverable was not generated due to being outside the subscriber's allowed schedule for Event '" + eventName + "' ";
			if (!string.IsNullOrEmpty(value))
			{
				switch (deliverableType)
				{
					case "Email": result += "- Email: " + value; break;
					case "Copy": result += "- Location: " + value; break;
					case "SMS": result += "- Number: " + value; break;
					case "Webcast": result += "- Webcast Name: " + value; break;

				}

			}

			return result;
		}

        /// <summary>
        /// Runs DowngradeXml first, so a single-quoted 1.1 declaration still parses. Any exception
        /// counts as not XML, including the one raised for null content, so the method returns
        /// false rather than throwing.
        /// </summary>
        public static bool IsXml (string content)
		{
            try
            {
                content = DowngradeXml(content);
                XDocument.Parse(content);
                return true;
            }
            catch
            {
                return false;
            }
		}

        /// <summary>
        /// Returns a pair, with the JSON text in [0] and "application/json" in [1]. When
        /// contentType names neither application/xml nor text/xml, both stay empty and content is
        /// never read. A null contentType throws.
        /// </summary>
        public static string[] ConvertXmlToJson(string content, string contentType)
		{
			string[] response = new string[2] { string.Empty, string.Empty };
			if (contentType.Contains("application/xml") || contentType.Contains("text/xml"))
			{
                content = DowngradeXml(content);

                var xmlDoc = new XmlDocument();
                // A null XmlResolver keeps LoadXml from fetching external DTDs or entities that
                // the document references.
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.LoadXml(content);
                }
                catch(Exception e)
                {
                    throw e;
                }

				// Removes the <?xml ...?> declaration before serializing, so Json.NET does not
				// emit it as a "?xml" property in the JSON.
				foreach (System.Xml.XmlNode subNode in xmlDoc)
				{
					if (subNode.NodeType == XmlNodeType.XmlDeclaration)
					{
						xmlDoc.RemoveChild(subNode);
					}
				}
				response[0] = JsonConvert.SerializeXmlNode(xmlDoc);
				response[1] = "application/json";
			}
			return response;
		}
		
		/// <summary>
		/// Re-indents well-formed XML, and XDocument.ToString leaves out the declaration. Text that
		/// fails to parse, such as "not xml", is returned unchanged.
		/// </summary>
		public static string FormatXml(string xml)
		{
			try
			{
				var doc = XDocument.Parse(xml);
				return doc.ToString();

			}
			catch (Exception)
			{
				return xml;
			}
		}

        /// <summary>
        /// Rewrites only the single-quoted form version='1.1', and only when content starts with
        /// "&lt;?". A double-quoted version="1.1" or leading whitespace leaves content as is.
        /// Replace changes every occurrence in the text, not just the one in the declaration.
        /// </summary>
        private static string DowngradeXml(string content)
        {
            // this will solve issues where XDocument.Parse will not seem to respect the XmlDocument 1.1 specification when added.
            if (content.StartsWith("<?") && content.Contains("version='1.1'"))
            {
                content = content.Replace("version='1.1'", "version='1.0'");
            }
            return content;
        }

		/// <summary>
		/// DeserializeXNode wraps the JSON in an element named Root, so an object with several
		/// top-level properties still becomes one document: {"a":1,"b":2} gives
		/// &lt;Root&gt;&lt;a&gt;1&lt;/a&gt;&lt;b&gt;2&lt;/b&gt;&lt;/Root&gt;. BuildXMLDeclaration
		/// then writes the result, and invalid JSON throws.
		/// </summary>
		public static string ConvertJsonToXml(string content)
		{
			string returnString = string.Empty;
			try
			{
				returnString = BuildXMLDeclaration(JsonConvert.DeserializeXNode(content, "Root"));
			}
			catch(Exception ex)
			{
				throw ex;
			}
			return returnString;
		}
		
		private static string BuildXMLDeclaration(System.Xml.Linq.XDocument xmlContent)
		{
			// Sets a 1.0, UTF-8, standalone="no" declaration on the document before it is written
			// indented to a MemoryStream.
			System.Xml.Linq.XDeclaration xmlDec = new System.Xml.Linq.XDeclaration("1.0", "UTF-8", "no");
			xmlContent.Declaration = xmlDec;
			StringBuilder stringBuilder = new StringBuilder();
			System.Xml.XmlWriterSettings xmlWSettings = new System.Xml.XmlWriterSettings();
			// false omits the byte-order mark, so the decoded string does not begin with U+FEFF.
			xmlWSettings.Encoding = new System.Text.UTF8Encoding(false);
			xmlWSettings.ConformanceLevel = System.Xml.ConformanceLevel.Document;
			xmlWSettings.Indent = true;
			using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
			{
				// The writer is disposed before ToArray, which flushes its buffered output into
				// the stream. Reading the stream inside this block could return incomplete bytes.
				using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, xmlWSettings))
				{
					xmlContent.Save(xmlWriter);
				}
				return System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
			}

		}

		public static int GetPortFromUri(string uri)
		{
			if (uri.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("sftp://", StringComparison.OrdinalIgnoreCase))
			{
				Uri address = null;
				if (Uri.TryCreate(uri, UriKind.Absolute, out address))
				{
					if (address.Port > 0)
					{
						return address.Port;
					}
					else
					{
						if (uri.StartsWith("ftp://"))
						{
							return 21;

						}
						else
						{
							return 22;
						}
					}
				}
			}
			var regex = new Regex(@"(?:.*@)?(?<host>[^@:/]+)(:(?<port>\d+))?");
			var match = regex.Match(uri);

			if (match.Success && match.Groups["port"].Success)
			{
				return Int32.Parse(match.Groups["port"].Value);
			}

			return -1;
		}

		/// <summary>
		/// Returns the text before the first colon, so "srv:2121" gives "srv". Text without a colon
		/// comes back unchanged, and null throws.
		/// </summary>
		public static string GetHostNameFromServerName(string serverName)
		{
			if (serverName.Contains(":"))
			{
				return serverName.Split(':')[0];
			}

			return serverName;
		}
	}
}
