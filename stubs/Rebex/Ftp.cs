// Stand-in for Rebex's FTP client (not served): plain FTP through FluentFTP. Connect takes the
// server; FluentFTP opens the control connection together with the login, so the session
// starts in Login.
using System;
using System.IO;
using System.Net;
using FluentFTP;

namespace Rebex.Net
{
    public class Ftp : IFtp, IDisposable
    {
        private string _serverName;
        private int _port = 21;
        private FtpClient _client;

        public void Connect(string serverName)
        {
            Connect(serverName, 21);
        }

        public void Connect(string serverName, int serverPort)
        {
            _serverName = serverName;
            _port = serverPort;
        }

        public void Login(string userName, string password)
        {
            if (_serverName == null) throw new InvalidOperationException("Not connected to any FTP server.");
            _client = new FtpClient(_serverName, new NetworkCredential(userName, password), _port);
            _client.Connect();
        }

        public bool DirectoryExists(string remotePath)
        {
            return Client.DirectoryExists(remotePath);
        }

        public void CreateDirectory(string remotePath)
        {
            Client.CreateDirectory(remotePath);
        }

        public long PutFile(string localPath, string remotePath)
        {
            var status = Client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, false);
            if (status == FtpStatus.Failed) throw new IOException("Upload of '" + localPath + "' to '" + remotePath + "' failed.");
            // Rebex returns the number of bytes transferred; this gives the local file's length
            // instead.
            return new FileInfo(localPath).Length;
        }

        public void Disconnect()
        {
            if (_client != null && _client.IsConnected) _client.Disconnect();
            Dispose();
        }

        public void Dispose()
        {
            if (_client != null) _client.Dispose();
            _client = null;
        }

        private FtpClient Client
        {
            get
            {
                if (_client == null) throw new InvalidOperationException("Not logged in to the FTP server.");
                return _client;
            }
        }
    }
}
