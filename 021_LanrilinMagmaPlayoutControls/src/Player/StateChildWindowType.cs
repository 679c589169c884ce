namespace Lanrilin.Magma.Playout.Controls.Player
{
    /// <summary>
    /// Defines GUI State
    /// </summary>
    public enum StateChildWindowType { Closed, Open }
}
