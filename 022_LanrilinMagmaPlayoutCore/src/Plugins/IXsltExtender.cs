/*
 * Declares a provider that returns XSLT extensions for a given XSLT name.
 */
using System.Collections.Generic;

namespace Lanrilin.Magma.Playout.Core.Plugins
{
    public interface IXsltExtender
    {
        IEnumerable<XsltExtension> GetXsltExtensions(string xsltName);
    }
}
