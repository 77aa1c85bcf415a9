using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace ProductivityTimesheetApp.Services;

/// <summary>
/// Summary figures read from a backed-up database, carried in its manifest.
/// </summary>
public sealed record BackupDatabaseInfo(int SchemaVersion, int TableCount, int PageCount);
/// <summary>
/// Per-file entry recording length and SHA-256 so a backup can be checked before restore.
/// </summary>
public sealed record BackupFileManifest(string Name, long Length, string Sha256);
/// <summary>
/// Written into every backup: what the database copy held and each file the backup carries.
/// </summary>
public sealed record BackupManifest(BackupDatabaseInfo Database, IReadOnlyList<BackupFileManifest> Files);
public sealed record BackupCreationResult(string BackupPath);
public sealed record BackupValidationResult(string BackupPath, BackupManifest Manifest);
/// <summary>
/// SafetyBackupPath points at the copy taken before the restore overwrote data.
/// </summary>
public sealed record BackupRestoreResult(BackupManifest Manifest, string SafetyBackupPath);

public sealed class BackupValidationException(string message) : Exception(message);
