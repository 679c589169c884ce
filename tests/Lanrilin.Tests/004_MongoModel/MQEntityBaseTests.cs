using System;
using System.Collections.Generic;
using Lanrilin.Common.Graphic.Messaging.Model;
using Lanrilin.Common.Mongo.Model;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Repository.Mongo;
using Xunit;

namespace Lanrilin.Tests.MongoModel
{
    public class MQEntityBaseTests
    {
        [Fact]
        public void Envelope_IsStoredAsAnEntityDocument()
        {
            var entity = new MQEntityBase<GraphicMessage>
            {
                UUID = Guid.NewGuid(),
                ContentType = "Graphic",
                MessageHeader = new Dictionary<string, object> { { "a.b", "c" } },
                RabbitMQHostUri = new Uri("amqp://127.0.0.1:5672/"),
                Content = new GraphicMessage { GraphicCommandName = "play" },
            };
            IEntity asEntity = entity;
            Assert.Equal(asEntity.Id, asEntity.ObjectId.ToString());

            var doc = entity.ToBsonDocument();
            Assert.Equal((BsonType.ObjectId, BsonType.DateTime, BsonType.DateTime), (doc["_id"].BsonType, doc["_c"].BsonType, doc["_m"].BsonType));
            var back = BsonSerializer.Deserialize<MQEntityBase<GraphicMessage>>(doc);
            Assert.Equal((entity.Id, entity.UUID, "play", "c"), (back.Id, back.UUID, back.Content.GraphicCommandName, back.MessageHeader["a.b"]));
        }
    }
}
