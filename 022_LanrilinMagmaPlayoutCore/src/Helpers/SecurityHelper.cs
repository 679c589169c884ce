/*
 * Checks relative path names against character whitelists and rejected patterns; the Assert
 * variants return the path unchanged or throw SecurityException.
 */
namespace Lanrilin.Magma.Playout.Core.Helpers {
    using System.Security;
    using System;
    using System.IO;

    public class SecurityHelper {
        /// <summary>
        /// Accepts only letters, digits, underscore, hyphen and space, so no separators or dots; an
        /// empty string passes.
        /// </summary>
        static public bool IsPathNameFullySafe(string path) {
            foreach (char c in path) {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-' && c != ' ')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Example: sub\file.txt passes, while a rooted path, a leading or doubled backslash, .., a
        /// colon or a forward slash fails.
        /// </summary>
        static public bool IsPathNameSafe(string path) {
            if (Path.IsPathRooted(path))
                return false;
            if (path.Contains(":"))
                return false;
            if (path.Contains(@"\\"))
                return false;
            if (path.Contains(@".."))
                return false;
            if (path.StartsWith(@"\"))
                return false;
            foreach (char c in path) {
                if (!char.IsLetterOrDigit(c) && c != '.' && c != '\\' && c != '_' && c != '-')
                    return false;
            }
            return true;
        }

        static public string AssertPathNameFullySafe(string path) {
            if (!IsPathNameFullySafe(path))
                Throw("Path considered insecure: {0}", path);
            return path;
        }

        static public string AssertPathNameSafe(string path) {
            if (!IsPathNameSafe(path))
                Throw("Path considered insecure: {0}", path);
            return path;
        }

        /// <summary>
        /// Declared to return string so it can sit in expressions, but it always throws.
        /// </summary>
        static public string Throw(string messageformat, params object[] pars) {
            throw new SecurityException(string.Format(messageformat, pars));
        }
    }
}
