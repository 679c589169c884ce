/*
 * Builds the JSON serializer adapter used as the messaging default. Its Newtonsoft settings write
 * nulls, ignore unknown members and embed type names where the runtime type differs from the
 * declared type. A custom binder limits which embedded type names can be resolved.
 */
using System;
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
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new LanrilinTypesBinder()
            });
        }

        /// <summary>Embedded type names bind only to non-generic types of the Lanrilin assemblies.</summary>
        private class LanrilinTypesBinder : DefaultSerializationBinder
        {
            /// <summary>
            /// Accepts a name only if its assembly starts with "Lanrilin." and its type name has no
            /// '[', which rules out generic type arguments. A null assembly name or any other type
            /// throws JsonSerializationException during deserialization.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName) =>
                assemblyName != null && assemblyName.StartsWith("Lanrilin.") && !typeName.Contains("[")
                    ? base.BindToType(assemblyName, typeName)
                    : throw new JsonSerializationException("Type not allowed: " + typeName);
        }
    }
}
