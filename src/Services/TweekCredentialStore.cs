using System.Text;
using ProductivityTimesheetApp.Infrastructure;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Keeps the Tweek API key in a file in the data folder encrypted for the current Windows user,
/// the way the sign-in session is kept. Without a readable file the environment variable
/// TIMESHEET_TWEEK_API_KEY is used. Reading or writing the file fails quietly where Windows data
/// protection is missing.
/// </summary>
public sealed class TweekCredentialStore
{
    private const string EnvironmentVariable = "TIMESHEET_TWEEK_API_KEY";
    private CachedKey? _cache;

    /// <summary>
    /// The saved key, else the environment variable, else null. The file is decrypted again only
    /// when its write time changes, so the call stays cheap for every IsConfigured check.
    /// </summary>
    public string? Load()
    {
        var saved = LoadFromFile();
        if (!string.IsNullOrWhiteSpace(saved))
            return saved;
        var fromEnvironment = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();
        return string.IsNullOrEmpty(fromEnvironment) ? null : fromEnvironment;
    }

    /// <summary>
    /// A blank key deletes the saved file.
    /// </summary>
    public void Save(string? key)
    {
        _cache = null;
        try
        {
            var path = GetPath();
            if (string.IsNullOrWhiteSpace(key))
            {
                File.Delete(path);
                return;
            }
            var protectedBytes = SupabaseAuthService.WindowsUserDataProtection.Protect(Encoding.UTF8.GetBytes(key.Trim()));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, protectedBytes);
        }
        catch
        {
        }
    }

    private string? LoadFromFile()
    {
        try
        {
            var file = new FileInfo(GetPath());
            if (!file.Exists)
                return null;
            var cache = _cache;
            if (cache is not null && cache.WrittenUtc == file.LastWriteTimeUtc)
                return cache.Key;
            // A file this user cannot decrypt is cached as no key, so it is not retried each call.
            _cache = new CachedKey(file.LastWriteTimeUtc, null);
            var bytes = SupabaseAuthService.WindowsUserDataProtection.Unprotect(File.ReadAllBytes(file.FullName));
            _cache = new CachedKey(file.LastWriteTimeUtc, Encoding.UTF8.GetString(bytes).Trim());
            return _cache.Key;
        }
        catch
        {
            return null;
        }
    }

    private static string GetPath() => Path.Combine(DemoMode.DataDirectory, "tweek-api-key.bin");

    private sealed record CachedKey(DateTime WrittenUtc, string? Key);
}
