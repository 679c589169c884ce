/*
 * Persists preference values as text in an XML file under the user's application data folder, with
 * one child element per module and, inside it, one child element per key. The constructor loads
 * the file, or starts from an empty Preferences root when the file is missing or unreadable, and
 * logs any load failure. Save writes the whole document back to disk on every call. Save and Load
 * share one lock, so concurrent callers never see a half-updated tree.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Lanrilin.Magma.Playout.Core.ComponentModel;
using Lanrilin.Magma.Playout.Core.Helpers;
using Lanrilin.Framework.Logging;

namespace Lanrilin.Magma.Playout.Core.Preferences {
    [Component]
    public class LocalFilePreferenceStorage : IPreferenceStorage {
        private string m_Filename;
        private XDocument m_XmlDoc;
        private XElement m_Xml;
        private static Logger Log { get { return Logger.Get("Core"); } }

        public LocalFilePreferenceStorage(string filename) {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Magma");
            Directory.CreateDirectory(folder);
            // The .pref extension is appended to the given name, e.g. 'Playout' becomes
            // Magma\Playout.pref inside the application data folder.
            m_Filename = Path.Combine(folder, filename + ".pref");
            if (File.Exists(m_Filename)) {
                try {
                    m_XmlDoc = XDocument.Load(m_Filename);
                } catch (Exception e) {
                    m_XmlDoc = null;
                    Log.WriteError("Failed loading preferences from {0}: {1}", m_Filename, e);
                }
            }
            if (m_XmlDoc == null) {
                m_XmlDoc = XDocument.Parse("<Preferences />");
            }
            m_Xml = m_XmlDoc.Root;
        }

        public void Save<T>(string module, string key, T value) {
            lock (m_Lock) {
                var element = GetKey(module, key, true);
                if (value == null) {
                    // A null is recorded as an isNull attribute rather than as element text.
                    element.SetAttributeValue("isNull", "True");
                } else
                    element.Value = value.ConvertToString(null);
                m_XmlDoc.Save(m_Filename);
            }
        }

        public T Load<T>(string module, string key) {
            return Load(module, key, default(T));
        }

        public T Load<T>(string module, string key, T defaultValue) {
            lock (m_Lock) {
                // createIfMissing is false, so reading an unknown module or key adds no elements
                // and returns defaultValue.
                var element = GetKey(module, key, false);
                if (element == null)
                    return defaultValue;
                if (element.Attribute("isNull") != null) {
                    // An isNull marker yields default(T), not the caller's defaultValue, which
                    // applies only when the key is missing.
                    return default(T);
                }
                return element.Value.ParseValue<T>();
            }
        }

        /// <summary>
        /// Module and key names become XML element names, so they must be valid XML names or the
        /// XName conversion throws. Without createIfMissing a miss returns null.
        /// </summary>
        private XElement GetSubNode(XElement root, string name, bool createIfMissing) {
            var e = root.Element(name);
            if (e == null && createIfMissing) {
                e = new XElement(name);
                root.Add(e);
            }
            return e;
        }

        private XElement GetKey(string module, string key, bool createIfMissing) {
            var moduleElement = GetSubNode(m_Xml, module, createIfMissing);
            if (moduleElement != null)
                return GetSubNode(moduleElement, key, createIfMissing);
            return null;
        }

        #region Sync

        private object m_Lock = new object();

        #endregion
    }
}
