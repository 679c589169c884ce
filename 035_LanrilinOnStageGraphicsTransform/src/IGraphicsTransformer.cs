/*
 * Contract for graphics transformers: convert or transform input text to a string, with an
 * optional parameter dictionary or script code, and expose the last script error.
 */
using System;
using System.Collections.Generic;

namespace Lanrilin.OnStage.Graphics.Transformer
{
	public interface IGraphicsTransformer : IDisposable
	{
		string Convert(GraphicsTransformerInput input);
		System.Exception TransformerException { get;  }
		string Transform(GraphicsTransformerInput input);
		string Transform(GraphicsTransformerInput input, Dictionary<string, Object> parameters);
		string Transform(GraphicsTransformerInput input, string scriptCode);
	}

}
