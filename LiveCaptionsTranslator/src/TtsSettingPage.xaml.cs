/*
 * Lists the voices the current TTS model offers for the resolved target language, and lets the
 * user search, filter, select and audition them, saving the choice in the shared settings.
 * RefreshVoices is the central rebuild: it recomputes availableVoices, reapplies the search and
 * filter, may select a fallback voice, and ends in UpdateCurrentVoice, which also re-renders the
 * personal panel. The hydrating flag marks updates the page makes itself so control handlers
 * ignore them. The applyingVoice flag makes the settings listener ignore the page's own writes.
 * Auditions and cache invalidations each own a CancellationTokenSource and share ttsActionGate, so
 * only one of them calls the coordinator at a time, and a newer request cancels the older one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using Wpf.Ui.Controls;

using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.tts;

using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContentDialog = Wpf.Ui.Controls.ContentDialog;
using MessageBox = System.Windows.MessageBox;

namespace LiveCaptionsTranslator
{
    public partial class TtsSettingPage : Page
    {
        readonly PersonalVoiceClient personalVoices;
        readonly CommercialClient personalCommercial;
        /// <summary>
        /// Created by the personal Loaded handler and cancelled on unload; refreshes run only while
        /// it is live.
        /// </summary>
        CancellationTokenSource? personalLifetime;
        bool personalLoading;
        bool personalLoaded;

        /// <summary>
        /// Starts empty and is replaced on each RefreshVoices.
        /// </summary>
        IReadOnlyList<VoiceChoice> availableVoices = Array.Empty<VoiceChoice>();
        /// <summary>
        /// True while the page itself sets controls, so selection, search and toggle handlers
        /// ignore those changes.
        /// </summary>
        bool hydrating;
        bool applyingVoice;
        /// <summary>
        /// Key of the voice treated as selected, in the model-plus-voice form built by VoiceKey and
        /// compared with card keys.
        /// </summary>
        string selectedVoiceKey = string.Empty;
        /// <summary>
        /// Set from the managed catalog refresh. Until it is true, a user-chosen voice missing from
        /// the list is kept as a placeholder rather than replaced by a fallback.
        /// </summary>
        bool managedVoiceCatalogLoaded;
        /// <summary>
        /// Chooses which empty-state text ApplyVoiceFilter shows when there are no voices at all.
        /// </summary>
        bool catalogLoadFailed;
        /// <summary>
        /// Holds the pending debounced cache invalidation, if any.
        /// </summary>
        CancellationTokenSource? voiceSelectionCancellation;
        /// <summary>
        /// The settings object whose PropertyChanged this page subscribed to, kept so that exact
        /// object can be unsubscribed later.
        /// </summary>
        Setting? observedSettings;
        /// <summary>
        /// Non-null while an audition is running; auditionKey names the voice it plays.
        /// </summary>
        CancellationTokenSource? auditionCancellation;
        /// <summary>
        /// A single permit, so an audition and a cache invalidation never call the coordinator at
        /// the same time.
        /// </summary>
        readonly SemaphoreSlim ttsActionGate = new(1, 1);
        /// <summary>
        /// Holds the tag of the selected filter button; the default "全部" matches every card.
        /// </summary>
        string voiceFilter = "全部";
        string auditionKey = string.Empty;
        /// <summary>
        /// Looked up by voice id, ignoring case. A miss falls back to the descriptor's display name
        /// up to the first '·'.
        /// </summary>
        static readonly IReadOnlyDictionary<string, string> VoiceDisplayNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Cherry"] = "艾娃",
                ["Serena"] = "塞蕾娜",
                ["Jennifer"] = "詹妮弗",
                ["Ryan"] = "莱恩",
                ["Katerina"] = "卡特琳娜",
                ["Aiden"] = "艾登",
                ["Eldric Sage"] = "埃尔德里克",
                ["Mia"] = "米娅",
                ["Mochi"] = "麻糬",
                ["Bellona"] = "贝洛娜",
                ["Vincent"] = "文森特",
                ["Nini"] = "妮妮",
                ["Seren"] = "塞伦",
                ["Pip"] = "皮普",
                ["Stella"] = "斯特拉",
                ["Bodega"] = "博德加",
                ["Ono Anna"] = "小野杏",
                ["Lenn"] = "伦恩",
                ["Emilien"] = "埃米利安",
                ["Andre"] = "安德烈",
                ["Radio Gol"] = "电台高尔",
                ["Dylan"] = "迪伦",
                ["Li"] = "李",
                ["Marcus"] = "马库斯",
                ["Roy"] = "罗伊",
                ["Peter"] = "彼得",
                ["Sunny"] = "桑妮",
                ["Eric"] = "埃里克",
            };

        /// <summary>
        /// The default of 4 lasts only until the first SizeChanged, which sets 1 or 2.
        /// </summary>
        public static readonly DependencyProperty VoiceColumnCountProperty =
            DependencyProperty.Register(nameof(VoiceColumnCount), typeof(int),
                typeof(TtsSettingPage), new PropertyMetadata(4));

        /// <summary>
        /// Recomputed by UpdateVoiceGridHeight from the item count and the column count.
        /// </summary>
        public static readonly DependencyProperty VoiceGridHeightProperty =
            DependencyProperty.Register(nameof(VoiceGridHeight), typeof(double),
                typeof(TtsSettingPage), new PropertyMetadata(0.0));

        /// <summary>
        /// Uses the shared client instances; the internal constructor accepts other instances.
        /// </summary>
        public TtsSettingPage()
            : this(PersonalVoiceClient.Instance, CommercialClient.Instance)
        {
        }

        internal TtsSettingPage(PersonalVoiceClient personalClient, CommercialClient commercialClient)
        {
            personalVoices = personalClient;
            personalCommercial = commercialClient;
            InitializeComponent();
            // Registered before TtsSettingPage_Loaded, so the personal Loaded handler is
            // subscribed first.
            InitializePersonalVoices();
            DataContext = Translator.Setting;
            Loaded += TtsSettingPage_Loaded;
            // Teardown mirrors the Loaded handlers: the personal timer and token, pending
            // invalidation, audition and settings subscription are all stopped or cancelled.
            Unloaded += (_, _) =>
            {
                StopPersonalVoices();
                CancelVoiceSelectionInvalidation();
                auditionCancellation?.Cancel();
                if (observedSettings is not null)
                    observedSettings.PropertyChanged -= TtsSettings_PropertyChanged;
                observedSettings = null;
            };
        }

        public int VoiceColumnCount
        {
            get => (int)GetValue(VoiceColumnCountProperty);
            set => SetValue(VoiceColumnCountProperty, value);
        }

        public double VoiceGridHeight
        {
            get => (double)GetValue(VoiceGridHeightProperty);
            set => SetValue(VoiceGridHeightProperty, value);
        }

        /// <summary>
        /// Below 1000 units wide, the personal panel moves under the library. Each list then gets
        /// the full width, or else (width − 44) / 2. For example, 1300 gives 628, which is at least
        /// 600 and so gives 2 columns; 550 stacked gives 1 column. The search box is that width
        /// minus 20, clamped to between 120 and 380.
        /// </summary>
        private void TtsSettingPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Returns until the named controls exist.
            if (VoiceBox is null) return;
            var stacked = e.NewSize.Width < 1000;
            PersonalColumn.Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            LibraryGap.Width = stacked ? new GridLength(0) : new GridLength(40);
            Grid.SetColumn(PersonalVoicesPanel, stacked ? 0 : 2);
            Grid.SetRow(PersonalVoicesPanel, stacked ? 1 : 0);
            PersonalVoicesPanel.Margin = stacked
                ? new Thickness(0, 28, 0, 0) : new Thickness(0);
            // The official list is at least 340 units tall even when the scroll area is smaller.
            OfficialVoicesPanel.Height = Math.Max(340, LibraryScroll.ActualHeight);
            var available = stacked ? e.NewSize.Width : (e.NewSize.Width - 44) / 2;
            VoiceColumnCount = available >= 600 ? 2 : 1;
            var compactSearch = true;
            FilterColumn.Width = compactSearch ? new GridLength(0) : GridLength.Auto;
            Grid.SetRow(Filters, compactSearch ? 1 : 0);
            Grid.SetColumn(Filters, compactSearch ? 0 : 2);
            Grid.SetColumnSpan(Filters, compactSearch ? 3 : 1);
            Grid.SetColumnSpan(VoiceSearchBox, compactSearch ? 3 : 1);
            Filters.Margin = compactSearch
                ? new Thickness(0, 12, 0, 0) : new Thickness(0);
            Filters.HorizontalAlignment = HorizontalAlignment.Left;
            VoiceSearchBox.Width = Math.Min(380, Math.Max(120, available - 20));
            // The settings panel drops to one column below 700 units.
            SettingsPanel.Columns = e.NewSize.Width < 700 ? 1 : 2;
            UpdateVoiceGridHeight();
        }

        /// <summary>
        /// The clicked button's Tag becomes the filter, or "全部" if it has none. Only the button
        /// whose tag matches is highlighted.
        /// </summary>
        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            voiceFilter = (sender as Button)?.Tag?.ToString() ?? "全部";
            foreach (var button in ((UniformGrid)Filters.Child).Children.OfType<Button>())
            {
                var selected = button.Tag?.ToString() == voiceFilter;
                button.Background = selected
                    ? new SolidColorBrush(Color.FromRgb(32, 32, 30))
                    : Brushes.Transparent;
                button.Foreground = selected ? Brushes.White : (Brush)FindResource("HomeMuted");
            }
            ApplyVoiceFilter();
        }

        /// <summary>
        /// TrySelect runs with applyingVoice set, so the settings listener does not rebuild in the
        /// middle of the selection. If the policy refuses the voice, the list is rebuilt to show
        /// the real state.
        /// </summary>
        private async void SelectVoice_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (!IsLoaded || hydrating || sender is not Button b
                || b.DataContext is not VoiceCard v)
                return;
            bool selected;
            applyingVoice = true;
            try
            {
                selected = TtsVoiceSelectionPolicy.TrySelect(
                    Translator.Setting, v.ModelId, v.Id, TargetLanguage, userInitiated: true);
            }
            finally
            {
                applyingVoice = false;
            }
            if (!selected)
            {
                RefreshVoices();
                return;
            }
            selectedVoiceKey = v.Key;
            UpdateAppliedState();
            UpdateCurrentVoice();
            auditionCancellation?.Cancel();
            // Cache invalidation is debounced, so quick successive picks only invalidate once.
            await InvalidateVoiceSelectionAsync();
        }

        /// <summary>
        /// Retry reruns the whole load sequence, including resubscribing to the settings.
        /// </summary>
        private void RetryVoices_Click(object sender, RoutedEventArgs e) => TtsSettingPage_Loaded(sender, e);

        /// <summary>
        /// Wraps the current choice in a temporary button so it goes through the same preview path
        /// as a card click; it does nothing if the selected voice is not in the list.
        /// </summary>
        private void CurrentPreview_Click(object sender, RoutedEventArgs e)
        {
            var choice = availableVoices.FirstOrDefault(v => v.Key == selectedVoiceKey);
            if (choice is null) return;
            var button = new Button { DataContext = ToVoiceCard(choice) };
            PreviewVoice_Click(button, e);
        }

        /// <summary>
        /// Re-renders the personal panel as well, so every library refresh also updates the
        /// personal cards.
        /// </summary>
        private void UpdateCurrentVoice()
        {
            var choice = availableVoices.FirstOrDefault(v => v.Key == selectedVoiceKey);
            CurrentVoiceText.Text = choice is null
                ? "当前音色暂不可用"
                : $"{VoiceDisplayName(choice.Voice)} · {ToVoiceCard(choice).Tone}";
            CurrentPreviewButton.IsEnabled = choice is not null;
            RenderPersonalVoices();
        }

        /// <summary>
        /// The old subscription is removed before the current settings object is subscribed, so
        /// repeated loads do not add duplicate handlers. Local voices are shown at once. When the
        /// commercial client is enabled, the managed catalog is fetched and the list is rebuilt,
        /// but only if the page is still loaded after the await.
        /// </summary>
        private async void TtsSettingPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (observedSettings is not null)
                observedSettings.PropertyChanged -= TtsSettings_PropertyChanged;
            observedSettings = Translator.Setting;
            observedSettings.PropertyChanged += TtsSettings_PropertyChanged;
            RefreshVoices();
            if (!CommercialClient.Instance.Enabled)
                return;
            RetryVoicesButton.IsEnabled = false;
            if (availableVoices.Count == 0)
                EmptyVoiceTitle.Text = "正在加载音色…";
            try
            {
                // A false return is not treated as a failure; it only leaves placeholder handling
                // on for a user-chosen voice.
                managedVoiceCatalogLoaded = await CommercialClient.Instance
                    .RefreshManagedTtsVoiceCatalogAsync();
                catalogLoadFailed = false;
            }
            catch (Exception ex)
            {
                catalogLoadFailed = true;
                SnackbarHost.Show("在线音色暂时无法加载",
                    ClientSafePresentation.Error(ex.Message), SnackbarType.Error, 500, 6, true);
            }
            RetryVoicesButton.IsEnabled = true;
            if (!IsLoaded)
                return;
            RefreshVoices();
        }

        /// <summary>
        /// Only changes to the model, model profiles, languages or self-translation rebuild the
        /// list. The rebuild is queued on the dispatcher and cancels any pending invalidation and
        /// audition first.
        /// </summary>
        private void TtsSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (applyingVoice)
                return;
            if (e.PropertyName is not (nameof(Setting.TtsModelId) or nameof(Setting.TtsModelProfiles)
                or nameof(Setting.SourceLanguage) or nameof(Setting.SelfTranslation)
                or nameof(Setting.CommercialSelfTargetLanguage)))
                return;
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded)
                    return;
                CancelVoiceSelectionInvalidation();
                auditionCancellation?.Cancel();
                RefreshVoices();
            });
        }

        /// <summary>
        /// Resolved from the self-translation settings with the source language; it is read fresh
        /// on each use.
        /// </summary>
        private string TargetLanguage => Translator.Setting.SelfTranslation.ResolveTargetLanguage(
            Translator.Setting.SourceLanguage);

        /// <summary>
        /// hydrating stays set for the whole rebuild so handlers fired by these control updates
        /// return early.
        /// </summary>
        private void RefreshVoices()
        {
            hydrating = true;
            try
            {
                var language = TargetLanguage;
                availableVoices = AvailableVoiceChoices(language);
                ApplyVoiceFilter();
                CurrentLanguageLabel.Text = $"当前语言：{LanguageDisplay(language)}";
                // Personal voices are left out of this count because they appear in their own
                // panel.
                VoiceLabel.Text = $"{availableVoices.Count(v => !PersonalVoiceClient.IsPersonal(v.Voice.Id))} 个可用";
                VoiceBox.SetValue(AutomationProperties.NameProperty, $"{LanguageDisplay(language)}可用音色");
                var selectedKey = VoiceKey(Translator.Setting.TtsModelId, Translator.Setting.TtsVoiceId);
                VoiceBox.SelectedValue = selectedKey;
                // A fallback is chosen only when the saved voice is missing and the list is not
                // empty, and only if the user never picked a voice or the managed catalog has
                // loaded. Then the first available voice is tried as a non-user selection.
                if (!availableVoices.Any(v => v.Key == selectedKey) && availableVoices.Count > 0
                    && (!Translator.Setting.TtsVoiceUserSelected || managedVoiceCatalogLoaded))
                {
                    var fallback = availableVoices[0];
                    if (TtsVoiceSelectionPolicy.TrySelect(Translator.Setting,
                        fallback.ModelId, fallback.Voice.Id, language, userInitiated: false))
                    {
                        selectedKey = fallback.Key;
                        VoiceBox.SelectedValue = selectedKey;
                    }
                }
                selectedVoiceKey = selectedKey;
                UpdateCurrentVoice();
            }
            finally
            {
                hydrating = false;
            }
        }

        /// <summary>
        /// Each call cancels the previous one and waits 120 ms. For example, three picks within 120
        /// ms invalidate the cache once, for the last pick. It then waits for the gate.
        /// </summary>
        private async Task InvalidateVoiceSelectionAsync()
        {
            CancelVoiceSelectionInvalidation();
            var selectionCancellation = new CancellationTokenSource();
            voiceSelectionCancellation = selectionCancellation;
            try
            {
                await Task.Delay(120, selectionCancellation.Token);
                await ttsActionGate.WaitAsync(selectionCancellation.Token);
                try
                {
                    await Translator.TtsCoordinator.InvalidateCacheAsync();
                }
                finally
                {
                    ttsActionGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // A failure is shown only if this call is still the current invalidation and the
                // page is loaded.
                if (IsLoaded && ReferenceEquals(voiceSelectionCancellation, selectionCancellation))
                {
                    PreviewStatusText.Text = $"音色已选择，播放准备失败：{ClientSafePresentation.Error(ex.Message)}";
                    PreviewStatusText.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // The field is cleared only if it still holds this call's token, so a newer
                // invalidation's token is not dropped.
                if (ReferenceEquals(voiceSelectionCancellation, selectionCancellation))
                    voiceSelectionCancellation = null;
                selectionCancellation.Dispose();
            }
        }

        private void PreviewVoice_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the press does not also reach the card's container, and then
            // forwarded as a click.
            e.Handled = true;
            PreviewVoice_Click(sender, new RoutedEventArgs(Button.ClickEvent));
        }

        private async void PreviewVoice_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (sender is not Button b || b.DataContext is not VoiceCard v) return;
            await PreviewVoiceAsync(v);
        }

        /// <summary>
        /// If the card's model is no longer the current model, the list is rebuilt instead of
        /// played. Clicking the voice that is already auditioning cancels it. Any other click
        /// cancels the running audition and starts this one.
        /// </summary>
        private async Task PreviewVoiceAsync(VoiceCard voice)
        {
            if (!voice.ModelId.Equals(Translator.Setting.TtsModelId, StringComparison.OrdinalIgnoreCase))
            {
                RefreshVoices();
                return;
            }
            if (auditionKey == voice.Key && auditionCancellation is not null)
            {
                auditionCancellation.Cancel();
                return;
            }
            auditionCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            auditionCancellation = cancellation;
            auditionKey = voice.Key;
            UpdateAuditionState();
            PreviewStatusText.Text = $"正在试听 {voice.Name} · 点击同一播放按钮停止";
            PreviewStatusText.Visibility = Visibility.Visible;
            // The current-voice button offers to stop only when the voice being auditioned is the
            // selected one.
            CurrentPreviewLabel.Text = voice.Key == selectedVoiceKey ? "停止试听" : "试听当前音色";
            try
            {
                await ttsActionGate.WaitAsync(cancellation.Token);
                try
                {
                    // Checked again after the gate, because the model may have changed while
                    // waiting.
                    if (!voice.ModelId.Equals(Translator.Setting.TtsModelId, StringComparison.OrdinalIgnoreCase))
                        return;
                    await Translator.TtsCoordinator.AuditionAsync(
                        TargetLanguage, voice.ModelId, voice.Id, cancellation.Token);
                }
                finally
                {
                    ttsActionGate.Release();
                }
                if (ReferenceEquals(auditionCancellation, cancellation))
                    PreviewStatusText.Visibility = Visibility.Collapsed;
            }
            catch (OperationCanceledException)
            {
                if (ReferenceEquals(auditionCancellation, cancellation))
                    PreviewStatusText.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                if (ReferenceEquals(auditionCancellation, cancellation))
                    PreviewStatusText.Text = $"试听失败：{ClientSafePresentation.Error(ex.Message)}";
            }
            finally
            {
                // Only the audition that is still current resets the shared state; an older one
                // that was superseded just disposes its own token.
                if (ReferenceEquals(auditionCancellation, cancellation))
                {
                    auditionCancellation = null;
                    auditionKey = string.Empty;
                    CurrentPreviewLabel.Text = "试听当前音色";
                    UpdateAuditionState();
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Also re-renders the personal panel so its preview buttons switch between preview and
        /// stop.
        /// </summary>
        private void UpdateAuditionState()
        {
            foreach (var card in VoiceBox.Items.OfType<VoiceCard>())
                card.IsAuditioning = auditionCancellation is not null && auditionKey == card.Key;
            RenderPersonalVoices();
        }

        private void UpdateAppliedState()
        {
            // Marks as applied the card whose key matches the saved model and voice.
            var key = VoiceKey(Translator.Setting.TtsModelId, Translator.Setting.TtsVoiceId);
            foreach (var card in VoiceBox.Items.OfType<VoiceCard>())
                card.IsApplied = card.Key == key;
        }

        /// <summary>
        /// Exchange takes and clears the field in one step, and the token it took is cancelled.
        /// </summary>
        private void CancelVoiceSelectionInvalidation()
            => Interlocked.Exchange(ref voiceSelectionCancellation, null)?.Cancel();

        /// <summary>
        /// The selection is captured before the list is rebuilt and restored afterwards, so
        /// searching keeps the selected voice.
        /// </summary>
        private void VoiceSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!IsLoaded || hydrating)
                return;
            var selected = VoiceBox.SelectedValue as string;
            ApplyVoiceFilter();
            if (!string.IsNullOrWhiteSpace(selected))
                VoiceBox.SelectedValue = selected;
        }

        /// <summary>
        /// The gender is mapped to a label, with "未标" when unknown. The avatar initial is the first
        /// character of the display name, upper-cased; for the id "Cherry" that is "艾".
        /// </summary>
        static VoiceCard ToVoiceCard(VoiceChoice choice)
        {
            var voice = choice.Voice;
            var tone = VoiceStyleTags.Format(voice.Style);
            var name = VoiceDisplayName(voice);
            return new(choice.Key, choice.ModelId, voice.Id, name,
                voice.Gender == "女" ? "女声" : voice.Gender == "男" ? "男声" : "未标",
                tone, choice.SourceLabel, voice.Style, name[..1].ToUpperInvariant());
        }

        /// <summary>
        /// Policy voices come first, then personal voices. DistinctBy keeps the first voice for
        /// each id, and every key uses the current model.
        /// </summary>
        IReadOnlyList<VoiceChoice> AvailableVoiceChoices(string language)
        {
            var setting = Translator.Setting;
            var modelId = setting.TtsModelId;
            var choices = TtsVoiceSelectionPolicy.AvailableVoices(setting, language)
                .Concat(personalVoices.Available(modelId, language))
                .DistinctBy(voice => voice.Id)
                .Select(voice => new VoiceChoice(VoiceKey(modelId, voice.Id), modelId, voice,
                    VoiceSourceLabel(modelId, voice.Id)))
                .ToList();
            var selectedKey = VoiceKey(setting.TtsModelId, setting.TtsVoiceId);
            // Before the managed catalog loads, a user-chosen voice that is missing from the list
            // but whose id starts with the model id and a dash is kept as a placeholder. For
            // example, model m1 with voice m1-x becomes "已选音色".
            if (!managedVoiceCatalogLoaded && setting.TtsVoiceUserSelected
                && choices.All(choice => !choice.Key.Equals(selectedKey, StringComparison.OrdinalIgnoreCase))
                && setting.TtsVoiceId.StartsWith(modelId + "-", StringComparison.OrdinalIgnoreCase))
            {
                choices.Add(new VoiceChoice(selectedKey, setting.TtsModelId,
                    new TtsVoiceDescriptor(setting.TtsVoiceId, "已选音色", "未知",
                        new HashSet<string>(new[] { language }, StringComparer.OrdinalIgnoreCase), ""),
                    VoiceSourceLabel(setting.TtsModelId, setting.TtsVoiceId)));
            }
            return choices;
        }

        static string VoiceKey(string modelId, string voiceId) => $"{modelId}\u001F{voiceId}";
        
        /// <summary>
        /// Any voice id containing "-gvd-", ignoring case, is labelled as the user's own voice; all
        /// other ids are labelled as online voices.
        /// </summary>
        static string VoiceSourceLabel(string modelId, string voiceId)
        {
            if (voiceId.Contains("-gvd-", StringComparison.OrdinalIgnoreCase))
                return "我的音色";
            return "在线音色";
        }

        /// <summary>
        /// Without a mapped name, "A · B" shows as "A".
        /// </summary>
        static string VoiceDisplayName(TtsVoiceDescriptor voice)
            => VoiceDisplayNames.TryGetValue(voice.Id, out var name)
                ? name
                : voice.DisplayName.Split('·', 2, StringSplitOptions.TrimEntries)[0];

        /// <summary>
        /// Shows a confirmation in the main window's dialog host and returns true only for the
        /// primary button. Close is the default button. The host is made visible for the dialog and
        /// hidden again when it ends.
        /// </summary>
        internal static async Task<bool> ConfirmRiskAsync(string title, string content)
        {
            var host = (Application.Current.MainWindow as MainWindow)?.DialogHostContainer;
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                PrimaryButtonText = "确认开启",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                DialogHost = host,
            };
            if (host is not null)
                host.Visibility = Visibility.Visible;
            try
            {
                return await dialog.ShowAsync() == ContentDialogResult.Primary;
            }
            finally
            {
                if (host is not null)
                    host.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Personal voices are excluded from the grid. A non-blank search matches the id, names,
        /// gender, raw style or formatted style. The filter then matches "全部", a gender label, or
        /// keywords for each tone group.
        /// </summary>
        private void ApplyVoiceFilter()
        {
            var search = VoiceSearchBox?.Text?.Trim() ?? string.Empty;
            IEnumerable<VoiceChoice> searched = string.IsNullOrWhiteSpace(search)
                ? availableVoices.Where(choice => !PersonalVoiceClient.IsPersonal(choice.Voice.Id))
                : availableVoices.Where(choice => !PersonalVoiceClient.IsPersonal(choice.Voice.Id))
                    .Where(choice => choice.Voice.Id.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || choice.Voice.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || VoiceDisplayName(choice.Voice).Contains(search, StringComparison.OrdinalIgnoreCase)
                        || choice.Voice.Gender.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || choice.Voice.Style.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || VoiceStyleTags.Format(choice.Voice.Style).Contains(search, StringComparison.OrdinalIgnoreCase));
            var cards = searched.Select(ToVoiceCard)
                .Where(card => voiceFilter == "全部"
                    || card.GenderLabel == voiceFilter
                    || (voiceFilter == "温柔" && (card.Tone.Contains("柔") || card.Tone.Contains("温")))
                    || (voiceFilter == "活泼" && (card.Tone.Contains("活") || card.Tone.Contains("明快")))
                    || (voiceFilter == "沉稳" && (card.Tone.Contains("沉") || card.Tone.Contains("稳"))))
                .ToArray();
            // The previous hydrating value is saved and restored, because RefreshVoices calls this
            // while already hydrating.
            var wasHydrating = hydrating;
            hydrating = true;
            VoiceBox.ItemsSource = cards;
            VoiceBox.SelectedValue = selectedVoiceKey;
            hydrating = wasHydrating;
            UpdateVoiceGridHeight();
            UpdateAuditionState();
            UpdateAppliedState();
            // With no voices at all, the empty text depends on catalogLoadFailed; with voices that
            // only fail to match, it suggests other keywords.
            EmptyVoiceTitle.Text = availableVoices.Count == 0
                ? catalogLoadFailed ? "音色暂时无法加载" : $"{LanguageDisplay(TargetLanguage)}暂无可用音色"
                : "没有匹配的音色";
            EmptyVoiceDetail.Text = availableVoices.Count == 0
                ? catalogLoadFailed ? "请检查连接后重新加载。" : "这个语言暂时没有可选声音，请稍后重试。"
                : "换个名称、性别或风格关键词试试。";
            EmptyVoicePanel.Visibility = cards.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// For example, 5 items in 2 columns give ceil(2.5) = 3 rows, and 3 × 96 = 288.
        /// </summary>
        private void UpdateVoiceGridHeight()
            => VoiceGridHeight = Math.Ceiling((double)VoiceBox.Items.Count / VoiceColumnCount) * 96;

        /// <summary>
        /// Matches on the prefix, so "en-US" shows as English; an unknown code is returned as it
        /// is.
        /// </summary>
        private static string LanguageDisplay(string value) => value switch
        {
            var v when v.StartsWith("ja", StringComparison.OrdinalIgnoreCase) => "日语",
            var v when v.StartsWith("en", StringComparison.OrdinalIgnoreCase) => "英语",
            var v when v.StartsWith("zh", StringComparison.OrdinalIgnoreCase) => "中文",
            _ => value,
        };

        private sealed record VoiceChoice(string Key, string ModelId, TtsVoiceDescriptor Voice, string SourceLabel);

        /// <summary>
        /// Bound by the voice grid. Its record fields do not change; only IsApplied and
        /// IsAuditioning do, and they raise change notifications.
        /// </summary>
        private sealed record VoiceCard(string Key, string ModelId, string Id, string Name, string GenderLabel,
            string Tone, string SourceLabel, string DetailLabel, string Initial) : INotifyPropertyChanged
        {
            bool isApplied;
            bool isAuditioning;

            /// <summary>
            /// Colour depends only on whether the gender label is male.
            /// </summary>
            public string AvatarColor => GenderLabel == "男声" ? "#AA9A92" : "#C8B0AA";

            /// <summary>
            /// The gender label comes first, followed by the split tone tags, with duplicates
            /// removed.
            /// </summary>
            public IReadOnlyList<string> Tags
                => new[] { GenderLabel }.Concat(VoiceStyleTags.Split(Tone)).Distinct().ToArray();

            public bool IsApplied
            {
                get => isApplied;
                set
                {
                    // Notification is raised only when the value actually changes.
                    if (isApplied == value)
                        return;
                    isApplied = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsApplied)));
                }
            }

            public bool IsAuditioning
            {
                get => isAuditioning;
                set
                {
                    // Like IsApplied, an unchanged value raises no notification.
                    if (isAuditioning == value)
                        return;
                    isAuditioning = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAuditioning)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
