/*
 * InPlay is 0, so an unset field reads as InPlay.
 */
namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    public enum StatusBall
    {
        InPlay = 0,
        OutOfField = 1,
        WhistleBreak = 2
    }
}
