/*
 * Supplies the SFTP connection for NetworkFileCopy, which does the login, directory creation and
 * upload; this class only opens a Rebex Sftp connection.
 */
using System;

using KSLogger;
using Rebex;
using Rebex.Net;

namespace VelriNix
{
    public class SFTPFileCopy : NetworkFileCopy
    {
        public SFTPFileCopy() : base()
        { }

        protected override string getPathPrefix()
        {
            return "sftp://";
        }

        protected override IFtp getFTPObject(String serverName)
        {
            Sftp sftp = new Sftp();
            sftp.Connect(serverName);

            return sftp;
        }

        protected override IFtp getFTPObject(String serverName, int serverPort)
        {
            Sftp sftp = new Sftp();
            // -1 stands for no port given, and it is replaced by the standard SFTP port 22.
            if (serverPort == -1)
            {
                serverPort = 22;
            }
            sftp.Connect(serverName, serverPort);

            return sftp;
        }
       
    }
}
