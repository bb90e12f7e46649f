/*
 * Writes a capture summary to a file as indented JSON inside a versioned envelope and reads it
 * back, rejecting any other version. Both directions share one options instance, so enums
 * round-trip as strings and null members are left out on write.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalnoLia.NetPath.Models;

namespace JalnoLia.NetPath.Services;

/// <summary>
/// Saves a CaptureSummary to JSON and loads one back.
/// </summary>
public static class ResultExporter
{
    private const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The summary is nullable because a file may hold the envelope without one.
    /// </summary>
    private sealed record Envelope(int SchemaVersion, CaptureSummary? Summary);

    public static void Save(CaptureSummary s, string path)
    {
        var envelope = new Envelope(SchemaVersion, s);
        // WriteAllText replaces any existing file at the path.
        File.WriteAllText(path, JsonSerializer.Serialize(envelope, _opts));
    }

    public static CaptureSummary? Load(string path)
    {
        var envelope = JsonSerializer.Deserialize<Envelope>(File.ReadAllText(path), _opts);
        // A file whose JSON is the literal null deserializes to null and is returned as null.
        if (envelope is null) return null;
        // A file with no schemaVersion property gets 0 here and is rejected.
        if (envelope.SchemaVersion != SchemaVersion)
            throw new InvalidDataException(
                $"Report schemaVersion {envelope.SchemaVersion} is not supported " +
                $"by this build (expected {SchemaVersion}).");
        return envelope.Summary;
    }
}
