/*
 * Holds log file settings: path, name, rolling style and how many files may be kept.
 */
namespace MitaVel
{
    public class LoggerConfig
    {
        public string FullPath { get; set; }
        public int MaxFilesAllowed { get; set; }
        public string Name { get; set; }
        public bool MultipleFilesAllowed { get; set; }
        public string RollingStyle { get; set; }
    }
}
