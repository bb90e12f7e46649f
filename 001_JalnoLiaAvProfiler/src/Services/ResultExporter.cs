/*
 * Saves and loads a CaptureSummary as indented JSON wrapped in an envelope that carries a schema
 * version. Enums are written as strings and null properties are omitted. Load rejects any file
 * whose version differs from this build's.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalnoLia.AvProfiler.Models;

namespace JalnoLia.AvProfiler.Services;

public static class ResultExporter
{
    /// <summary>
    /// On-disk report schema version.
    /// </summary>
    private const int SchemaVersion = 1;

    public static void Save(CaptureSummary summary, string filePath)
    {
        var envelope = new Envelope(SchemaVersion, summary);
        string json = JsonSerializer.Serialize(envelope, _opts);
        File.WriteAllText(filePath, json);
    }

    public static CaptureSummary? Load(string filePath)
    {
        string json = File.ReadAllText(filePath);
        var env = JsonSerializer.Deserialize<Envelope>(json, _opts);
        // A file holding the JSON literal null yields null rather than an exception.
        if (env is null) return null;
        if (env.SchemaVersion != SchemaVersion)
            throw new InvalidDataException(
                $"Report schemaVersion {env.SchemaVersion} is not " +
                $"supported by this build (expected {SchemaVersion}).");
        return env.Summary;
    }

    /// <summary>
    /// Save and Load share these options, so enum strings round-trip the same way.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private sealed record Envelope(int SchemaVersion, CaptureSummary Summary);
}
