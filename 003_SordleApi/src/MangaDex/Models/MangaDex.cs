using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sordle.Api.MangaDex.Models;

/// <summary>Single-resource envelope: `{ "result": "ok", "response": "entity", "data": {...} }`.</summary>
public sealed class MangaDexSingle<T>
{
    /// <summary>
    /// Only the data member is mapped; result and response in the envelope are ignored on
    /// deserialisation.
    /// </summary>
    [JsonPropertyName("data")]
    public T Data { get; set; }
}

public sealed class RelationshipAttributes
{
    [JsonPropertyName("fileName")]
    public string FileName { get; set; }
}
