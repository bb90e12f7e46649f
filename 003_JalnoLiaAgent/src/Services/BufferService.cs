/*
 * Keeps event batches and correlated summaries in a local SQLite file, hands back unsent rows in
 * sequence order, flags them as sent, and later deletes sent rows older than a retention window.
 * Every method works through one connection that the constructor opens, and one in-memory counter
 * numbers rows in both tables, so a sequence number is unique across the two. The constructor
 * creates the tables and then restores the counter from the highest stored value, so numbering
 * carries on across restarts. Callers store rows, read the unsent ones, send them elsewhere, and
 * then mark them sent by the sequence numbers inside the returned objects.
 */
using JalnoLia.Agent.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;

namespace JalnoLia.Agent.Services;

/// <summary>
/// Disposable because it owns the open SQLite connection for its whole lifetime.
/// </summary>
public class BufferService : IDisposable
{
    private readonly ILogger<BufferService> _logger;
    /// <summary>
    /// Full path of events.db inside the data directory passed to the constructor.
    /// </summary>
    private readonly string _dbPath;
    /// <summary>
    /// Opened once in the constructor and shared by every command this class creates, until
    /// Dispose.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Last number handed out, shared by Events and CorrelatedSummaries; each store increments it
    /// before inserting, so an empty database starts at 1.
    /// </summary>
    private long _sequenceNumber;

    public BufferService(ILogger<BufferService> logger, string dataDirectory)
    {
        _logger = logger;
        _dbPath = Path.Combine(dataDirectory, "events.db");
        // The folder must exist before SQLite can create the file; the call does nothing if the
        // folder is already there.
        Directory.CreateDirectory(dataDirectory);

        _connection = new SqliteConnection($"Data Source={_dbPath}");
        _connection.Open();
        
        // Order matters: the tables must exist before LoadSequenceNumber queries them.
        InitializeDatabase();
        LoadSequenceNumber();
    }

    private void InitializeDatabase()
    {
        using var cmd = _connection.CreateCommand();
        // IF NOT EXISTS lets this run on every start without touching stored rows; CreatedAt
        // defaults to SQLite's UTC text form "YYYY-MM-DD HH:MM:SS", which cleanup compares
        // against, and Sent is written here only as 0 or 1.
        cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS Events (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SequenceNumber INTEGER NOT NULL,
                Timestamp TEXT NOT NULL,
                BatchJson TEXT NOT NULL,
                Sent INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
            );
            
            CREATE INDEX IF NOT EXISTS idx_sent ON Events(Sent);
            CREATE INDEX IF NOT EXISTS idx_created ON Events(CreatedAt);
            
            -- Correlated summaries table
            CREATE TABLE IF NOT EXISTS CorrelatedSummaries (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SequenceNumber INTEGER NOT NULL,
                Timestamp TEXT NOT NULL,
                SummaryJson TEXT NOT NULL,
                Sent INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
                KeyEventCount INTEGER DEFAULT 0,
                TotalEventCount INTEGER DEFAULT 0
            );
            
            CREATE INDEX IF NOT EXISTS idx_corr_sent ON CorrelatedSummaries(Sent);
            CREATE INDEX IF NOT EXISTS idx_corr_created ON CorrelatedSummaries(CreatedAt);
        ";
        cmd.ExecuteNonQuery();
        _logger.LogInformation("Buffer database initialized at {DbPath}", _dbPath);
    }

    private void LoadSequenceNumber()
    {
        using var cmd = _connection.CreateCommand();
        // MAX over an empty table yields NULL, and the outer MAX ignores NULLs, so the result is
        // the larger of the two maxima, or NULL when both tables are empty.
        cmd.CommandText = @"
            SELECT MAX(seq) FROM (
                SELECT MAX(SequenceNumber) as seq FROM Events
                UNION ALL
                SELECT MAX(SequenceNumber) as seq FROM CorrelatedSummaries
            )
        ";
        
        var result = cmd.ExecuteScalar();
        // NULL arrives as DBNull; with Events at 7 and summaries at 12 the counter becomes 12 and
        // the next store uses 13.
        _sequenceNumber = result != DBNull.Value && result != null 
            ? Convert.ToInt64(result) 
            : 0;

        _logger.LogInformation("Starting sequence number: {SequenceNumber}", _sequenceNumber);
    }

