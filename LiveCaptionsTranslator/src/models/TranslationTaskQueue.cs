using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Manages translation tasks to ensure only the latest task is executed and others are canceled.
    /// </summary>
    public class TranslationTaskQueue
    {
        private readonly List<TranslationTask> tasks;
        public (string, bool) Output { get; private set; }

        private readonly object _lock = new();

        public TranslationTaskQueue()
        {
            tasks = new List<TranslationTask>();
            Output = (string.Empty, false);
        }

        /// <summary>
        /// Adds a task to the queue and cancels all previous tasks.
        /// </summary>
        /// <param name="worker">The task.</param>
        /// <param name="originalText">The original text of the task.</param>
        public void Enqueue(Func<CancellationToken, Task<(string, bool)>> worker, string originalText)
        {
            // The worker starts here, outside the lock, because the TranslationTask constructor
            // invokes it immediately with the new token.
            TranslationTask newTranslationTask = new (worker, originalText, new ());
            lock (_lock)
            {
                // Every earlier task is cancelled and dropped, so at most one task is ever tracked
                // and only the newest can publish output.
                foreach (var previousTranslationTask in tasks)
                    previousTranslationTask.CTS.Cancel();
                tasks.Clear();

                tasks.Add(newTranslationTask);
            }

            // Canceled or faulted tasks get no continuation, so they never touch Output, contexts
            // or the log.
            newTranslationTask.Task.ContinueWith(
                task => OnTaskCompleted(newTranslationTask),
                TaskContinuationOptions.OnlyOnRanToCompletion
            );
        }

        private async Task OnTaskCompleted(TranslationTask translationTask)
        {
            lock (_lock)
            {
                // A task that a newer Enqueue has already cleared is not in the list, so a late
                // finisher that ignored its token is discarded here.
                if (!tasks.Remove(translationTask))
                    return;
            }

            // Result does not block because the continuation only runs after the task ran to
            // completion.
            Output = translationTask.Task.Result;
            string translatedText = Output.Item1;

            // Contexts are only extended when the text is not an overwrite; the log entry is
            // written either way, carrying the flag.
            bool isOverwrite = await Translator.IsOverwrite(translationTask.OriginalText);
            if (!isOverwrite)
                await Translator.AddContexts();
            await Translator.Log(translationTask.OriginalText, translatedText, isOverwrite);
        }
    }

    /// <summary>
    /// Wrapper for task.
    /// </summary>
    /// <param name="worker">The Task.</param>
    /// <param name="originalText">The original text of the Task.</param>
    /// <param name="cts">The CancellationTokenSource.</param>
    public class TranslationTask(Func<CancellationToken, Task<(string, bool)>> worker,
                                            string originalText,
                                            CancellationTokenSource cts)
    {
        /// <summary>
        /// The worker is invoked during construction, so the task is already running once the
        /// object exists.
        /// </summary>
        public Task<(string, bool)> Task { get; } = worker(cts.Token);
        public string OriginalText { get; } = originalText;
        public CancellationTokenSource CTS { get; } = cts;
    }
}
