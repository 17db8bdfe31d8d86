/*
 * Ways global input can be read; Hook is the default.
 */
namespace LiveCaptionsTranslator.utils;

public enum GlobalInputSource
{
    Hook,
    RawInput,
    Polling
}
