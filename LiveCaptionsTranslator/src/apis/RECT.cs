namespace LiveCaptionsTranslator.apis;

/// <summary>
/// Stores logical edges for a rectangle.
/// </summary>
public struct RECT
{
    /// <summary>Left edge.</summary>
    public int Left;

    /// <summary>Top edge.</summary>
    public int Top;

    /// <summary>Right edge.</summary>
    public int Right;

    /// <summary>Bottom edge.</summary>
    public int Bottom;
}
