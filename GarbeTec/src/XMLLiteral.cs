/*
 * Holds the five characters XML treats specially, as strings, alongside the predefined entity each
 * one is written as inside XML text.
 */
using KSEnum;

namespace GarbeTec
{
    public class XMLLiteralEnum
    {
        public const string Ampersand = "&";
        public const string Less = "<";
        public const string Greater = ">";
        public const string Quote = "\"";
        public const string SingleQuote = "\'";
    }

    /// <summary>
    /// Listed in the same order as XMLLiteralEnum, so each entity here escapes the literal at the
    /// same position there.
    /// </summary>
    public class XMLEntitiesEnum
    {
        public const string Amp = "&amp;";
        public const string Lt = "&lt;";
        public const string Gt = "&gt;";
        public const string Quot = "&quot;";
        public const string Apos = "&apos;";
    }
}
