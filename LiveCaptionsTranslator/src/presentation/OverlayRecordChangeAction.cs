namespace LiveCaptionsTranslator.presentation;

/// <summary>
/// 在叠加层中变更一条 ChatRecord 的意图。
/// </summary>
public enum OverlayRecordChangeAction
{
    /// <summary>新的识别记录已确认。</summary>
    Recognize,

    /// <summary>翻译完成后的译文被送显。</summary>
    CompleteTranslation,

    /// <summary>记录的元数据已更新。</summary>
    RefreshMetadata,

    /// <summary>记录被丢弃。</summary>
    Drop,

    /// <summary>显示后的记录被关闭。</summary>
    Dismiss
}
