/*
 * Sends TTS audio through a chunk player created for a device.
 */
namespace LiveCaptionsTranslator.tts;

/// <summary>专用于发送的 TTS 播放后端。</summary>
internal interface IStreamingTtsSendBackend
{
    ITtsChunkPlayer CreatePlayer(string device, float volume, int sampleRate);
}
