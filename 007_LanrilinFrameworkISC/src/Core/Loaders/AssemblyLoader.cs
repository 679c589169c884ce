/*
 * Loads a plug-in assembly from a file path, or returns null when dynamic loading is off so the
 * type gets resolved by name.
 */
using System.Reflection;

using Lanrilin.Framework.ISC.Core.Configuration;

namespace Lanrilin.Framework.ISC.Core.Loaders
{
	internal static class AssemblyLoader
	{
		internal static Assembly Load(string name)
		{
			if (!Settings.DynamicLoadEnabled) return null;
			if (File.Exists(name)) return Assembly.LoadFile(name);
			else throw new System.IO.FileNotFoundException("Assembly not found", name);
		}
	}
}