    /// <summary>
    /// Stamps the batch with the next number, stores its whole JSON as an unsent row, and returns
    /// that number for later marking.
    /// </summary>
    public async Task<long> StoreBatchAsync(EventBatch batch)
    {
        // The counter is bumped before the insert, so if the insert throws, that number is skipped
        // rather than handed out again.
        _sequenceNumber++;
        // Set before serializing so the stored JSON carries the number that MarkBatchesSentAsync
        // later matches on.
        batch.SequenceNumber = _sequenceNumber;

        var json = JsonSerializer.Serialize(batch);
        using var cmd = _connection.CreateCommand();
        
        cmd.CommandText = @"
            INSERT INTO Events (SequenceNumber, Timestamp, BatchJson, Sent)
            VALUES (@seq, @ts, @json, 0)
        ";
        cmd.Parameters.AddWithValue("@seq", _sequenceNumber);
        // Round-trip ISO 8601 UTC text; cleanup filters on CreatedAt, not on this column.
        cmd.Parameters.AddWithValue("@ts", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@json", json);
        
        await cmd.ExecuteNonQueryAsync();

        _logger.LogDebug("Stored raw batch {SequenceNumber} with {Count} events", 
            _sequenceNumber, batch.Events.Count);

        return _sequenceNumber;
    }

    /// <summary>
    /// Stores a correlated event summary
    /// </summary>
    public async Task<long> StoreCorrelatedSummaryAsync(CorrelatedEventSummary summary)
    {
        // Shares the counter with raw batches, so the two interleave in one numbering, for example
        // batch 5, summary 6, batch 7.
        _sequenceNumber++;
        summary.SequenceNumber = _sequenceNumber;

        var json = JsonSerializer.Serialize(summary);
        using var cmd = _connection.CreateCommand();
        
        cmd.CommandText = @"
            INSERT INTO CorrelatedSummaries 
                (SequenceNumber, Timestamp, SummaryJson, Sent, KeyEventCount, TotalEventCount)
            VALUES (@seq, @ts, @json, 0, @keyCount, @totalCount)
        ";
        cmd.Parameters.AddWithValue("@seq", _sequenceNumber);
        cmd.Parameters.AddWithValue("@ts", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@json", json);
        // Both counts are copied into their own columns as well as the JSON; no method of this
        // class reads them back.
        cmd.Parameters.AddWithValue("@keyCount", summary.KeyEventsIncluded);
        cmd.Parameters.AddWithValue("@totalCount", summary.TotalEventsAnalyzed);
        
        await cmd.ExecuteNonQueryAsync();

        _logger.LogDebug("Stored correlated summary {SequenceNumber} ({KeyEvents}/{TotalEvents} events)", 
            _sequenceNumber, summary.KeyEventsIncluded, summary.TotalEventsAnalyzed);

        return _sequenceNumber;
    }

    /// <summary>
    /// Returns up to limit of the oldest unsent batches, lowest sequence first; nothing is marked,
    /// so repeated calls return the same rows until MarkBatchesSentAsync runs.
    /// </summary>
    public async Task<List<EventBatch>> GetUnsentBatchesAsync(int limit = 10)
    {
        var batches = new List<EventBatch>();
        using var cmd = _connection.CreateCommand();
        
        cmd.CommandText = @"
            SELECT BatchJson 
            FROM Events 
            WHERE Sent = 0 
            ORDER BY SequenceNumber 
            LIMIT @limit
        ";
        cmd.Parameters.AddWithValue("@limit", limit);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var json = reader.GetString(0);
            // A row whose JSON deserializes to null is skipped, so the list can be shorter than
            // the number of unsent rows.
            var batch = JsonSerializer.Deserialize<EventBatch>(json);
            if (batch != null)
                batches.Add(batch);
        }

        return batches;
    }

    /// <summary>
    /// Gets unsent correlated summaries
    /// </summary>
    public async Task<List<CorrelatedEventSummary>> GetUnsentCorrelatedSummariesAsync(int limit = 10)
    {
        var summaries = new List<CorrelatedEventSummary>();
        using var cmd = _connection.CreateCommand();
        
        cmd.CommandText = @"
            SELECT SummaryJson 
            FROM CorrelatedSummaries 
            WHERE Sent = 0 
            ORDER BY SequenceNumber 
            LIMIT @limit
        ";
        cmd.Parameters.AddWithValue("@limit", limit);

        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var json = reader.GetString(0);
            var summary = JsonSerializer.Deserialize<CorrelatedEventSummary>(json);
            if (summary != null)
                summaries.Add(summary);
        }

        return summaries;
    }

    /// <summary>
    /// An empty list returns early because "IN ()" is not valid SQL.
    /// </summary>
    public async Task MarkBatchesSentAsync(List<long> sequenceNumbers)
    {
        if (!sequenceNumbers.Any())
            return;

        // One placeholder per number, for example [4, 9] gives "@seq0,@seq1", bound one by one
        // below.
        var seqList = string.Join(",", sequenceNumbers.Select((_, i) => $"@seq{i}"));
        using var cmd = _connection.CreateCommand();
        
        cmd.CommandText = $"UPDATE Events SET Sent = 1 WHERE SequenceNumber IN ({seqList})";
        for (var i = 0; i < sequenceNumbers.Count; i++)
            cmd.Parameters.AddWithValue($"@seq{i}", sequenceNumbers[i]);
        // Counts only rows that matched; numbers without a row add nothing.
        var count = await cmd.ExecuteNonQueryAsync();

        _logger.LogInformation("Marked {Count} raw batches as sent", count);
    }

