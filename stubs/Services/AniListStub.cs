// Stand-in for AniList's GraphQL endpoint (POST /anilist) and its image host: answers the Page,
// Media and GenreCollection queries Sordle's AniListClient sends, from data/anilist.json, filtering,
// sorting and paging by the query's arguments and variables, and returning only the asked fields.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Sordle.Stubs;

public static partial class AniListStub
{
    /// <summary>One field of a query: its name, its argument text and its sub-fields.</summary>
    private sealed record Field(string Name, string Args, List<Field> Children);

    [GeneratedRegex("""(\w+)\s*:\s*("(?:[^"\\]|\\.)*"|\[[^\]]*\]|[^,\s]+)""")]
    private static partial Regex ArgPattern();

    public static void MapAniList(this WebApplication app)
    {
        app.MapPost("/anilist", async (HttpRequest request) =>
        {
            var body = await JsonNode.ParseAsync(request.Body);
            var query = (string?)body?["query"] ?? "";
            var variables = body?["variables"] as JsonObject;
            // Image addresses in the data point back at this server.
            var media = JsonNode.Parse(StubServer.ReadData("anilist.json")
                .Replace("{base}", $"{request.Scheme}://{request.Host}"))!.AsArray().Cast<JsonObject>().ToList();

            var start = query.IndexOf('{') + 1;
            if (start == 0) return Error(400, "Syntax Error: no selection set.");
            var data = new JsonObject();
            // Aliases, fragments and directives are not read as GraphQL reads them, so here they
            // turn into stray fields or errors, while AniList accepts them.
            foreach (var root in ParseFields(query, ref start))
            {
                var args = Arguments(root.Args, variables);
                switch (root.Name)
                {
                    case "GenreCollection":
                        // The genres are gathered only from the titles in data/anilist.json, so
                        // the list can be shorter than the full collection AniList answers with.
                        data[root.Name] = new JsonArray(media.SelectMany(m => Strings(m["genres"]))
                            .Distinct().Order(StringComparer.Ordinal).Select(g => (JsonNode?)g).ToArray());
                        break;
                    case "Media":
                        var found = Filter(media, args).FirstOrDefault();
                        if (found is null) return Error(404, "Not Found.", new JsonObject { ["Media"] = null });
                        data[root.Name] = Select(found, root.Children);
                        break;
                    case "Page":
                        var page = Math.Max(1, (int?)args.GetValueOrDefault("page") ?? 1);
                        // AniList serves at most 50 per page.
                        var perPage = Math.Clamp((int?)args.GetValueOrDefault("perPage") ?? 50, 1, 50);
                        var result = new JsonObject();
                        // Only the media field of a Page is filled, so any other field asked for
                        // under Page, such as pageInfo, is missing from the answer, whereas
                        // AniList returns it.
                        foreach (var field in root.Children.Where(f => f.Name == "media"))
                        {
                            var mediaArgs = Arguments(field.Args, variables);
                            var search = (string?)mediaArgs.GetValueOrDefault("search");
                            var sorted = Sort(Filter(media, mediaArgs), mediaArgs.GetValueOrDefault("sort"), search);
                            if (sorted is null) return Error(400, "Value does not exist in \"MediaSort\" enum.");
                            result["media"] = new JsonArray(sorted.Skip((page - 1) * perPage).Take(perPage)
                                .Select(m => Select(m, field.Children)).ToArray());
                        }
                        data[root.Name] = result;
                        break;
                    default:
                        return Error(400, $"Cannot query field \"{root.Name}\" on type \"Query\".");
                }
            }
            return Results.Text(new JsonObject { ["data"] = data }.ToJsonString(), "application/json");
        });

        // Every file name, whether the data lists it or not, gets the same blank PNG, whereas
        // AniList's image host answers with each cover's own picture.
        app.MapGet("/anilist/img/{file}", (string file) => Results.Bytes(Png.Blank, "image/png"));
    }

