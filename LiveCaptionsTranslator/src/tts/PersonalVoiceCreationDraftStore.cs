/*
 * Keeps at most one encrypted personal-voice creation draft on disk for each environment and
 * account. The file sits in a folder named by the SHA-256 of "environment/account".
 * ProtectedCredentialStore protects its JSON under a purpose string built from the same pair. Save
 * and Load both reject a sample whose environment or account differs from the store's.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LiveCaptionsTranslator.translation;

namespace LiveCaptionsTranslator.tts;

public sealed record PersonalVoiceCreationDraft(string RequestKey, string Name,
    PersonalVoiceSample Sample, string? MigrationVoiceId = null, bool ReplaceSample = false);

public sealed class PersonalVoiceCreationDraftStore
{
    private readonly string root;
    private readonly string environment;
    private readonly long accountId;

    public PersonalVoiceCreationDraftStore(string root, string environment, long accountId)
    {
        this.root = root;
        this.environment = environment;
        this.accountId = accountId;
    }

    private string Purpose => $"personal-voice-draft/v1/{environment}/{accountId}";

    private string PathFor()
    {
        // Every operation, Delete included, throws when no account is signed in (id zero or
        // negative).
        if (accountId <= 0) throw new InvalidDataException("请先登录账号。");
        string item = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{environment}/{accountId}")));
        return Path.Combine(Path.GetFullPath(root), item, "creation.draft");
    }

    public void Save(PersonalVoiceCreationDraft draft)
    {
        PersonalVoiceSampleBackup.Validate(draft.Sample);
        // RequestKey must also parse as a GUID, a check Load does not repeat.
        if (draft.Sample.Environment != environment || draft.Sample.AccountId != accountId
            || !Guid.TryParse(draft.RequestKey, out _))
            throw new InvalidDataException("创建草稿不属于当前账号。");
        string path = PathFor();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(draft);
        // Writing to a uniquely named temp file and then moving it over the target replaces the
        // draft whole. The finally clears the plain JSON and removes the temp file if the move did
        // not happen.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, ProtectedCredentialStore.ProtectBytes(json, Purpose));
            File.Move(temp, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public PersonalVoiceCreationDraft? Load()
    {
        string path = PathFor();
        if (!File.Exists(path)) return null;
        // Oversized files are refused before decryption is attempted.
        if (new FileInfo(path).Length > 2_000_000)
            throw new InvalidDataException("创建草稿已损坏。");
        // The decrypted JSON is zeroed in the finally whether parsing succeeds or throws.
        byte[] bytes = ProtectedCredentialStore.UnprotectBytes(File.ReadAllBytes(path), Purpose);
        try
        {
            PersonalVoiceCreationDraft draft = System.Text.Json.JsonSerializer
                .Deserialize<PersonalVoiceCreationDraft>(bytes) ?? throw new InvalidDataException("创建草稿已损坏。");
            PersonalVoiceSampleBackup.Validate(draft.Sample);
            if (draft.Sample.Environment != environment || draft.Sample.AccountId != accountId)
                throw new InvalidDataException("创建草稿不属于当前账号。");
            return draft;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public void Delete()
    {
        string path = PathFor();
        if (File.Exists(path)) File.Delete(path);
    }
}
