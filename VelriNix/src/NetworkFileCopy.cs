/*
 * Uploads a source file to an FTP or SFTP destination, with the protocol chosen by a subclass.
 * CopyFile decrypts the record's Location into credentials and a server string and splits that
 * string into host, directory and folder name. It then asks the subclass for a connected IFtp
 * through getFTPObject, logs in, creates the remote folder if needed and uploads the file under
 * its source name.
 */
using System;

using KSLogger;
using Rebex.Net;
using System.IO;
using System.Text.RegularExpressions;
using MitaVel;
using GarbeTec;

namespace VelriNix
{
    public abstract class NetworkFileCopy : IFileCopy
    {
        /// <summary>
        /// Named "Copy" logger, fetched from the factory for each instance.
        /// </summary>
        protected KSLogger.KSLogger logger = KSLoggerFactory.getInstance().getKSLogger("Copy");
        private readonly string _className;

        public NetworkFileCopy()
        {
            // Uses the concrete subclass name, so log lines show FTPFileCopy or SFTPFileCopy.
            _className = this.GetType().Name;
        }

        bool IFileCopy.CopyFile(string sourceLocation, CopyFile file)
        {
            const string methodName = "CopyFile";
            // The decrypted tokens are read by position: user name, password, then server string.
            string[] tokens = FileOperations.DecryptLocation(file.Location);
            string userName = tokens[0], password = tokens[1],serverNameOriginal = tokens[2];

            if (string.IsNullOrWhiteSpace(serverNameOriginal)) 
                return false;

            string prefix = string.Empty; 
            string serverName = string.Empty; 
            string directory = string.Empty;
            string fileName = string.Empty;

            if (StringUtility.HasFtpFormat(serverNameOriginal) || StringUtility.HasSFtpFormat(serverNameOriginal))
            {
                // If the pattern matches more than once, the groups of the last match win.
                foreach (Match m in StringUtility.GetPartsOfHostName(serverNameOriginal))
                {
                    prefix = m.Groups[1].Value;
                    serverName = m.Groups[2].Value;
                    directory = m.Groups[4].Value;
                    fileName = m.Groups[5].Value;
                }
            }
            else
            {
                // A server string without an ftp or sftp format is split by FileOperations.GetPath
                // into host and folder name, and the directory is fixed to "/".
                Tuple<string, string> filenameDir = FileOperations.GetPath(serverNameOriginal);
                serverName = filenameDir.Item1;
                directory = "/";
                fileName = filenameDir.Item2;
            }

            // The remote file keeps only the source file's name, without its local folders.
            string destinationFile = Path.GetFileName(sourceLocation);
            int port = StringUtility.GetPortFromUri(serverNameOriginal);
            serverName = StringUtility.GetHostNameFromServerName(serverName);

            logger.Debug(_className, methodName,
                        "serverNameOriginal: " + serverNameOriginal + " | userName: " + userName +
                        " | serverName: " + serverName + " | port: " + port.ToString() +
                        " | directory: " + fileName);

            // The subclasses replace a port of -1 with their protocol's default port.
            IFtp ftp = getFTPObject(serverName, port);
            ftp.Login(userName, password);
            // When the directory holds a slash, directory plus folder name is created if missing,
            // and the file is uploaded inside it.
            if (directory.IndexOf("/") != -1)
            {
                string remoteLocation = (directory + fileName);
                if (!ftp.DirectoryExists(remoteLocation))
                {
                    ftp.CreateDirectory(remoteLocation);
                }
                destinationFile = string.Format("{0}/{1}", remoteLocation, destinationFile);
            }
            
            // Rebex errors are not caught here, so true is returned only when the upload
            // completed; a failure surfaces as an exception to the caller.
            long bytesTransferred = ftp.PutFile(sourceLocation, destinationFile);
            logger.Debug(_className, methodName, "File transfer successful. Bytes transferred: " + bytesTransferred.ToString());

            ftp.Disconnect();
            return true;
        }

        protected abstract string getPathPrefix();

        protected abstract Rebex.Net.IFtp getFTPObject(String serverName);

        protected abstract Rebex.Net.IFtp getFTPObject(String serverName, int serverPort);
    }
}
