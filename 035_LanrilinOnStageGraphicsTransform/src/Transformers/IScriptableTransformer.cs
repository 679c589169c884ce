/*
 * Contract for a script-driven converter from TInput to TOutput. It runs compiled or supplied
 * script code with a parameter dictionary, has a recompile-per-run flag, and holds the last error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Lanrilin.OnStage.Graphics.Transformer.Transformers
{
	public interface IScriptableTransformer<TInput, TOutput> : IDisposable
	{
		bool ReloadTransformer { get; set; }

		Exception TransformerException { get; set; }

		TOutput Convert(TInput input, Dictionary<string, object> parameters);
		TOutput RunScript(TInput input, Dictionary<string, Object> parameters);
		TOutput RunScript(TInput input, Dictionary<string, Object> parameters, string scriptCode);
	}
}
