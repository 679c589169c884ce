// Stands in for JavaScriptEngineSwitcher.V8's V8JsEngine (not served by the NuGet registry): a JavaScript engine
// that runs scripts and calls their global functions. The work is handed on to the Jint interpreter.
using System;
using Jint;

namespace JavaScriptEngineSwitcher.V8
{
    public class V8JsEngine : IDisposable
    {
        private readonly Engine m_Engine = new Engine();

        public void Execute(string code)
        {
            m_Engine.Execute(code);
        }

        /// <summary>Calls a global function; the result comes back as a .NET value (string, double, bool, null …).</summary>
        public object CallFunction(string functionName, params object[] args)
        {
            return m_Engine.Invoke(functionName, args).ToObject();
        }

        public void Dispose()
        {
            m_Engine.Dispose();
        }
    }
}
