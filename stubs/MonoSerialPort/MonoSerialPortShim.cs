// Stands in for two parts of System.IO.Ports.SerialPort that Mono lacks, for the programs here that run on it:
// - the ReceivedBytesThreshold setter throws NotImplementedException for every value: setting 1, the value Mono
//   works with, does nothing; other values still throw;
// - DataReceived is never raised (nothing in Mono's System.dll calls SerialPort.OnDataReceived): after Open, a
//   background thread raises it through that method, SerialData.Chars, as .NET does when bytes come: here whenever
//   bytes wait to be read (it looks every 5 ms), until the port closes or its device goes.
// Apply() patches SerialPort (Lib.Harmony) in the calling AppDomain; elsewhere than on Mono it does nothing.
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace MonoSerialPort
{
    public static class MonoSerialPortShim
    {
        private static readonly MethodInfo OnDataReceived =
            AccessTools.Method(typeof(SerialPort), "OnDataReceived", new[] { typeof(SerialDataReceivedEventArgs) });
        private static Harmony s_Harmony;

        public static void Apply()
        {
            if (s_Harmony != null || Type.GetType("Mono.Runtime") == null)
                return;
            s_Harmony = new Harmony("MonoSerialPort.MonoSerialPortShim");
            s_Harmony.Patch(AccessTools.PropertySetter(typeof(SerialPort), nameof(SerialPort.ReceivedBytesThreshold)),
                new HarmonyMethod(typeof(MonoSerialPortShim), nameof(SkipDefault)));
            s_Harmony.Patch(AccessTools.Method(typeof(SerialPort), nameof(SerialPort.Open)),
                postfix: new HarmonyMethod(typeof(MonoSerialPortShim), nameof(RaiseDataReceived)));
        }

        private static bool SkipDefault(int value) => value != 1;

        private static void RaiseDataReceived(SerialPort __instance)
        {
            var invokeArgs = new object[] { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
                BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null) };
            new Thread(() =>
            {
                try
                {
                    for (; __instance.IsOpen; Thread.Sleep(5))
                        if (__instance.BytesToRead > 0)
                            OnDataReceived.Invoke(__instance, invokeArgs);
                }
                catch (Exception e) when (e is IOException || !__instance.IsOpen)
                {
                    // closed, or the device has gone: the line has ended.
                }
            }) { IsBackground = true, Name = "DataReceived " + __instance.PortName }.Start();
        }
    }
}
