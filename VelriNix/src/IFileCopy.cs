using System.Linq;
using KSLogger;
using MitaVel;

namespace VelriNix
{
    /// <summary>
    /// Interface to copy a file from source to a destination
    /// </summary>
    public interface IFileCopy
    {
        /// <summary>
        /// To copy a file from source to destination
        /// </summary>
        /// <param name="sourceLocation">Souce location that the file resides in</param>
        /// <param name="file">The database file definition object that contains all logic to construct the file based on the definition. For e.g. delete, Rename, Filename and Name formats</param>
        /// <returns>true/false based on whether the copy was successful or not</returns>
        bool CopyFile(string sourceLocation, CopyFile file);
    }
}
