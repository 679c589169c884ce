// Runs a program's own Main on Mono with MonoSerialPortShim applied, in an AppDomain whose configuration file is the
// program's own .exe.config. Environment.UserInteractive, which Windows gives a program started from a console and
// Mono never does, is true there, so a service program takes its own console branch.
// Run: mono MonoSerialPort.exe <program.exe> [arguments]
using System;
using System.IO;
using System.Linq;
using HarmonyLib;

namespace MonoSerialPort
{
    public class Launcher : MarshalByRefObject
    {
        public static int Main(string[] args)
        {
            string exe = Path.GetFullPath(args[0]);
            var domain = AppDomain.CreateDomain(Path.GetFileName(exe), null,
                new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(exe), ConfigurationFile = exe + ".config" });
            var launcher = (Launcher)domain.CreateInstanceFromAndUnwrap(typeof(Launcher).Assembly.Location, typeof(Launcher).FullName);
            return launcher.Run(exe, args.Skip(1).ToArray());
        }

        public int Run(string exe, string[] args)
        {
            MonoSerialPortShim.Apply();
            new Harmony("MonoSerialPort.Launcher").Patch(AccessTools.PropertyGetter(typeof(Environment), nameof(Environment.UserInteractive)),
                new HarmonyMethod(typeof(Launcher), nameof(Interactive)));
            return AppDomain.CurrentDomain.ExecuteAssembly(exe, args);
        }

        private static bool Interactive(ref bool __result)
        {
            __result = true;
            return false;
        }
    }
}
