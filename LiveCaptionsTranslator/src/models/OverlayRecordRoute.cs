/*
 * Current is the first member, so an unset route means the current area.
 */
namespace LiveCaptionsTranslator.models
{
    /// <summary>记录应显示在叠加层的当前区还是历史区。</summary>
    public enum OverlayRecordRoute
    {
        Current,
        History
    }
}
