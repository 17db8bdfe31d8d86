/*
 * A dialog for one personal voice that rebuilds its body for each mode: manage, rename, export or
 * import of a password-protected sample backup, delete, and preview or confirm of a candidate
 * model. ShowMode sets Mode, clears the body and hides the error text, then one builder fills in
 * the heading, controls and footer. Every action that touches the client first awaits
 * RequireOwnerAsync, so a throw there stops the action before any client call. The calls use
 * Lifetime.Token. The preview cancellation source is kept in the shared Playback field so that a
 * new preview, or the stop button, can cancel the one before it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;
using Microsoft.Win32;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace LiveCaptionsTranslator;

/// <summary>
/// Manage / rename / backup / import / delete a single voice.
/// </summary>
internal sealed class PersonalVoiceManageWindow : PersonalVoiceDialog
{
    private readonly PersonalVoiceItem voice;
    internal string Mode { get; private set; } = "manage";

    /// <summary>
    /// The mode passed here picks the first view shown. Any value not listed in ShowMode shows the
    /// manage view.
    /// </summary>
    internal PersonalVoiceManageWindow(PersonalVoiceClient client, PersonalVoiceItem voice, string mode = "manage") : base(client, "管理我的音色")
    {
        this.voice = voice;
        ShowMode(mode);
    }

    /// <summary>
    /// Later calls reuse this window: the manage view's buttons call it again with "rename" or
    /// "delete" instead of opening a new dialog.
    /// </summary>
    internal void ShowMode(string mode)
    {
        Mode = mode;
        Body.Children.Clear();
        ErrorText.Visibility = Visibility.Collapsed;
        switch (mode)
        {
            case "rename": Rename(); break;
            case "export": Backup(false); break;
            case "import": Backup(true); break;
            case "delete": Delete(); break;
            case "candidate": Candidate(); break;
            default:
                Heading.Text = "管理我的音色";
                Body.Children.Add(Text(voice.Name, 16, true));
                Body.Children.Add(Button("修改名称", () => { ShowMode("rename"); return Task.CompletedTask; }, name: "RenamePersonalVoice"));
                Body.Children.Add(Button("删除这个音色", () => { ShowMode("delete"); return Task.CompletedTask; }, name: "DeletePersonalVoice"));
                break;
        }
    }

    private void Rename()
    {
        Heading.Text = "修改音色名称";
        Body.Children.Add(Text("新名称", 12, true));
        var input = Input(voice.Name, "RenameVoiceInput");
        Body.Children.Add(input);
        var length = Text("", 12, false, true);
        Body.Children.Add(length);
        Body.Children.Add(Text("改名不会重新创建音色。", 12, false, true));
        var save = Button("保存名称", async () =>
        {
            await RequireOwnerAsync();
            await Client.RenameAsync(voice.Id, input.Text.Trim(), Lifetime.Token);
            Close();
        }, true, "SaveVoiceName");
        // The count is taken from the trimmed text in text elements, not UTF-16 units. A base
        // letter plus a combining mark counts as one, and "  ab " counts as 2. Save is enabled
        // only for 1 to 20 elements, so a blank name cannot be saved.
        void Validate()
        {
            int count = System.Globalization.StringInfo.ParseCombiningCharacters(input.Text.Trim()).Length;
            length.Text = $"{count} / 20 个字符";
            save.IsEnabled = count is >= 1 and <= 20;
        }
        input.TextChanged += (_, _) => Validate();
        Footer(Button("取消", () => { Close(); return Task.CompletedTask; }), save);
        // Validate runs once here so the counter and the Save button match the initial name before
        // any typing.
        Validate();
    }

    private void Backup(bool importing)
    {
        Heading.Text = importing ? "导入短样本备份" : "导出短样本备份";
        Body.Children.Add(Text(importing ? "选择此前导出的备份，并输入备份密码。" : "设置一个 10–256 个字符的备份密码。换电脑时用同一账号和密码导入。"));
        // Both button handlers below capture this local. Confirm reads whatever the chooser last
        // stored, and null means no file has been picked yet.
        string? backupPath = null;
        if (importing)
        {
            var fileName = Text("尚未选择备份", 12, false, true);
            var choose = Button("选择备份文件", async () =>
            {
                await RequireOwnerAsync();
                var file = new OpenFileDialog { Title = "导入短样本备份", Filter = "回音石音色备份|*.echovoice", CheckFileExists = true };
                if (file.ShowDialog(this) == true)
                {
                    // Files over 2,000,000 bytes are refused at selection time. Confirm checks the
                    // size again because it reads the file later from disk.
                    if (new FileInfo(file.FileName).Length > 2_000_000) throw new InvalidDataException("备份文件过大或格式无效。");
                    backupPath = file.FileName;
                    fileName.Text = Path.GetFileName(backupPath);
                }
            }, false, "ChooseVoiceBackup");
            choose.Width = 192; choose.HorizontalAlignment = HorizontalAlignment.Left;
            Body.Children.Add(choose);
            Body.Children.Add(fileName);
        }
        Body.Children.Add(Text("备份密码", 12, true));
        var password = Password("BackupPassword");
        Body.Children.Add(password);
        PasswordBox? repeated = null;
        if (!importing)
        {
            Body.Children.Add(Text("再次输入密码", 12, true));
            repeated = Password("RepeatBackupPassword");
            Body.Children.Add(repeated);
        }
        var confirm = Button(importing ? "导入样本" : "选择保存位置", async () =>
        {
            await RequireOwnerAsync();
            // This limit counts UTF-16 code units, not text elements as the rename check does. The
            // password boxes also cap input at 256.
            int count = password.Password.Length;
            if (count is < 10 or > 256) throw new InvalidDataException("备份密码需要 10–256 个字符。");
            if (importing)
            {
                if (backupPath is null) throw new InvalidDataException("请先选择备份文件。");
                if (new FileInfo(backupPath).Length > 2_000_000) throw new InvalidDataException("备份文件过大或格式无效。");
                // The whole backup is read into memory only after both size checks have passed.
                // The finally below zeroes the buffer whether the import or the sync succeeds or
                // throws.
                var document = await File.ReadAllBytesAsync(backupPath, Lifetime.Token);
                try
                {
                    // Ownership is checked again after the asynchronous file read, just before the
                    // import is sent.
                    await RequireOwnerAsync();
                    await Client.ImportBackupAsync(voice.Id, document, password.Password, Lifetime.Token);
                    await Client.SynchronizeAsync(Lifetime.Token);
                }
                finally { CryptographicOperations.ZeroMemory(document); }
            }
            else
            {
                // In export mode repeated was always created above, so it is non-null here.
                if (repeated!.Password != password.Password) throw new InvalidDataException("两次密码不一致，请重新输入。");
                var file = new SaveFileDialog { Title = "保存音色备份", Filter = "回音石音色备份|*.echovoice", FileName = "回音石音色备份.echovoice", AddExtension = true, DefaultExt = ".echovoice" };
                // If the save dialog is cancelled, the handler returns. The form and the typed
                // passwords stay in place so the user can try again.
                if (file.ShowDialog(this) == true)
                {
                    // The exported bytes are zeroed after writing, even when the write fails.
                    var document = await Client.ExportBackupAsync(voice.Id, password.Password, Lifetime.Token);
                    try { await File.WriteAllBytesAsync(file.FileName, document, Lifetime.Token); }
                    finally { CryptographicOperations.ZeroMemory(document); }
                }
                else return;
            }
            // This is reached only after a successful import or a saved export. The passwords are
            // cleared, and the form is replaced by a completion message with a single Done button.
            password.Clear(); repeated?.Clear();
            Heading.Text = importing ? "备份已导入" : "备份已保存";
            Body.Children.Clear();
            Body.Children.Add(Text(importing ? "短样本已在本机加密保存。需要适配新模型时会继续原任务。" : "请自行保管备份和密码。忘记密码后无法恢复备份。"));
            Body.Children.Add(Button("完成", () => { Close(); return Task.CompletedTask; }, true));
        }, true, "ConfirmVoiceBackup");
        Footer(Button("取消", () => { Close(); return Task.CompletedTask; }), confirm);
    }

    private PasswordBox Password(string name)
    {
        var box = new PasswordBox
        {
            Name = name, Style = (Style)FindResource("ModalPassword"), Height = 48, FontSize = 14,
            Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(0, 0, 0, 16), MaxLength = 256
        };
        // The automation name is set to the same string as the element name so UI automation can
        // find each password box.
        AutomationProperties.SetName(box, name);
        return box;
    }

    private void Delete()
    {
        Heading.Text = "删除这个音色？";
        Body.Children.Add(Text(voice.Name, 16, true));
        Body.Children.Add(Text("删除后将停用这个个人音色，并切换为当前语言的官方默认音色。应用管理的短样本会清理；你自行导出的备份仍由你保管。"));
        Body.Children.Add(Text("已生成的历史语音仍可手动重播。其他设备将在下次同步时清理。", 12, false, true));
        Footer(Button("取消", () => { Close(); return Task.CompletedTask; }), Button("确认删除", async () =>
        {
            await RequireOwnerAsync();
            await Client.DeleteAsync(voice.Id, Lifetime.Token);
            Close();
        }, true, "ConfirmVoiceDelete"));
    }

    private void Candidate()
    {
        Heading.Text = "试听新的适配版本";
        Body.Children.Add(Text("名字和选择关系保留。确认之前不会启用新版本，声音可能与原版本有所不同。"));
        var languages = LanguagePicker("CandidatePreviewLanguage", "试听语言");
        async Task Preview(bool candidate)
        {
            // A new preview cancels any earlier one. The linked source also cancels when
            // Lifetime.Token does.
            Playback?.Cancel();
            var source = CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
            Playback = source;
            try
            {
                await RequireOwnerAsync();
                // Index 1 maps to en and 2 to ja. Any other index, including -1 when nothing is
                // selected, falls back to zh.
                string language = languages.SelectedIndex switch { 1 => "en", 2 => "ja", _ => "zh" };
                // The expected model is captured before the request so that any change made while
                // the preview was loading can be detected afterwards.
                var expectedModel = (candidate ? voice.CandidateModel : voice.ActiveModel) ?? throw new InvalidOperationException("这个版本暂不可用。");
                var result = await Client.PreviewAsync(voice.Id, expectedModel, language, candidate, source.Token);
                await RequireOwnerAsync();
                var current = Client.Catalog.Items.SingleOrDefault(v => v.Id == voice.Id && !v.Deleted);
                // The current catalog is checked again after the await. If the voice was deleted,
                // or its active or candidate model no longer matches, the result is dropped
                // instead of played.
                if (current is null || (candidate ? current.CandidateModel : current.ActiveModel) != expectedModel) throw new InvalidOperationException("音色状态已更新，请重新打开试听。");
                // A stop pressed while the preview was loading prevents playback here.
                source.Token.ThrowIfCancellationRequested();
                await SamplePlayer.PlayAsync(result, Translator.Setting.TtsOutputDeviceId, (float)Translator.Setting.TtsVolume, source.Token);
            }
            finally
            {
                // Playback is cleared only if it still points to this preview's source. A newer
                // preview may already have replaced it, and that one must remain cancellable.
                if (ReferenceEquals(Playback, source)) Playback = null;
                source.Dispose();
            }
        }
        Pair(Button("试听原音色", () => Preview(false), name: "PreviewOriginalVoice"), Button("试听新版本", () => Preview(true), name: "PreviewCandidateVoice"));
        Body.Children.Add(Button("停止试听", () => { Playback?.Cancel(); return Task.CompletedTask; }));
        Body.Children.Add(Text("若原版本已不可用，可先使用官方音色。", 12, false, true));
        Footer(Button("稍后确认", () => { Close(); return Task.CompletedTask; }), Button("使用新版本", async () =>
        {
            await RequireOwnerAsync();
            // The revision is read from the item passed to the constructor, not re-read from the
            // catalog.
            await Client.ConfirmAsync(voice.Id, voice.Revision, Lifetime.Token);
            Close();
        }, true, "ConfirmCandidateVoice"));
    }
}
