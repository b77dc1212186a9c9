/*
 * Holds one static set of Json.NET settings that every SerializeObject call shares. Property names
 * are lowercased, enums are written as their names rather than numbers, and output has no
 * indentation.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace TelbeTra.Modules
{
    public class JsonSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new LowercaseContractResolver(),
            Converters = new List<JsonConverter>()
            {
                new Newtonsoft.Json.Converters.StringEnumConverter()
            }
        };

        public static String SerializeObject(Object o)
        {
            return JsonConvert.SerializeObject(o, Formatting.None, Settings);
        }

        public class LowercaseContractResolver : DefaultContractResolver
        {
            protected override string ResolvePropertyName(string propertyName)
            {
                // Only the name casing changes; e.g. a property IncludedHardwareTypes is written
                // as includedhardwaretypes.
                return propertyName.ToLower();
            }
        }
    }
}
