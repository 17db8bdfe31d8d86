/*
 * Provides two WPF pieces for personal-voice dialogs: a waveform control that lets the user drag a
 * start and end range over audio peaks, and a borderless modal base window that builds its frame
 * and helper controls in code. The waveform keeps its range in seconds, maps pointer x to seconds
 * through its width, and reports each drag through RangeChanged rounded to 0.1 s. Derived dialogs
 * fill Body with the Text, Input, LanguagePicker, Pair and Footer helpers, and buttons run async
 * actions whose failures appear in ErrorText. One Lifetime token, cancelled on close, stops button
 * re-enabling, error display and sample playback. The dialog is tied to the account present at
 * construction and closes when that account changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.presentation;
using LiveCaptionsTranslator.tts;

namespace LiveCaptionsTranslator;

/// <summary>
/// Draws one rounded bar per peak, shades the selected band, and draws a 3 px line at each handle.
/// </summary>
internal sealed class PersonalVoiceWaveform : FrameworkElement
{
    /// <summary>
    /// Each value is doubled and capped at 1 to give the bar height fraction.
    /// </summary>
    readonly float[] peaks;
    /// <summary>
    /// Zero or less leaves only the background drawn and ignores mouse presses.
    /// </summary>
    readonly double seconds;
    double start;
    double end;
    /// <summary>
    /// Set on mouse down to say which handle the current drag moves.
    /// </summary>
    bool moveStart;
    internal event Action<double,double>? RangeChanged;
    public PersonalVoiceWaveform(float[] peaks, double seconds, double start, double end)
    { this.peaks=peaks; this.seconds=seconds; this.start=start; this.end=end; }
    /// <summary>
    /// Only stores and redraws: it neither clamps the values nor raises RangeChanged.
    /// </summary>
    internal void SetRange(double left,double right)
    { start=left; end=right; InvalidateVisual(); }
    protected override void OnRender(DrawingContext drawing)
    {
        var field=(Brush)FindResource("HomeField"); var accent=(Brush)FindResource("HomeGraphite");
        // The background is drawn before the early return, so an empty or zero-length control
        // still shows its field.
        drawing.DrawRoundedRectangle(field,null,new Rect(RenderSize),12,12);
        if(seconds<=0||ActualWidth<=0)return;
        // Seconds become pixels: start 3 s of 12 s on a 480 px control gives lt = 120.
        double lt=Math.Clamp(start/seconds,0,1)*ActualWidth,rt=Math.Clamp(end/seconds,0,1)*ActualWidth;
        if(rt>=lt)drawing.DrawRectangle(new SolidColorBrush(Color.FromArgb(30,32,32,30)),null,new Rect(lt,0,rt-lt,ActualHeight));
        for(int i=0;i<peaks.Length;i++)
        {
            // A peak of 0.3 on a 100 px control gives min(1, 0.6) × 76 = 45.6 px, with a 2 px
            // floor; x is the bar's left edge, and only that edge is tested against the band.
            double h=Math.Max(2,Math.Min(1,peaks[i]*2)*(ActualHeight-24));double x=i*ActualWidth/peaks.Length;
            // Bars leave a 2 px gap but never shrink below 1 px wide.
            drawing.DrawRoundedRectangle(x>=lt&&x<=rt?accent:(Brush)FindResource("HomeSubtle"),null,new Rect(x,(ActualHeight-h)/2,Math.Max(1,ActualWidth/peaks.Length-2),h),1,1);
        }
        drawing.DrawLine(new Pen(accent,3),new Point(lt,0),new Point(lt,ActualHeight)); drawing.DrawLine(new Pen(accent,3),new Point(rt,0),new Point(rt,ActualHeight));
    }
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if(seconds<=0||ActualWidth<=0)return;
        double pos=e.GetPosition(this).X/ActualWidth*seconds;
        // The nearer handle is chosen, with a tie going to start; capturing the mouse keeps the
        // drag updating outside the control.
        moveStart=Math.Abs(pos-start)<=Math.Abs(pos-end); CaptureMouse(); Move(e.GetPosition(this).X); e.Handled=true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    { if(IsMouseCaptured)Move(e.GetPosition(this).X); }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    { if(IsMouseCaptured){ReleaseMouseCapture(); e.Handled=true;} }
    void Move(double x)
    {
        // Holds a 5 s minimum span: with end at 20 s, dragging start to 18 s gives min(18, 15) =
        // 15. The fields change without a redraw here, so the drawn range updates through SetRange
        // or a later render.
        double value=Math.Clamp(x/ActualWidth*seconds,0,seconds);
        if(moveStart)start=Math.Min(value,Math.Max(0,end-5));else end=Math.Max(value,Math.Min(seconds,start+5));
        RangeChanged?.Invoke(Math.Round(start,1),Math.Round(end,1));
    }
}

/// <summary>
/// Base modal for personal-voice steps, with a rounded panel, a close button, a scrolling Body and
/// a polite error line.
/// </summary>
internal class PersonalVoiceDialog : Window
{
    protected readonly StackPanel Body=new();
    protected readonly TextBlock ErrorText;
    protected readonly PersonalVoiceClient Client;
    /// <summary>
    /// Cancelled on Closed; it is also the parent of each playback token.
    /// </summary>
    protected readonly CancellationTokenSource Lifetime=new();
    protected readonly WasapiTtsPlaybackBackend SamplePlayer=new();
    /// <summary>
    /// Account id when the dialog was built, or 0 when there was none.
    /// </summary>
    protected readonly long OwnerAccount;
    protected readonly TextBlock Heading;
    /// <summary>
    /// Replaced on every PlayAsync so that only the newest sample keeps playing.
    /// </summary>
    protected System.Threading.CancellationTokenSource? Playback;
    internal PersonalVoiceDialog(PersonalVoiceClient client,string title)
    {
        Client=client;
        OwnerAccount=client.AccountId??0;
        Title=title; Width=560; SizeToContent=SizeToContent.Height; WindowStyle=WindowStyle.None; AllowsTransparency=true; Background=Brushes.Transparent; ResizeMode=ResizeMode.NoResize; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // Both dictionaries must be merged before the FindResource calls below, which throw on a
        // missing key.
        Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("/GameVoiceCN;component/src/presentation/Beta13VoiceHistoryStyles.xaml",UriKind.Relative)});
        Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("/GameVoiceCN;component/src/presentation/PrototypeModalStyles.xaml",UriKind.Relative)});
        FontFamily=(FontFamily)FindResource("HomeUiFont");
        Foreground=Brush("HomeText");
        var panel=new Border{CornerRadius=new CornerRadius(20),Background=Brush("HomeBackground"),Padding=new Thickness(28)};
        var stack=new StackPanel();
        var heading=new DockPanel{Margin=new Thickness(0,0,0,20)};
        // Returns a completed task so the close action fits the async Button helper.
        var close=Button("关闭", ()=>{Close();return Task.CompletedTask;}, name:"ClosePersonalDialog");
        close.Width=52; close.Height=28; close.Padding=new Thickness(4,0,4,0);
        DockPanel.SetDock(close,Dock.Right); heading.Children.Add(close);
        Heading=Text(title,21,true);
        Heading.VerticalAlignment=VerticalAlignment.Center; heading.Children.Add(Heading); stack.Children.Add(heading);
        // Polite live setting lets screen readers announce errors without interrupting.
        ErrorText=Text("",12); ErrorText.Visibility=Visibility.Collapsed; ErrorText.Margin=new Thickness(0,14,0,0); AutomationProperties.SetLiveSetting(ErrorText,AutomationLiveSetting.Polite);
        stack.Children.Add(Body); stack.Children.Add(ErrorText);
        panel.Child=new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled}; Content=panel;
        Loaded += (_,_) => {
            var owner=Owner; var ownerBounds=owner is null ? SystemParameters.WorkArea : new Rect(owner.Left,owner.Top,owner.ActualWidth,owner.ActualHeight);
            // Fits the dialog to its owner or the work area: a 500 px wide owner gives MaxWidth
            // 468 and Width 468, with floors of 280 and 240.
            MaxWidth=Math.Max(280,ownerBounds.Width-32); MaxHeight=Math.Max(240,Math.Min(SystemParameters.WorkArea.Height-32,ownerBounds.Height-32)); Width=Math.Min(560,MaxWidth);
        };
        PreviewKeyDown +=(_, e) =>
        {
            if (e.Key!=Key.Escape)
                return;
            // Escape inside an open combo box drop-down only closes the drop-down, not the dialog.
            if ((e.OriginalSource is ComboBox combo && combo.IsDropDownOpen) || (e.OriginalSource is ComboBoxItem entry && ItemsControl.ItemsControlFromItemContainer(entry) is ComboBox parent && parent.IsDropDownOpen))
                return;
            Close(); e.Handled=true;
        };
        Client.Changed+=ClientChanged;
        // Closing unhooks the account listener, cancels all work and playback, and stops the
        // player without awaiting it.
        Closed+=(_,_)=>{Client.Changed-=ClientChanged;Lifetime.Cancel();Playback?.Cancel();_=SamplePlayer.StopAsync(default);};
    }
    void ClientChanged()
    {
        // Close is queued on the dialog's dispatcher, since the event may come from elsewhere.
        if(Client.AccountId!=OwnerAccount)
            _=Dispatcher.InvokeAsync(Close);
    }
    protected Brush Brush(string key)=>(Brush)FindResource(key);
    /// <summary>
    /// Line height is 1.5 × size, and every text gets a 14 px bottom margin.
    /// </summary>
    protected TextBlock Text(string value,double size=14,bool bold=false,bool secondary=false)=>new() {Text=value,FontSize=size,FontWeight=bold?FontWeights.Bold:FontWeights.Normal,Foreground=Brush(secondary?"HomeMuted":"HomeText"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,14),LineHeight=size*1.5};
    protected Button Button(string title,Func<Task> action,bool primary=false,string? name=null,bool disableWhileRunning=true)
    {
        var item=new Button {Content=title,Style=(Style)FindResource("VoiceHistoryButton"),Height=40,Margin=new Thickness(0,0,0,12),HorizontalContentAlignment=HorizontalAlignment.Center}; if(name is not null)item.Name=name; item.Background=Brush("HomeField"); item.BorderThickness=new Thickness(0); item.FontWeight=FontWeights.Bold;AutomationProperties.SetName(item,title);
        if(primary){item.Background=Brush("HomeGraphite");item.Foreground=Brushes.White;item.FontWeight=FontWeights.Bold;}
        item.Click+=async(_,_)=>
        {
            // The enabled check stops a second click from starting the action again while it runs.
            if(!item.IsEnabled)return;
            if(disableWhileRunning)item.IsEnabled=false;ErrorText.Visibility=Visibility.Collapsed;
            // Cancellations stay silent and other exceptions show in ErrorText; once the dialog is
            // closing the button stays disabled.
            try{await action();}catch(OperationCanceledException){}catch(Exception ex){ShowError(ex);}finally{if(!Lifetime.IsCancellationRequested&disableWhileRunning)item.IsEnabled=true;}
        };
        return item;
    }
    protected TextBox Input(string value,string name)
    {
        var input=new TextBox {Text=value,Name=name,Style=(Style)FindResource("LibraryInput"),Height=48,FontSize=14,Margin=new Thickness(0,0,0,16)};
        AutomationProperties.SetName(input,name); return input;
    }
    /// <summary>
    /// Adds a bold label and the picker to Body itself and returns the picker with its first
    /// language selected.
    /// </summary>
    protected ComboBox LanguagePicker(string name, string label="样本语言")
    {
        Body.Children.Add(Text(label,12,true));
        var picker=new ComboBox {Name=name,Style=(Style)FindResource("HomeComboBox"),Background=Brushes.White,BorderBrush=Brush("HomeBorder"),Height=48,Margin=new Thickness(0,0,0,16),FontSize=14,ItemsSource=new[]{"中文","英语","日语"},SelectedIndex=0 };
        AutomationProperties.SetName(picker,label); Body.Children.Add(picker); return picker;
    }
    protected void Footer(Button back,Button primary)
    {
        var row=new Grid();row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(112)});row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(168)});
        // Primary is the default button, so Enter runs it.
        back.Margin=new Thickness(0);primary.Margin=new Thickness(0);primary.IsDefault=true;Grid.SetColumn(primary,2);row.Children.Add(back);row.Children.Add(primary);
        row.SizeChanged += (_,e)=>
        {
            // Below 320 px, the fixed 112/168 columns become two equal star columns with a 12 px
            // gap.
            bool compact=e.NewSize.Width<320;
            row.ColumnDefinitions[0].Width=compact?new GridLength(1,GridUnitType.Star):new GridLength(112);
            row.ColumnDefinitions[1].Width=compact?new GridLength(12):new GridLength(1,GridUnitType.Star);
            row.ColumnDefinitions[2].Width=compact?new GridLength(1,GridUnitType.Star):new GridLength(168);
        };
        Body.Children.Add(new Border {BorderBrush=Brush("HomeBorder"),BorderThickness=new Thickness(0,1,0,0),Margin=new Thickness(0,8,0,0),Padding=new Thickness(0,16,0,0),Child=row });
    }
    protected void Pair(Button left,Button right)
    {
        // Two equal columns with 6 px on each side of the split.
        var row=new Grid(); row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition());left.Margin=new Thickness(0,0,6,12);right.Margin=new Thickness(6,0,0,12);Grid.SetColumn(right,1);row.Children.Add(left);row.Children.Add(right);Body.Children.Add(row);
    }
    protected void ShowError(Exception error)
    {
        // Errors that arrive after the dialog closes are dropped.
        if(Lifetime.IsCancellationRequested)return;
        ErrorText.Text=ClientSafePresentation.Error(error.Message);ErrorText.Visibility=Visibility.Visible;
    }
    protected async Task RequireOwnerAsync()
    {
        // Refreshes before comparing, so a switch made elsewhere is seen; the thrown cancellation
        // is swallowed silently by the Button helper.
        await Client.RefreshAsync(Lifetime.Token);
        if(OwnerAccount==0||Client.AccountId!=OwnerAccount){Close();throw new OperationCanceledException("账号已切换。");}
    }
    protected async Task PlayAsync(byte[] wave)
    {
        Playback?.Cancel();
        // The linked token stops playback when the dialog closes as well as when a newer sample
        // starts.
        Playback=CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);
        // Output device and volume come from the current settings on each call.
        await SamplePlayer.PlayAsync(new TtsAudioResult(wave,"audio/wav","本机样本试听","","","","",TimeSpan.Zero,"",default(ModelTokenUsage),null),Translator.Setting.TtsOutputDeviceId,(float)Translator.Setting.TtsVolume,Playback.Token);
    }
}
