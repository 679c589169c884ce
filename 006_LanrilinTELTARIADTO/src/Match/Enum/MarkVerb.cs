/*
 * Plain enum holding one verb per value; Committed (1) and Performed (3) are distinct numbers.
 */
namespace Lanrilin.TELTARIA.DTO.Match.Enum
{
    public enum MarkVerb
    {
        None = 0,
        Committed = 1, //"eseguire"
        Suffered = 2, //"subire"
        Performed = 3, //"eseguire"
        Counted = 4, //"conteggiare"
        Involved = 5,
        Substituted = 6, //"sostituire"
        Replaced = 7 //"rimpiazzare"
    }
}