    /// <summary>
    /// Marks correlated summaries as sent
    /// </summary>
    public async Task MarkCorrelatedSummariesSentAsync(List<long> sequenceNumbers)
    {
        if (!sequenceNumbers.Any())
            return;

        // Because numbers are unique across both tables, a summary number cannot mark a raw batch.
        var seqList = string.Join(",", sequenceNumbers.Select((_, i) => $"@seq{i}"));
        using var cmd = _connection.CreateCommand();
        
        cmd.CommandText = $"UPDATE CorrelatedSummaries SET Sent = 1 WHERE SequenceNumber IN ({seqList})";
        for (var i = 0; i < sequenceNumbers.Count; i++)
            cmd.Parameters.AddWithValue($"@seq{i}", sequenceNumbers[i]);
        var count = await cmd.ExecuteNonQueryAsync();

        _logger.LogInformation("Marked {Count} correlated summaries as sent", count);
    }

    /// <summary>
    /// Deletes only rows already marked sent whose CreatedAt is older than the cutoff; unsent rows
    /// stay regardless of age, and the return value is the total over both tables.
    /// </summary>
    public async Task<int> CleanupOldEventsAsync(int retentionHours)
    {
        var cutoff = DateTime.UtcNow.AddHours(-retentionHours);
        var totalDeleted = 0;

        // Cleanup old raw batches
        using (var cmd = _connection.CreateCommand())
        {
            cmd.CommandText = @"
                DELETE FROM Events 
                WHERE Sent = 1 AND CreatedAt < @cutoff
            ";
            // Formatted like SQLite's CURRENT_TIMESTAMP, using a 24-hour clock and the invariant
            // culture, so the text comparison orders by time; with retentionHours 24 the cutoff is
            // exactly one day before now in UTC.
            cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            totalDeleted += await cmd.ExecuteNonQueryAsync();
        }

        // Cleanup old correlated summaries
        using (var cmd = _connection.CreateCommand())
        {
            cmd.CommandText = @"
                DELETE FROM CorrelatedSummaries 
                WHERE Sent = 1 AND CreatedAt < @cutoff
            ";
            cmd.Parameters.AddWithValue("@cutoff", cutoff.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            totalDeleted += await cmd.ExecuteNonQueryAsync();
        }

        if (totalDeleted > 0)
            _logger.LogInformation("Cleaned up {Count} old records", totalDeleted);
        
        return totalDeleted;
    }

    /// <summary>
    /// A single query of six scalar subqueries returns exactly one row holding every count.
    /// </summary>
    public async Task<BufferStats> GetStatsAsync()
    {
        using var cmd = _connection.CreateCommand();
        
        // Get stats for both tables
        cmd.CommandText = @"
            SELECT 
                (SELECT COUNT(*) FROM Events) as TotalBatches,
                (SELECT COUNT(*) FROM Events WHERE Sent = 0) as UnsentBatches,
                (SELECT COUNT(*) FROM Events WHERE Sent = 1) as SentBatches,
                (SELECT COUNT(*) FROM CorrelatedSummaries) as TotalSummaries,
                (SELECT COUNT(*) FROM CorrelatedSummaries WHERE Sent = 0) as UnsentSummaries,
                (SELECT COUNT(*) FROM CorrelatedSummaries WHERE Sent = 1) as SentSummaries
        ";
        
        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return new BufferStats
            {
                TotalBatches = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                UnsentBatches = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                SentBatches = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                TotalCorrelatedSummaries = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                UnsentCorrelatedSummaries = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                SentCorrelatedSummaries = reader.IsDBNull(5) ? 0 : reader.GetInt32(5)
            };
        }
        
        // Reached only if no row comes back; every count is then zero.
        return new BufferStats();
    }

    public void Dispose()
    {
        _connection?.Dispose();
    }
}

/// <summary>
/// Counts filled by GetStatsAsync; since this code writes Sent only as 0 or 1, Total equals Unsent
/// plus Sent for rows written here.
/// </summary>
public class BufferStats
{
    public int TotalBatches { get; set; }
    public int UnsentBatches { get; set; }
    public int SentBatches { get; set; }
    public int TotalCorrelatedSummaries { get; set; }
    public int UnsentCorrelatedSummaries { get; set; }
    public int SentCorrelatedSummaries { get; set; }
}
