/*
 * Describes one value a plugin wants to inject into an XSLT transform, either a parameter keyed by
 * name and namespace or an extension object keyed by namespace URI, and merges such values into an
 * XsltArgumentList. MergeParams asks each extender in turn for its extensions for the given
 * stylesheet name. It adds each one only when the list holds no entry under the same key, so the
 * first value wins unless ForceOverrideOriginalParameter removes the existing entry first. Entries
 * whose Value is null are never added.
 */
namespace Lanrilin.Magma.Playout.Core.Plugins {
    using System.Collections.Generic;
    using System.Xml.Xsl;

    public class XsltExtension {
        public string Name { get; private set; }
        public string NamespaceUri { get; private set; }
        public object Value { get; private set; }
        public bool IsExtensionObject { get; private set; }
        public bool ForceOverrideOriginalParameter { get; set; }

        private XsltExtension() {}

        public static XsltExtension CreateParam(string name, string namespaceUri, object value, bool forceOverride = false) {
            // A null namespace is stored as the empty string, the namespace of unqualified
            // parameters.
            return new XsltExtension { Name = name, NamespaceUri = namespaceUri ?? string.Empty, Value = value, ForceOverrideOriginalParameter = forceOverride, IsExtensionObject = false };
        }

        public static XsltExtension CreateParam(string name, object value, bool forceOverride = false) {
            return new XsltExtension { Name = name, NamespaceUri = string.Empty, Value = value, ForceOverrideOriginalParameter = forceOverride, IsExtensionObject = false };
        }

        public static XsltExtension CreateExtensionObject(string namespaceUri, object value, bool forceOverride = false) {
            // Name just mirrors the namespace URI, because extension objects are keyed only by
            // NamespaceUri during the merge.
            return new XsltExtension { Name = namespaceUri, NamespaceUri = namespaceUri, Value = value, ForceOverrideOriginalParameter = forceOverride, IsExtensionObject = true };
        }
    }

    public static class XsltArgumentListHelper {
        public static XsltArgumentList MergeParams(
            this XsltArgumentList args,
            IEnumerable<IXsltExtender> xsltExtenders,
            string xsltName) {
            foreach (var xsltExtender in xsltExtenders) {
                foreach (var parameter in xsltExtender.GetXsltExtensions(xsltName))
                {
                    if (parameter.IsExtensionObject)
                    {
                        if (parameter.ForceOverrideOriginalParameter)
                        {
                            // Removing first lets the add below go ahead, and a forced entry with
                            // a null Value simply removes the existing object without replacing
                            // it.
                            args.RemoveExtensionObject(parameter.NamespaceUri);
                        }

                        if (args.GetExtensionObject(parameter.NamespaceUri) == null && parameter.Value != null)
                        {
                            args.AddExtensionObject(parameter.NamespaceUri, parameter.Value);
                        }
                    }
                    else
                    {
                        if (parameter.ForceOverrideOriginalParameter)
                        {
                            args.RemoveParam(parameter.Name, parameter.NamespaceUri);
                        }

                        // Without forcing, the caller's own parameter or an earlier extender's
                        // keeps priority, e.g. two extenders both supplying 'title' leave the
                        // first one's value.
                        if (args.GetParam(parameter.Name, parameter.NamespaceUri) == null && parameter.Value != null)
                        {
                            args.AddParam(parameter.Name, parameter.NamespaceUri, parameter.Value);
                        }
                    }
                }
            }
            return args;
        }
    }
}
