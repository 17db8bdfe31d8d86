/*
 * Lists the transports an Alibaba speech recognition client can be set to use.
 */
namespace LiveCaptionsTranslator.models
{
    public enum AlibabaAsrTransport
    {
        DashScopeTaskWebSocket,
        RealtimeWebSocket,
        RecordedAsync,
        OpenAiAudio,
        OmniRealtime,
        OmniHttp,
        NativeMultimodalHttp
    }
}
