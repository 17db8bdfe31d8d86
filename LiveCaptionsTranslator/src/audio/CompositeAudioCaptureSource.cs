/*
 * Merges two capture sources into one frame stream. Each source runs in its own pump task, and
 * both write into a shared unbounded channel that the caller reads in arrival order. Teammate
 * frames are tagged as system loopback and microphone frames as self. The channel closes once both
 * pumps end, passing either pump's fault to the reader, and leaving enumeration cancels both
 * pumps.
 */
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace LiveCaptionsTranslator.audio;

public sealed class CompositeAudioCaptureSource : IAudioCaptureSource
{
	private readonly IAudioCaptureSource teammateSource;
	private readonly IAudioCaptureSource microphoneSource;
	private bool disposed;

	public CompositeAudioCaptureSource(IAudioCaptureSource teammateSource, IAudioCaptureSource microphoneSource)
	{
		this.teammateSource = teammateSource;
		this.microphoneSource = microphoneSource;
	}

	public string Name => teammateSource.Name + " + 按键麦克风";
	public int SampleRate => 16000;
	public int Channels => 1;

	public async IAsyncEnumerable<AudioFrame> CaptureFramesAsync(
		AudioSourceKind source = AudioSourceKind.SystemLoopback,
		SpeakerRole speaker = SpeakerRole.Teammate,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// Unbounded, so a slow reader never blocks either pump; frames queue in memory instead.
		var channel = Channel.CreateUnbounded<AudioFrame>();
		// Linked, so the pumps stop either when the caller cancels or when the finally block
		// cancels them.
		var pumpCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		var teammatePump = PumpAsync(
			teammateSource,
			AudioSourceKind.SystemLoopback,
			SpeakerRole.Teammate,
			channel.Writer,
			pumpCts.Token);
		var microphonePump = PumpAsync(
			microphoneSource,
			AudioSourceKind.Microphone,
			SpeakerRole.Self,
			channel.Writer,
			pumpCts.Token);

		// Completing the writer only after both pumps end lets ReadAllAsync finish; a faulted
		// pump's base exception is rethrown to the reader.
		var pumpsDone = Task.WhenAll(teammatePump, microphonePump)
			.ContinueWith(
				task => channel.Writer.TryComplete(task.Exception?.GetBaseException()),
				CancellationToken.None,
				TaskContinuationOptions.ExecuteSynchronously,
				TaskScheduler.Default);

		try
		{
			await foreach (var frame in channel.Reader.ReadAllAsync(cancellationToken))
				yield return frame;
		}
		finally
		{
			pumpCts.Cancel();
			// Disposal waits for the pumps to finish so that they never observe a disposed token
			// source.
			_ = pumpsDone.ContinueWith(_ => pumpCts.Dispose(), TaskScheduler.Default);
		}
	}

	public async IAsyncEnumerable<ReadOnlyMemory<byte>> CaptureAsync(
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		await foreach (var frame in CaptureFramesAsync(cancellationToken: cancellationToken))
			yield return frame.Pcm;
	}

	private static async Task PumpAsync(
		IAudioCaptureSource source,
		AudioSourceKind sourceKind,
		SpeakerRole speaker,
		ChannelWriter<AudioFrame> writer,
		CancellationToken cancellationToken)
	{
		await foreach (var frame in source.CaptureFramesAsync(sourceKind, speaker, cancellationToken))
			await writer.WriteAsync(frame, cancellationToken);
	}

	public async ValueTask DisposeAsync()
	{
		// The flag makes repeated disposal a no-op.
		if (disposed) return;
		disposed = true;
		await teammateSource.DisposeAsync();
		await microphoneSource.DisposeAsync();
	}
}
