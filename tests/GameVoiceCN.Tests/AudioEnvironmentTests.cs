using LiveCaptionsTranslator.audio;
using LiveCaptionsTranslator.models;

namespace GameVoiceCN.Tests;

/// <summary>
/// The audio setup guide as the guide window drives it, through the workflow's own port, and the
/// route checks and test signal it rests on. VoiceMeeter and Windows' endpoints are the host's.
/// </summary>
public sealed class AudioEnvironmentTests
{
    /// <summary>
    /// Does what the guide window's port does: endpoint preparation marks the driver endpoints
    /// ready, and configuring renders the configuring view and then the result the window shows.
    /// </summary>
    private sealed class GuidePort(VoiceMeeterEnvironmentResult configuration) : IAudioSetupGuideWorkflowPort
    {
        public VoiceMeeterEnvironmentState State { get; } = new();
        public bool RestartedAfterCheckpoint { get; init; }
        public bool HasSavedHeadset { get; init; }
        public bool HasSavedMicrophone { get; init; }
        public List<AudioSetupGuideView> Views { get; } = [];
        public int Configurations { get; private set; }

        public bool WasWindowsRestartedAfter(DateTimeOffset? checkpoint) => RestartedAfterCheckpoint;
        public void Persist(VoiceMeeterEnvironmentState state) { }
        public Task BindPhysicalDevicesAsync() => Task.CompletedTask;

        public Task<VoiceMeeterEnvironmentResult> PrepareDriverEndpointsAsync()
        {
            State.DriverEndpointsReady = true;
            return Task.FromResult(new VoiceMeeterEnvironmentResult(VoiceMeeterEnvironmentPhase.Mapping, "端点已就绪。"));
        }

        public Task ConfigureSelectedDevicesAsync()
        {
            Configurations++;
            Render(AudioSetupGuideStateMachine.Configuring("正在配置。"));
            Render(configuration.Success
                ? AudioSetupGuideStateMachine.Complete()
                : AudioSetupGuideStateMachine.ResolveConfigurationFailure(configuration).View);
            return Task.CompletedTask;
        }

        public void Render(AudioSetupGuideView view) => Views.Add(view);
        public AudioSetupGuideScreen[] Screens => Views.Select(view => view.Screen).ToArray();
    }

    private static readonly VoiceMeeterEnvironmentResult Healthy =
        new(VoiceMeeterEnvironmentPhase.Healthy, "音频环境正常。");

    /// <summary>The names of the panels shown for a screen.</summary>
    private static string[] ShownPanels(AudioSetupGuideScreen screen)
    {
        AudioSetupGuidePanelVisibility panels = AudioSetupGuideStateMachine.PanelVisibility(screen);
        return typeof(AudioSetupGuidePanelVisibility).GetProperties()
            .Where(property => (bool)property.GetValue(panels)!)
            .Select(property => property.Name)
            .ToArray();
    }

    [Fact]
    public async Task GuideWalksFromDetectionThroughInstallAndDevicesToComplete()
    {
        var workflow = new AudioSetupGuideWorkflow();
        var port = new GuidePort(Healthy);

        port.Render(AudioSetupGuideStateMachine.Detecting());
        port.Render(AudioSetupGuideStateMachine.ResolveInstallationDetection(
            new(VoiceMeeterInstallationStatus.NotInstalled, "需要安装 VoiceMeeter。", 0)));
        port.Render(AudioSetupGuideStateMachine.Installing("请在安装程序中继续。"));
        port.Render(AudioSetupGuideStateMachine.ResolveInstallResult(
            new(VoiceMeeterEnvironmentPhase.NeedsRestart, "VoiceMeeter 已安装。")));
        port.State.Stage = VoiceMeeterEnvironmentStage.AwaitingRestart;

        Assert.True(await workflow.ContinueWithoutRestartAsync(port));
        Assert.Equal(VoiceMeeterEnvironmentStage.AwaitingDeviceSelection, port.State.Stage);
        Assert.True(port.State.RestartDeferred);
        await workflow.ConfigureSelectedDevicesAsync(port);

        Assert.Equal(
        [
            AudioSetupGuideScreen.Detecting, AudioSetupGuideScreen.Install, AudioSetupGuideScreen.Working,
            AudioSetupGuideScreen.Restart, AudioSetupGuideScreen.Working, AudioSetupGuideScreen.Devices,
            AudioSetupGuideScreen.Working, AudioSetupGuideScreen.Complete,
        ], port.Screens);
        Assert.Equal([1, 1, 1, 2, 3, 5, 6, 7], port.Views.Select(view => view.StepNumber));
        Assert.All(port.Views, view => Assert.Equal([view.Screen.ToString()], ShownPanels(view.Screen)));
    }

