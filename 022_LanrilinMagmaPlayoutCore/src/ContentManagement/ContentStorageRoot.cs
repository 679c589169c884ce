/*
 * Keeps a registry of named content storages that callers add and look up by name, plus a static
 * helper that joins path segments with forward slashes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lanrilin.Magma.Playout.Core.ComponentModel;

namespace Lanrilin.Magma.Playout.Core.ContentManagement
{
    [Lanrilin.Magma.Playout.Core.ComponentModel.Component]
    public class ContentStorageRoot
    {
        ConcurrentDictionary<string, IContentStorage> m_Roots = new ConcurrentDictionary<string, IContentStorage>();
        public void AddRoot(string rootName, IContentStorage contentStorage)
        {
            // TryAdd keeps the first storage registered under a name; a later AddRoot with the
            // same name is silently ignored.
            m_Roots.TryAdd(rootName, contentStorage);
        }

        public IContentStorage GetRoot(string rootName)
        {
            // An unknown name yields null rather than throwing.
            m_Roots.TryGetValue(rootName, out var storage);
            return storage;
        }

        public static string CombinePath(params string[] paths)
        {
            // Blank segments are dropped and each kept one is trimmed at both ends of spaces and
            // both slash kinds, so CombinePath("/a/", " ", "b\") gives "a/b".
            return string.Join("/", paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => TrimSlashes(p)));
        }

        private static string TrimSlashes(string p)
        {
            return p.Trim(' ', '/', '\\');
        }
    }
}
