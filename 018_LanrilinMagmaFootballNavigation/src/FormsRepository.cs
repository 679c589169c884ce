/*
 * Loads form XML files from one directory once, in the constructor, and keeps each file's root
 * element keyed by the integer control id taken from the file name. Candidate files must end in
 * .xml and be named like {id}.{name}.xml. Other names, ids that don't parse and XML that fails to
 * load are logged and skipped. Reads and writes of the map go through a single lock. Exceptions
 * during loading, lookup and logging are caught and logged or dropped, not thrown to callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Lanrilin.Framework.Logging;

namespace Lanrilin.Magma.Football.Navigation {
    
    internal class FormsRepository {

        const string theFormFileExtension = ".xml";

        readonly string _directory;

        /// <summary>
        /// The key is the control id. When two files share an id, the one loaded later replaces the
        /// earlier one, so directory enumeration order decides which file wins.
        /// </summary>
        readonly Dictionary<int, XElement> _forms = new Dictionary<int, XElement>();
        readonly object _formsLock = new object();

        readonly Logger _logger;
        const string theLoggingPrefix = "[FormsRepository] ";

        public FormsRepository(string formsDirectory, Logger logger) {
            _directory = formsDirectory;
            _logger = logger;

            // Forms are read only here; files added later are not picked up.
            Initialize();
        }

        /// <summary>
        /// Returns null for an unknown id, and also when the lookup throws.
        /// </summary>
        public XElement Get(int controlId) {
            XElement formXml = null;
            try {
                lock (_formsLock) {
                    if(!_forms.TryGetValue(controlId, out formXml)) {
                        formXml = null;
                    }
                }
            }
            catch (Exception ex) {
                LogError("Exception caught while getting control form {0} from the repo.\n {1}", controlId, ex);
            }
            return formXml;
        }
        /// <summary>
        /// Starts from an empty map. A missing directory only logs a warning and leaves the map
        /// empty. An exception partway through clears everything, so a partial load is not kept.
        /// </summary>
        void Initialize() {
            try {
                Clear();

                var dirPath = Path.GetFullPath(_directory);
                if(!Directory.Exists(dirPath)) {
                    LogWarning("Directory {0} does not exist. Check configuration entry", dirPath);
                    return;
                }

                // Takes every file in the top-level directory without recursing. LoadForm filters
                // by name.
                var xmlFiles = Directory.GetFiles(dirPath);
                foreach (var filepath in xmlFiles)
                    LoadForm(filepath);
            }
            catch (Exception ex) {
                LogError("Exception caught while initializing the repo.\n {0}", ex);
                Clear();
            }
        }

        void Clear() {
            try {
                lock(_formsLock) {
                    _forms.Clear();
                }
            }
            catch(Exception e) {
                LogError("Exception caught while clearing the repo.\n {0}", e);
            }
        }
        
        /// <summary>
        /// Removing first turns Add into an overwrite for an existing id.
        /// </summary>
        void Add(int controlId, XElement form) {
            try {
                lock (_formsLock) {
                    _forms.Remove(controlId);
                    _forms.Add(controlId, form);
                }
            }
            catch (Exception ex) {
                LogError("Exception caught while adding form {0} to the repo.\n {1}", controlId, ex);
            }
        }

        /// <summary>
        /// Requires a case-insensitive .xml extension and a dot inside the base name. For example
        /// "11.p120.xml" passes, while "11.xml" fails because "11" contains no dot.
        /// </summary>
        bool ValidateFileType(string filepath) {
            try {
                if(string.IsNullOrWhiteSpace(filepath))
                    return false;
                if (!string.Equals(Path.GetExtension(filepath), theFormFileExtension, StringComparison.InvariantCultureIgnoreCase))
                    return false;

                var filename = Path.GetFileNameWithoutExtension(filepath).AsSpan();
                
                if (filename.IsEmpty)
                    return false;

                var indexDot = filename.IndexOf('.');
                if (indexDot < 0)
                    return false;
            }
            catch(Exception e) {
                LogError("Exception caught while validating form xml file {0}.\n {1}", filepath, e);
                return false;
            }

            return true;
        }
        
        void LoadForm(string filepath) {
            if(!ValidateFileType(filepath)) {
                LogWarning("Cannot read form from file: {0}\n Is not an xml.", filepath);
                return;
            }

            int controlId = GetControlIdFromFile(filepath);
            if(controlId == -1) {
                LogWarning("Cannot extract a valid control id form this filename: {0}", filepath);
                return;
            }

            var formXml = LoadFormXml(filepath);
            if(formXml == null)
                return;

            Add(controlId, formXml);

            LogInfo("Loaded form {0} for controlId {1}", filepath, controlId);
        }
        /// <summary>
        /// Returns null when the file is missing or the XML fails to parse.
        /// </summary>
        XElement LoadFormXml(string filepath) {
            if (!File.Exists(filepath))
                return null;
            try {
                return XDocument.Load(filepath).Root;
            }
            catch (Exception exception) {
                LogError("Exception caught while loading xml {0} document.\n {1}", filepath, exception);
                return null;
            }            
        }

        // filename should be in format: {ID}.{NAME}.xml example: 11.p120.xml
        int GetControlIdFromFile(string filepath) {
            // NumberStyles.None accepts digits only, with no sign or whitespace. "007.intro.xml"
            // gives 7, while "-3.x.xml", "a1.x.xml" or an id above int.MaxValue give -1.
            try {
                if (string.IsNullOrWhiteSpace(filepath))
                    return -1;

                var filename = Path.GetFileNameWithoutExtension(filepath).AsSpan();

                if(filename.IsEmpty)
                    return -1;

                var indexDot = filename.IndexOf('.');
                if(indexDot < 0)
                    return -1;

                var sId = filename.Slice(0, indexDot);

                if (!int.TryParse(sId.ToString(), NumberStyles.None, CultureInfo.CurrentCulture, out int id))
                    return -1;

                return id;
            }
            catch (Exception e) {
                LogError("Exception caught while reading form file {0} \n {1}", filepath, e);
                return -1;
            }
        }

        /// <summary>
        /// Adds the class prefix to each message and ignores a missing logger or any failure inside
        /// it.
        /// </summary>
        void LogInfo(string format, params object[] args) {
            try {
                _logger?.WriteInfo(theLoggingPrefix + format, args);
            }
            catch (Exception) { 
            }
        }
        void LogWarning(string format, params object[] args) {
            try {
                _logger?.WriteWarning(theLoggingPrefix + format, args);
            }
            catch (Exception) {
            }
        }
        void LogError(string format, params object[] args) {
            try {
                _logger?.WriteError(theLoggingPrefix + format, args);
            }
            catch (Exception) {
            }
        }
    }
}