    private static IResult Error(int status, string message, JsonObject? data = null) => Results.Text(
        new JsonObject
        {
            ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["status"] = status }),
            ["data"] = data,
        }.ToJsonString(), "application/json", statusCode: status);

    /// <summary>Reads the fields of a selection set from just after its '{' to its '}'.</summary>
    private static List<Field> ParseFields(string text, ref int i)
    {
        var fields = new List<Field>();
        while (i < text.Length)
        {
            if (text[i] == '}') { i++; break; }
            if (!char.IsLetter(text[i]) && text[i] != '_') { i++; continue; }
            var start = i;
            while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
            var name = text[start..i];
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            var args = "";
            if (i < text.Length && text[i] == '(')
            {
                var open = ++i;
                for (var quoted = false; i < text.Length && (quoted || text[i] != ')'); i++)
                    if (text[i] == '"' && text[i - 1] != '\\') quoted = !quoted;
                args = text[open..i++];
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            }
            List<Field> children = [];
            if (i < text.Length && text[i] == '{') { i++; children = ParseFields(text, ref i); }
            fields.Add(new Field(name, args, children));
        }
        return fields;
    }

    /// <summary>A field's arguments, literals read as JSON or enum names and <c>$name</c> taken from
    /// the variables; an argument whose variable was not sent is left out, as GraphQL leaves it unset.</summary>
    private static Dictionary<string, JsonNode> Arguments(string text, JsonObject? variables)
    {
        var args = new Dictionary<string, JsonNode>();
        foreach (Match match in ArgPattern().Matches(text))
            if (Literal(match.Groups[2].Value, variables) is { } value) args[match.Groups[1].Value] = value;
        return args;
    }

    private static JsonNode? Literal(string raw, JsonObject? variables)
    {
        if (raw.StartsWith('$')) return variables?[raw[1..]]?.DeepClone();
        if (raw.StartsWith('['))
            return new JsonArray(raw[1..^1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(v => Literal(v, variables)).ToArray());
        return raw is "true" or "false" or "null" || raw[0] is '"' or '-' || char.IsDigit(raw[0])
            ? JsonNode.Parse(raw) : JsonValue.Create(raw);
    }

    private static IEnumerable<JsonObject> Filter(IEnumerable<JsonObject> media, Dictionary<string, JsonNode> args)
    {
        foreach (var (name, value) in args)
        {
            // An argument not named in this switch is ignored and leaves the list unchanged,
            // whereas AniList either applies it or rejects the query for an unknown argument.
            media = name switch
            {
                "id" => media.Where(m => (int?)m["id"] == (int)value),
                "type" => media.Where(m => (string?)m["type"] == (string?)value),
                "search" => media.Where(m => SearchRank(m, (string)value!) < int.MaxValue),
                // Every genre asked for must be there; none of the excluded may be.
                "genre_in" => media.Where(m => Strings(value).All(Strings(m["genres"]).Contains)),
                "genre_not_in" => media.Where(m => !Strings(value).Intersect(Strings(m["genres"])).Any()),
                "format_in" => media.Where(m => Strings(value).Contains((string?)m["format"])),
                "status_in" => media.Where(m => Strings(value).Contains((string?)m["status"])),
                "seasonYear" => media.Where(m => (int?)m["seasonYear"] == (int)value),
                "isAdult" => media.Where(m => (bool?)m["isAdult"] == (bool)value),
                _ => media,
            };
        }
        return media;
    }

    /// <summary>Orders by each MediaSort value in turn; null when a value is not a MediaSort.</summary>
    private static IEnumerable<JsonObject>? Sort(IEnumerable<JsonObject> media, JsonNode? sort, string? search)
    {
        IOrderedEnumerable<JsonObject>? ordered = null;
        var compare = Comparer<object?>.Create((x, y) => x is string s && y is string t
            ? string.Compare(s, t, StringComparison.OrdinalIgnoreCase) : Comparer<object?>.Default.Compare(x, y));
        foreach (var value in sort is null ? [] : Strings(sort))
        {
            var descending = value!.EndsWith("_DESC");
            Func<JsonObject, object?>? key = (descending ? value[..^5] : value) switch
            {
                "ID" => m => (int?)m["id"],
                "TITLE_ROMAJI" => m => (string?)m["title"]?["romaji"],
                "TITLE_ENGLISH" => m => (string?)m["title"]?["english"],
                "TITLE_NATIVE" => m => (string?)m["title"]?["native"],
                "FORMAT" => m => (string?)m["format"],
                "START_DATE" => m => (int?)m["startDate"]?["year"] * 10000 + (int?)m["startDate"]?["month"] * 100 + (int?)m["startDate"]?["day"],
                "SCORE" => m => (int?)m["averageScore"],
                "POPULARITY" => m => (int?)m["popularity"],
                "TRENDING" => m => (int?)m["trending"],
                "EPISODES" => m => (int?)m["episodes"],
                "SEARCH_MATCH" => m => search is null ? 0 : SearchRank(m, search),
                _ => null,
            };
            if (key is null) return null;
            ordered = (ordered, descending) switch
            {
                (null, false) => media.OrderBy(key, compare),
                (null, true) => media.OrderByDescending(key, compare),
                (_, false) => ordered.ThenBy(key, compare),
                _ => ordered.ThenByDescending(key, compare),
            };
        }
        return ordered ?? media;
    }

    /// <summary>0 for a title equal to the search, 1 for one starting with it, 2 for one holding it,
    /// int.MaxValue when no title matches; case is ignored.</summary>
    private static int SearchRank(JsonObject media, string search)
    {
        var titles = media["title"]!.AsObject().Select(t => (string?)t.Value).OfType<string>();
        return titles.Select(t => t.Equals(search, StringComparison.OrdinalIgnoreCase) ? 0
                : t.StartsWith(search, StringComparison.OrdinalIgnoreCase) ? 1
                : t.Contains(search, StringComparison.OrdinalIgnoreCase) ? 2 : int.MaxValue)
            .DefaultIfEmpty(int.MaxValue).Min();
    }

    private static List<string?> Strings(JsonNode? node) =>
        node is JsonArray array ? array.Select(n => (string?)n).ToList() : [(string?)node];

    /// <summary>Copies only the asked fields (and their sub-fields) of a data node.</summary>
    private static JsonNode? Select(JsonNode? node, List<Field> fields) => node switch
    {
        JsonArray array => new JsonArray(array.Select(n => Select(n, fields)).ToArray()),
        JsonObject obj when fields.Count > 0 => new JsonObject(
            fields.Select(f => KeyValuePair.Create(f.Name, Select(obj[f.Name], f.Children)))),
        _ => node?.DeepClone(),
    };
}
