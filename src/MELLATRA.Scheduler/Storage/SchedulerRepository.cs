/*
 * Stores ScheduledJob objects in one SQLite table, one row per Id, on a single connection opened
 * in the constructor and closed by Dispose. Upsert writes every field, Load and LoadAll read rows
 * back through Map, and Delete removes one row by Id. Each of these holds a lock on the
 * connection, so calls from SchedulerService and the DownloadJob threads never interleave on it.
 * Times are kept as round-trip text and enums and flags as integers, and Map parses them back into
 * the same types.
 */
using MELLATRA.Scheduler.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace MELLATRA.Scheduler.Storage;

/// <summary>
/// SQLite-backed persistence for scheduled jobs.
/// Stored in MELLATRA's AppData folder so the schedule survives restarts.
/// </summary>
public sealed class SchedulerRepository : IDisposable
{
    /// <summary>
    /// One connection is kept open for the object's whole lifetime and used by both the service and
    /// the Quartz job threads, one at a time under a lock on it.
    /// </summary>
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Lets Dispose run more than once: later calls return without touching the already disposed
    /// connection.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// The order matters: the folder must exist before Open creates or opens the database file
    /// there, and the table must exist before any read or write.
    /// </summary>
    public SchedulerRepository()
    {
        // Creates the MELLATRA folder under AppData on first use, before the database file is
        // opened there.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(DbPath)!);
        // Microsoft.Data.Sqlite creates the file on Open if it is not there yet.
        _conn = new SqliteConnection($"Data Source={DbPath}");
        _conn.Open();
        // Runs without the lock because no other thread can reach the object while it is still
        // being constructed.
        EnsureSchema();
    }

    // ── Write ────────────────────────────────────────────────────────────────

    public void Upsert(ScheduledJob job)
    {
        lock (_conn)
        {
            using var cmd = _conn.CreateCommand();
            // The id primary key is the conflict target, so saving a job with a known Id updates
            // its row in place. created_at is left out of the update list, so the first saved
            // creation time is kept even if the object carries a different value.
            cmd.CommandText = """
                INSERT INTO scheduled_jobs (
                    id, name, url, save_path, repeat_mode,
                    start_at, day_of_week, min_speed_kbps,
                    post_action, post_action_program,
                    is_enabled, last_ran, next_run, created_at)
                VALUES (
                    $id, $name, $url, $save_path, $repeat,
                    $start_at, $dow, $min_speed,
                    $post_action, $post_program,
                    $enabled, $last_ran, $next_run, $created_at)
                ON CONFLICT(id) DO UPDATE SET
                    name               = excluded.name,
                    url                = excluded.url,
                    save_path          = excluded.save_path,
                    repeat_mode        = excluded.repeat_mode,
                    start_at           = excluded.start_at,
                    day_of_week        = excluded.day_of_week,
                    min_speed_kbps     = excluded.min_speed_kbps,
                    post_action        = excluded.post_action,
                    post_action_program= excluded.post_action_program,
                    is_enabled         = excluded.is_enabled,
                    last_ran           = excluded.last_ran,
                    next_run           = excluded.next_run;
                """;
            cmd.Parameters.AddWithValue("$id", job.Id.ToString());
            cmd.Parameters.AddWithValue("$name", job.Name);
            cmd.Parameters.AddWithValue("$url", job.Url);
            cmd.Parameters.AddWithValue("$save_path", job.SavePath);
            cmd.Parameters.AddWithValue("$repeat", (int)job.Repeat);
            // Stored in UTC with the round-trip "O" format, so every row has the same offset and
            // sorting start_at as text matches time order.
            cmd.Parameters.AddWithValue("$start_at", job.StartAt.ToUniversalTime().ToString("O"));
            // SQL NULL has to be passed as DBNull.Value; a null day of week is later read back as
            // null by Map.
            cmd.Parameters.AddWithValue("$dow", job.DayOfWeek.HasValue ? (object)job.DayOfWeek.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$min_speed", job.MinSpeedKbps);
            cmd.Parameters.AddWithValue("$post_action", (int)job.PostAction);
            cmd.Parameters.AddWithValue("$post_program", job.PostActionProgram);
            cmd.Parameters.AddWithValue("$enabled", job.IsEnabled ? 1 : 0);
            // Unlike start_at, these two and created_at keep their own offset;
            // DateTimeOffset.Parse in Map restores that offset from the "O" text.
            cmd.Parameters.AddWithValue("$last_ran", job.LastRan.HasValue ? job.LastRan.Value.ToString("O") : DBNull.Value);
            cmd.Parameters.AddWithValue("$next_run", job.NextRun.HasValue ? job.NextRun.Value.ToString("O") : DBNull.Value);
            cmd.Parameters.AddWithValue("$created_at", job.CreatedAt.ToString("O"));
            cmd.ExecuteNonQuery();
        }
    }

    public void Delete(Guid id)
    {
        lock (_conn)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "DELETE FROM scheduled_jobs WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            cmd.ExecuteNonQuery();
        }
    }

