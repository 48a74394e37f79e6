/*
 * Copies company, product and build settings from appSettings into process KS_ environment
 * variables, and adds the local time zone's standard name.
 */
using System;
using System.Configuration;

namespace GarbeTec
{
    public class KSEnvironment
    {
        public static void SetVariables()
        {
            // A missing appSettings key gives null, and setting a variable to null removes it from
            // the process.
            Environment.SetEnvironmentVariable("KS_COMPANY", ConfigurationManager.AppSettings["CompanyName"]);
            Environment.SetEnvironmentVariable("KS_PRODUCT", ConfigurationManager.AppSettings["ProductName"]);
            Environment.SetEnvironmentVariable("KS_VERSION", ConfigurationManager.AppSettings["Version"]);
            Environment.SetEnvironmentVariable("KS_COMMIT", ConfigurationManager.AppSettings["ShortCommit"]);
            Environment.SetEnvironmentVariable("KS_BUILD_NUMBER", ConfigurationManager.AppSettings["BuildNumber"]);
            Environment.SetEnvironmentVariable("KS_TIME_ZONE", TimeZoneInfo.Local.StandardName);
        }
    }
}