    [Theory]
    [InlineData(false, true, true, AudioSetupGuideResumeAction.KeepRestartPage, 0)]
    [InlineData(true, true, true, AudioSetupGuideResumeAction.ConfigureSavedDevices, 1)]
    [InlineData(true, true, false, AudioSetupGuideResumeAction.ShowDeviceSelection, 0)]
    public async Task StartupAfterInstallResumesByRestartAndSavedDevices(
        bool restarted, bool headset, bool microphone, AudioSetupGuideResumeAction action, int configurations)
    {
        var workflow = new AudioSetupGuideWorkflow();
        var port = new GuidePort(Healthy)
        {
            RestartedAfterCheckpoint = restarted,
            HasSavedHeadset = headset,
            HasSavedMicrophone = microphone,
        };
        port.State.Stage = VoiceMeeterEnvironmentStage.AwaitingRestart;
        port.State.RestartDeferred = true;

        AudioSetupGuideRestartResume plan = await workflow.PrepareBeforeDetectionAsync(port);
        Assert.Equal(action, plan.Action);
        if (action == AudioSetupGuideResumeAction.KeepRestartPage)
        {
            Assert.Equal([AudioSetupGuideScreen.Restart], port.Screens);
            return;
        }

        Assert.True(await workflow.ResumeAfterDetectionAsync(port, plan,
            new(VoiceMeeterInstallationStatus.InstalledReady, "", 3)));
        Assert.Equal(configurations, port.Configurations);
        Assert.Equal(VoiceMeeterEnvironmentStage.AwaitingDeviceSelection, port.State.Stage);
        Assert.False(port.State.RestartDeferred);
        Assert.Equal(configurations == 1
                ? [AudioSetupGuideScreen.Working, AudioSetupGuideScreen.Devices, AudioSetupGuideScreen.Working, AudioSetupGuideScreen.Complete]
                : [AudioSetupGuideScreen.Working, AudioSetupGuideScreen.Devices],
            port.Screens);
    }

    [Fact]
    public async Task FailedA1RouteCheckLeadsToManualA1Recovery()
    {
        int auxChecks = 0, recoveries = 0;
        VoiceMeeterRouteCheckPair checks = await VoiceMeeterRouteChecks.VerifyAsync(
            _ => Task.FromResult(new VoiceMeeterPathCheck(false, 0.004f, 0f, "耳机没有收到提示音。")),
            _ => { auxChecks++; return Task.FromResult(new VoiceMeeterPathCheck(true, 0f, 0f, "")); },
            _ => { recoveries++; return Task.FromResult(false); },
            CancellationToken.None);
        Assert.False(checks.Success);
        Assert.Equal((0, 1), (auxChecks, recoveries));

        // The coordinator reports a failed A1 check as the A1 audio engine stage.
        var port = new GuidePort(new(VoiceMeeterEnvironmentPhase.NeedsRepair, checks.A1.Message,
            FailureStage: VoiceMeeterFailureStage.A1AudioEngine));
        await new AudioSetupGuideWorkflow().ConfigureSelectedDevicesAsync(port);

        AudioSetupGuideView recovery = port.Views[^1];
        Assert.Equal(AudioSetupGuideScreen.ManualA1Recovery, recovery.Screen);
        Assert.Equal(checks.A1.Message, recovery.Detail);
        Assert.Equal(["ManualA1Recovery"], ShownPanels(recovery.Screen));
    }

    [Fact]
    public async Task RouteChecksRunAgainAfterSuccessfulRecovery()
    {
        int a1Checks = 0;
        VoiceMeeterRouteCheckPair checks = await VoiceMeeterRouteChecks.VerifyAsync(
            _ => Task.FromResult(new VoiceMeeterPathCheck(++a1Checks > 1, 0.004f, 0.004f, "")),
            _ => Task.FromResult(new VoiceMeeterPathCheck(true, 0.004f, 0.004f, "")),
            _ => Task.FromResult(true),
            CancellationToken.None);

        Assert.True(checks.Success);
        Assert.Equal(2, a1Checks);
    }

    [Theory]
    [InlineData(VoiceMeeterEnvironmentPhase.NeedsRepair, VoiceMeeterFailureStage.A1AudioEngine, AudioSetupGuideScreen.ManualA1Recovery, true)]
    [InlineData(VoiceMeeterEnvironmentPhase.NeedsRestart, VoiceMeeterFailureStage.A1AudioEngine, AudioSetupGuideScreen.Restart, false)]
    [InlineData(VoiceMeeterEnvironmentPhase.NeedsRepair, VoiceMeeterFailureStage.AuxB1Route, AudioSetupGuideScreen.Information, false)]
    public void ConfigurationFailureIsPresentedByPhaseAndStage(
        VoiceMeeterEnvironmentPhase phase, VoiceMeeterFailureStage stage, AudioSetupGuideScreen screen, bool allowClosing)
    {
        AudioSetupFailurePresentation presentation = AudioSetupGuideStateMachine.ResolveConfigurationFailure(
            new(phase, "失败。", FailureStage: stage));

        Assert.Equal((screen, allowClosing), (presentation.View.Screen, presentation.AllowClosing));
    }

    [Theory]
    [InlineData(1.0, 0.002, true)]
    [InlineData(0.0, 0.02, false)]
    [InlineData(0.01, 0.0, false)]
    public void TestSignalIsFoundOnlyWhereItsOwnChirpIsLoudEnough(double chirpScale, double noiseLevel, bool found)
    {
        var signal = new SoftAudioTestSignal(SoftAudioTestSignal.MatchSampleRate, seed: 1234);
        var stereo = new float[SoftAudioTestSignal.MatchSampleRate * 2];
        int read = signal.Read(stereo, 0, stereo.Length);
        var random = new Random(7);
        var recording = new float[SoftAudioTestSignal.MatchSampleRate * 3 / 2];
        for (var i = 0; i < recording.Length; i++)
            recording[i] = (float)(noiseLevel * (random.NextDouble() * 2 - 1));
        for (var frame = 0; frame < read / 2; frame++)
            recording[4000 + frame] += (float)(chirpScale * stereo[frame * 2]);

        AudioTestSignalMatch match = signal.Match(recording);

        Assert.Equal(found, match.Found);
    }
}
