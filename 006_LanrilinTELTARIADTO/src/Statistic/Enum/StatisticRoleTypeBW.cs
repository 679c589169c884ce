/*
 * Int-based flags in which each role holds one bit, from 0x01 to 0x400. For example, TeamHome |
 * Goalkeeper = 0x05, and zero has no named member.
 */
using System;

namespace Lanrilin.TELTARIA.DTO.Statistic.Enum
{
    [Flags]
    public enum StatisticRoleTypeBW
    {
        TeamHome = 0x01,
        TeamAway = 0x02,
        Goalkeeper = 0x04,
        Defender = 0x08,
        Midfield = 0x10,
        Forward = 0x20,
        Coach = 0x40,
        AssistantCoach = 0x80,
        SecondAssistantCoach = 0x100, //Secondo assistenete "allenatore"
        StatisticianOrAssistantCoach = 0x200, //Statistico oppure Assistente "allenatore"
        Referee = 0x400
    }
}
