/*
 * Static pass-throughs to System.IO.Directory and System.IO.Path, plus the base-directory lookup
 * that Settings uses for its default Directory.
 */
namespace Lanrilin.Framework.ISC.Core.Configuration
{
    using System;

    public static class Directory
    {
        // Gets the application base directory. Returns without the trailing slash.
        public static string GetCurrentDirectory()
        {
            // Trimming the separator lets callers such as PluginConfiguration.Create append a
            // separator and a name without doubling it.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        public static string[] GetDirectories(string path)
        {
            return System.IO.Directory.GetDirectories(path);
        }

        public static string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }

        public static string[] GetFiles(string path, string searchPattern)
        {
            return System.IO.Directory.GetFiles(path, searchPattern);
        }

        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static void Create(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        /// <summary>
        /// A constant true; no permission check is made.
        /// </summary>
        public static bool AccessAllowed
        {
            get
            {
                return true;
            }
        }
    }
}
