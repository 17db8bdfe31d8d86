/*
 * Loads older caption history pages on demand for the self and teammate lists, and times the
 * expiry of live captions. A history load is skipped while a preview is active, while the same
 * side is already loading, or after that side's last page came back short. Each page is read older
 * than a remembered cursor, or the oldest shown item if no cursor is set, and its records are
 * added newest first. After a teammate page is added, the list's scroll offset is shifted by the
 * growth in content height. The expiry helpers wait out a speech deadline unless cancelled, then
 * queue the expiry on the UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;

namespace LiveCaptionsTranslator
{
    public partial class UnifiedOverlayWindow : Window, INotifyPropertyChanged
    {
        private async System.Threading.Tasks.Task LoadPreviousHistoryPageIfNeededAsync(bool self)
        {
            if (previewActive || (self
                    ? loadingSelfHistory || !hasMoreSelfHistory
                    : loadingTeammateHistory || !hasMoreTeammateHistory))
                return;
            if (self)
                loadingSelfHistory = true;
            else
                loadingTeammateHistory = true;
            // The loading flag is cleared in finally, so a failed read does not block later loads.
            try
            {
                // Oldest displayed item by timestamp, used only when no cursor is remembered.
                var oldest = (self ? SelfHistoryItems : TeammateHistoryItems)
                    .OrderBy(item => item.Timestamp)
                    .FirstOrDefault();
                var cursor = self ? selfHistoryCursor : teammateHistoryCursor;
                var list = self ? SelfHistoryList : TeammateHistoryList;
                var viewer = FindScrollViewer(list);
                // Captured before records are added so the growth can be measured; with no scroll
                // viewer both are 0.
                var extentHeight = viewer?.ExtentHeight ?? 0;
                var verticalOffset = viewer?.VerticalOffset ?? 0;
                var page = await ReadOverlayHistoryPageAsync(
                        cursor.CreatedAt ?? oldest?.Timestamp.ToUniversalTime(),
                        cursor.Id ?? oldest?.RecordId,
                        self);
                RememberHistoryCursor(page.Records, self);
                foreach (var record in page.Records
                             .OrderByDescending(record => record.TimestampUtc)
                             .ThenByDescending(record => record.Id)
                             .ToArray())
                {
                    AddLoadedRecord(record);
                }
                // Only a full page of HistoryPageSize records keeps paging on; one record fewer
                // ends it.
                if (self)
                    hasMoreSelfHistory = page.Records.Count >= HistoryPageSize;
                else
                    hasMoreTeammateHistory = page.Records.Count >= HistoryPageSize;
                if (!self && viewer != null)
                {
                    // Layout runs first so ExtentHeight includes the new items; e.g. extent 1000
                    // growing to 1400 at offset 120 scrolls to 520.
                    await Dispatcher.InvokeAsync(viewer.UpdateLayout,
                        System.Windows.Threading.DispatcherPriority.Loaded);
                    viewer.ScrollToVerticalOffset(
                        verticalOffset + Math.Max(0, viewer.ExtentHeight - extentHeight));
                }
            }
            finally
            {
                if (self)
                    loadingSelfHistory = false;
                else
                    loadingTeammateHistory = false;
            }
        }

        private async Task ExpireSelfAfterAsync(
            DateTimeOffset deadline,
            CancellationTokenSource source,
            CaptionDisplayIdentity identity,
            long generation)
        {
            try
            {
                // Cancelling the token throws OperationCanceledException, which is swallowed
                // below, so a cancelled timer ends without queuing an expiry.
                await Task.Delay(
                    CaptionSpeechDeadline.Remaining(deadline, DateTimeOffset.UtcNow),
                    source.Token);
                // The generation captured when the timer was scheduled is passed on unchanged with
                // the identity.
                await Dispatcher.InvokeAsync(() =>
                    QueueSelfExpiry(identity, generation));
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task ExpireTeammateAfterAsync(
            DateTimeOffset deadline,
            CancellationTokenSource source,
            OverlayCaptionDisplayIdentity display)
        {
            try
            {
                await Task.Delay(
                    CaptionSpeechDeadline.Remaining(deadline, DateTimeOffset.UtcNow),
                    source.Token);
                await Dispatcher.InvokeAsync(() =>
                    QueueTeammateExpiry(display));
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
