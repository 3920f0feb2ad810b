/*
 * Asks the configured server whether a newer version exists. When told to update, it downloads the
 * zip to the temp folder, reporting whole-percent progress, and extracts it over the program
 * folder. Configure must run first, because both request URLs are built from the base address it
 * stores.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace StickyMemo.Services;

/// <summary>
/// Asks the memo server for the latest version (GET /api/update/latest: {version, releaseNotes})
/// and installs it (GET /api/update/download: a zip of the program folder). Files in use are
/// renamed to *.old before the new ones take their place, so the update takes effect on the next
/// start, which removes them.
/// </summary>
public class UpdateService
{
    public static UpdateService Instance { get; } = new();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private string _serverUrl = "";

    public event Action<int>? DownloadProgress;

    /// <summary>
    /// Trailing slashes are dropped so the paths appended below never produce a double slash.
    /// </summary>
    public void Configure(string serverUrl) => _serverUrl = serverUrl.TrimEnd('/');

    public string GetCurrentVersionString()
    {
        // An assembly without a version counts as 1.0.0. Only three parts are reported, so a
        // revision number is ignored.
        var v = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);
        return $"{v.Major}.{v.Minor}.{v.Build}";
    }

    public async Task<(bool hasUpdate, string version, string releaseNotes)> CheckForUpdateAsync()
    {
        // A body that is not JSON, or has no version property, throws to the caller.
        using var doc = JsonDocument.Parse(await Http.GetStringAsync($"{_serverUrl}/api/update/latest"));
        var version = doc.RootElement.GetProperty("version").GetString() ?? "";
        var notes = doc.RootElement.TryGetProperty("releaseNotes", out var n) ? n.GetString() ?? "" : "";
        // Both sides are normalized, so "1.2" equals "1.2.0". For example, server 1.3.0 against
        // current 1.2.5 gives true. A version string that fails to parse reports no update.
        var newer = Version.TryParse(version, out var latest)
            && Normalize(latest) > Normalize(Version.Parse(GetCurrentVersionString()));
        return (newer, version, notes);
    }

    public async Task<bool> DownloadAndApplyUpdateAsync()
    {
        var zipPath = Path.Combine(Path.GetTempPath(), "StickyMemo_update.zip");
        try
        {
            // The block ends before extraction, which disposes dst so the zip is complete and
            // closed before ZipFile.OpenRead opens it.
            using (var res = await Http.GetAsync($"{_serverUrl}/api/update/download", HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // Without a Content-Length the total is 0 and every progress report is 0.
                var total = res.Content.Headers.ContentLength ?? 0;
                await using var src = await res.Content.ReadAsStreamAsync();
                await using var dst = File.Create(zipPath);
                var buffer = new byte[81920];
                long done = 0;
                int read, lastPercent = -1;
                while ((read = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // With a total of 1,000,000 and 250,000 bytes done this gives 25. The event
                    // fires only when the whole percent changes.
                    var percent = total > 0 ? (int)(done * 100 / total) : 0;
                    if (percent != lastPercent) DownloadProgress?.Invoke(lastPercent = percent);
                }
            }

            var appDir = AppContext.BaseDirectory;
            using var zip = ZipFile.OpenRead(zipPath);
            foreach (var entry in zip.Entries)
            {
                var target = Path.Combine(appDir, entry.FullName);
                // Entry names ending in '/' are directories.
                if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A file in use can be renamed but not overwritten, so the current file moves
                // aside to *.old, replacing any earlier .old, and the new file is extracted to the
                // freed name.
                if (File.Exists(target)) File.Move(target, target + ".old", true);
                entry.ExtractToFile(target);
            }
            return true;
        }
        catch (Exception) { return false; }
        finally
        {
            // The temp zip is removed on success and on failure alike; a failed delete is ignored.
            try { File.Delete(zipPath); } catch (Exception) { }
        }
    }

    /// <summary>Removes the *.old files an earlier update left beside the program.</summary>
    public static void CleanupOldFiles()
    {
        try
        {
            foreach (var f in Directory.GetFiles(AppContext.BaseDirectory, "*.old", SearchOption.AllDirectories))
                try { File.Delete(f); } catch (Exception) { }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Version(1, 2) has Build -1. Clamping it to 0 makes it compare equal to 1.2.0, and leaving
    /// out Revision ignores the fourth part.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));
}
