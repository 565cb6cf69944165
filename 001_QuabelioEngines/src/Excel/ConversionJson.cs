/*
 * Serialises values to indented JSON and reads them back, with both directions sharing one options
 * instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quabelio.Engines.Excel;

public static class ConversionJson
{
    /// <summary>
    /// Enums are written and read as their names rather than numbers.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialise<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Deserialise<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Options)!;
}
