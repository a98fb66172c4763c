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

/// <summary>A MangaDex resource: `{ "id", "type", "attributes", "relationships" }`.</summary>
public class MangaDexEntity<T>
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("attributes")] public T Attributes { get; set; } = default!;
    [JsonPropertyName("relationships")] public List<Relationship> Relationships { get; set; } = [];
}

/// <summary>A related resource; its attributes are present only when it was asked for in includes[].</summary>
public sealed class Relationship
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("attributes")] public RelationshipAttributes? Attributes { get; set; }
}

/// <summary>Collection envelope: `{ "data": [...], "limit", "offset", "total" }`.</summary>
public sealed class MangaDexCollection<T>
{
    [JsonPropertyName("data")] public List<T> Data { get; set; } = [];
    [JsonPropertyName("limit")] public int Limit { get; set; }
    [JsonPropertyName("offset")] public int Offset { get; set; }
    [JsonPropertyName("total")] public int Total { get; set; }
}

public sealed class RelationshipAttributes
{
    [JsonPropertyName("fileName")]
    public string FileName { get; set; }
}
