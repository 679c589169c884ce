/*
 * Carries the data text and the language that are passed to a graphics transformer.
 */
namespace Lanrilin.OnStage.Graphics.Transformer
{
	public class GraphicsTransformerInput
	{
		public string Data
		{
			get;set;
		}
		public string Language
		{
			get; set;
		}
	}
}
