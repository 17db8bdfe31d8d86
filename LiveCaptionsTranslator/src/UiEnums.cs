namespace LiveCaptionsTranslator;

/// <summary>
/// Picks which account dialog page opens.
/// </summary>
public enum AccountDialogMode
{
    Overview,
    Email,
    Password,
}

/// <summary>
/// Severity and tone of a snackbar message.
/// </summary>
public enum SnackbarType
{
    Warning,
    Error,
    Success,
    Info,
}
