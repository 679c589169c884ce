/*
 * Runs a compiled JavaScript transformer inside a V8 runtime that it is given and does not own.
 * The script comes either from files joined together and compiled at construction, or from code
 * supplied to the three-argument RunScript. Each run creates a new engine, executes the common
 * script and then the transformer script against a host object named context, and reads the output
 * by calling the script's GetResult. Run failures are stored in TransformerException and yield
 * default(TOutput).
 */
using Lanrilin.OnStage.Graphics.Transformer.Common;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;

namespace Lanrilin.OnStage.Graphics.Transformer.Transformers
{
	public class JavascriptTransformer<TInput, TOutput> : IScriptableTransformer<TInput, TOutput>
	{
		/// <summary>
		/// This flag is static, so every instance of the same closed generic type shares it: once
		/// one engine creation fails, GetEngine returns null for all of them from then on.
		/// </summary>
		static bool engineNotAvailable = false;
		ILoggerBasic logger = null;
		string[] filenames = null;

		V8Runtime runtime = null;
		V8Script commonScript = null;
		V8Script script = null;

		public bool ReloadTransformer { get; set; } = false;

		public Exception TransformerException { get; set; } = null;

		public JavascriptTransformer(ILoggerBasic logger, V8Runtime runtime, V8Script commonScript)
		{
			Init(logger, null, runtime, commonScript);
		}

		public JavascriptTransformer(ILoggerBasic logger, string filename, V8Runtime runtime, V8Script commonScript)
			: this(logger, new[] { filename }, runtime, commonScript)
		{
		}

		public JavascriptTransformer(ILoggerBasic logger, string[] filenames, V8Runtime runtime, V8Script commonScript)
		{
			Init(logger, filenames, runtime, commonScript);

			CompileScript(null);
		}
		private void Init(ILoggerBasic logger, string[] filenames, V8Runtime runtime, V8Script commonScript)
		{
			this.logger = logger;
			this.filenames = filenames;
			this.runtime = runtime;
			this.commonScript = commonScript;
		}
		/// <summary>
		/// Disposes only this instance's compiled script; the runtime and the common script belong
		/// to the factory.
		/// </summary>
		public void Dispose()
		{
			script?.Dispose();
		}

		public TOutput Convert(TInput input, Dictionary<string, object> parameters)
		{
			TOutput result = default(TOutput);
			try
			{
				// transform data
				result = RunScript(input, parameters);
			}
			catch (Exception err)
			{
				Log(err, "Error during Convert");
				// RunScript catches exceptions itself, so script errors reach callers through
				// TransformerException rather than through this rethrow.
				throw;
			}
			return result;
		}

		private void Log(Exception err, string message)
		{
			if (this.logger != null)
			{
				var msg = String.Format("{0} - {1}", this.GetType().Name, message);
				this.logger.Log(err, msg);
			}
		}

		private V8ScriptEngine GetEngine()
		{
			if (engineNotAvailable)
			{
				return null;
			}

			V8ScriptEngine engine = null;
			try
			{
				engine = runtime.CreateScriptEngine();
				engineNotAvailable = false;
			}
			catch (Exception err)
			{
				engineNotAvailable = true;
				engine = null;
				Log(err, "ClearScript engine not available.");
			}
			return engine;
		}

		[HandleProcessCorruptedStateExceptions]
		private bool CompileScript(string code = null)
		{
			string currentfilename = "";
			this.TransformerException = null;
			try
			{
				StringBuilder codeBuilder = new StringBuilder();
				if (string.IsNullOrEmpty(code))
				{
					codeBuilder = new StringBuilder();
					// With no filenames, as after the parameters-only constructor, this loop
					// throws; the generic catch then logs "Error loading file" and returns false.
					foreach (var filename in filenames)
					{
						if (!string.IsNullOrEmpty(filename))
						{
							// Leading spaces are trimmed so that a list written as "a.js, b.js"
							// still resolves; files are joined in order with no separator.
							currentfilename = filename.TrimStart(' ');
							codeBuilder.Append(System.IO.File.ReadAllText(currentfilename));
						}
					}
				}
				else
				{
					codeBuilder.Append(code);
				}
				script = runtime.Compile(codeBuilder.ToString());
			}
			catch (System.AccessViolationException ex)
			{
				Log(ex, String.Format("Error AccessViolationException {0}", currentfilename));
				this.TransformerException = new Exception(ex.Message);
			}
			catch (ScriptEngineException ex)
			{
				try
				{
					Log(ex, String.Format("Error compiling the script {0}", currentfilename));
					// The ErrorDetails text is wrapped in a plain Exception, so callers lose the
					// ScriptEngineException type.
					this.TransformerException = new Exception(ex.ErrorDetails);
				}
				catch (System.AccessViolationException)
				{
					Log(ex, String.Format("Error compiling the script with second exception: AccessViolationException {0}", currentfilename));
					this.TransformerException = new Exception(ex.Message);
				}
				catch (Exception)
				{
					Log(ex, String.Format("Error compiling the script with second exception: generic {0}", currentfilename));
					this.TransformerException = ex;
					return false;
				}
				return false;
			}
			catch (Exception ex)
			{
				Log(ex, String.Format("Error loading file {0}", currentfilename));
				this.TransformerException = ex;
				return false;
			}
			return true;
		}

		public TOutput RunScript(TInput input, Dictionary<string, object> parameters)
		{
			TOutput result = default(TOutput);
			this.TransformerException = null;
			try
			{
				if (this.script == null || ReloadTransformer)
				{
					// The return value is ignored here: a failed compile leaves script unchanged
					// and leaves TransformerException holding the compile error.
					CompileScript();
				}

				using (var engine = GetEngine())
				{
					// engine could not be available
					if (engine == null)
					{
						return result;
					}

					if (commonScript != null)
					{
						// This runs first in each new engine so the functions it defines exist
						// when the transformer script runs.
						engine.Execute(commonScript);
					}

					// add input data
					IDictionary<string, object> context = new ExpandoObject();
					context["input"] = input;

					// add parameters 
					if (parameters != null)
					{
						foreach (var item in parameters)
						{
							// Parameters are copied after "input", so a parameter named input
							// replaces the data; "result" is reset to null afterwards whatever the
							// parameters hold.
							context[item.Key] = item.Value;
						}
					}

					// add Output
					context["result"] = null;

					// transform data
					engine.AddHostObject("context", context);
					engine.Execute(this.script);
					// GetResult must be a global function defined by the scripts; its value is
					// converted dynamically to TOutput, and a failed conversion is caught below.
					result = engine.Script.GetResult();
				}
			}
			catch (ScriptEngineException exe)
			{
				this.TransformerException = new Exception(exe.ErrorDetails);
				result = default(TOutput);
			}
			catch (Exception err)
			{
				this.TransformerException = err;
				result = default(TOutput);
			}
			return result;
		}

		public TOutput RunScript(TInput input, Dictionary<string, object> parameters, string scriptCode)
		{
			if (this.script == null || ReloadTransformer)
			{
				if (!CompileScript(scriptCode))
				{
					return default(TOutput);
				}
				// Reload is turned off for the inner call so that it does not recompile from
				// filenames and discard the scriptCode just compiled; the finally block then
				// restores it.
				bool reload = ReloadTransformer;
				ReloadTransformer = false;
				try
				{
					return RunScript(input, parameters);
				}
				finally
				{
					ReloadTransformer = reload;
				}
			}
			return RunScript(input, parameters);
		}
	}
}
