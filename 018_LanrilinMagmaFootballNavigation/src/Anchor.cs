/*
 * Runs Anchor graphic scripts for football graphic controls and looks those controls up. Project,
 * MongoDB server, staging flag and send timeout come from configuration, read once on first use.
 * FetchScripts pulls scripts through a reused Transporter and then builds a new Operator. Control
 * lookups and script runs share that static operator, and GetOperator creates it if it is missing.
 * Each run resolves a TCP engine from the server, adds a "Server" JSON block to the data, executes
 * the script and returns a ScriptResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lanrilin.Common.Utilities;
using Lanrilin.Common.Utilities.Configurations;
using Lanrilin.Gfx.Anchor.Agent;
using Lanrilin.Gfx.Anchor.Data.Model;
using Lanrilin.Magma.Playout.Core.GraphicServers;
using Newtonsoft.Json.Linq;

namespace Lanrilin.Magma.Football.Navigation
{
	internal static class Anchor
	{
		internal const string theAnchorProjectConfigKey = "Football/anchor-project";
		private const string theAnchorUseStagingConfigKey = "Football/anchor-script-fetch-staging";
		private const string theAnchorMongoServerConfigKey = "Football/mongodb";
		private const string theAnchorSendDataTimeoutConfigKey = "Football/anchor-send-data-timeout-seconds";

		/// <summary>
		/// Each Lazy reads its config value on first access and caches it, so later configuration
		/// changes are not seen.
		/// </summary>
		private static readonly Lazy<string> s_Project = new Lazy<string>(() => FootballNavigation.ApplicationContext.Config.Get(theAnchorProjectConfigKey).Value);
		private static readonly Lazy<bool> s_UseStaging = new Lazy<bool>(UseStagingConfigKeyReader);
		private static readonly Lazy<string> s_MongoServer = new Lazy<string>(() => FootballNavigation.ApplicationContext.Config.Get(theAnchorMongoServerConfigKey).Value);
		private static readonly Lazy<TimeSpan> s_SendDataTimeout = new Lazy<TimeSpan>(GetSendDataTimeout);

		/// <summary>
		/// FetchScripts resets this and GetOperator rebuilds it on demand, so it can be replaced
		/// between calls.
		/// </summary>
		private static IOperator _operator;
		private static Transporter transporter;

		private static string Project => s_Project.Value;
		private static string MongoServer => s_MongoServer.Value;
		private static bool UseStaging => s_UseStaging.Value;

		/// <summary>
		/// The operator is cleared first, so if the fetch throws, the next GetOperator builds a
		/// fresh one. The transporter is created only once and reused on later fetches.
		/// </summary>
		internal static async Task FetchScripts()
		{
			_operator = null;

			if (transporter == null)
			{
				transporter = new Transporter(MongoServer, Project);
			}

			await transporter.StartWithStagingOrProd(UseStaging, false);
			_operator = new Operator(MongoServer, Project, "graphic", false);
		}

		internal static IEnumerable<GraphicControl> GetControls()
		{
			return GetOperator().GetProjectControls();
		}

		internal static bool HasControls()
		{
			// A null list and an empty list both count as having no controls.
			var controls = GetOperator().GetProjectControls();
			return controls != null && controls.Count > 0;
		}

		/// <summary>
		/// If no control has this id, the lookup returns null and the overload below returns a
		/// Failure without a control.
		/// </summary>
		internal static ScriptResult Run(GraphicServer server, Int32 controlId, object data, bool isSample = false)
		{
			var control = GetControlById(controlId);
			return Run(server, control, data, isSample);
		}

		internal static ScriptResult Run(GraphicServer server, GraphicControl control, object data, bool isSample = false)
		{
			if (control == null)
				return ScriptResult.Failure(new Exception("Cannot run script from a null control"));

			return Internal_Run(server, control, isSample, data);
		}

		/// <summary>
		/// Success means there is no exception. The control's function name, description and UI
		/// path are captured for error reporting, and a missing control gives empty strings.
		/// </summary>
		internal class ScriptResult
		{
			private readonly string functionName;
			private readonly string description;
			private readonly string uiPath;
			private readonly Exception innerException;
			private readonly string result;

			private ScriptResult(GraphicControl control, string aResult, Exception anException)
			{
				functionName = control?.FunctionName;
				description = control?.Description;
				uiPath = control?.UIPath;
				innerException = anException;
				result = aResult;
			}

			public bool IsSuccess => innerException == null;

			public string Result => result;

			public Exception Exception => innerException;

			private string FunctionName => functionName ?? string.Empty;

			private string Description => description ?? string.Empty;

			private string UiPath => uiPath ?? string.Empty;

			/// <summary>
			/// On failure this builds four labelled lines, ending with the exception's full
			/// ToString output.
			/// </summary>
			public string GetErrorMessage()
			{
				if (IsSuccess)
					return string.Empty;

				return $"Function: {FunctionName}\nDescription: {Description}\nUiPath: {UiPath}\nException:\n{Exception}";
			}

			public static ScriptResult Ok(GraphicControl control, string result)
			{
				return new ScriptResult(control, result, null);
			}

			public static ScriptResult Failure(GraphicControl control, Exception exception)
			{
				return new ScriptResult(control, null, exception);
			}

			public static ScriptResult Failure(Exception exception)
			{
				return new ScriptResult(null, null, exception);
			}
		}

		#region Wraps some agent.IOperator methods with nullchecking

		/// <summary>
		/// Steps run in this order: resolve the engine, prepare the data, optionally start the
		/// sample send, execute the script, then wait for the send.
		/// </summary>
		private static ScriptResult Internal_Run(GraphicServer server, GraphicControl control, bool isSample, object data)
		{
			if (control == null)
				return ScriptResult.Failure(new Exception("Cannot run script from a null control"));

			if (server == null)
				return ScriptResult.Failure(control, new Exception("Cannot run script with a null server"));

			try
			{
				var controlId = control.ControlId;
				// On an unsupported connection GetEngine returns null instead of throwing, and
				// that null engine is passed on to ExecuteScript.
				var engine = GetEngine(server);
				var preparedData = BuildData(server, data);

				IOperator op = GetOperator();
				// Only sample runs send data, and the send starts before the script executes so
				// the two overlap.
				Task sendingJob = isSample
								  ? op.SendData(controlId, preparedData)
								  : Task.CompletedTask;

				string result = op.ExecuteScript(engine, controlId, preparedData);

				// If the wait times out, the result is still Ok. A faulted send makes Wait throw,
				// which the catch below turns into a Failure.
				WaitForSend(sendingJob);

				return ScriptResult.Ok(control, result);
			}
			catch (Exception ex)
			{
				// The new exception keeps the original message and holds the original as its inner
				// exception.
				return ScriptResult.Failure(control, new Exception(ex.Message, ex));
			}
		}

		private static void WaitForSend(Task sendJob)
		{
			if (sendJob == null || sendJob.IsCompleted)
				return;

			// This blocks for at most the configured timeout, and the boolean result is ignored.
			sendJob.Wait(s_SendDataTimeout.Value);
		}

		#endregion

		#region Controls utilities

		/// <summary>
		/// This returns the first control that matches, or null when the predicate or the list is
		/// null or nothing matches.
		/// </summary>
		private static GraphicControl FindControl(Predicate<GraphicControl> predicate)
		{
			if (predicate == null)
				return null;

			var controls = GetOperator().GetProjectControls();
			if (controls == null)
				return null;

			return controls.Find(predicate);
		}

		/// <summary>
		/// Form and description are compared ignoring case. A null formName matches only controls
		/// whose Form is also null.
		/// </summary>
		internal static GraphicControl GetControlByName(string formName, string controlName)
		{
			if (string.IsNullOrEmpty(controlName))
				return null;

			return FindControl(gfxControl =>	gfxControl != null &&
												string.Equals(gfxControl.Form, formName, StringComparison.InvariantCultureIgnoreCase) &&
												string.Equals(gfxControl.Description, controlName, StringComparison.InvariantCultureIgnoreCase));
		}

		internal static GraphicControl GetControlById(Int32 controlId)
		{
			return FindControl(control => control != null && control.ControlId == controlId);
		}

		#endregion

		#region Some helper private methods

		private static bool UseStagingConfigKeyReader()
		{
			bool boolValue;
			// A missing or unparsable value gives false.
			var parsed = bool.TryParse(FootballNavigation.ApplicationContext.Config.Get(theAnchorUseStagingConfigKey, bool.FalseString).Value, out boolValue);
			return parsed && boolValue;
		}

		/// <summary>
		/// The default is 2 seconds when the value is empty, cannot be parsed or the read throws.
		/// For example, "0.5" gives 500 ms.
		/// </summary>
		private static TimeSpan GetSendDataTimeout()
		{
			try
			{
				var configValue = FootballNavigation.ApplicationContext.Config.Get(theAnchorSendDataTimeoutConfigKey).Value;
				if (string.IsNullOrEmpty(configValue))
					return TimeSpan.FromSeconds(2);

				var secondsToWait = 2.0;

				if (double.TryParse(configValue, out secondsToWait) == false)
					secondsToWait = 2;

				return TimeSpan.FromSeconds(secondsToWait);
			}
			catch
			{
				return TimeSpan.FromSeconds(2);
			}
		}

		private static GraphicEngineElement GetEngine(GraphicServer server)
		{
			try
			{
				var connection = server.ServerComm.Connection;
				var prefix = "tcp://";

				if (server.Engine == GraphicServer.EngineType.None ||
					string.IsNullOrEmpty(connection) ||
					connection.StartsWith(prefix) == false)
					throw new ArgumentException("Anchor: Unsupported scenario, Anchor works only with VIZ and Socket communication");

				var split = connection.IndexOf(":", prefix.Length);
				if (split < 0)
					throw new ArgumentException("Anchor: no port on graphic server defined to send graphic command");

				var host = connection.Substring(prefix.Length, split - prefix.Length);
				var port = connection.Substring(split + 1);

				return new GraphicEngineElement
				{
					Host = host,
					Port = port,
					Engine = server.GetAnchorEngineType(),
					Language = server.Language,
					IsActiveForPreview = false,
					Enabled = true,
					Channel = ""
				};
			}
			catch
			{
				// Any failure, including the ArgumentExceptions above, gives a null engine.
				return null;
			}
		}

		private static IOperator GetOperator()
		{
			if (_operator == null)
			{
				_operator = new Operator(MongoServer, Project, "graphic", false);
			}

			return _operator;
		}

		/// <summary>
		/// Null data becomes a new JObject, and data that is not a JObject is returned unchanged. A
		/// JObject passed in is changed in place, not copied.
		/// </summary>
		private static object BuildData(GraphicServer server, object data)
		{
			if (server == null)
				return data;

			try
			{
				JObject json = data != null ? data as JObject : new JObject();
				if (json == null)
					return data;

				AddServerData(ref json, server);

				return json;
			}
			catch (Exception)
			{
			}

			return data;
		}

		private const string theServerJsonField = "Server";

		/// <summary>
		/// A missing sponsorId attachment becomes -1, which also sets showSponsor to false. For
		/// example, with sponsor 12 the block is
		/// {"showSponsor":true,"sponsorId":12,"isPreview":false}.
		/// </summary>
		private static void AddServerData(ref JObject json, GraphicServer server)
		{
			if (json == null || server == null)
				return;

			int sponsorId;
			if (!server.TryGetAttachmentValue(theSponsorIdAttachmentName, out sponsorId))
				sponsorId = -1;

			var showSponsor = sponsorId != -1;

			bool isPreview;
			if (!server.TryGetAttachmentValue(theIsPreviewAttachmentName, out isPreview))
				isPreview = false;

			// The old block is removed because JObject.Add throws when the property already
			// exists.
			json.Remove(theServerJsonField);

			var server_json =
				new JObject(
					new JProperty(theShowSponsorPropertyName, showSponsor),
					new JProperty(theSponsorIdPropertyName, sponsorId),
					new JProperty(theIsPreviewPropertyName, isPreview)
				);

			json.Add(theServerJsonField, server_json);

		}

		/// <summary>
		/// Attachment names and JSON property names are kept as separate constants even where their
		/// text is the same.
		/// </summary>
		private const string theSponsorIdAttachmentName = "sponsorId";
		private const string theSponsorIdPropertyName = "sponsorId";
		private const string theShowSponsorPropertyName = "showSponsor";

		private const string theIsPreviewAttachmentName = "isPreview";
		private const string theIsPreviewPropertyName = "isPreview";

		#endregion
	}
}
