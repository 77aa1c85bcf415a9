using ProductivityTimesheetApp.Models;

namespace ProductivityTimesheetApp.Services;

public sealed partial class TweekSyncService
{
    /// <summary>
    /// Sends the ready outbox entries oldest first. A failed entry waits with backoff and does not
    /// stop the others; a refused recurrence leaves the item's recurrence local.
    /// </summary>
    private async Task ProcessOutboxAsync(string key, string calendarId, TweekSyncRange range, CancellationToken cancellationToken)
    {
        foreach (var entry in await _repository.GetReadyOutboxAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await SendOutboxEntryAsync(entry, key, calendarId, range, cancellationToken);
            }
            catch (TweekApiException ex) when (ex.IsRecurrenceUnsupported)
            {
                await _repository.SetRecurrenceCapabilityFailureAsync(entry.EntityId, ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                await _repository.FailOutboxAsync(entry.Id, entry.RetryCount + 1, SafeError(ex));
                continue;
            }
            await _repository.CompleteOutboxAsync(entry.Id);
        }
    }

    private async Task SendOutboxEntryAsync(TodoSyncOutboxItem entry, string key, string calendarId, TweekSyncRange range, CancellationToken cancellationToken)
    {
        var item = await _repository.GetByIdAsync(entry.EntityId);
        if (entry.Operation is "Delete" or "DeleteSeries")
        {
            var taskId = entry.TweekTaskId ?? item?.TweekTaskId;
            if (string.IsNullOrWhiteSpace(taskId)) return;
            if (entry.Operation == "Delete")
                await _api.DeleteTaskAsync(key, taskId, cancellationToken);
            else
                await _api.DeleteSeriesAsync(key, taskId, cancellationToken);
            // Every local row of a deleted series is confirmed gone, so later pulls ignore them;
            // this includes the rows the pull of this same sync brought back or added.
            var deleted = (await _repository.GetSyncItemsAsync(calendarId, true)).Where(row =>
                row.TweekTaskId is not null && (row.Id == entry.EntityId ||
                (entry.Operation == "DeleteSeries" && (row.TweekTaskId == taskId || row.TweekBaseTaskId == taskId))));
            foreach (var row in deleted)
                await _repository.ConfirmRemoteDeleteAsync(row.Id, row.TweekTaskId!);
            return;
        }

        if (item is null || item.IsDeleted) return;
        var write = await ToWriteAsync(item, calendarId, range);
        if (write is null) return;
        // An occurrence's own date is not the series start.
        if (entry.Operation == "UpdateSeries" && item.IsTweekOccurrence)
            write = write with { DtStart = null };
        var saved = string.IsNullOrWhiteSpace(item.TweekTaskId) ? await _api.CreateTaskAsync(key, write, cancellationToken)
            : entry.Operation switch
            {
                "UpdateSeries" => await _api.UpdateSeriesAsync(key, item.TweekTaskId, write, cancellationToken),
                "UpdateOccurrence" => await _api.UpdateOccurrenceAsync(key, item.TweekTaskId, write, cancellationToken),
                _ => await _api.UpdateTaskAsync(key, item.TweekTaskId, write, cancellationToken)
            };
        // The same fields and normalisation as the fingerprints of QueueDirtyLocalItemsAsync and
        // PullRemoteAsync, so a written item counts as unchanged on both sides.
        var recurring = write.Frequency > 0;
        var fingerprint = Fingerprint(write.Text, write.Date, write.Done, write.Note, write.ColorId, write.ListId,
            recurring ? write.Frequency : null, recurring ? write.Date : null);
        if (write.Frequency is null || item.IsTweekOccurrence)
            await _repository.SetSyncedAsync(item.Id, saved.Id, calendarId, fingerprint);
        else
            await _repository.SetRecurrenceSyncedAsync(item.Id, saved.Id, calendarId, fingerprint, recurring);
    }
}
