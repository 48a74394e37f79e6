/*
 * Shared string constants: brace delimiters for placeholders, markers bounding a repeated template
 * section, a list separator and a settings key name.
 */
namespace KSWebcast
{
    public class WebcasterConstants
    {
        public const string LEFTSEPARATOR = "{";
        public const string RIGHTSEPARATOR = "}";
        public const string REPEATBEGIN = "{BEGIN*REPEAT}";
        public const string REPEATEND = "{END*REPEAT}";
        public const string LISTSEPARATOR = " ";                
        internal static readonly string REBEX_KEY = "RebexLicenceKey";        
    }
}
