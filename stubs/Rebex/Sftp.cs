// Stand-in for Rebex's SFTP client (not served): SFTP through SSH.NET. Connect takes the server;
// SSH.NET opens the session together with the login, so the session starts in Login.
using System;
using System.IO;
using Renci.SshNet;

namespace Rebex.Net
{
    public class Sftp : IFtp, IDisposable
    {
        private string _serverName;
        private int _port = 22;
        private SftpClient _client;

        public void Connect(string serverName)
        {
            Connect(serverName, 22);
        }

        public void Connect(string serverName, int serverPort)
        {
            _serverName = serverName;
            _port = serverPort;
        }

        public void Login(string userName, string password)
        {
            if (_serverName == null) throw new InvalidOperationException("Not connected to any SFTP server.");
            _client = new SftpClient(_serverName, _port, userName, password);
            _client.Connect();
        }

        public bool DirectoryExists(string remotePath)
        {
            return Client.Exists(remotePath) && Client.GetAttributes(remotePath).IsDirectory;
        }

        public void CreateDirectory(string remotePath)
        {
            Client.CreateDirectory(remotePath);
        }

        public long PutFile(string localPath, string remotePath)
        {
            using (var stream = File.OpenRead(localPath))
            {
                Client.UploadFile(stream, remotePath, true);
                // The stream's length, not the count of bytes sent that Rebex's PutFile returns.
                return stream.Length;
            }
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

        private SftpClient Client
        {
            get
            {
                if (_client == null) throw new InvalidOperationException("Not logged in to the SFTP server.");
                return _client;
            }
        }
    }
}
