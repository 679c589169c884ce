/*
 * Compiles XSLT stylesheets once, caches them under a lowercased name, and applies them to XML
 * input. A caller must call Load with a name and URI before any Transform for that name. Load
 * reads the stylesheet with comments and processing instructions skipped, compiles it with
 * XsltSettings.TrustedXslt, and stores it through AddInCache. Each Transform overload gets the
 * compiled stylesheet through TryGetXsltInCache and throws KeyNotFoundException when it is absent.
 * The overloads that return a string run the stream overload into a MemoryStream and read the
 * result back as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.IO;

using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using System.Runtime.Caching;

using Lanrilin.Framework.Logging;

namespace Lanrilin.Magma.Common.XmlLib
{
    /// <summary>
    /// Works in one of two modes, chosen by constructor. The parameterless one keeps compiled
    /// stylesheets in a dictionary by lowercased name, and they never expire. The MemoryCache one
    /// keys entries by lowercased name too, and drops an entry when its file changes.
    /// </summary>
    public class Xslt
    {
        /// <summary>
        /// A logger is fetched on every access rather than kept in a field.
        /// </summary>
        private static Logger Log { get { return Logger.Get("XmlLib"); } }

        /// <summary>
        /// Set only by the parameterless constructor; when it is non-null it takes priority over
        /// memCache in every cache method, and each access locks on it.
        /// </summary>
        private Dictionary<string, XslCompiledTransform> m_cache;

        private MemoryCache memCache;
        /// <summary>
        /// Passed to the XslCompiledTransform constructor in Load; the parameterless constructor
        /// leaves it false, so stylesheets compiled in that mode have no debug information.
        /// </summary>
        private bool isDebug;

        public Xslt()
        {
            m_cache = new Dictionary<string,XslCompiledTransform>();
        }

        public Xslt(MemoryCache cache, bool isDebug = false)
        {
            memCache = cache;
            this.isDebug = isDebug;
        }



        public void Load(string xsltName, string xsltUri)
        {
            // Returns early so the file is not opened when the name is already cached; the private
            // Load checks again after it opens the reader.
            if (ExistInCache(xsltName, xsltUri))
                return;

            var settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            // The reader is disposed once the private Load returns, because compiling reads it to
            // the end inside that call.
            using (XmlReader xslReader = XmlReader.Create(xsltUri, settings))
                Load(xsltName, xslReader, xsltUri);
        }
        private bool ExistInCache(string xsltName, string xsltUri)
        {
            var isInCache = false;


            // Lowercasing makes names case-insensitive, so "Invoice" and "INVOICE" refer to the
            // same entry.
            xsltName = xsltName.ToLower();
            if (m_cache != null)
            {
                lock (m_cache)
                {

                    return m_cache.ContainsKey(xsltName);
                }
            }

            else if (memCache != null)
            {
                // Entries are stored under the lowercased name (see AddInCache). TryGetXsltInCache
                // passes the name as the second argument when it has no name to give.
                if (!string.IsNullOrEmpty(xsltName))
                {
                    return memCache.Contains(xsltName);
                }

                // Reached only when the name is empty.
                if (!string.IsNullOrEmpty(xsltUri))
                {
                    return memCache.Contains(xsltUri);
                }
            }

            return isInCache;
        }
        private void AddInCache(string xsltName, string xsltUri, XslCompiledTransform transform)
        {

            if (m_cache != null)
            {
                lock (m_cache)
                {
                    // dobule-check if not already added by another thread
                    if (m_cache.ContainsKey(xsltName))
                    {
                        Log.WriteDebug("xslt '{0}' already in cache at second chance", xsltName);
                        return;
                    }

                    // add in cache if not already got
                    m_cache.Add(xsltName, transform);
                    Log.WriteInfo("loaded and compiled xslt '{0}'", xsltName);
                }
            }

            else if (memCache != null )
            {
                // Skips the policy setup when the name is already present.
                if (!ExistInCache(xsltName, xsltUri))
                {
                    CacheItemPolicy policy = new CacheItemPolicy();
                    // HostFileChangeMonitor watches file-system paths, so the URI is turned into
                    // its LocalPath; once that file changes, the entry is evicted and the next
                    // Load compiles it again.
                    var uri=new Uri(xsltUri);
                    xsltUri=uri.LocalPath;
                    var filePath = new List<string> { xsltUri };
                    policy.ChangeMonitors.Add(new HostFileChangeMonitor(filePath));

                    memCache.Set(xsltName, transform, policy);
                }
            }
        }
        private XslCompiledTransform TryGetXsltInCache(string xsltName, string xsltUri)
        {
            // Lowercased to match the keys that Load stores; a null argument here throws
            // NullReferenceException.
            xsltName = xsltName.ToLower();
            xsltUri = xsltUri.ToLower();

            XslCompiledTransform transform = null;

            if (m_cache != null)
            {


                lock (m_cache)
                {

                    if (!m_cache.TryGetValue(xsltName, out transform))
                        Log.WriteWarning("trying to use xslt not in cache '{0}'", xsltName);
                }
            }

            else if (memCache != null)
            {

                // An empty name makes ExistInCache test the URI key, so the URI lookup comes first
                // and the name is the fallback; when both are empty, nothing is found.
                if (ExistInCache("", xsltUri))
                {
                    transform = (XslCompiledTransform)memCache.Get(xsltUri);
                }

                else if (ExistInCache("", xsltName))
                {
                    transform = (XslCompiledTransform)memCache.Get(xsltName);
                }
            }


            // return reference to readonly XslCompiledTransform instance
            return transform;
        }

        private void Load(string xsltName, XmlReader xslReader, string description)
        {
            xsltName = xsltName.ToLower();

            // The reader's BaseURI is lowercased and passed to AddInCache, which in MemoryCache
            // mode turns it into the path of the watched file.
            var xsltURI = xslReader.BaseURI.ToLower();

            if(ExistInCache(xsltName, xsltURI))
            {
                Log.WriteDebug("xslt '{0}' already in cache", xsltName);
                return;
            }

            // loading the xslt
            var transform=new XslCompiledTransform(isDebug);
            // A failed load is logged and swallowed, so nothing is cached, and a later Transform
            // with that name throws KeyNotFoundException.
            try {
                // TrustedXslt allows the document() function and embedded scripts; XmlUrlResolver
                // resolves xsl:include and xsl:import relative to the reader's base URI.
                transform.Load(xslReader, XsltSettings.TrustedXslt, new XmlUrlResolver());
            } 
            catch (Exception ex) { Log.WriteError("trying to load xslt '{0}' from Uri, exception:\n{1}", xsltName, ex); return; }

            AddInCache(xsltName, xsltURI, transform);
        }

        public void Transform(string xsltName, string xsltUri, XmlReader xml, Stream transformed, XsltArgumentList arguments = null)
        {
            XslCompiledTransform transform = TryGetXsltInCache(xsltName, xsltUri);
           

            // Transform never compiles on demand; without a prior successful Load, this exception
            // is thrown.
            if (transform == null)
                throw new KeyNotFoundException(string.Format("XLST not in cache, use Load before Transform. Name: '{0}'", xsltName));

            try
            {
                transform.Transform(xml, arguments, transformed);
                Log.WriteDebug("successfully applied xslt '{0}'", xsltName);
            }
            catch (Exception ex)
            {
                Log.WriteError("transforming xslt '{0}', exception:\n{1}", xsltName, ex);
                // A bare throw rethrows the exception with its stack trace kept, after it has been
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Applies the xslt to the xml using the specified arguments
        /// </summary>
        /// <returns>
        /// the result document as string
        /// </returns>
        public string Transform(string xsltName, string xsltUri, XmlReader xml, XsltArgumentList arguments = null)
        {
            var transformed = string.Empty;
            var mStream = new MemoryStream();

            Transform(xsltName, xsltUri, xml, mStream, arguments);

            // The stream is rewound, because the transform leaves its position at the end of the
            // output.
            mStream.Position = 0;
            var sReader = new StreamReader(mStream);
            transformed = sReader.ReadToEnd();

            mStream.Close();
            sReader.Close();
            // return the transformed result
            return transformed;
        }

        /// <summary>
        /// Applies the xslt to the xml file using the specified arguments
        /// </summary>
        /// <returns>
        /// the result document as string
        /// </returns>
        public string Transform(string xsltName, string xmlFile, XsltArgumentList arguments = null)
        {

            // The whole XML file is loaded into memory; the empty URI makes the lookup fall back
            // to the name.
            return Transform(xsltName, "", XDocument.Load(xmlFile).CreateReader(), arguments);
        }

    }
}
