/*
 * Lets script code call methods on registered scripting extensions by extension id and method
 * name. The constructor indexes each extension by its ScriptingExtensionId and logs a warning when
 * its type is not marked COM visible. Invoke looks up the extension and a public method by name,
 * adapts the script arguments to the method's parameter types, and calls it. Any failure along the
 * way, including an unknown id or an overloaded method name, is logged as a warning and returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Lanrilin.Framework.Logging;
using Newtonsoft.Json;

namespace Lanrilin.Magma.Playout.Core.Scripting {
    [ComVisible(true)]
    public class ScriptingExtensionDispatcher {
        private static Logger Log { get { return Logger.Get("Core"); } }

        private Dictionary<string, IScriptingExtension> m_Extensions = new Dictionary<string, IScriptingExtension>();
        public bool IsEmbedded { get { return true; } }

        public ScriptingExtensionDispatcher(IEnumerable<IScriptingExtension> extensions) {
            foreach (var se in extensions) {
                Add(se);
            }
        }

        public object[] ConvertParameters(ParameterInfo[] parametersTypes, object[] args) {
            // The result is sized to the method's parameters, so any extra script arguments are
            // dropped.
            var result = new object[parametersTypes.Count()];
            for (int i = 0; i < parametersTypes.Count(); i++) {
                var paramInfo = parametersTypes[i];
                var parameterType = paramInfo.ParameterType;
                if (i < args.Length) {
                    if (args[i] != null) {
                        // Arguments of the exact type pass through, and anything else is
                        // round-tripped through JSON into the parameter type, so a script object
                        // can become a typed instance.
                        if (parameterType == args[i].GetType())
                            result[i] = args[i];
                        else
                            result[i] = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(args[i]), parameterType);
                    } else
                        result[i] = null;
                } else if (paramInfo.IsOptional) {
                    // Missing trailing arguments take the declared default when the parameter is
                    // optional.
                    result[i] = paramInfo.DefaultValue;
                } else {
                    // A null array makes MethodInfo.Invoke throw a parameter count mismatch, which
                    // Invoke catches, logs, and turns into a null result.
                    return null; // Operation mathod not callable
                }
            }
            return result;
        }

        public object Invoke(string sObject, string sMethod, params object[] args) {
            try {
                var extension = m_Extensions[sObject];
                var method = extension.GetType().GetMethod(sMethod);
                return method.Invoke(extension, ConvertParameters(method.GetParameters(), args));
            } catch (Exception ex) {
                Log.WriteWarning("ScriptingExtensionDispatcher.Invoke {0}.{1} exception {2}", sObject, sMethod, ex);
                return null;
            }
        }

        private void Add(IScriptingExtension se) {
            // Dictionary.Add throws on a duplicate ScriptingExtensionId, so two extensions with
            // the same id make construction fail.
            m_Extensions.Add(se.ScriptingExtensionId, se);
            var t = se.GetType();
            var comVisible = t.GetCustomAttributes(typeof(ComVisibleAttribute), true)
                            .OfType<ComVisibleAttribute>().FirstOrDefault();
            if (comVisible == null || comVisible.Value == false) {
                Log.WriteWarning("ScriptingExtensionDispatcher: Type {0} implements IScriptingExtension({1}) but is not marked COM visible.",
                    t.FullName, se.ScriptingExtensionId);
            }
        }
    }
}
