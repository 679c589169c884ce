/*
 * Serializes and deserializes with Json.NET using the settings passed in, logging failures instead
 * of throwing them.
 */
using System;
using Lanrilin.Common.Logging;
using Newtonsoft.Json;

namespace Lanrilin.Common.Utilities.Serializer
{
    public class NewtonSoftSerializerAdapter : AbstractSerializerAdapter
    {
        private readonly JsonSerializerSettings settings;

        public NewtonSoftSerializerAdapter(JsonSerializerSettings settings)
        {
            this.settings = settings;
        }

        public override T Deserialize<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, this.settings);
            }
            catch (Exception ex)
            {
                Log.Fatal("Message couldn't deserialized! Message: {@json} \n Exception: {@ex}", json, ex);
                // A malformed message returns default(T), which is null for reference types, so
                // callers cannot tell it apart from JSON that holds null.
                return default(T);
            }
        }

        public override string Serialize<T>(T o)
        {
            try
            {
                return JsonConvert.SerializeObject(o, this.settings);
            }
            catch (Exception ex)
            {
                Log.Fatal("Message couldn't serialized! Exception: {@ex}", ex);
                // A failed serialization returns null rather than throwing.
                return null;
            }
        }
    }
}
