using System;
using System.Configuration;

namespace KSEventPak
{
    public class Constants
    {
        public const string TargetDatabaseName = "KS_EPak";

        /// <summary>
        /// Returns null when the name is absent from the connectionStrings section, rather than
        /// throwing.
        /// </summary>
        public static string GetConnectionStringByName(string name)
        {
            // Assume failure.
            string returnValue = null;

            try
            {
                // Look for the name in the connectionStrings section.
                ConnectionStringSettings settings =
                    ConfigurationManager.ConnectionStrings[name];

                // If found, return the connection string.
                if (settings != null)
                    returnValue = settings.ConnectionString;
            }
            catch (Exception e)
            { throw e; }

            return returnValue;
        }
    }
}
