/*
 * Keeps one ImplicitDispatcher per configured threading family, built at construction with that
 * family's thread count, and hands them out by name.
 */
using System;
using System.Collections.Generic;

using Lanrilin.Framework.ISC.Core.Configuration;

namespace Lanrilin.Framework.ISC.Core.Threading
{
	// conteine un n da nThreads
	internal class ThreadingModel
	{
		private Dictionary<string, IDispatchingContext> _contexts;

		internal ThreadingModel(Dictionary<string, int> configuration)
		{
			if (_contexts == null) _contexts = new Dictionary<string, IDispatchingContext>();
			foreach (var name in configuration.Keys) _contexts[name] = new ImplicitDispatcher(name, configuration[name]);
		}
		internal IDispatchingContext Get(string name)
		{
			if (name == null) name = Settings.ThreadingDefaltFamily;
			IDispatchingContext aCtx;
			if (_contexts.TryGetValue(name, out aCtx)) return aCtx;
				else throw new ArgumentException("Family name not supported by current threading model", "name");
		}
		internal IDispatchingContext GetInternal(string name)
		{
			if (name == null) name = Settings.ThreadingDefaltFamily;
			// For family X this looks up X followed by the internal suffix, which must be
			// configured as a family of its own; a missing one throws ArgumentException.
			return Get(name + Settings.ThreadingInternalFamilyExtention);
		}
		internal void ReleaseAll()
		{
			if (_contexts == null) return;
			// Disposing each dispatcher shuts it down; afterwards the table is gone, and a second
			// call returns at once.
			foreach (var c in _contexts.Values) c.Dispose();
			_contexts.Clear();
			_contexts = null;
		}
	}
}
