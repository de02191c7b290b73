// STAND-IN: replaces the MELLATRA update server, which cannot be had here. It answers what has been
// "uploaded" into a releases folder: files named MELLATRA-<version>.<ext>, with optional notes in
// MELLATRA-<version>.txt.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELLATRA.Stubs.UpdateServer;

public static class ReleaseFolderUpdateServer
{
    private const string Prefix = "MELLATRA-";
    private const string NotesExtension = ".txt";
    private static readonly JsonSerializerOptions OmitNulls = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static void Map(IEndpointRouteBuilder app, string releasesFolder)
    {
        // ── Latest: the highest version among the release files, or 404 ──
        app.MapGet("/api/update/latest", (HttpRequest request) =>
        {
            var latest = Directory.EnumerateFiles(releasesFolder, Prefix + "*")
                .Where(path => !path.EndsWith(NotesExtension, StringComparison.OrdinalIgnoreCase))
                .Select(path => Path.GetFileName(path))
                .Select(file => (File: file, Text: Path.GetFileNameWithoutExtension(file)[Prefix.Length..]))
                .Where(release => Version.TryParse(release.Text, out _))
                .OrderByDescending(release => Version.Parse(release.Text))
                .FirstOrDefault();
            if (latest.File is null) return Results.NotFound();

            var notesPath = Path.Combine(releasesFolder, Prefix + latest.Text + NotesExtension);
            return Results.Json(new
            {
                version = latest.Text,
                downloadUrl = $"{request.Scheme}://{request.Host}/releases/{Uri.EscapeDataString(latest.File)}",
                releaseNotes = File.Exists(notesPath) ? File.ReadAllText(notesPath) : null,
            }, OmitNulls);
        });

        // ── Releases: the uploaded files themselves ──
        app.MapGet("/releases/{fileName}", (string fileName) =>
        {
            var path = Path.Combine(releasesFolder, Path.GetFileName(fileName));
            return File.Exists(path) ? Results.File(path, "application/octet-stream", fileName) : Results.NotFound();
        });
    }
}