    // ── Read ─────────────────────────────────────────────────────────────────

    public IReadOnlyList<ScheduledJob> LoadAll()
    {
        lock (_conn)
        {
            using var cmd = _conn.CreateCommand();
            // An empty table gives an empty list, not null.
            cmd.CommandText = "SELECT * FROM scheduled_jobs ORDER BY start_at ASC;";
            var list = new List<ScheduledJob>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(Map(r));
            // The list is fully read and the reader disposed inside the lock, so callers can use
            // the result without holding the connection.
            return list;
        }
    }

    public ScheduledJob? Load(Guid id)
    {
        lock (_conn)
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM scheduled_jobs WHERE id = $id LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", id.ToString());
            using var r = cmd.ExecuteReader();
            // At most one row can match because id is the primary key; a missing row gives null,
            // which DownloadJob treats as a deleted job.
            return r.Read() ? Map(r) : null;
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static ScheduledJob Map(SqliteDataReader r) => new()
    {
        Id = Guid.Parse(r.GetString(r.GetOrdinal("id"))),
        Name = r.GetString(r.GetOrdinal("name")),
        Url = r.GetString(r.GetOrdinal("url")),
        SavePath = r.GetString(r.GetOrdinal("save_path")),
        Repeat = (RepeatMode)r.GetInt32(r.GetOrdinal("repeat_mode")),
        StartAt = DateTimeOffset.Parse(r.GetString(r.GetOrdinal("start_at"))),
        DayOfWeek = r.IsDBNull(r.GetOrdinal("day_of_week")) ? null : r.GetInt32(r.GetOrdinal("day_of_week")),
        MinSpeedKbps = r.GetInt32(r.GetOrdinal("min_speed_kbps")),
        PostAction = (PostAction)r.GetInt32(r.GetOrdinal("post_action")),
        PostActionProgram = r.GetString(r.GetOrdinal("post_action_program")),
        IsEnabled = r.GetInt32(r.GetOrdinal("is_enabled")) == 1,
        LastRan = r.IsDBNull(r.GetOrdinal("last_ran")) ? null : DateTimeOffset.Parse(r.GetString(r.GetOrdinal("last_ran"))),
        NextRun = r.IsDBNull(r.GetOrdinal("next_run")) ? null : DateTimeOffset.Parse(r.GetString(r.GetOrdinal("next_run"))),
        CreatedAt = DateTimeOffset.Parse(r.GetString(r.GetOrdinal("created_at"))),
    };

    /// <summary>
    /// IF NOT EXISTS leaves an existing table and its rows as they are, so this is harmless on
    /// every start.
    /// </summary>
    private void EnsureSchema()
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS scheduled_jobs (
                id                  TEXT PRIMARY KEY,
                name                TEXT NOT NULL DEFAULT '',
                url                 TEXT NOT NULL,
                save_path           TEXT NOT NULL DEFAULT '',
                repeat_mode         INTEGER NOT NULL DEFAULT 0,
                start_at            TEXT NOT NULL,
                day_of_week         INTEGER,
                min_speed_kbps      INTEGER NOT NULL DEFAULT 0,
                post_action         INTEGER NOT NULL DEFAULT 0,
                post_action_program TEXT NOT NULL DEFAULT '',
                is_enabled          INTEGER NOT NULL DEFAULT 1,
                last_ran            TEXT,
                next_run            TEXT,
                created_at          TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _conn.Dispose();
    }

    /// <summary>
    /// Initialised before any constructor runs, so the constructor can use it. It resolves to a
    /// MELLATRA subfolder of the current user's ApplicationData folder.
    /// </summary>
    private static readonly string DbPath =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MELLATRA", "scheduler.db");

    private static readonly System.Text.Json.JsonSerializerOptions _json = new()
    {
        WriteIndented = false,
    };
}
