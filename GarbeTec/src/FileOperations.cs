using KSEnum;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace GarbeTec
{
    public static class FileOperations
    {
        private static readonly string[] _validImageExtensions = { ".jpg", ".jpeg", ".bmp", ".gif", ".png", ".wbmp", ".svgz" };
        private static readonly string[] _validHTMLExtensions = { ".htm", ".html", ".rtf" };

        private static readonly string _tempHTMLFileName = "KS_ALT_CHT_TMP.htm";

        #region Static methods

        #region Valid extensions
        /// <summary>
        /// Get the File Extension.
        /// </summary>
        /// <param name="filePath">File path.</param>
        /// <returns>File extension.</returns>
        public static string GetFileExtension(string filePath)
        {
            return Path.GetExtension(filePath);
        }

        /// <summary>
        /// To know if the file extension is a valid image extension.
        /// </summary>
        /// <param name="ext">File extension.</param>
        /// <returns>If the file extension is a valid image extension.</returns>
        public static bool IsImageExtension(string ext)
        {
            return _validImageExtensions.Contains(ext.ToLower());
        }

        /// <summary>
        /// To know if the file extension is a valid html extension.
        /// </summary>
        /// <param name="ext">File extension.</param>
        /// <returns>If the file extension is a valid html extension.</returns>
        public static bool IsHTMLExtension(string ext)
        {
            return _validHTMLExtensions.Contains(ext.ToLower());
        }
        /// <summary>
        ///Update file name 
        /// </summary>
        /// <param name="fileName">The file name to update</param>
        /// <returns>file name updated</returns>
        public static string ProcessFiles(this string fileName)
        {
            string variable = string.Empty;
            string value = string.Empty;
            try
            {
                int startVariable = fileName.IndexOf("{") + 1;
                int endVariable = fileName.IndexOf("}", startVariable);
                if (endVariable < 0)
                {
                    return fileName;
                }
                string stringVariable = fileName.Substring(startVariable, endVariable - startVariable);
                variable = DateCalculation.TranslateDateVariable(stringVariable);

                value = stringVariable.Equals(variable) ? stringVariable : variable;
                fileName = fileName.Replace(stringVariable, value);
                fileName = fileName.Replace("{", string.Empty);
                fileName = fileName.Replace("}", string.Empty);
            }
            catch (Exception e)
            {
                throw e;
            }
            return fileName;
        }

        public static string GetHostName(string locationFile)
        {
            try
            {
                var location = KSCrypt.DecryptLocation(locationFile);
                var ftpInfo = DecryptLocation(locationFile);

                if (ftpInfo.Count() > 1)
                {
                    return ftpInfo[2];
                }
                return location;
            }
            catch (Exception)
            {
                return locationFile;
            }
        }

        public static string EncryptLocation(string location, string username, string password)
        {
            var locationPath = new StringBuilder();
            locationPath.Append(username);
            locationPath.Append(@"[@s-ftp://]");
            locationPath.Append(password);
            locationPath.Append(@"[@s-ftp://]");
            locationPath.Append(location);

            return KSCrypt.EncryptLocation(locationPath.ToString());
        }

        public static string[] DecryptLocation(string location)
        {
            var locationPath = KSCrypt.DecryptLocation(location);
            Regex regex = new Regex(string.Format(@"\{0}", "[@s-ftp://]"));
            string[] separator = regex.Split(locationPath);

            if (separator.Length < 3)
            {
                separator = DecryptOldFormat(locationPath);
            }
            return separator;
        }

        private static string[] DecryptOldFormat(string locationPath)
        {
            var arr = locationPath.Split('@');
            var userpass = arr[0].Split(':');

            return new string[] { userpass[0], userpass[1], arr[1] };
        }
        #endregion

        /// <summary>
        /// To get the filename and extension. 
        /// </summary>
        /// <param name="filepath">File path.</param>
        /// <returns>File name and Extension (EXAMPLE Accounting.zip).</returns>
        public static string GetFilename(string filepath)
        {
            return Path.GetFileName(filepath);
        }

        /// <summary>
        /// To know if a file exists.
        /// </summary>
        /// <param name="filepath">File path.</param>
        /// <returns>If file exists.</returns>
        public static bool ExistFile(string filepath)
        {
            return File.Exists(filepath);
        }

        /// <summary>
        /// To know if a Directory exists, if it doesn't exist it is created.
        /// </summary>
        /// <param name="directory">Directory path.</param>
        /// <returns>If Directory exists.</returns>
        public static bool CreateIfNotExistDirectory(string directory)
        {
            bool res = !Directory.Exists(Path.GetDirectoryName(directory));

            if (res)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(directory));
            }

            return res;
        }

        /// <summary>
        /// Validate if it is possible to exist a directory.
        /// To know it, it is compared with a physical directory.
        /// </summary>
        /// <param name="directory">Physical path.</param>
        /// <returns>If is possible exist that directory.</returns>
        public static bool ValidateDirectory(string directory)
        {
            return Path.IsPathRooted(directory);
        }

        /// <summary>
        /// Validate a directory and create it if it doesn't exist.
        /// </summary>
        /// <param name="directory">Directory path.</param>
        /// <returns>Result of the validation and creation.</returns>
        public static string ProcessDirectory(this string directory)
        {
            string content = string.Empty;
            if (ValidateDirectory(directory))
            {
                if (CreateIfNotExistDirectory(directory))
                {
                    content = "The directory " + directory + " was created.";
                }
            }
            else
            {
                content = "The directory is invalid and it could not be created.";
            }
            return content;
        }

        /// <summary>
        /// To get the content of a file as bytes.
        /// </summary>
        /// <param name="fileFullpath">Full path of the file.</param>
        /// <returns>Bytes.</returns>
        public static byte[] GetContentOfFileInBytes(string fileFullpath)
        {
            using (FileStream ouputReadFile = new FileStream(
                fileFullpath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = File.ReadAllBytes(fileFullpath);
                ouputReadFile.Read(buffer, 0, Convert.ToInt32(ouputReadFile.Length));
                ouputReadFile.Close();

                return buffer;
            }
        }

        /// <summary>
        /// To copy the content of a file from bytes to a new file for a directory.
        /// </summary>
        /// <param name="destinyFilePath">Destination directory.</param>
        /// <param name="contentInBytes">Bytes of the source file</param>
        public static void CopyContentFileInBytesToFolder(string destinyFilePath, byte[] contentInBytes)
        {
            File.WriteAllBytes(destinyFilePath, contentInBytes);
        }

        /// <summary>
        /// To get the full file path.
        /// </summary>
        /// <param name="directory">Directory.</param>
        /// <param name="filename">File name.</param>
        /// <returns>File path in the directory.</returns>
        public static string GetFullFilePath(string directory, string filename)
        {
            return Path.Combine(directory, filename);
        }

        public static string FileDirectoryExists(string fileFullpath)
        {
            string content = string.Empty;
            string directory = StringUtility.GetFolderWithBackslash(Path.GetDirectoryName(fileFullpath));
            if (ValidateDirectory(directory))
            {
                if (!Directory.Exists(Path.GetDirectoryName(directory)))
                {
                    content = "The directory " + directory + " doesn't exist.";
                }
            }
            else
            {
                content = "The directory is invalid.";
            }
            return content;
        }

        public static void WriteFlatFile(string fileFullpath, string content)
        {
            File.WriteAllText(fileFullpath, content);
        }

        public static string ReadFlatFile(string fileFullpath)
        {
            return File.ReadAllText(fileFullpath);
        }

        public static Tuple<string, string> GetPath(string serverNameOriginal)
        {
            var arrayPath = serverNameOriginal.Split('/');

            return Tuple.Create(arrayPath.First(), String.Join("/", arrayPath.Skip(1)));
        }
        #endregion
    }
}
