namespace Lanrilin.Magma.Playout.Devices.Entities
{
    /// <summary>
    /// The input of a jog-shuttle event. Buttons 1 to 15 keep the SDK's button numbers (event code
    /// minus 60); the jog wheel and the shuttle ring follow them. Configurations name inputs by
    /// these names.
    /// </summary>
    public enum JogShuttleButton
    {
        Button1 = 1,
        Button2,
        Button3,
        Button4,
        Button5,
        Button6,
        Button7,
        Button8,
        Button9,
        Button10,
        Button11,
        Button12,
        Button13,
        Button14,
        Button15,
        ButtonJog,
        ButtonShuttle
    }
}
