/*
 * Returns the CSS text between the first style opening tag and the next closing tag in an email
 * message. A message with no opening tag, or with no closing tag after it, gives an empty string.
 */
using System;
using System.Text.RegularExpressions;

namespace GarbeTec
{
    public class OutputStyle
    {
        public static string BuildOutputStyle(string emailMessage)
        {
            string openStyle = "<style>";
            string outputStyle = string.Empty;
            if (emailMessage.Contains(openStyle))
            {
                int indexOpenStyle = emailMessage.IndexOf(openStyle) + openStyle.Length;
                // The opening tag is matched case-sensitively, but the closing tag is found
                // case-insensitively after it.
                int indexCloseStyle = emailMessage.IndexOf(("</style>"), indexOpenStyle, StringComparison.OrdinalIgnoreCase);

                if (indexCloseStyle >= 0)
                    outputStyle = (emailMessage.Substring(indexOpenStyle, indexCloseStyle - indexOpenStyle));
            }
            else if (Regex.IsMatch(emailMessage, "(^|\\W)<style(\\W|$)", RegexOptions.IgnoreCase))
            {
                // Used when there is no exact lowercase "<style>", e.g. "<STYLE type='x'>". The
                // match index plus the length of the first group lands on '<', and the content
                // starts after the next '>'.
                string pattern = "(^|\\W)<style(\\W|$)";
                int position = 0;
                Match styleMatch = Regex.Match(emailMessage, pattern, RegexOptions.IgnoreCase);
                int indexFrom = styleMatch.Index + styleMatch.Groups[1].Length;
                for (int i = indexFrom; i < emailMessage.Length; i++)
                {
                    if (emailMessage[i].ToString() == ">")
                    {
                        position = i + 1;
                        break;
                    }
                }

                int indexCloseStyle = emailMessage.IndexOf(("</style>"), position, StringComparison.OrdinalIgnoreCase);
                if (indexCloseStyle >= 0)
                    outputStyle = (emailMessage.Substring(position, indexCloseStyle - position));
            }

            return outputStyle;
        }
    }
}
