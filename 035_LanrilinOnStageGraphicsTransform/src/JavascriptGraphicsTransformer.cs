/*
 * Adapts a JavascriptTransformer<string, string> to the graphics transformer contract and adds the
 * parameter dictionary and language before each run. The constructor's parameters string is XML
 * attribute text, which GetDictionaryParameters parses into a new dictionary on every call.
 * Exceptions thrown in these methods are logged and turned into an empty string. Errors inside the
 * script run come back as a null result, with TransformerException set.
 */
using Lanrilin.OnStage.Graphics.Transformer.Common;
using Lanrilin.OnStage.Graphics.Transformer.Transformers;
using Microsoft.ClearScript.V8;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Lanrilin.OnStage.Graphics.Transformer
{
	public class JavascriptGraphicsTransformer : IGraphicsTransformer
	{
		#region logger
		ILoggerBasic logger = null;

		string parameters = null;

		IScriptableTransformer<string, string> transformer = null;
		#endregion logger
		public bool ReloadTransformer
		{
			get
			{
				return transformer?.ReloadTransformer ?? false;
			}
			set
			{
				if (transformer != null)
				{
					transformer.ReloadTransformer = value;
				}
			}
		}

		public JavascriptGraphicsTransformer(ILoggerBasic logger, string parameters, V8Runtime runtime, V8Script commonScript)
		{
			this.logger = logger;
			this.parameters = parameters;

			transformer = new JavascriptTransformer<string, string>(logger, runtime, commonScript);
		}

		public JavascriptGraphicsTransformer(ILoggerBasic logger, string filename, string parameters, V8Runtime runtime, V8Script commonScript)
		{
			this.logger = logger;
			this.parameters = parameters;

			transformer = new JavascriptTransformer<string, string>(logger, filename, runtime, commonScript);
		}

		public JavascriptGraphicsTransformer(ILoggerBasic logger, string[] filenames, string parameters, V8Runtime runtime, V8Script commonScript)
		{
			this.logger = logger;
			this.parameters = parameters;

			transformer = new JavascriptTransformer<string, string>(logger, filenames, runtime, commonScript);
		}
		public void Dispose()
		{
			this.transformer?.Dispose();
		}

		public string Convert(GraphicsTransformerInput input)
		{
			string result = string.Empty;
			try
			{
				// The input must be XML; it is handed to the script as JSON text produced by
				// SerializeXNode.
				var jsonData = Newtonsoft.Json.JsonConvert.SerializeXNode(XDocument.Parse(input.Data));
				
				var parameters = this.GetDictionaryParameters(input.Language);
				// Unlike Transform(input), this overrides any language attribute that came from
				// the configured parameters.
				parameters["language"] = input.Language;

				// call transformer
				result = transformer.Convert(jsonData, parameters);
			}
			catch (Exception err)
			{
				this.Log(err, "Error during Convert");
			}
			return result;
		}

		public string Transform(GraphicsTransformerInput input)
		{
			// return value
			string result = string.Empty;
			try
			{
				// build parameters
				Dictionary<string, object> parameters = GetDictionaryParameters(input.Language);

				// data
				string inputData = input.Data;
				
				// call transformer
				result = transformer.Convert(inputData, parameters);
			}
			catch (Exception err)
			{
				Log(err, "Error during Transform");
			}
			return result;
		}

		/// <summary>
		/// Uses only the caller's dictionary, not the configured parameters, and writes "language"
		/// into it, so the caller's dictionary is changed; a null dictionary throws, is logged, and
		/// yields an empty string.
		/// </summary>
		public string Transform(GraphicsTransformerInput input, Dictionary<string, object> parameters)
		{
			// output
			string result = string.Empty;

			try
			{
				// add language
				parameters["language"] = input.Language;

				// data
				string inputData = input.Data;

				// execute
				result = transformer.Convert(inputData, parameters);
			}
			catch (Exception err)
			{
				Log(err, "Error during Transform");
			}
			return result;
		}
		/// <summary>
		/// The script code is compiled only if no script exists yet or ReloadTransformer is set. A
		/// transformer built from files otherwise ignores the code, and one built without files
		/// keeps reusing the first code it compiled.
		/// </summary>
		public string Transform(GraphicsTransformerInput input, string scriptCode)
		{
			// return value
			string result = string.Empty;
			try
			{
				// build parameters
				Dictionary<string, object> parameters = GetDictionaryParameters(input.Language);

				// data
				string inputData = input.Data;

				// run scriptCode
				result = transformer.RunScript(inputData, parameters, scriptCode);
			}
			catch (Exception err)
			{
				Log(err, "Error during Transform");
			}
			return result;
		}
		public System.Exception TransformerException { get { return transformer.TransformerException; } }

		private void Log(Exception err, string message)
		{
			if (logger != null)
			{
				var msg = String.Format("{0} - {1}", this.GetType().Name, message);
				logger.Log(err, msg);
			}
		}

		/// <summary>
		/// Example: parameters scale="2" language="fr" with language "en" give {scale: "2",
		/// language: "fr"}, because the language argument is added only when the key is absent;
		/// attribute text that is not valid, such as a duplicate name, makes XDocument.Parse throw.
		/// </summary>
		private Dictionary<string, object> GetDictionaryParameters(string language = null)
		{
			var parameters = new Dictionary<String, Object>();
			if (this.parameters != null)
			{
				parameters = XDocument.Parse(string.Format("<node {0} />", this.parameters))
													.Element("node")
													.Attributes()
													.ToDictionary(x => x.Name.LocalName, x => (Object)x.Value);
			}

			if (!parameters.ContainsKey("language") && !String.IsNullOrEmpty(language))
			{
				parameters["language"] = language;
			}
			return parameters;
		}
	}
}
