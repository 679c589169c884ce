/*
 * Process-wide defaults for configuration file names, directories, fixed parameter names and
 * constants. The file and directory names can be changed only while IsLoaded is false.
 * Application.Initialize sets that flag and Application.Release clears it, so these paths must be
 * set before loading and become writable again only after release.
 */
namespace Lanrilin.Framework.ISC.Core.Configuration
{
    using System;

    public static class Settings
    {
        private static string _configurationFilename;
        private static string _applicationFilename;
        private static string _directory;
        private static string _pluginsDirectoryName;
        private static string _repositoryDirectoryName;
        
        /// <summary>
        /// The base directory comes from Configuration.Directory without a trailing separator; the
        /// file and subdirectory names are bare names.
        /// </summary>
        static Settings()
        {
            _configurationFilename = @"isc-config.xml";
            _applicationFilename = @"app-config.xml";
            _directory = Configuration.Directory.GetCurrentDirectory();
            _pluginsDirectoryName = "Plugins";
            _repositoryDirectoryName = "Repository";
            DynamicLoadEnabled = true;
        }
        
        /// <summary>
        /// Each of the name getters below returns a fixed string.
        /// </summary>
        public static string DomainParameter
        {
            get { return "Domain"; }
        }

        public static string MachineNameParameter
        {
            get { return "MachineName"; }
        }

        public static string ProcessIdParameter
        {
            get { return "ProcessId"; }
        }

        public static string SharedCommandActiveTime
        { 
            get { return "SharedCommandActiveTime"; } 
        }

        public static string OwnerParameter
        {
            get { return "Owner"; }
        }

        public static string StorageDefaultType
        {
            get { return "memory"; }
        }

        public static string ThreadingDefaltFamily { get { return "Default"; } }

        public static string ThreadingInternalFamilyExtention { get { return ".Internal"; } }

        public static int SyncronizerDefaultTimeout { get { return 5000; } }
        
        /// <summary>
        /// Unlike the path properties, this has no IsLoaded guard and can change at any time.
        /// </summary>
        public static bool DynamicLoadEnabled { get; set; }

        public static int TCPServerSockMaxBacklog
        {
            get { return -1; }
        }

        /// <summary>
        /// Only code in this assembly can set it: Application.Initialize sets it after loading, and
        /// Release clears it.
        /// </summary>
        public static bool IsLoaded { get; internal set; }

        public static string ConfigurationFilename
        {
            get
            {
                return _configurationFilename;
            }

            set
            {
                // Throws InvalidOperationException once IsLoaded is true. The same guard protects
                // ApplicationFilename, Directory, PluginsDirectoryName and
                // RepositoryDirectoryName.
                if (IsLoaded)
                    throw new InvalidOperationException("Configuration has already been loaded");

                _configurationFilename = value;
            }
        }

        public static string ApplicationFilename
        {
            get
            {
                return _applicationFilename;
            }

            set
            {
                if (IsLoaded)
                    throw new InvalidOperationException("Application has already been loaded");

                _applicationFilename = value;
            }
        }

        public static string Directory
        {
            get
            {
                return _directory;
            }

            // PluginConfiguration.Create also uses Directory as the base for relative plugin
            // assembly paths, so a different folder has to be set before loading.
            set
            {
                if (IsLoaded)
                    throw new InvalidOperationException("Configuration has already been loaded");

                _directory = value;
            }
        }

        public static string PluginsDirectoryName
        {
            get
            {
                return _pluginsDirectoryName;
            }

            set
            {
                if (IsLoaded)
                    throw new InvalidOperationException("Configuration has already been loaded");

                _pluginsDirectoryName = value;
            }
        }

        public static string RepositoryDirectoryName
        {
            get
            {
                return _repositoryDirectoryName;
            }

            set
            {
                if (IsLoaded)
                    throw new InvalidOperationException("Configuration has already been loaded");

                _repositoryDirectoryName = value;
            }
        }
    }
}
