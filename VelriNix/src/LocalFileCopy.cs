using System.IO;
using MitaVel;

namespace VelriNix
{
    /// <summary>
    /// Copies a file into a folder reachable through the file system (a local or UNC path). The
    /// copy's Location is that folder, stored as plain text; it is created when absent.
    /// </summary>
    public class LocalFileCopy : IFileCopy
    {
        bool IFileCopy.CopyFile(string sourceLocation, CopyFile file)
        {
            // An empty location reports failure without copying, like an empty network server.
            if (string.IsNullOrWhiteSpace(file.Location))
                return false;

            string folder = file.Location.Trim();
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Without Overwrite an existing file of the same name makes File.Copy throw; the
            // caller records the exception's message as the copy's description.
            File.Copy(sourceLocation, Path.Combine(folder, Path.GetFileName(sourceLocation)), file.Overwrite);
            return true;
        }
    }
}
