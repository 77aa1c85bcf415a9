/*
 * Packs a consistent copy of the SQLite database, plus the settings file when it exists, into one
 * zip with a JSON manifest of the database's schema version, table and page counts and each file's
 * length and SHA-256. Validation and restore both run through ExtractAsync, which unpacks a backup
 * into a temporary directory and throws BackupValidationException on any mismatch. Restore
 * validates first, then writes a safety backup of the live data with CreateBackupAsync, and only
 * then overwrites the database and settings. Each public method works in its own temporary
 * subdirectory and deletes it in finally after clearing the SQLite connection pools.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Compared with record value equality in ExtractAsync, so all three figures must match those read
/// back from the extracted copy.
/// </summary>
public sealed record BackupDatabaseInfo(int SchemaVersion, int TableCount, int PageCount);
/// <summary>
/// Sha256 is the uppercase hex string from HashFile; ExtractAsync compares it ignoring case.
/// </summary>
public sealed record BackupFileManifest(string Name, long Length, string Sha256);
/// <summary>
/// Written into every backup: what the database copy held and each file the backup carries.
/// </summary>
public sealed record BackupManifest(BackupDatabaseInfo Database, IReadOnlyList<BackupFileManifest> Files);
public sealed record BackupCreationResult(string BackupPath);
public sealed record BackupValidationResult(string BackupPath, BackupManifest Manifest);
public sealed record BackupRestoreResult(BackupManifest Manifest, string SafetyBackupPath);

/// <summary>
/// ExtractAsync turns zip, JSON, IO and SQLite read errors into this type, so callers of validate
/// and restore can catch one exception.
/// </summary>
public sealed class BackupValidationException(string message) : Exception(message);

/// <summary>
/// Backs up the database and settings.json into one zip with a manifest, checks a backup before
/// use, and restores one after taking a safety backup of the current data.
/// </summary>
public sealed class BackupService
{
    private const string ManifestEntryName = "manifest.json";
    private readonly string _databasePath;
    private readonly string _settingsPath;

    public BackupService(string databasePath, string settingsPath)
    {
        _databasePath = databasePath;
        _settingsPath = settingsPath;
    }

    /// <summary>
    /// The database is copied with VACUUM INTO, which gives a consistent copy even while the
    /// program has it open.
    /// </summary>
    public async Task<BackupCreationResult> CreateBackupAsync(string backupPath)
    {
        var workDirectory = Directory.CreateTempSubdirectory("pt-backup-").FullName;
        try
        {
            // The copy keeps the live database's file name, which is the name ExtractAsync and
            // RestoreBackupAsync later look up in the manifest and work directory.
            var databaseCopy = Path.Combine(workDirectory, Path.GetFileName(_databasePath));
            await using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString()))
            {
                await connection.OpenAsync();
                await using var command = connection.CreateCommand();
                // VACUUM INTO writes a new file and fails if the target already exists; the fresh
                // temporary directory guarantees it does not.
                command.CommandText = "VACUUM INTO @path;";
                command.Parameters.AddWithValue("@path", databaseCopy);
                await command.ExecuteNonQueryAsync();
            }

            var files = new List<string> { databaseCopy };
            if (File.Exists(_settingsPath))
            {
                var settingsCopy = Path.Combine(workDirectory, Path.GetFileName(_settingsPath));
                File.Copy(_settingsPath, settingsCopy);
                files.Add(settingsCopy);
            }

            // Sizes and hashes are taken from the copies in the work directory, which are the
            // exact bytes that go into the zip.
            var manifest = new BackupManifest(
                await ReadDatabaseInfoAsync(databaseCopy),
                files.Select(file => new BackupFileManifest(Path.GetFileName(file), new FileInfo(file).Length, HashFile(file))).ToList());
            // GetFullPath makes a bare file name yield a real parent directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(backupPath))!);
            // ZipArchiveMode.Create opens the file as new and fails if it exists, so an older
            // backup at this path is removed first.
            File.Delete(backupPath);
            using (var archive = ZipFile.Open(backupPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Entries are stored under the bare file name, matching the Name recorded in
                    // the manifest.
                    archive.CreateEntryFromFile(file, Path.GetFileName(file));
                }

                await using var manifestStream = archive.CreateEntry(ManifestEntryName).Open();
                await JsonSerializer.SerializeAsync(manifestStream, manifest);
            }

            return new BackupCreationResult(backupPath);
        }
        finally
        {
            // The connection used for VACUUM INTO was pooled, so pools are cleared to close it
            // before the temporary directory is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(workDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Throws BackupValidationException unless the manifest is there, every file matches its
    /// length and SHA-256, and the database copy opens, passes its integrity check and matches the
    /// manifest's figures.
    /// </summary>
    public async Task<BackupValidationResult> ValidateBackupAsync(string backupPath)
    {
        var workDirectory = Directory.CreateTempSubdirectory("pt-backup-").FullName;
        try
        {
            var manifest = await ExtractAsync(backupPath, workDirectory);
            return new BackupValidationResult(backupPath, manifest);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(workDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Nothing is overwritten until the backup has passed validation and the safety backup of
    /// the current data is written.
    /// </summary>
    public async Task<BackupRestoreResult> RestoreBackupAsync(string backupPath, string safetyBackupPath)
    {
        var workDirectory = Directory.CreateTempSubdirectory("pt-backup-").FullName;
        try
        {
            var manifest = await ExtractAsync(backupPath, workDirectory);
            // If writing the safety backup throws, the live files have not been touched yet.
            await CreateBackupAsync(safetyBackupPath);
            SqliteConnection.ClearAllPools();
            // Leftover write-ahead log and shared-memory files belong to the current database and
            // would otherwise be applied to the copied-in file.
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                File.Delete(_databasePath + suffix);
            }

            File.Copy(Path.Combine(workDirectory, Path.GetFileName(_databasePath)), _databasePath, overwrite: true);
            var settingsName = Path.GetFileName(_settingsPath);
            // Settings are replaced only when the backup carried a settings file; otherwise the
            // current settings stay as they are.
            if (manifest.Files.Any(file => file.Name == settingsName))
            {
                File.Copy(Path.Combine(workDirectory, settingsName), _settingsPath, overwrite: true);
            }

            return new BackupRestoreResult(manifest, safetyBackupPath);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(workDirectory, recursive: true);
        }
    }

    /// <summary>
    /// Unpacks each file listed in the manifest into workDirectory, checks its length and hash,
    /// then confirms that the database copy is present, opens, passes integrity_check and matches
    /// the manifest's figures; returns the manifest only if every check passes.
    /// </summary>
    private async Task<BackupManifest> ExtractAsync(string backupPath, string workDirectory)
    {
        BackupManifest? manifest;
        try
        {
            using var archive = ZipFile.OpenRead(backupPath);
            var manifestEntry = archive.GetEntry(ManifestEntryName)
                ?? throw new BackupValidationException("The backup has no manifest.");
            await using (var manifestStream = manifestEntry.Open())
            {
                manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(manifestStream);
            }

            // Missing JSON properties leave Database or Files null even when deserialization
            // succeeds, and a JSON literal null yields a null manifest.
            if (manifest?.Database is null || manifest.Files is null)
            {
                throw new BackupValidationException("The backup manifest cannot be read.");
            }

            foreach (var file in manifest.Files)
            {
                // Path.GetFileName drops any directory parts of the name, so the file lands
                // directly in workDirectory; a name listed twice makes ExtractToFile throw
                // IOException, which is reported as an unreadable backup.
                var target = Path.Combine(workDirectory, Path.GetFileName(file.Name));
                (archive.GetEntry(file.Name) ?? throw new BackupValidationException($"The backup is missing {file.Name}.")).ExtractToFile(target);
                if (new FileInfo(target).Length != file.Length || !string.Equals(HashFile(target), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new BackupValidationException($"{file.Name} in the backup does not match its manifest.");
                }
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or IOException)
        {
            throw new BackupValidationException($"The backup cannot be read: {exception.Message}");
        }

        var databaseName = Path.GetFileName(_databasePath);
        if (manifest.Files.All(file => file.Name != databaseName))
        {
            throw new BackupValidationException("The backup holds no database.");
        }

        var databaseCopy = Path.Combine(workDirectory, databaseName);
        try
        {
            // The figures are read before the integrity check; an unopenable or non-database file
            // raises SqliteException, handled below.
            if (await ReadDatabaseInfoAsync(databaseCopy) != manifest.Database || !await PassesIntegrityCheckAsync(databaseCopy))
            {
                throw new BackupValidationException("The database in the backup is damaged.");
            }
        }
        catch (SqliteException exception)
        {
            throw new BackupValidationException($"The database in the backup cannot be opened: {exception.Message}");
        }

        return manifest;
    }

    /// <summary>
    /// Opens read-only without pooling, so the connection is fully closed on dispose and the file
    /// can be deleted afterwards.
    /// </summary>
    private static async Task<BackupDatabaseInfo> ReadDatabaseInfoAsync(string databasePath)
    {
        await using var connection = OpenReadOnly(databasePath);
        await connection.OpenAsync();
        return new BackupDatabaseInfo(
            await ScalarAsync(connection, "PRAGMA user_version;"),
            await ScalarAsync(connection, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table';"),
            await ScalarAsync(connection, "PRAGMA page_count;"));
    }

    private static async Task<bool> PassesIntegrityCheckAsync(string databasePath)
    {
        await using var connection = OpenReadOnly(databasePath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check;";
        // integrity_check returns the single row "ok" when no problem is found; otherwise the
        // first row describes a problem, and the result counts as failed.
        return string.Equals(await command.ExecuteScalarAsync() as string, "ok", StringComparison.Ordinal);
    }

    private static SqliteConnection OpenReadOnly(string databasePath) =>
        new(new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());

    private static async Task<int> ScalarAsync(DbConnection connection, string sql)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // SQLite returns integers as Int64, so they are narrowed to int here.
        return Convert.ToInt32(await command.ExecuteScalarAsync());
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
