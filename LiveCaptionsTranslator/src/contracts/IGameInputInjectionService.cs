using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.contracts;

public interface IGameInputInjectionService : IDisposable
{
    /// <summary>
    /// Press can leave input held, as IsHolding reports. ReleaseAll clears it.
    /// </summary>
    bool IsHolding { get; }
    void Press(HotkeyGesture gesture);
    void ReleaseAll();
}
