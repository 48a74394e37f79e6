// Stand-in for Rebex's file-transfer client interface (not served): what VelriNix does with an
// FTP or SFTP session once connected.
namespace Rebex.Net
{
    public interface IFtp
    {
        void Login(string userName, string password);
        bool DirectoryExists(string remotePath);
        void CreateDirectory(string remotePath);
        /// <summary>Uploads a local file (replacing a remote file of that name); returns the bytes sent.</summary>
        long PutFile(string localPath, string remotePath);
        void Disconnect();
    }
}
