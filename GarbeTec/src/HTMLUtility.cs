/*
 * Converts HTML email templates between two forms of repeat markers and checks them for operator
 * tokens. The add direction puts each tag on its own line and turns the brace markers around table
 * rows into comments inside a highlighted ks-repeat tbody, adding a style rule for it. The replace
 * direction undoes those exact strings. The remaining methods check marker pairing, wrap text in
 * HTML markers and detect trailing column symbols.
 */
using System.Text.RegularExpressions;
using System;
using System.Linq;

namespace GarbeTec
{
    public class HTMLUtility
    {
        private const string STYLE = " .ks-repeat {background-color: #FFFF66;} ";
        private const string CUSTOM_BEGIN = "<!--BEGIN*REPEAT-->";
        private const string CUSTOM_END = "<!--END*REPEAT-->";
        private const string TBODY_TAG = "<tbody class=\"ks-repeat\">";
        private const string BEGIN_REPEAT = "{BEGIN*REPEAT}";
        private const string END_REPEAT = "{END*REPEAT}";
        private const string CLOSE_TBODY_TAG = "</tbody>";
        private const string STYLE_TAG = "<style>";
        private const string TR_TAG = "<tr";
        private const string CLOSE_TR_TAG = "</tr>";
        private const string CUSTOM_CLASS = "ks-repeat";
        private const string CLOSE_STYLE_TAG = "</style>";
        private const string BEGIN_HTML = "{BEGIN*HTML}";
        private const string END_HTML = "{END*HTML}";
        /// <summary>
        /// Matches any brace token that starts with BEGIN*REPEAT or END*REPEAT and runs to the
        /// first closing brace, so variants such as {BEGIN*REPEAT x} are found and then rejected as
        /// inexact.
        /// </summary>
        private static Regex _regex = new Regex(@"{(BEGIN\*REPEAT|END\*REPEAT)(.*?)}");
        private const string BEGIN_END_PATTERN = @"{(BEGIN\*REPEAT|END\*REPEAT)(.*?)}";

        public static string UpdateMessageToReplaceCustomTags(string message)
        {
            // Splitting on single spaces leaves empty tokens for runs of spaces; these do not
            // shift previousValue and currentValue, so the pair tracks the last two non-empty
            // tokens.
            var splittedMessage = message.Split(' ');
            var currentValue = string.Empty;
            var previousValue = string.Empty;
            for (var i = 0; i < splittedMessage.Count(); i++)
            {
                previousValue = i > 0 && !string.IsNullOrEmpty(splittedMessage[i]) ? currentValue : previousValue;
                currentValue = (!string.IsNullOrEmpty(splittedMessage[i])) ? splittedMessage[i] : currentValue;

                // A closing tbody is blanked only when it is its own token directly after a
                // standalone end comment token.
                if (previousValue == CUSTOM_END && currentValue == CLOSE_TBODY_TAG)
                    splittedMessage[i] = string.Empty;
            }

            message = string.Join(" ", splittedMessage);
            message = message.Replace(STYLE, " ");
            message = message.Replace(CUSTOM_BEGIN, BEGIN_REPEAT);
            message = message.Replace(CUSTOM_END, END_REPEAT);
            message = message.Replace(TBODY_TAG, " ");

            return message;
        }

        public static string AddHtmlTags(string message)
        {
            message = message.Replace(BEGIN_HTML, " {BEGIN*HTML} ");
            message = message.Replace(END_HTML, " {END*HTML} ");

            // Only a message without a begin marker is wrapped, e.g. "Hi" becomes
            // "{BEGIN*HTML}Hi{END*HTML}"; one that already has a marker keeps only the padding.
            if (!string.IsNullOrEmpty(message) && !message.Contains(BEGIN_HTML))
            {
                if (!message.Split(' ')[0].Contains(BEGIN_HTML))
                {
                    message = message.Insert(0, BEGIN_HTML);

                    message = message.Insert(message.Length, END_HTML);
                }
            }

            return message;
        }

