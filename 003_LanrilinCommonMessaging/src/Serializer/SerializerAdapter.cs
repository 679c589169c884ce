using Lanrilin.Common.Data;
using Lanrilin.Common.Utilities.Serializer;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lanrilin.Common.Messaging.Serializer
{
    public static class SerializerAdapter
    {
        public static AbstractSerializerAdapter GetAdapter()
        {
            return new NewtonSoftSerializerAdapter(new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include,
                ContractResolver = new DefaultContractResolver(),
                MissingMemberHandling = MissingMemberHandling.Ignore,
                TypeNameHandling = TypeNameHandling.Auto
            });
        }
    }
}
