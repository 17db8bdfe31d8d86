using System.Security.Cryptography;
using System.Text;
using LiveCaptionsTranslator.translation;

namespace GameVoiceCN.Tests;

/// <summary>ProtectedCredentialStore over the DPAPI stand-in that TestHost maps in.</summary>
public sealed class ProtectedCredentialStoreTests
{
    /// <summary>
    /// A folder of its own for each test instance.
    /// </summary>
    private readonly string directory = Path.Combine(TestHost.Root, "credentials-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void SavesLoadsAndDeletesANamedSet()
    {
        var store = new ProtectedCredentialStore(directory);
        store.Save("account", new Dictionary<string, string> { ["token"] = "secret-token", ["user"] = "玩家" });

        // A set is stored as its name plus ".dat".
        var stored = File.ReadAllBytes(Path.Combine(directory, "account.dat"));
        Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(stored));
        var loaded = store.Load("account");
        Assert.NotNull(loaded);
        Assert.Equal("secret-token", loaded["token"]);
        Assert.Equal("玩家", loaded["user"]);

        store.Delete("account");
        Assert.Null(store.Load("account"));
        // A name that carries a path is refused, so a set can never be read from outside the
        // directory.
        Assert.Throws<ArgumentException>(() => store.Load("../account"));
    }

    [Fact]
    public void DataDoesNotOpenUnderAnotherPurpose()
    {
        var data = Encoding.UTF8.GetBytes("payload");
        // The purpose string is bound into the protected bytes.
        var protectedData = ProtectedCredentialStore.ProtectBytes(data, "history");

        Assert.Equal(data, ProtectedCredentialStore.UnprotectBytes(protectedData, "history"));
        // Opening the bytes under another purpose throws instead of returning data.
        Assert.Throws<CryptographicException>(() => ProtectedCredentialStore.UnprotectBytes(protectedData, "outbox"));

        // A set is bound to its name: a file copied to another name reads as not configured.
        var store = new ProtectedCredentialStore(directory);
        store.Save("first", new Dictionary<string, string> { ["key"] = "value" });
        File.Copy(Path.Combine(directory, "first.dat"), Path.Combine(directory, "second.dat"));
        // Load returns null here rather than throwing.
        Assert.Null(store.Load("second"));
    }
}
