using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaTec
{
    // Values passed as object are written by their runtime type, so those types are listed too.
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(object))]
    [JsonSerializable(typeof(NativeMessagingManifest))]
    [JsonSerializable(typeof(Dictionary<string, object>))]
    [JsonSerializable(typeof(string))]
    [JsonSerializable(typeof(long))]
    internal partial class SourceGenerationContext : JsonSerializerContext
    {
    }
}
