using System;
using System.IO;

namespace KSServiceUtility
{
    public static class GarbeTecWrapper
    {
        #region METHODS

        /// <summary>
        /// to save all logs to a physical file
        /// </summary>
        public static void WriteToFile(string text)
        {
            try
            {
                // Opens in append mode; the folder must already exist or the constructor throws.
                using (StreamWriter w = new StreamWriter(@"C://Temp//Log//ServiceLog.txt", true))
                {
                    // Any "{0}" in the text receives the timestamp
                    // and any other brace in it is written as it is.
                    w.WriteLine((text ?? string.Empty).Replace("{0}", DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt")));
                    w.Close();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
