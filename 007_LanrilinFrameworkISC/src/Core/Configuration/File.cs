using System;
using System.IO;
namespace Lanrilin.Framework.ISC.Core.Configuration
{
    /// <summary>
    /// Extended File utility.
    /// </summary>
    public static class File
    {
        /// <summary>
        /// Open the text file specified, read all and return it
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>File content</returns>
        public static string ReadAllText(string fileName)
        {
            return System.IO.File.ReadAllText(fileName);
        }
        /// <summary>
        /// Determines whether the specified file exists.
        /// </summary>
        /// <param name="fileName">The file to check.</param>
        /// <returns>
        ///   <c>true</c> if the caller has the required permissions and path contains
        /// the name of an existing file; otherwise, <c>false</c>. This method also
        /// returns false if <paramref name="fileName"/> is null, an invalid path, or a
        /// zero-length string. If the caller does not have sufficient permissions to
        /// read the specified file, no exception is thrown and the method returns false
        /// regardless of the existence of <paramref name="fileName"/>.
        /// </returns>
        public static bool Exists(string fileName)
        {
            return System.IO.File.Exists(fileName);
        }

        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="fileName">The name of the file to be deleted. Wildcard characters are not supported.
        /// </param>
        public static void Delete(string fileName)
        {
            System.IO.File.Delete(fileName);
        }
        /// <summary>
        /// Returns the absolute path for the specified path string.
        /// </summary>
        /// <param name="fileName">The file or directory for which to obtain absolute
        ///   path information.</param>
        /// <returns>
        /// The fully qualified location of path, such as "C:\MyFile.txt".
        /// </returns>
        public static string GetFullPath(string fileName)
        {
            return Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Gets the creation date and time of a specific file.
        /// </summary>
        /// <param name="fileName">The file for which to get create date and time</param>
        /// <returns>
        /// The creation date and time of the specified file.
        /// </returns>
        public static DateTime GetCreationTime(string fileName)
        {
            return System.IO.File.GetCreationTime(fileName);
        }
    }
}
