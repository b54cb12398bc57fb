/*
 * Exposes one shared, frozen set of web-default JSON serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Lorrirex.Serialization;

public static class LorrirexJson
{
    public static JsonSerializerOptions Web { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Resolvers are tried in order, so generated context metadata wins and reflection covers
        // only the other types.
        options.TypeInfoResolver = JsonTypeInfoResolver.Combine([LorrirexJsonContext.Default, new DefaultJsonTypeInfoResolver()]);
        options.MakeReadOnly();
        return options;
    }
}
