/*
 * The kinds of value a graphic option holds: text, file, position, boolean or number.
 */
namespace Lanrilin.Magma.Playout.Core
{
    public enum GraphicOptionType
    {
        Text = 0,
        File = 1,
        Position = 2,
        Bool = 3,
        Number = 4
    }
} 
