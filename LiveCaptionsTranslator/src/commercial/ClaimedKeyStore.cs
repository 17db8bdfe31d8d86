namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// The licence key this device has claimed, kept as the device token that licence activation
/// stores under "gamevoice-commercial-license". Once the server states the licence inactive the
/// claim is worthless, and clearing it stops the client from presenting it again.
/// </summary>
internal static class ClaimedKeyStore
{
    /// <summary>
    /// Runs off the UI thread; false when nothing was stored or the store could not be changed.
    /// </summary>
    public static Task<bool> TryClearCurrentAsync() => Task.Run(() =>
    {
        try
        {
            var store = new LiveCaptionsTranslator.translation.ProtectedCredentialStore(null);
            if (store.Load(CommercialClient.CredentialName) is null)
                return false;
            store.Delete(CommercialClient.CredentialName);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            utils.DiagnosticLog.Warning("license", "claimed_key_clear_failed;reason=" + exception.GetType().Name);
            return false;
        }
    });
}
