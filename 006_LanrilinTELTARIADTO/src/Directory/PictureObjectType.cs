/*
 * Kinds of object a picture can be attached to, each with an explicit numeric value that a cast to
 * int returns.
 */
namespace Lanrilin.TELTARIA.DTO.Directory
{
    public enum PictureObjectType
    {
        Competition = 16000010,
        CompetitionType = 16000020,
        Stadium = 16000270,
        Player = 16000180,
        Organization = 8,
        Team = 16000300,
        Country = 12,
        Kit = 16000570,
    }
}
