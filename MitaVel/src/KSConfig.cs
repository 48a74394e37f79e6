/*
 * Collects operating system and host facts from System.Environment into one shared KSConfig
 * instance. GetSystemInformation overwrites the properties of that static object on each call and
 * returns it. All callers therefore hold the same object and see the values from the most recent
 * call.
 */
using System;

namespace MitaVel
{
    /// <summary>
    /// This calss is for getting system info, it is also deprecated.
    /// </summary>
    public class KSConfig
    {
        /// <summary>
        /// Several properties repeat one source: ServerName and OSComputerName both take
        /// MachineName, and VersionBuild and OSBuild both take the build number. OSVersion joins
        /// the parts as Major.Minor (Build), so major 6, minor 1 and build 7601 give "6.1 (7601)".
        /// OSCombo is the machine name and user name joined by a colon.
        /// </summary>
        public static KSConfig GetSystemInformation()
        {
            try
            {
                _ksconfig.MajorVersion = System.Environment.OSVersion.Version.Major.ToString();
                _ksconfig.MinorVersion = System.Environment.OSVersion.Version.Minor.ToString();
                _ksconfig.OSBuild = System.Environment.OSVersion.Version.Build.ToString();
                _ksconfig.OSCombo = System.Environment.MachineName + ":" + System.Environment.UserName;
                _ksconfig.OSCompanyName = System.Environment.UserDomainName;
                _ksconfig.OSComputerName = System.Environment.MachineName;
                _ksconfig.OSUserName = System.Environment.UserName;
                _ksconfig.OSVersion = System.Environment.OSVersion.Version.Major + "." + System.Environment.OSVersion.Version.Minor + " (" + System.Environment.OSVersion.Version.Build + ")";
                _ksconfig.OSWindowsDir = System.Environment.SystemDirectory;
                _ksconfig.OSWindowsType = System.Environment.OSVersion.Platform.ToString();
                _ksconfig.ServerName = System.Environment.MachineName;
                _ksconfig.VersionBuild = System.Environment.OSVersion.Version.Build.ToString();
            }
            catch (Exception ex)
            {
                // The caller gets the exception instead of a result, but fields set before the
                // failure remain on the shared instance.
                throw ex;
            }
            return _ksconfig;
        }
        /// <summary>
        /// Created once when the type is first used and reused by every call to
        /// GetSystemInformation.
        /// </summary>
        private static KSConfig _ksconfig = new KSConfig();
        public string OSVersion { get; set; }
        public string ServerName { get; set; }
        public string MinorVersion { get; set; }
        public string MajorVersion { get; set; }
        public string VersionBuild { get; set; }
        public string OSComputerName { get; set; }
        public string OSCompanyName { get; set; }
        public string OSBuild { get; set; }
        public string OSUserName { get; set; }
        public string OSCombo { get; set; }
        public string OSWindowsDir { get; set; }
        public string OSWindowsType { get; set; }

    }
}