        public static string UpdateMessageToAddCustomRepeatTags(string message)
        {
            message = message.Replace(BEGIN_REPEAT, "{BEGIN*REPEAT}\n");
            message = message.Replace(END_REPEAT, "{END*REPEAT}\n");

            // A message with no tag followed by a newline is treated as one line: whitespace runs
            // collapse to single spaces, and the trim also drops the newlines just added after the
            // markers. A newline then goes before each '<', so each tag starts a line.
            if(!message.Contains(">\n")){
                
                string[] messageToVerify = message.Split(' ');
                string newMessage = string.Empty;

                foreach (string word in messageToVerify)
                {
                    string innerWord = word.Trim();
                    if (!string.IsNullOrEmpty(innerWord))
                        newMessage = newMessage + innerWord + " ";
                }
                message = System.Text.RegularExpressions.Regex.Replace(newMessage, @"<", "\n<"); 
            }

            // For "{BEGIN*REPEAT} <tr><td>{x}</td></tr> {END*REPEAT}" the lines become
            // "{BEGIN*REPEAT} ", "<tr>", "<td>{x}", "</td>" and "</tr> {END*REPEAT} ". At "<tr>"
            // the first line gets the tbody and the begin comment. The last line holds both </tr>
            // and the marker, so its marker becomes the end comment plus </tbody>.
            var splittedMessage = message.Split('\n');
            var currentValue = string.Empty;
            var previousValue = string.Empty;
            var beginRepeat = 0;
            var endRepeat = 0;

            bool first = false;

            for (var i = 0; i < splittedMessage.Count(); i++)
            {
                previousValue = i > 0 && !string.IsNullOrEmpty(splittedMessage[i]) && !string.IsNullOrWhiteSpace(splittedMessage[i]) ? currentValue : previousValue;
                currentValue = (!string.IsNullOrEmpty(splittedMessage[i]) && !string.IsNullOrWhiteSpace(splittedMessage[i])) ? splittedMessage[i] : currentValue;

                // The latest line holding each marker is remembered, so the replacement lands on
                // that line even when blank lines follow it.
                if (splittedMessage[i].Contains(BEGIN_REPEAT))
                    beginRepeat = i;

                if (previousValue.Contains(BEGIN_REPEAT) && currentValue.Contains(TR_TAG))
                    splittedMessage[beginRepeat] = replaceText(splittedMessage, beginRepeat, BEGIN_REPEAT, "<tbody class=\"ks-repeat\"><!--BEGIN*REPEAT-->", BEGIN_REPEAT.Length);

                if (splittedMessage[i].Contains(END_REPEAT))
                    endRepeat = i;

                if (previousValue.Contains(CLOSE_TR_TAG) && currentValue.Contains(END_REPEAT))
                    splittedMessage[endRepeat] = replaceText(splittedMessage, endRepeat, END_REPEAT, "<!--END*REPEAT--></tbody>", END_REPEAT.Length);
                else if (currentValue.Contains(CLOSE_TR_TAG) && currentValue.Contains(END_REPEAT))
                    splittedMessage[endRepeat] = replaceText(splittedMessage, endRepeat, END_REPEAT, "<!--END*REPEAT--></tbody>", END_REPEAT.Length);

                // Only the first <style> line receives the rule, and only if the message lacks it.
                // Otherwise, once a ks-repeat class exists, the rule is prepended after the join
                // in its own style block.
                if (splittedMessage[i].Contains(STYLE_TAG) && !first && !message.Contains(STYLE))
                {
                    splittedMessage[i] = replaceText(splittedMessage, i, STYLE_TAG, STYLE, 0);
                    first = true;
                }
            }

            message = string.Join("\n", splittedMessage);

            if (message.Contains(CUSTOM_CLASS) && !message.Contains(STYLE))
                message = message.Insert(0, "<style> .ks-repeat {background-color: #FFFF66;} </style>");

            return message;
        }

        /// <summary>
        /// Edits the array slot in place and returns it. With end zero it inserts after the match,
        /// offset by the length of &lt;style&gt;, the only value passed with zero. Otherwise it
        /// removes end characters at the match and inserts there. A line without the match stays
        /// unchanged.
        /// </summary>
        private static string replaceText(string[] splitedMessage, int position, string valueToFind, string valueToAdd, int end)
        {
            int index = splitedMessage[position].IndexOf(valueToFind);
            if (index != -1 && end == 0)
                splitedMessage[position] = splitedMessage[position].Insert(index + STYLE_TAG.Length, valueToAdd);
            else if (index != -1 && end != 0)
            {
                splitedMessage[position] = splitedMessage[position].Remove(index, end).Insert(index, valueToAdd);
            }

            return splitedMessage[position];
        }

        public static bool IsAValidMessage(string message)
        {
            if (message == null)
                return true;

            var matches = _regex.Matches(message);

            // Markers must alternate exactly begin, end: for example begin, begin, end, end passes
            // the even-count test but fails at index 1.
            if ((matches.Count % 2) != 0)
                return false;

            for (var j = 0; j < matches.Count; j++)
            {
                if ((j % 2) == 0)
                {
                    if (matches[j].Value != BEGIN_REPEAT)
                        return false;
                }
                else if (matches[j].Value != END_REPEAT)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsColumnWithOperator(string tokenWithoutBrackets, bool isHTMLformat)
        {
            // Only HTML-format tokens can carry one of these eight trailing symbols; for other
            // formats both methods return false.
            var hasColumnOperator = false;
            if (isHTMLformat)
            {
                char lastChar = tokenWithoutBrackets[tokenWithoutBrackets.Length - 1];
                hasColumnOperator = lastChar.Equals('$')
                        || lastChar.Equals('#')
                        || lastChar.Equals('%')
                        || lastChar.Equals('!')
                        || lastChar.Equals('~')
                        || lastChar.Equals('+')
                        || lastChar.Equals('&')
                        || lastChar.Equals('*');
            }
            return hasColumnOperator;
        }

        public static bool ContainsOperator(string message, bool isHTMLformat)
        {
            var hasColumnOperator = false;
            if (isHTMLformat)
            {
                hasColumnOperator = message.Contains("$}")
                        || message.Contains("#}")
                        || message.Contains("%}")
                        || message.Contains("!}")
                        || message.Contains("~}")
                        || message.Contains("+}")
                        || message.Contains("&}")
                        || message.Contains("*}");
            }

            return hasColumnOperator;
        }
    }
}
