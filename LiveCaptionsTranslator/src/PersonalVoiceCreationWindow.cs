/*
 * Runs a three-step wizard that turns a microphone recording or an uploaded audio file into a
 * personal-voice submission. ShowPrepare either records through the capture delegate or loads a
 * file. ShowClip lets the user pick a 5–20 second range with the waveform, sliders or typed times,
 * all kept in step by UpdateRange. The chosen clip is cut into `selected`, then ShowNaming and
 * SubmitAsync send it to the client. That call either creates a new voice or re-records an
 * existing migration. Audio buffers are zeroed whenever they are replaced and when the window
 * closes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.tts;

namespace LiveCaptionsTranslator
{
	internal sealed class PersonalVoiceCreationWindow : PersonalVoiceDialog
	{
		/// <summary>
		/// When set, SubmitAsync re-records this migration instead of creating a new voice, and the
		/// typed name is not sent.
		/// </summary>
		private readonly string? migrationId;
		/// <summary>
		/// Capture delegate taking a device id, elapsed-seconds progress, a discard token and a
		/// finish token. It returns the recorded wave bytes and can be replaced through the
		/// constructor's override.
		/// </summary>
		private readonly Func<string, IProgress<double>, CancellationToken, CancellationToken, Task<byte[]>> capture;
		/// <summary>
		/// Name of the page currently shown; each Reset call overwrites it.
		/// </summary>
		internal string Stage { get; private set; } = "prepare";
		private string language = "zh";
		/// <summary>
		/// Null when the audio came from the microphone; ShowClip's back button and SelectAsync use
		/// this to choose between the upload and recording paths.
		/// </summary>
		private string? sourceFile;
		private string sourceName = "录音样本";
		private byte[]? recording;
		/// <summary>
		/// Clip bytes cut from the chosen range; SubmitAsync sends only a copy, so this buffer
		/// stays intact until it is replaced or the window closes.
		/// </summary>
		private byte[]? selected;
		private float[] peaks = [];
		/// <summary>
		/// Source length plus the selected range, all in seconds.
		/// </summary>
		private double seconds;
		private double start;
		private double end;
		/// <summary>
		/// Cancelling this discards the recording; it is linked to Lifetime, so closing the window
		/// also stops capture.
		/// </summary>
		private CancellationTokenSource? recordingCancellation;
		/// <summary>
		/// Cancelling this ends capture early but keeps what was recorded.
		/// </summary>
		private CancellationTokenSource? finishRecording;
		private TextBox? startInput;
		private TextBox? endInput;
		private Slider? startSlider;
		private Slider? endSlider;
		private PersonalVoiceWaveform? waveform;
		private TextBlock? selectionText;
		private Button? samplePreview;
		private Button? clipNext;
		/// <summary>
		/// Set while UpdateRange writes to inputs and sliders, so their change handlers do not feed
		/// the values back in a loop.
		/// </summary>
		private bool updatingRange;

		internal PersonalVoiceCreationWindow(LiveCaptionsTranslator.commercial.PersonalVoiceClient client, string? migrationId = null, Func<string, IProgress<double>, CancellationToken, CancellationToken, Task<byte[]>>? captureOverride = null) : base(client, "准备你的声音样本")
		{
			this.migrationId = migrationId;
			capture = captureOverride ?? ((device, progress, token, finish) => PersonalVoiceAudioInput.RecordAsync(device, progress, token, finish));
			ShowPrepare(false);
			// On close, stops any capture and wipes both audio buffers in place.
			Closed += (_, _) =>
			{
				recordingCancellation?.Cancel();
				if (recording != null) CryptographicOperations.ZeroMemory(recording);
				if (selected != null) CryptographicOperations.ZeroMemory(selected);
			};
		}

		/// <summary>
		/// Clears the body and any error, and stops preview playback so audio never outlives its
		/// page. A step of 0–2 adds a progress line marking that step as current; -1 adds none.
		/// </summary>
		private void Reset(string stage, string title, int step = -1)
		{
			Stage = stage;
			Heading.Text = Title = title;
			Body.Children.Clear();
			ErrorText.Visibility = Visibility.Collapsed;
			Playback?.Cancel();
			if (step >= 0) Body.Children.Add(Text(string.Join("    ", new[] { "1 准备样本", "2 检查片段", "3 命名创建" }.Select((s, i) => s + (i == step ? " · 当前" : ""))), 12, false, true));
		}

		internal void ShowPrepare(bool upload)
		{
			// Step 0 serves both tabs; the upload flag only switches the stage name, title and
			// content below.
			Reset(upload ? "upload" : "prepare", upload ? "选择已有录音" : "准备你的声音样本", 0);
			Grid tabs = new() { Margin = new Thickness(0, 4, 0, 8) };
			tabs.ColumnDefinitions.Add(new());
			tabs.ColumnDefinitions.Add(new());
			Button recordTab = Button("录音", () => { ShowPrepare(false); return Task.CompletedTask; }, !upload, "RecordTab"); recordTab.Margin = new Thickness(0, 0, 6, 12);
			Button uploadTab = Button("上传文件", () => { ShowPrepare(true); return Task.CompletedTask; }, upload, "UploadTab"); uploadTab.Margin = new Thickness(6, 0, 0, 12); Grid.SetColumn(uploadTab, 1);
			tabs.Children.Add(recordTab); tabs.Children.Add(uploadTab);
			Body.Children.Add(tabs);
			ComboBox picker = LanguagePicker("SampleLanguage", "样本语言");
			// Picker index 0 maps to zh, 1 to en and 2 to ja, both when restoring and when saving
			// the language.
			picker.SelectedIndex = language == "en" ? 1 : language == "ja" ? 2 : 0;
			picker.SelectionChanged += (_, _) => language = picker.SelectedIndex == 1 ? "en" : picker.SelectedIndex == 2 ? "ja" : "zh";
			if (upload)
			{
				StackPanel stack = new();
				stack.Children.Add(Text("上传清晰、只有一个人说话的录音", 14, true));
				stack.Children.Add(Text("WAV / MP3 / M4A · 最大 10 MB · 最长 60 秒", 12, false, true));
				Button choose = Button("选择音频文件", PickFileAsync, true, "ChooseAudioFile"); choose.Width = 192; choose.HorizontalAlignment = HorizontalAlignment.Left; stack.Children.Add(choose);
				Body.Children.Add(new Border { Background = Brush("HomeField"), CornerRadius = new CornerRadius(12), Padding = new Thickness(28), Child = stack, Margin = new Thickness(0, 0, 0, 16) });
				Body.Children.Add(Text("原文件会保留。下一步由你选取用于创建的短片段。", 12, false, true));
			}
			else
			{
				Body.Children.Add(Text("找个安静的地方，用平时说话的声音读一段。", 14));
				AddReadingReference();
				string device = Translator.Setting.MicrophoneDeviceName;
				Body.Children.Add(Text("麦克风：" + (string.IsNullOrWhiteSpace(device) ? "沿用音频配置中的实体麦克风" : device), 12, false, true));
				Body.Children.Add(Button("开始录音", RecordAsync, name: "StartRecording"));
				Body.Children.Add(Text("建议自然朗读 15–20 秒，满 20 秒自动结束。录音不会进入翻译或聊天记录。", 12, false, true));
				// Registered after the language handler, so the page is rebuilt with the reading
				// reference text in the newly chosen language.
				picker.SelectionChanged += (_, _) => ShowPrepare(false);
			}
		}

		private void AddReadingReference()
		{
			// Any language other than en or ja falls back to the Chinese text.
			string reference = language switch
			{
				"en" => "Hello, welcome to Echo. Today I want to work well with my friends and express my ideas clearly.",
				"ja" => "こんにちは、回音石へようこそ。今日も友達と協力して、自分の考えをはっきり伝えたいです。",
				_ => "你好，欢迎来到回音石。今天和朋友一起游戏，我们先商量路线，遇到变化及时提醒，互相配合。输赢都别着急，清楚地表达想法，享受一起玩的过程。"
			};
			TextBlock text = Text(reference, 14);
			text.Name = "RecordingReferenceText";
			text.Margin = new Thickness(0);
			Body.Children.Add(new Border { Background = Brush("HomeField"), Padding = new Thickness(20), CornerRadius = new CornerRadius(12), Child = text, Margin = new Thickness(0, 0, 0, 18) });
		}

		private async Task PickFileAsync()
		{
			// RequireOwnerAsync is awaited first so the file dialog is only shown once it
			// completes.
			await RequireOwnerAsync();
			OpenFileDialog dialog = new() { Title = "选择音频文件", Filter = "音频文件|*.wav;*.mp3;*.m4a", CheckFileExists = true, Multiselect = false };
			if (dialog.ShowDialog(this) is true) await LoadFileAsync(dialog.FileName);
		}

		internal async Task LoadFileAsync(string path)
		{
			(PersonalVoiceAudioInfo info, float[] newPeaks) = await Task.Run(() => (PersonalVoiceAudioInput.Inspect(path), PersonalVoiceSampleEditor.FilePeaks(path)), Lifetime.Token);
			if (Lifetime.IsCancellationRequested) return;
			if (recording != null) CryptographicOperations.ZeroMemory(recording);
			// The default range starts at 0 and is capped at 20 seconds. A 45 s file gets 0–20,
			// while a 3 s file gets 0–3, which stays invalid until the user changes it.
			recording = null; sourceFile = path; sourceName = Path.GetFileName(path); seconds = info.Seconds; peaks = newPeaks; start = 0; end = Math.Min(20, seconds);
			ShowClip();
		}

		private async Task RecordAsync()
		{
			await RequireOwnerAsync();
			Reset("recording", "正在录音", 0);
			TextBlock elapsed = Text("00:00 / 00:20", 21, true); elapsed.TextAlignment = TextAlignment.Center;
			Body.Children.Add(elapsed); Body.Children.Add(Text("用平时说话的声音继续读，不需要刻意模仿。", 14, false, true));
			AddReadingReference();
			// Fresh token sources are made for each recording; the finally block disposes them and
			// clears the fields.
			recordingCancellation = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token); finishRecording = new();
			Body.Children.Add(Button("结束录音", () => { finishRecording.Cancel(); return Task.CompletedTask; }, name: "FinishRecording"));
			Body.Children.Add(Button("取消并丢弃", () => { recordingCancellation.Cancel(); return Task.CompletedTask; }, false, "CancelRecording"));
			string device = Translator.Setting.MicrophoneDeviceId;
			try
			{
				byte[] wave = await capture(device, new Progress<double>(value => elapsed.Text = Time(value) + " / 00:20"), recordingCancellation.Token, finishRecording.Token);
				// If the window closed while capturing, the new audio is wiped and dropped.
				if (Lifetime.IsCancellationRequested) { CryptographicOperations.ZeroMemory(wave); return; }
				if (recording != null) CryptographicOperations.ZeroMemory(recording);
				recording = wave; sourceFile = null; sourceName = "刚录制的样本";
				// Treats the first 44 bytes as a header and 48000 bytes as one second. For
				// example, 960044 bytes gives (960044 − 44) / 48000 = 20 s.
				seconds = (wave.Length - 44) / 48000.0;
				peaks = PersonalVoiceSampleEditor.RecordedPeaks(wave);
				start = 0; end = seconds; ShowClip();
			}
			catch (OperationCanceledException) when (!Lifetime.IsCancellationRequested) { ShowPrepare(false); }
			catch (Exception error) when (!Lifetime.IsCancellationRequested) { ShowPrepare(false); ShowError(error); }
			finally { recordingCancellation.Dispose(); finishRecording.Dispose(); recordingCancellation = finishRecording = null; }
		}

		/// <summary>
		/// Step 1 page. Every control reads and writes the shared start and end fields, and the
		/// final UpdateRange call syncs them and sets which buttons are enabled.
		/// </summary>
		internal void ShowClip()
		{
			Reset("clip", "检查并试听样本", 1);
			Body.Children.Add(Text($"{sourceName} · {seconds:0.#} 秒", 12, false, true));
			waveform = new PersonalVoiceWaveform(peaks, seconds, start, end) { Height = 104, Margin = new Thickness(0, 6, 0, 12) };
			waveform.RangeChanged += (left, right) => { start = left; end = right; UpdateRange(); };
			Body.Children.Add(waveform);
			Grid times = new(); times.ColumnDefinitions.Add(new()); times.ColumnDefinitions.Add(new()); times.ColumnDefinitions.Add(new());
			TextBlock timeStart = Text("00:00", 12, false, true); selectionText = Text("", 12, false, true); selectionText.TextAlignment = TextAlignment.Center;
			TextBlock timeEnd = Text(TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss", CultureInfo.InvariantCulture), 12, false, true); timeEnd.TextAlignment = TextAlignment.Right;
			Grid.SetColumn(selectionText, 1); Grid.SetColumn(timeEnd, 2); times.Children.Add(timeStart); times.Children.Add(selectionText); times.Children.Add(timeEnd);
			Body.Children.Add(times);
			Grid range = new(); range.ColumnDefinitions.Add(new()); range.ColumnDefinitions.Add(new());
			StackPanel startStack = new() { Margin = new Thickness(0, 0, 8, 0) }, endStack = new() { Margin = new Thickness(8, 0, 0, 0) };
			startStack.Children.Add(Text("开始时间", 12, true)); endStack.Children.Add(Text("结束时间", 12, true));
			startInput = Input(Time(start), "ClipStart"); endInput = Input(Time(end), "ClipEnd"); startStack.Children.Add(startInput); endStack.Children.Add(endInput);
			startSlider = new Slider { Minimum = 0, Maximum = seconds, Value = start, SmallChange = .1, LargeChange = 1, Name = "ClipStartSlider" };
			endSlider = new Slider { Minimum = 0, Maximum = seconds, Value = end, SmallChange = .1, LargeChange = 1, Name = "ClipEndSlider" };
			AutomationProperties.SetName(startSlider, "片段开始秒数"); AutomationProperties.SetName(endSlider, "片段结束秒数");
			Grid.SetColumn(endStack, 1); range.Children.Add(startStack); range.Children.Add(endStack);
			Body.Children.Add(range);
			startInput.TextChanged += (_, _) => ReadRange(); endInput.TextChanged += (_, _) => ReadRange();
			startSlider.ValueChanged += (_, _) => { if (!updatingRange) { start = startSlider.Value; UpdateRange(); } };
			endSlider.ValueChanged += (_, _) => { if (!updatingRange) { end = endSlider.Value; UpdateRange(); } };
			Body.Children.Add(Text("请选择 5–20 秒清晰、连续的说话内容。可拖动边界，也可输入时间。", 12, false, true));
			samplePreview = Button("试听所选片段", async () => {
				// The button toggles: a click while a preview is playing only cancels it.
				if (Playback is { IsCancellationRequested: false }) { Playback.Cancel(); return; }
				using CancellationTokenSource preview = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
				Playback = preview; samplePreview.Content = "停止试听";
				byte[]? wave = null;
				try
				{
					wave = await SelectAsync();
					preview.Token.ThrowIfCancellationRequested();
					await SamplePlayer.PlayAsync(new TtsAudioResult(wave, "audio/wav", "本机样本试听", "", "", "", "", TimeSpan.Zero, "", default(ModelTokenUsage), null),
						Translator.Setting.TtsOutputDeviceId, (float)Translator.Setting.TtsVolume, preview.Token);
				}
				finally
				{
					if (wave != null) CryptographicOperations.ZeroMemory(wave);
					// Resets the label only if no newer preview has replaced this one in Playback.
					if (ReferenceEquals(Playback, preview)) { Playback = null; samplePreview.Content = $"试听所选 {end - start:0.#} 秒"; }
				}
			}, false, "PreviewSample", false);
			Body.Children.Add(samplePreview);
			// Returns to the upload tab if the audio came from a file, or the record tab
			// otherwise.
			Button back = Button("返回", () => { ShowPrepare(sourceFile != null); return Task.CompletedTask; }, false);
			clipNext = Button("使用这个片段", async () => {
				byte[] wave = await SelectAsync();
				// A clip cut after the window closed is wiped rather than stored.
				if (Lifetime.IsCancellationRequested) { CryptographicOperations.ZeroMemory(wave); return; }
				if (selected != null) CryptographicOperations.ZeroMemory(selected);
				selected = wave; ShowNaming();
			}, name: "UseClip");
			Footer(back, clipNext);
			UpdateRange();
		}

		/// <summary>
		/// Negative values show as zero; for example, 75.3 s becomes "01:15.3".
		/// </summary>
		private static string Time(double value) => TimeSpan.FromSeconds(Math.Max(0, value)).ToString(@"mm\:ss\.f", CultureInfo.InvariantCulture);
		/// <summary>
		/// Accepts plain seconds such as "12.5" or minute forms such as "1:05.5" (65.5 s). Leading
		/// signs are not allowed, so "-3" fails both parses.
		/// </summary>
		private static bool ParseTime(string value, out double seconds)
		{
			if (double.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out seconds))
				return double.IsFinite(seconds);
			if (TimeSpan.TryParseExact(value, [@"m\:ss", @"mm\:ss", @"m\:ss\.f", @"mm\:ss\.f"], CultureInfo.InvariantCulture, out TimeSpan time))
			{
				seconds = time.TotalSeconds;
				return true;
			}
			// A failed parse yields -1, which makes ValidRange false and disables the next and
			// preview buttons.
			seconds = -1;
			return false;
		}
		/// <summary>
		/// The range must lie inside the source, with a 1 ms tolerance at the end, and be 5 to 20
		/// seconds long. For example, 2–8 s (6 s) passes, and 0–4.9 s fails.
		/// </summary>
		private bool ValidRange => start >= 0 && end <= seconds + .001 && end - start >= 5 && end - start <= 20;
		private void ReadRange()
		{
			if (updatingRange || startInput == null || endInput == null) return;
			// Passes false so the text the user is typing is not rewritten under the caret.
			ParseTime(startInput.Text, out start); ParseTime(endInput.Text, out end); UpdateRange(false);
		}
		private void UpdateRange(bool writeInputs = true)
		{
			updatingRange = true;
			try
			{
				if (writeInputs && startInput != null) startInput.Text = Time(start);
				if (writeInputs && endInput != null) endInput.Text = Time(end);
				// Only the slider values are clamped; start and end keep any out-of-range values
				// so ValidRange can reject them.
				if (startSlider != null) startSlider.Value = Math.Clamp(start, 0, seconds);
				if (endSlider != null) endSlider.Value = Math.Clamp(end, 0, seconds);
				waveform?.SetRange(start, end);
				if (clipNext != null) clipNext.IsEnabled = ValidRange;
				if (selectionText != null) selectionText.Text = ValidRange ? $"已选 {end - start:0.#} 秒" : "请选择 5–20 秒";
				if (samplePreview != null) { samplePreview.Content = ValidRange ? $"试听所选 {end - start:0.#} 秒" : "试听所选片段"; samplePreview.IsEnabled = ValidRange; }
				// Any change to the range stops a preview that would now play stale audio.
				Playback?.Cancel();
			}
			finally { updatingRange = false; }
		}
		private Task<byte[]> SelectAsync()
		{
			// Throws before any work starts; callers reach this only through buttons that
			// UpdateRange enables only for a valid range.
			if (!ValidRange) throw new InvalidDataException("请选择有效的 5–20 秒片段。");
			// The recording path passes start and end, while the file path passes start and a
			// duration of end − start.
			return Task.Run(() => sourceFile == null ? PersonalVoiceSampleEditor.SelectRecorded(recording ?? [], start, end)
				: PersonalVoiceAudioInput.Select(sourceFile!, start, end - start), Lifetime.Token);
		}

		internal void ShowNaming()
		{
			Reset("name", "给音色起个名字", 2);
			Body.Children.Add(Text("音色名称", 12, true));
			TextBox name = Input("我的声音", "PersonalVoiceName");
			Body.Children.Add(name);
			TextBlock count = Text("", 12, false, true);
			Body.Children.Add(count);
			CheckBox consent = new() { Name = "VoiceOwnerConsent", Content = Text("这是本人声音，或我已获得明确授权。", 14), Margin = new Thickness(0, 8, 0, 12) };
			Body.Children.Add(consent);
			Body.Children.Add(Text("样本用于创建音色，以及同一服务范围内后续的模型适配。", 12, false, true));
			Body.Children.Add(Text($"免费保留 {Client.Catalog.MaximumVoices} 个音色，每天最多提交 {Client.Catalog.DailySubmissions} 次。正常语音使用沿用现有计费规则。", 12, false, true));
			Button submit = Button("开始创建", () => SubmitAsync(name.Text.Trim(), consent.IsChecked == true), name: "SubmitPersonalVoice");
			Footer(Button("返回", () => { ShowClip(); return Task.CompletedTask; }, false), submit);
			void refresh()
			{
				// Counts text elements rather than UTF-16 code units, so a base letter with
				// combining marks counts as one of the 20 allowed.
				int characters = StringInfo.ParseCombiningCharacters(name.Text.Trim()).Length;
				count.Text = $"{characters} / 20 个字符";
				// Submission needs 1–20 characters after trimming and a ticked consent box.
				submit.IsEnabled = characters is >= 1 and <= 20 && consent.IsChecked == true;
			}
			name.TextChanged += (_, _) => refresh(); consent.Checked += (_, _) => refresh(); consent.Unchecked += (_, _) => refresh(); refresh();
		}

		private async Task SubmitAsync(string name, bool consent)
		{
			await RequireOwnerAsync();
			if (selected == null) throw new InvalidDataException("请先选取并检查短样本。");
			// Sends a copy so the finally block can wipe it without losing `selected`.
			byte[]? wave = selected.ToArray();
			Reset("creating", "正在创建我的音色");
			Body.Children.Add(Text("正在提交你选定的短样本。可返回音色库查看状态。"));
			Body.Children.Add(Button("返回音色库", () => { Close(); return Task.CompletedTask; }, false));
			try
			{
				// Without a migration id this creates a named voice; otherwise it re-records the
				// existing migration, with no name sent.
				if (migrationId == null)
				{
					await Client.CreateAsync(wave, name, language, consent, Lifetime.Token, OwnerAccount);
				}
				else await Client.ReRecordForMigrationAsync(migrationId, wave, language, consent, Lifetime.Token, OwnerAccount);
				if (!Lifetime.IsCancellationRequested)
				{
					Reset("submitted", "样本已提交");
					Body.Children.Add(Text("创建结果会在音色库中更新，完成后可试听再决定使用。"));
					Body.Children.Add(Button("返回音色库", () => { Close(); return Task.CompletedTask; }));
				}
			}
			catch (Exception error) when (!Lifetime.IsCancellationRequested)
			{
				// Reached when the request failed while the window was still open. The request may
				// have been accepted anyway, so the page offers to resume or cancel the pending
				// task instead of resubmitting.
				Reset("uncertain", "创建结果待确认");
				ShowError(error);
				Body.Children.Add(Text("若请求已被接收，会继续原任务。不会因为再次点击而重新创建。"));
				Body.Children.Add(Button("继续查询原任务", async () => { await RequireOwnerAsync(); await Client.ResumeCreationAsync(Lifetime.Token); Close(); }));
				Body.Children.Add(Button("取消这次创建", async () => { await RequireOwnerAsync(); await Client.CancelCreationAsync(Lifetime.Token); Close(); }, false));
				Body.Children.Add(Button("返回音色库", () => { Close(); return Task.CompletedTask; }, false));
			}
			finally { CryptographicOperations.ZeroMemory(wave); }
		}
	}
}
