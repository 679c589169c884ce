// Stands in for the SerialPort.ReceivedBytesThreshold setter that Mono lacks (it throws NotImplementedException
// for every value, so a controller that sets it cannot open its port): on Mono, setting it to 1, the value Mono
// works with, does nothing; other values still throw. Call Apply() in the controller's process (the tests).
using System;
using System.IO.Ports;
using HarmonyLib;

namespace EVSServer
{
    public static class MonoSerialPortShim
    {
        private static Harmony s_Harmony;

        public static void Apply()
        {
            if (s_Harmony != null || Type.GetType("Mono.Runtime") == null)
                return;
            s_Harmony = new Harmony("EVSServer.MonoSerialPortShim");
            s_Harmony.Patch(AccessTools.PropertySetter(typeof(SerialPort), nameof(SerialPort.ReceivedBytesThreshold)),
                new HarmonyMethod(typeof(MonoSerialPortShim), nameof(SkipDefault)));
        }

        private static bool SkipDefault(int value) => value != 1;
    }
}
