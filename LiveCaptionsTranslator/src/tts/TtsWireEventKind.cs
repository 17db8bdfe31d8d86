/*
 * Kinds of TTS wire events, from task start through audio to finish or failure.
 */
using System;

namespace LiveCaptionsTranslator.tts;

public enum TtsWireEventKind
{
    TaskStarted,
    Progress,
    Audio,
    TaskFinished,
    TaskFailed
}
