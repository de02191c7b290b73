/*
 * Keeps one row per download task in a SQLite table under the user's application data folder and
 * reads the rows back as DownloadRecord values. The constructor creates the folder, opens a single
 * connection held for the object's lifetime and creates the table if missing, so the other methods
 * can run right after construction. Upsert inserts or updates by task id, Delete removes a row,
 * and LoadAll returns every row, newest first. Dispose closes the connection.
 */
using System.IO;
using MELLATRA.Core.Enums;
using MELLATRA.Core.Models;
using Microsoft.Data.Sqlite;

namespace MELLATRA.UI.Data;

/// <summary>
/// One row of the download history, as LoadAll gives it back.
/// </summary>
public record DownloadRecord(
    Guid Id,
    string Url,
    string FileName,
    string SavePath,
    long FileSize,
    DownloadStatus Status,
    DownloadCategory Category,
    long Downloaded);

/// <summary>
/// SQLite-backed download history, kept beside scheduler.db in MELLATRA's AppData folder.
/// </summary>
public sealed class DownloadRepository : IDisposable
{
    /// <summary>
    /// On Windows this resolves to %AppData%\MELLATRA\downloads.db.
    /// </summary>
    private static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MELLATRA", "downloads.db");

    private readonly SqliteConnection _conn;
    private bool _disposed;

    public DownloadRepository()
    {
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        _conn = new SqliteConnection($"Data Source={DbPath}");
        _conn.Open();
        EnsureSchema();
    }

    // ── Write ────────────────────────────────────────────────────────────────

    public void Upsert(DownloadTask task)
    {
        using var cmd = _conn.CreateCommand();
        // created_at is left out of the update list, so a row keeps its place in the history.
        cmd.CommandText = """
            INSERT INTO downloads (
                id, url, file_name, save_path, file_size, status, category, downloaded, created_at)
            VALUES (
                $id, $url, $file_name, $save_path, $file_size, $status, $category, $downloaded, $created_at)
            ON CONFLICT(id) DO UPDATE SET
                url        = excluded.url,
                file_name  = excluded.file_name,
                save_path  = excluded.save_path,
                file_size  = excluded.file_size,
                status     = excluded.status,
                category   = excluded.category,
                downloaded = excluded.downloaded;
            """;
        // A finished file is whole; otherwise what its segments hold so far.
        long downloaded = task.Status == DownloadStatus.Completed
            ? task.FileSize
            : task.Segments.Sum(s => s.Downloaded);
        // Ids are stored as text in the default Guid format, which Guid.Parse in LoadAll reads
        // back.
        cmd.Parameters.AddWithValue("$id", task.Id.ToString());
        cmd.Parameters.AddWithValue("$url", task.Url);
        cmd.Parameters.AddWithValue("$file_name", task.FileName);
        cmd.Parameters.AddWithValue("$save_path", task.SavePath);
        cmd.Parameters.AddWithValue("$file_size", task.FileSize);
        // Enums are stored as their integer values, so renumbering DownloadStatus or
        // DownloadCategory changes the meaning of rows already saved.
        cmd.Parameters.AddWithValue("$status", (int)task.Status);
        cmd.Parameters.AddWithValue("$category", (int)task.Category);
        cmd.Parameters.AddWithValue("$downloaded", downloaded);
        // The "O" round-trip text is compared as a plain string by ORDER BY in LoadAll, which
        // follows time order while all values share one offset.
        cmd.Parameters.AddWithValue("$created_at", task.CreatedAt.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public void Delete(Guid id)
    {
        using var cmd = _conn.CreateCommand();
        // An id with no row deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM downloads WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id.ToString());
        cmd.ExecuteNonQuery();
    }

    // ── Read ─────────────────────────────────────────────────────────────────

    /// <summary>Newest first.</summary>
    public IReadOnlyList<DownloadRecord> LoadAll()
    {
        using var cmd = _conn.CreateCommand();
        // Columns are read by position below, so this order must match the reader indices.
        cmd.CommandText = """
            SELECT id, url, file_name, save_path, file_size, status, category, downloaded
            FROM downloads ORDER BY created_at DESC;
            """;
        var list = new List<DownloadRecord>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Indices 0 to 7 follow the SELECT order; an id that is not a valid Guid makes
            // Guid.Parse throw.
            list.Add(new DownloadRecord(
                Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt64(4),
                (DownloadStatus)r.GetInt32(5), (DownloadCategory)r.GetInt32(6), r.GetInt64(7)));
        }
        return list;
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private void EnsureSchema()
    {
        using var cmd = _conn.CreateCommand();
        // IF NOT EXISTS leaves an existing table as it is, including its columns.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS downloads (
                id          TEXT PRIMARY KEY,
                url         TEXT NOT NULL,
                file_name   TEXT NOT NULL,
                save_path   TEXT NOT NULL,
                file_size   INTEGER NOT NULL DEFAULT 0,
                status      INTEGER NOT NULL DEFAULT 0,
                category    INTEGER NOT NULL DEFAULT 0,
                downloaded  INTEGER NOT NULL DEFAULT 0,
                created_at  TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // A second Dispose call returns here without touching the connection.
        if (_disposed) return;
        _disposed = true;
        _conn.Dispose();
    }
}
