/*
 * Picture variants, numbered 0 for Standard through 5 for Shirt.
 */
namespace Lanrilin.TELTARIA.DTO.Directory
{
    public enum PictureType
    {
        Standard = 0,
        HomeTeam = 1,
        AwayTeam = 2,
        Socks = 3,
        Shorts = 4,
        Shirt = 5
    }
}
