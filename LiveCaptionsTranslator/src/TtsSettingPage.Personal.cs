/*
 * Runs the personal-voice panel of the TTS settings page. While the page is loaded, a five-second
 * timer, the client's Changed event and user actions lead to RefreshPersonalAsync or
 * RefreshVoices, and these end by rebuilding the panel through RenderPersonalVoices. The
 * personalLoading, personalLoaded and personalError fields carry each refresh's outcome into the
 * next render. Each button made by PersonalButton disables itself while its async action runs and
 * turns a failure into personalError. Most actions end with another refresh so the panel shows the
 * server's answer. The Loaded handler creates a fresh personalLifetime token and
 * StopPersonalVoices cancels it, so refreshes only proceed between those two points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.tts;

namespace LiveCaptionsTranslator
{
    public partial class TtsSettingPage
    {
        /// <summary>
        /// Ticks begin only when the Loaded handler calls Start; StopPersonalVoices stops them on
        /// unload.
        /// </summary>
        readonly DispatcherTimer personalTimer = new() { Interval = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// An empty value means no error; RenderPersonalVoices hides the status line in that case.
        /// </summary>
        string personalError = string.Empty;

        /// <summary>
        /// Called once from the constructor. Loaded can fire again after the page is unloaded, so
        /// each load cancels any older token and creates a new one, and subscribes to Changed again
        /// after StopPersonalVoices removed the earlier subscription.
        /// </summary>
        void InitializePersonalVoices()
        {
            personalTimer.Tick += async (_, _) => await RefreshPersonalAsync();
            Loaded += async (_, _) =>
            {
                // Cancelling the previous lifetime stops any synchronization still awaiting its
                // token before the new one takes over.
                personalLifetime?.Cancel();
                personalLifetime = new CancellationTokenSource();
                personalVoices.Changed += PersonalVoicesChanged;
                personalTimer.Start();
                await RefreshPersonalAsync();
            };
        }

        void StopPersonalVoices()
        {
            personalTimer.Stop();
            personalLifetime?.Cancel();
            personalVoices.Changed -= PersonalVoicesChanged;
        }

        /// <summary>
        /// Sends the work through the dispatcher so page controls are touched only on the page's
        /// thread, and drops it if the page has unloaded by then.
        /// </summary>
        void PersonalVoicesChanged()
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded)
                    return;
                // Once the session is gone, the loaded flag and error are cleared so the panel
                // shows the sign-in hint instead of the old catalog.
                if (!personalCommercial.HasAccountSession)
                {
                    personalLoaded = false;
                    personalError = string.Empty;
                }
                RefreshVoices();
            });
        }

        async void RefreshPersonal_Click(object sender, RoutedEventArgs e)
            => await RefreshPersonalAsync();

        /// <summary>
        /// Returns at once while a refresh is running or when there is no live lifetime; with
        /// personalLifetime null, the expression null != false is true, so nothing happens before
        /// the first Loaded.
        /// </summary>
        internal async Task RefreshPersonalAsync()
        {
            if (personalLoading || personalLifetime?.IsCancellationRequested != false)
                return;
            personalLoading = true;
            // The manual refresh button stays disabled until the finally block, so clicks cannot
            // overlap a running refresh.
            RefreshPersonalButton.IsEnabled = false;
            try
            {
                if (!personalCommercial.HasAccountSession)
                {
                    personalLoaded = false;
                    personalError = string.Empty;
                    RenderPersonalVoices();
                    return;
                }
                // Cancellation from StopPersonalVoices or a newer load surfaces as
                // OperationCanceledException and is ignored below without touching the UI.
                await personalVoices.SynchronizeAsync(personalLifetime.Token);
                personalLoaded = true;
                personalError = string.Empty;
                // RefreshVoices rebuilds the library list and, through UpdateCurrentVoice, this
                // panel too, so both reflect the synchronized catalog.
                RefreshVoices();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The exception message is passed through ClientSafePresentation.Error before it
                // is shown in the panel's status line.
                personalError = ClientSafePresentation.Error(ex.Message);
                if (IsLoaded)
                    RenderPersonalVoices();
            }
            finally
            {
                // Clearing the flag lets the next timer tick or click run; the button is
                // re-enabled only if the page is still loaded.
                personalLoading = false;
                if (IsLoaded)
                    RefreshPersonalButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Headings use the HomeTitle style and other lines use VoiceHistoryText; both wrap and
        /// keep a 14-unit gap below.
        /// </summary>
        TextBlock PersonalText(string text, bool heading = false) => new()
        {
            Text = text,
            Style = (Style)FindResource(heading ? "HomeTitle" : "VoiceHistoryText"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        };

        /// <summary>
        /// The optional name becomes the element's Name, while the automation name always equals
        /// the visible text. Because RenderPersonalVoices clears and rebuilds the panel, a button
        /// may be replaced while its action is still running.
        /// </summary>
        Button PersonalButton(string text, Func<Task> action, bool primary = false, string? name = null)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)FindResource("VoiceHistoryButton"),
                Background = (Brush)FindResource("HomeField"),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 8, 10),
                MinWidth = 90,
                Height = 36,
            };
            if (name != null)
                button.Name = name;
            AutomationProperties.SetName(button, text);
            if (primary)
            {
                button.Background = (Brush)FindResource("HomeGraphite");
                button.Foreground = Brushes.White;
            }
            button.Click += async (_, _) =>
            {
                // Disabling the button first stops a second click from starting the same action
                // twice while it awaits.
                button.IsEnabled = false;
                try { await action(); }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    personalError = ClientSafePresentation.Error(ex.Message);
                    RenderPersonalVoices();
                }
                finally
                {
                    // If the page unloaded during the action, the button is left disabled.
                    if (IsLoaded)
                        button.IsEnabled = true;
                }
            };
            return button;
        }

        /// <summary>
        /// Arms are tried in order, so a failure with the voice_sample_rejected error gets its own
        /// label before the generic failed label. The candidate-model arm is reached only for
        /// states not listed above it, and any other state gets the generic updating label.
        /// </summary>
        static string StateLabel(PersonalVoiceItem item) => item.State switch
        {
            "ready" => "已就绪 · 仅此账号可用",
            "queued" or "creating" => "正在创建 · 完成后可试听",
            "confirming_result" => "正在确认创建结果，不会重复提交",
            "migrating" => "正在适配新模型，原音色按后台允许情况继续可用",
            "failed" when item.Error == "voice_sample_rejected" => "这段录音未通过音色审核，可删除后重新录制",
            "failed" => "创建未完成，可删除后重新录制",
            _ when item.CandidateModel != null => "新的适配版本等待试听确认",
            _ => "正在更新状态"
        };

        /// <summary>
        /// Both the voice id and the account stored at selection time must match, so a voice with
        /// the same id under a different signed-in account is not shown as in use.
        /// </summary>
        bool IsCurrentPersonalSelection(PersonalVoiceItem v)
            => Translator.Setting.TtsVoiceId == $"personal:{v.Id}"
               && personalVoices.AccountId == Translator.Setting.PersonalVoiceSelectionAccountId;

        /// <summary>
        /// The catalog is refreshed before the creation window opens and again after ShowAsync
        /// completes. A voice id passed as migrationId makes this the re-record path for that
        /// voice.
        /// </summary>
        async Task OpenPersonalCreationAsync(string? migrationId = null)
        {
            await personalVoices.RefreshAsync();
            await NonBlockingWindow.ShowAsync("personal-voice-task",
                () => new PersonalVoiceCreationWindow(personalVoices, migrationId) { Owner = Window.GetWindow(this) });
            await RefreshPersonalAsync();
        }

        async Task OpenPersonalManageAsync(PersonalVoiceItem voice, string mode = "manage")
        {
            await NonBlockingWindow.ShowAsync("personal-voice-manage",
                () => new PersonalVoiceManageWindow(personalVoices, voice, mode) { Owner = Window.GetWindow(this) });
            await RefreshPersonalAsync();
        }

        async Task ResumePersonalCreation()
        {
            await personalVoices.ResumeCreationAsync();
            await RefreshPersonalAsync();
        }

        async Task CancelPersonalCreation()
        {
            await personalVoices.CancelCreationAsync();
            await RefreshPersonalAsync();
        }

        /// <summary>
        /// The model is captured before the awaited refresh. If the model changed meanwhile, or the
        /// voice is no longer offered for that model and the target language, nothing is written
        /// and the user gets an error asking to refresh.
        /// </summary>
        internal async Task UsePersonalVoiceAsync(string id)
        {
            var model = Translator.Setting.TtsModelId;
            await personalVoices.RefreshAsync();
            if (model != Translator.Setting.TtsModelId
                || !personalVoices.Available(model, TargetLanguage)
                    .Any(v => v.Id == $"personal:{id}"))
                throw new InvalidOperationException("音色状态已改变，请刷新后重试。");
            // The flag makes TtsSettings_PropertyChanged ignore these setting writes, so the page
            // does not rebuild halfway through them.
            applyingVoice = true;
            try
            {
                Translator.Setting.PersonalVoiceSelectionId = id;
                // With no account id known, 0 is stored.
                Translator.Setting.PersonalVoiceSelectionAccountId = personalVoices.AccountId ?? 0;
                Translator.Setting.TtsVoiceId = $"personal:{id}";
                Translator.Setting.TtsVoiceUserSelected = true;
                Translator.Setting.Save();
            }
            finally
            {
                applyingVoice = false;
            }
            // Any audition is stopped, the list is rebuilt to show the new selection, and the TTS
            // cache invalidation is then debounced.
            auditionCancellation?.Cancel();
            RefreshVoices();
            await InvalidateVoiceSelectionAsync();
        }

        /// <summary>
        /// Builds a throwaway voice card with fixed zh/en/ja tags and the same key the panel uses.
        /// Because of that key, a second click during its audition reaches the stop branch of
        /// PreviewVoiceAsync.
        /// </summary>
        Task PreviewPersonalAsync(PersonalVoiceItem voice)
        {
            var model = Translator.Setting.TtsModelId;
            var tags = new HashSet<string> { "zh", "en", "ja" };
            return PreviewVoiceAsync(ToVoiceCard(new VoiceChoice(VoiceKey(model, $"personal:{voice.Id}"), model,
                new TtsVoiceDescriptor($"personal:{voice.Id}", voice.Name, "本人", tags, "个人音色"), "我的音色")));
        }

        /// <summary>
        /// Rebuilds the personal panel from the client's last catalog: a sign-in hint, a creation
        /// that still awaits its result, then one card per voice with the actions its state
        /// allows, and the create button while a slot is free.
        /// </summary>
        void RenderPersonalVoices()
        {
            // Called from shared refresh paths that can run before the panel exists.
            if (PersonalItemsHost is null)
                return;
            // The host is cleared on every call, so each render rebuilds all texts and buttons
            // from the current fields.
            PersonalItemsHost.Children.Clear();
            PersonalStatusText.Text = personalError;
            PersonalStatusText.Visibility = string.IsNullOrEmpty(personalError) ? Visibility.Collapsed : Visibility.Visible;
            // Without a session only the sign-in hint is shown and the count label is blanked.
            if (!personalCommercial.HasAccountSession)
            {
                PersonalCountLabel.Text = "";
                PersonalItemsHost.Children.Add(PersonalText("登录账号后，可以用自己的声音创建只属于你的音色。"));
                return;
            }
            // Before the first successful sync, the text depends on whether a load is in progress
            // or has yet to be requested.
            if (!personalLoaded)
            {
                PersonalCountLabel.Text = "";
                PersonalItemsHost.Children.Add(PersonalText(personalLoading ? "正在读取我的音色…" : "尚未读取我的音色，请点击刷新。"));
                return;
            }
            var catalog = personalVoices.Catalog;
            // Deleted items are left out of both the count and the cards.
            var voices = catalog.Items.Where(v => !v.Deleted).ToArray();
            // For example, two live voices with a maximum of three read "2 / 3 个".
            PersonalCountLabel.Text = $"{voices.Length} / {catalog.MaximumVoices} 个";
            if (!catalog.ServiceAvailable)
                PersonalItemsHost.Children.Add(PersonalText("个人音色暂不可用，请稍后再试。"));
            // A pending draft adds resume and cancel buttons. It also suppresses the migration
            // actions and the create button further down.
            var draftPending = HasPendingCreation();
            if (draftPending)
            {
                PersonalItemsHost.Children.Add(PersonalText("有一次创建尚未确认结果，不会重复提交。"));
                PersonalItemsHost.Children.Add(PersonalActions(
                    PersonalButton("继续查询", ResumePersonalCreation, true, "ResumePersonalCreation"),
                    PersonalButton("取消这次创建", CancelPersonalCreation, false, "CancelPersonalCreation")));
            }
            var model = Translator.Setting.TtsModelId;
            // Only voices offered for the current model and target language get the use, preview
            // and export buttons.
            var usable = personalVoices.Available(model, TargetLanguage).Select(v => v.Id).ToHashSet();
            foreach (var voice in voices)
            {
                PersonalItemsHost.Children.Add(PersonalText(voice.Name, true));
                PersonalItemsHost.Children.Add(PersonalText(StateLabel(voice)));
                var actions = new List<Button>();
                if (usable.Contains($"personal:{voice.Id}"))
                {
                    var selected = IsCurrentPersonalSelection(voice);
                    // The use button is disabled and not styled as primary when this voice is
                    // already the selection.
                    var use = PersonalButton(selected ? "使用中" : "使用", () => UsePersonalVoiceAsync(voice.Id), !selected, "UsePersonalVoice");
                    use.IsEnabled = !selected;
                    actions.Add(use);
                    // A voice counts as auditioning while an audition is running and its key is
                    // this voice's key, so the preview button turns into a stop button.
                    var auditioning = auditionCancellation is not null && auditionKey == VoiceKey(model, $"personal:{voice.Id}");
                    actions.Add(PersonalButton(auditioning ? "停止试听" : "试听", () => PreviewPersonalAsync(voice), false, "PreviewPersonalVoice"));
                    actions.Add(PersonalButton("导出备份", () => OpenPersonalManageAsync(voice, "export"), false, "ExportPersonalVoice"));
                }
                // A candidate model awaiting review takes precedence. Otherwise the import and
                // re-record actions appear only when a migration model differs from the voice's
                // active one, the voice is not migrating or confirming, and no draft is pending.
                if (voice.CandidateModel is not null)
                    actions.Add(PersonalButton("试听新版本", () => OpenPersonalManageAsync(voice, "candidate"), true, "ReviewPersonalCandidate"));
                else if (!string.IsNullOrEmpty(catalog.MigrationModel) && voice.ActiveModel != catalog.MigrationModel
                    && voice.State is not ("migrating" or "confirming_result") && !draftPending)
                {
                    // Without the short sample on this computer the new model can only be reached
                    // through a backup or a new recording.
                    actions.Add(PersonalButton("导入备份", () => OpenPersonalManageAsync(voice, "import"), false, "ImportPersonalVoice"));
                    actions.Add(PersonalButton("重新录制", () => OpenPersonalCreationAsync(voice.Id), false, "ReRecordPersonalVoice"));
                }
                // Every live voice gets a manage button, whatever its state.
                actions.Add(PersonalButton("管理", () => OpenPersonalManageAsync(voice), false, "ManagePersonalVoice"));
                PersonalItemsHost.Children.Add(PersonalActions(actions.ToArray()));
            }
            // The empty-state hint is shown only when there are no live voices and no pending
            // draft.
            if (voices.Length == 0 && !draftPending)
                PersonalItemsHost.Children.Add(PersonalText("录制或上传一段 5–20 秒的清晰语音，即可创建只属于你的音色。"));
            // The create button needs the service to be available, no pending draft and a free
            // slot; at 3 of 3 voices it is hidden.
            if (catalog.ServiceAvailable && !draftPending && voices.Length < catalog.MaximumVoices)
                PersonalItemsHost.Children.Add(PersonalButton("创建我的音色", () => OpenPersonalCreationAsync(), true, "CreatePersonalVoice"));
        }

        /// <summary>
        /// Places the given buttons in a wrapping row with an 8-unit gap below it.
        /// </summary>
        static WrapPanel PersonalActions(params Button[] buttons)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var button in buttons)
                row.Children.Add(button);
            return row;
        }

        /// <summary>
        /// A stored draft means a submission whose result is not yet known; its sample is wiped as
        /// soon as its presence is seen. An unreadable draft counts as none here.
        /// </summary>
        bool HasPendingCreation()
        {
            try
            {
                var draft = personalVoices.DraftStore().Load();
                if (draft is null)
                    return false;
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(draft.Sample.Wave);
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.InvalidDataException or System.IO.IOException
                or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            {
                // Only the listed exception types mean an unreadable, inaccessible or
                // undecryptable draft and count as no draft; any other exception propagates to the
                // caller.
                return false;
            }
        }

        /// <summary>
        /// While the page is writing controls itself (hydrating) or is not loaded, the change is
        /// ignored; otherwise the setting's current value is passed to the coordinator.
        /// </summary>
        async void TtsEnabled_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || hydrating)
                return;
            await Translator.TtsCoordinator.SetEnabledAsync(Translator.Setting.TtsEnabled);
        }

        /// <summary>
        /// A punctuation change only invalidates the coordinator's cache, under the same hydrating
        /// and loaded guard.
        /// </summary>
        async void TtsPunctuation_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || hydrating)
                return;
            await Translator.TtsCoordinator.InvalidateCacheAsync();
        }
    }
}
