/*
 * Builds web cast text by replacing brace-delimited placeholders with values from a web cast
 * record, its subscriber user and its package. It also offers a helper that inserts a background
 * colour attribute before a table cell's content. TranslateText gets the placeholder map from
 * getWebcastKeyValue and substitutes every key in one regex pass. The map expands the placeholders
 * inside the package message itself first, because a single Regex.Replace does not rescan the text
 * it inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MitaVel;
using KSContracts;
using System.Text.RegularExpressions;
using KSLogger;

namespace KSWebcast
{
    public class WebcastFormatter
    {
        #region Fields
        private IKSLogger _logger;
        private string _className = string.Empty;
        #endregion

        public WebcastFormatter()
        {
            _className = "WebcastFormatter";
            // The parameterless form obtains a logger named "Web" from the logger factory; the
            // other constructor uses one supplied by the caller.
            _logger = KSLoggerFactory.getInstance().getKSLogger("Web");
        }

        public WebcastFormatter(IKSLogger logger)
        {
            _className = "WebcastFormatter";
            _logger = logger;
        }

        public string TranslateText(string reqText, KSOutWebcast web)
        {
            string methodName = "TranslateText";
            string text = string.Empty;

            _logger.EntryMessage(_className, methodName);

            try
            {
                Dictionary<string, string> dict = getWebcastKeyValue(web);
                // Each key becomes one alternative of a single pattern, and every match is looked
                // up by its exact text. For example "Dear {SUBSCRIBER_FIRST}" becomes "Dear "
                // followed by user.First, and text with no placeholder comes back unchanged.
                text = Regex.Replace(reqText, @"(" + string.Join("|", dict.Keys.ToArray()) + ")", m => dict[m.Value]);
            }
            catch (Exception ex)
            {
                _logger.Error(_className, methodName, ex);
                // Rethrown after logging, so a caller never receives a partly translated string.
                throw;
            }

            _logger.ExitMessage(_className, methodName);
            return text;
        }

        private Dictionary<string, string> getWebcastKeyValue(KSOutWebcast web)
        {
            string methodName = "getWebcastKeyValue";
            SubscriberUser user = web.User;
            Package pack = web.WebCastPackage;
            _logger.EntryMessage(_className, methodName);
            
            // Each _COLOR key receives exactly the same text as its plain counterpart.
            Dictionary<string, string> dict = new Dictionary<string, string> { 
                {"{EVENT_SUBJECT}",         pack.Webcast_Subject}, 
                {"{EVENT_SUBJECT_COLOR}",   pack.Webcast_Subject}, 
                {"{EVENT_DESCRIPTION}",     pack.Event},
                {"{EVENT_DESCRIPTION_COLOR}",pack.Event},
                {"{EVENT_APPLICATION}",     pack.Application == null ? string.Empty : pack.Application.Name},
                {"{EVENT_APPLICATION_COLOR}",pack.Application == null ? string.Empty : pack.Application.Name},
                {"{SUBSCRIBER_NAME}",       user.Name},
                {"{SUBSCRIBER_FIRST}",      user.First}, 
                {"{SUBSCRIBER_LAST}",       user.Last}, 
                {"{SUBSCRIBER_TITLE}",      user.Title}, 
                {"{SUBSCRIBER_COMPANY}",    user.Company}, 
                {"{SUBSCRIBER_GROUP}",      user.Group}, 
                {"{SUBSCRIBER_WEBNAME}",    user.Webcast_Name1}, 
                {"{SUBSCRIBER_COMPUTERNAME}",user.ComputerName},
                {"{EVENT_DATE}",            web.CreateDate.ToString()},
                {"{EVENT_DATE_COLOR}",      web.CreateDate.ToString()},
                {"{EVENT_EXPIRE}",          web.Expiry_Date.ToString()},
                {"{EVENT_EXPIRE_COLOR}",    web.Expiry_Date.ToString()},
                {"{EVENT_REPORT_URL}",      web.WebcasterReportURL},
                {"{EVENT_FILE_URL}",        web.WebcasterFileURL}
            };
            if (string.IsNullOrEmpty(pack.Webcast_Message))
            {
                // Regex.Replace throws ArgumentNullException on null input, so a null message
                // becomes an empty string; this writes back to the package object itself.
                pack.Webcast_Message = string.Empty;
            }

            // Expanded here because TranslateText inserts {EVENT_MESSAGE} in one pass and would
            // leave any placeholder inside the inserted message untouched.
            string msg = Regex.Replace(pack.Webcast_Message, @"(" + string.Join("|", dict.Keys.ToArray()) + ")", m => dict[m.Value]);
            //Remove the keywords of HTML Tag Replacement
            msg = Regex.Replace(msg, @"{BEGIN\*HTML}", "");
            msg = Regex.Replace(msg, @"{END\*HTML}", "");

            // Added only after the message is expanded, so an {EVENT_MESSAGE} written inside the
            // message itself stays as literal text.
            dict.Add("{EVENT_MESSAGE}", msg);
            dict.Add("{EVENT_MESSAGE_COLOR}", msg);
            _logger.ExitMessage(_className, methodName);

            return dict;
        }

        //Highlight the received text message with yellow, or green, or red, etc. and return the formatted string.
        public string SetWebCastColor(string inputstr, string color, string strItem)
        {
            // Colour codes are R, Y and G. D or any other code leaves the input unchanged, as does
            // strItem being absent (IndexOf gives -1) or at position 0.
            string methodName = "SetWebCastColor";
            string outputstr = String.Empty;

            _logger.EntryMessage(_className, methodName);

            try
            {
                string strTmpout = inputstr;
                int x = inputstr.IndexOf(strItem);

                if ((x == 0) || (color == "D"))
                {
                    outputstr = strTmpout;
                    return outputstr;
                }

                bool filter = true;

                // Example: inputstr "<td>abc" and strItem "abc" give x = 4. The first pass lowers
                // x to 3, and since "<td" is present it inserts the attribute there, yielding <td
                // bgcolor="#FF0000">abc for R. Without "<td" in the input, the loop only counts x
                // down to 0 and changes nothing.
                while (x > 0 & filter)
                {
                    x = x - 1;
                    if (inputstr.Contains("<td"))
                    {
                        filter = false;

                        switch (color)
                        {
                            case "R":
                                strTmpout = inputstr.Substring(0, x) + " bgcolor=\"#FF0000\"" + inputstr.Substring(x);      //Red
                                break;
                            case "Y":
                                strTmpout = inputstr.Substring(0, x) + " bgcolor=\"#FFFF00\"" + inputstr.Substring(x);                                                          //Yellow
                                break;
                            case "G":
                                strTmpout = inputstr.Substring(0, x) + " bgcolor=\"#008000\"" + inputstr.Substring(x);                                                          //Green
                                break;
                        }
                    }
                }

                outputstr = strTmpout;

            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the method then returns an empty
                // string instead of the input.
                _logger.Error(_className, methodName, ex);
            }

            _logger.ExitMessage(_className, methodName);
            return outputstr;
        }
    }
}
