/*
 * Builds JavaScript graphics transformers that share one V8 runtime and one precompiled common
 * script. The constructor parses the config string, joins the embedded resource scripts and any
 * extension files, and compiles the result once. Each CreateGraphicsTransformer overload passes
 * that same runtime and compiled script to a new JavascriptGraphicsTransformer. Dispose releases
 * the shared runtime and script, so transformers made here depend on the factory staying alive.
 */
using Lanrilin.OnStage.Graphics.Transformer.Common;
using Lanrilin.OnStage.Graphics.Transformer.Transformers;
using Microsoft.ClearScript.V8;
using System;
using System.Linq;
using System.Text;

namespace Lanrilin.OnStage.Graphics.Transformer
{
	public class GraphicsTransformerFactory : IDisposable
	{
		private ILoggerBasic logger;
		private V8Runtime runtime;
		private V8Script commonScript;

		public GraphicsTransformerFactory(ILoggerBasic logger, string config = "")
		{
			this.logger = logger;

			this.config = config ?? string.Empty;

			// init runtime
			runtime = new V8Runtime();
			using (var engine = runtime.CreateScriptEngine())
			{
			}

			// Config is semicolon-separated key=value pairs with case-insensitive keys, e.g.
			// "extensionFiles=a.js,b.js;loadResources=false" gives two entries; a segment without
			// exactly one '=' is dropped, and a repeated key makes ToDictionary throw.
			var configItems = this.config.Split(';')
							.Select(part => part.Split('='))
							.Where(part => part.Length == 2)
							.ToDictionary(sp => sp[0], sp => sp[1], StringComparer.OrdinalIgnoreCase);
			
			if (configItems.ContainsKey("extensionFiles"))
			{
				extensionFiles = configItems["extensionFiles"].Split(',');
			}
			if (configItems.ContainsKey("loadResources"))
			{
				loadResources = configItems["loadResources"];
			}
			// This runs after both config fields are set, because LoadCommonScript reads
			// loadResources from the field rather than from a parameter.
			string commonCode = LoadCommonScript(extensionFiles);
			commonScript = runtime.Compile(commonCode);
		}
		private string[] extensionFiles = null;
		private string config = "";
		private string loadResources = "true";

		public IGraphicsTransformer CreateGraphicsTransformer(string parameters)
		{
			return new JavascriptGraphicsTransformer(logger, parameters, runtime, commonScript);
		}

		public IGraphicsTransformer CreateGraphicsTransformer(string filename, string parameters)
		{
			return new JavascriptGraphicsTransformer(logger, filename, parameters, runtime, commonScript);
		}

		public IGraphicsTransformer CreateGraphicsTransformer(string[] filenames, string parameters)
		{
			return new JavascriptGraphicsTransformer(logger, filenames, parameters, runtime, commonScript);
		}

		public void Dispose()
		{
			this.runtime?.Dispose();
			this.commonScript?.Dispose();
			extensionFiles = null;
		}

		private string LoadCommonScript(string[] extensionFiles)
		{
			var jsCode = new StringBuilder();
			// An empty value or "true" in any letter case loads the two embedded scripts; any
			// other value, such as "false", skips them.
			if (String.IsNullOrEmpty(loadResources) || loadResources.ToLower() == "true")
			{
				var assembly = System.Reflection.Assembly.GetExecutingAssembly();

				var filenames = new[] { "Lanrilin.OnStage.Graphics.Transformer.Resources.jspath.js",
										"Lanrilin.OnStage.Graphics.Transformer.Resources.extensions.js" ,
										};
				foreach (var filename in filenames)
				{
					using (var stream = assembly.GetManifestResourceStream(filename))
					{
						using (var reader = new System.IO.StreamReader(stream))
						{
							jsCode.Append(reader.ReadToEnd());
						}
					}
				}
			}

			// Extension files are appended after the resources in config order, with no separator
			// between files.
			if (extensionFiles != null)
			{
				foreach (var extensionFile in extensionFiles)
				{
					jsCode.Append(System.IO.File.ReadAllText(extensionFile));
				}
			}
			return jsCode.ToString();
		}
	}

}
