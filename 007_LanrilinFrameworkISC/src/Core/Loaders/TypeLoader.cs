using System;
using System.Reflection;

using static Lanrilin.Framework.ISC.Core.Configuration.Application;

namespace Lanrilin.Framework.ISC.Core.Loaders
{
	internal static class TypeLoader
	{
		internal static Type Load(Assembly assembly, PluginConfiguration pd)
		{
			// Returns null when the class is missing from the assembly; the caller checks for
			// that.
			if (assembly != null) return assembly.GetType(pd.ProviderClass);
			else
			{
				string assemblyName = pd.AssemblyName;
				// Strips the folder and a ".dll" ending, for example "lib\\Foo.Bar.dll" becomes
				// "Foo.Bar", giving a name Type.GetType can resolve.
				assemblyName = System.IO.Path.GetFileName(assemblyName);
				if (assemblyName.ToLower().EndsWith(".dll")) assemblyName = assemblyName.Substring(0, assemblyName.LastIndexOf("."));

				// c'è una sottigliezza su mono che mi obbliga a utilizzare il testo dell'assembly nell'istanziazione del oggetto
				// Per questo motivo forzo il testo se la configurazione è "data bindable" (il caso in cui lo setto a NULL)
				// perlomeno è l'unico caso in cui sono sicuro che l'oggetto è dell'assemly corrente!
				return Type.GetType(String.Format("{0}, {1}", pd.ProviderClass, assemblyName, true));
			}
		}
	}
}
