using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Lanrilin.TELTARIA.DTO.Common;
using Lanrilin.TELTARIA.DTO.Infrastructure.OperationRequest;
using Lanrilin.TELTARIA.DTO.Infrastructure.OperationRequest.Enum;
using Lanrilin.TELTARIA.DTO.Match;
using Lanrilin.TELTARIA.DTO.Match.Enum;
using Lanrilin.TELTARIA.DTO.Match.Mark;
using Lanrilin.TELTARIA.DTO.Statistic;
using Lanrilin.TELTARIA.DTO.Statistic.Enum;
using Xunit;

namespace Lanrilin.Tests.TELTARIADTO
{
    public class RequestTests
    {
        private static T RoundTrip<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void StatisticRequestsAreBuiltAndValidated()
        {
            var end = new PhaseRequestDTO { PhaseGUID = "p2" };
            var match = StatisticRequestDTO.CreateMatchRequest(7, new[] { 1, 2 }, requestEnd: end);
            Assert.Equal(StatisticRequestContextType.Match, match.ContextType);
            Assert.Same(end, match.RequestStart);
            Assert.Null(match.RequestEnd);

            var back = RoundTrip(match);
            Assert.Equal(new[] { 7 }, back.ContextIDs);
            Assert.Equal("p2", back.RequestStart.PhaseGUID);

            Assert.Throws<ArgumentException>(() => StatisticRequestDTO.CreateTournamentRequest(3, new[] { 1 }, requestStart: end));
            Assert.Throws<ArgumentException>(() => StatisticRequestDTO.CreateTournamentRequest(3, new[] { 1, 2 },
                aggregationMode: new[] { StatisticAggregationMode.Sum }));
            Assert.Throws<ArgumentException>(() => StatisticRequestDTO.CreateMatchRequest(7, new int[0]));
            Assert.Throws<ArgumentException>(() => new StatisticRequestDTO
            {
                ContextType = StatisticRequestContextType.Match, ContextIDs = new[] { 7 }, StatisticIDs = new[] { 1 },
                SubjectType = SubjectType.Player, RolesTypes = new[] { StatisticRoleTypeBW.Coach }
            }.Validate());
        }

        [Fact]
        public void MarkAndOperationRequestsRoundTrip()
        {
            var markRequest = RoundTrip(new MarkRequestDTO
            {
                ContextType = MarkRequestContextType.Match,
                ContextIDs = new[] { 11 },
                Tag = new CompositeFilterValueInfoDTO<MarkTag>
                {
                    Filters = new[] { new FilterValueInfoDTO<MarkTag> { Value = MarkTag.MatchWhistles_Goal, Negate = true } }
                },
                RecordLimit = 5
            });
            Assert.Equal(MarkTag.MatchWhistles_Goal, markRequest.Tag.Filters.Single().Value);
            Assert.Contains("Tag=( Filters=Value=MatchWhistles_Goal - Negate=True )", markRequest.ToString());
            Assert.Contains("RequestStart=null", markRequest.ToString());

            var operation = RoundTrip(new OperationRequestDTO
            {
                ID = "op1", MatchID = 11, Type = TypeOperationRequest.EditMark, Status = StatusOperationRequest.New, RequestTimeUTC = new DateTime(2024, 5, 1, 20, 0, 0, DateTimeKind.Utc),
                Data = new MarkDTO { ID = "m1", TypeBW = (long)MarkTag.MatchWhistles_Goal }
            });
            var mark = Assert.IsType<MarkDTO>(operation.Data);
            Assert.Equal("m1", mark.ID);
            Assert.Equal(2L, mark.TypeBW);
            Assert.IsType<MatchResultDTO>(RoundTrip(new OperationRequestDTO
            {
                Type = TypeOperationRequest.SetAttendance, Status = StatusOperationRequest.New, Data = new MatchResultDTO()
            }).Data);
        }
    }
}
