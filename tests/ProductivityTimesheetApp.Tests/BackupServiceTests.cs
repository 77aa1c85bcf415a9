/*
 * Tests BackupService against a real database file and settings file in a temporary folder. The
 * first test backs up, changes the live data and restores, expecting the backed-up data back and a
 * safety archive of the pre-restore state. The second test expects an altered or incomplete
 * archive to be refused with nothing changed. StartAsync seeds slot 36 of a fixed day with
 * "Before" and writes a settings file with a recipient address, so each test can change both and
 * then see which version survives.
 */
using System.IO.Compression;
using ProductivityTimesheetApp.Data;
using ProductivityTimesheetApp.Services;

namespace ProductivityTimesheetApp.Tests;

public class BackupServiceTests
{
    /// <summary>
    /// The fixed day whose slot 36 marks which copy of the database is live.
    /// </summary>
    private static readonly DateTime Day = new(2025, 3, 5);

    private static async Task<(TimesheetRepository Repository, string SettingsPath, BackupService Service, string Folder)> StartAsync()
    {
        var folder = Directory.CreateTempSubdirectory("pt-backup-test-").FullName;
        var repository = new TimesheetRepository(Path.Combine(folder, "timesheet.sqlite"));
        await SetPlannedAsync(repository, "Before");
        var settingsPath = Path.Combine(folder, "settings.json");
        await File.WriteAllTextAsync(settingsPath, "{ \"WeeklyReportRecipient\": \"me@example.com\" }");
        return (repository, settingsPath, new BackupService(repository.DatabasePath, settingsPath), folder);
    }

    /// <summary>
    /// Reads the day's slots, sets the planned activity of slot 36 and saves the whole day back;
    /// the tests compare only this field.
    /// </summary>
    private static async Task SetPlannedAsync(TimesheetRepository repository, string text)
    {
        var slots = await repository.GetDayAsync(Day);
        slots[36].PlannedActivity = text;
        await repository.SaveDayAsync(slots);
    }

    [Fact]
    public async Task ABackupIsCreatedValidatedAndRestoredAfterASafetyBackup()
    {
        var (repository, settingsPath, service, folder) = await StartAsync();
        var backupPath = Path.Combine(folder, "backup.zip");
        await service.CreateBackupAsync(backupPath);
        var validation = await service.ValidateBackupAsync(backupPath);
        await SetPlannedAsync(repository, "After");
        await File.WriteAllTextAsync(settingsPath, "{}");

        // The restore runs after slot 36 became "After" and the settings were emptied, so the
        // assertions below can tell which state won.
        var restore = await service.RestoreBackupAsync(backupPath, Path.Combine(folder, "safety.zip"));

        // The manifest names the database first, then the settings file.
        Assert.Equal(["timesheet.sqlite", "settings.json"], validation.Manifest.Files.Select(file => file.Name));
        Assert.Equal("Before", (await repository.GetDayAsync(Day))[36].PlannedActivity);
        Assert.Contains("me@example.com", await File.ReadAllTextAsync(settingsPath));
        // The safety backup holds the data as it was just before the restore.
        var safetyFolder = Directory.CreateTempSubdirectory().FullName;
        // A second service pointed at a fresh folder restores the safety archive, so its contents
        // can be read without touching the live files.
        var safety = new BackupService(Path.Combine(safetyFolder, "timesheet.sqlite"), Path.Combine(safetyFolder, "settings.json"));
        await safety.RestoreBackupAsync(restore.SafetyBackupPath, Path.Combine(safetyFolder, "unused.zip"));
        Assert.Equal("After", (await new TimesheetRepository(Path.Combine(safetyFolder, "timesheet.sqlite")).GetDayAsync(Day))[36].PlannedActivity);
    }

    [Fact]
    public async Task ATamperedOrIncompleteBackupIsRefusedAndNothingIsRestored()
    {
        var (repository, settingsPath, service, folder) = await StartAsync();
        var backupPath = Path.Combine(folder, "backup.zip");
        await service.CreateBackupAsync(backupPath);
        // Replaces the settings.json entry with different content and leaves every other entry,
        // manifest.json included, as it was written.
        using (var archive = ZipFile.Open(backupPath, ZipArchiveMode.Update))
        {
            archive.GetEntry("settings.json")!.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("settings.json").Open());
            writer.Write("{ \"WeeklyReportRecipient\": \"thief@example.com\" }");
        }
        // Changing the live data after the backup lets the next assertions show that the refused
        // restore left it alone.
        await SetPlannedAsync(repository, "After");

        await Assert.ThrowsAsync<BackupValidationException>(() => service.RestoreBackupAsync(backupPath, Path.Combine(folder, "safety.zip")));
        Assert.Equal("After", (await repository.GetDayAsync(Day))[36].PlannedActivity);
        // No safety archive exists either, so the refusal comes before the safety backup is
        // written.
        Assert.False(File.Exists(Path.Combine(folder, "safety.zip")));

        // A missing manifest, and then a file that is not a zip at all, must each fail validation
        // on its own.
        using (var archive = ZipFile.Open(backupPath, ZipArchiveMode.Update))
            archive.GetEntry("manifest.json")!.Delete();
        await Assert.ThrowsAsync<BackupValidationException>(() => service.ValidateBackupAsync(backupPath));
        await File.WriteAllTextAsync(backupPath, "not a zip");
        await Assert.ThrowsAsync<BackupValidationException>(() => service.ValidateBackupAsync(backupPath));
    }
}
