/*
 * Keeps a name-to-value store that XSLT code writes through Set and reads through Get, and offers
 * each stored pair to a transform as a parameter, plus itself as an extension object under a fixed
 * namespace URI.
 */
using System.Collections.Generic;
using Lanrilin.Magma.Playout.Core.ComponentModel;

namespace Lanrilin.Magma.Playout.Core.Plugins.DefaultPlugins {
    [Component]
    public class DefaultXsltExtender : IXsltExtender {
        private Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public object Set(string name, object value) {
            m_Values[name] = value;
            // Returning the value lets a Set call be used inline where its result is needed.
            return value;
        }

        public object Get(string name) {
            if (m_Values.ContainsKey(name)) {
                return m_Values[name];
            }
            else {
                return null;
            }
        }

        public IEnumerable<XsltExtension> GetXsltExtensions(string xsltName) {
            foreach (var keyValue in m_Values) {
                yield return XsltExtension.CreateParam(keyValue.Key, keyValue.Value);
            }
            yield return XsltExtension.CreateExtensionObject("urn:magma-default-xslt-ext", this);
        }
    }
}
