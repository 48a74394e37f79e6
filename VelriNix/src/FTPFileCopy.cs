/*
 * Supplies the plain FTP connection for NetworkFileCopy, which does the login, directory creation
 * and upload; this class only opens a Rebex Ftp connection.
 */
using System;

using Rebex.Net;
using KSLogger;

namespace VelriNix
{
    public class FTPFileCopy : NetworkFileCopy
    {
        public FTPFileCopy() : base() { }

        protected override string getPathPrefix()
        {
            return "ftp://";
        }

        protected override IFtp getFTPObject(String serverName)
        {
            Ftp ftp = new Ftp();
            ftp.Connect(serverName);
            
            return ftp;
        }

        protected override IFtp getFTPObject(String serverName, int serverPort)
        {
            Ftp ftp = new Ftp();
            // -1 stands for no port given, and it is replaced by the standard FTP port 21.
            if (serverPort == -1)
            {
                serverPort = 21;
            }
            ftp.Connect(serverName, serverPort);

            return ftp;
        }
        
    }
}
