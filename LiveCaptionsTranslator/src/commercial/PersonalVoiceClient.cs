/*
 * Manages the signed-in account's personal voices, which are built from a recorded sample, against
 * the commercial backend. It loads and caches the voice catalog, and runs creation, migration
 * re-recording, cancellation and backup export or import through a local draft store and a sample
 * vault. It synthesizes speech in one of two ways: through the backend relay, buffered or as an
 * NDJSON stream, or directly against the cloud speech endpoint using short-lived grants. Owner,
 * catalog, epoch, revocation count, binding-change count and relay binding version live under one
 * lock; they are captured before each await and checked again after it, so results belonging to a
 * superseded account, token or binding are discarded. Semaphores serialize creation workflows,
 * catalog refreshes, grant fetches and previews, and the Changed event both notifies listeners and
 * drives the guards that cancel in-flight synthesis and playback.
 */
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.security;
using LiveCaptionsTranslator.tts;
using LiveCaptionsTranslator.utils;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;

public sealed class PersonalVoiceClient
{
    /// <summary>
    /// Shared process-wide instance. The internal constructors exist so the commercial client,
    /// settings, storage roots, cache invalidation, HTTP client and WebSocket transport can be
    /// substituted.
    /// </summary>
    public static PersonalVoiceClient Instance { get; } = new();
    public const string VoicePrefix = "personal:";

    /// <summary>
    /// Guards owner, catalog, epoch, the synthesis catalog fields, the grant and preview
    /// dictionaries and the counters. Methods whose names end in Locked expect the caller to hold
    /// it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Each of these overrides is null on the parameterless path. Null means the defaults are used:
    /// CommercialClient.Instance, Translator.Setting, EchoAppData folders, the cache coordinator
    /// and the shared DirectHttp client.
    /// </summary>
    private readonly CommercialClient? clientOverride;
    private readonly Func<Setting?>? settingsOverride;
    private readonly Func<Task>? invalidateOverride;
    private readonly string? sampleRootOverride;
    private readonly string? draftRootOverride;
    private readonly HttpClient? directHttpOverride;
    /// <summary>
    /// Created eagerly only when a socket factory is injected. Otherwise the DirectWebSocket
    /// property creates it on first use.
    /// </summary>
    private AlibabaAudioTtsWebSocketAdapter? directWebSocket;
    /// <summary>
    /// Shared client for direct synthesis. Redirects and cookies are off, and a proxy is used only
    /// in ProxyFirst mode. The timeout is infinite because SpeakDirectAsync bounds each call with
    /// its own linked cancellation tokens.
    /// </summary>
    private static readonly Lazy<HttpClient> DirectHttp = new(() => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = ClientNetwork.Mode == ClientNetworkMode.ProxyFirst,
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
    }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan });
    /// <summary>
    /// Account id the cached catalog belongs to. It is null after Clear and before the first
    /// RefreshAsync.
    /// </summary>
    private long? owner;
    private PersonalVoiceCatalog catalog = new([], 5, 10, "", "", null, true, false);
    /// <summary>
    /// Incremented on every account change and on Clear. Async work records it before awaiting and
    /// refuses to publish results if it moved.
    /// </summary>
    private long epoch;
    /// <summary>
    /// Serializes CreateAsync, ResumeCreationAsync, CancelCreationAsync, ReRecordForMigrationAsync
    /// and SynchronizeAsync, so only one of them reads or writes the draft store at a time.
    /// </summary>
    private readonly SemaphoreSlim creationGate = new(1, 1);
    private readonly SemaphoreSlim synthesisCatalogGate = new(1, 1);
    /// <summary>
    /// Device token that was sent with the request producing the cached catalog. Null forces
    /// PrepareSynthesisCatalogAsync to refresh before a synthesis may proceed.
    /// </summary>
    private string? synthesisCatalogAccess;
    private string? synthesisCatalogEnvironment;
    /// <summary>
    /// Serializes grant fetches in GetDirectLeaseAsync. ChangeDirectVoiceBindingAsync also holds it
    /// for the whole server call.
    /// </summary>
    private readonly SemaphoreSlim directGrantGate = new(1, 1);
    private readonly SemaphoreSlim directPreviewGate = new(1, 1);
    /// <summary>
    /// Leases keyed by the voice id in 32-digit "N" form. Previews keyed by the prefixed voice id,
    /// a slash and the language code.
    /// </summary>
    private readonly Dictionary<string, DirectVoiceLease> directGrants = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TtsAudioResult> directPreviews = new(StringComparer.Ordinal);
    private DateTimeOffset directCatalogCheckedAt;
    /// <summary>
    /// Incremented by each ClearDirectAuthorizationLocked. Leases and audio stamps record it, so
    /// any clearing invalidates all of them at once.
    /// </summary>
    private long directRevocation;
    /// <summary>
    /// Number of delete or confirm calls currently running. Above zero, cached catalogs are not
    /// reused and new grants are refused.
    /// </summary>
    private int directBindingChanges;
    /// <summary>
    /// Bumped at the start of each binding change. RefreshAsync and SpeakStreamAsync compare it
    /// with the value they captured earlier.
    /// </summary>
    private long relayBindingVersion;
    private static readonly TimeSpan GrantRefreshWindow = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CatalogProbeInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// No byte order mark, and invalid bytes throw instead of being replaced. ReportRelaySnapshot
    /// relies on that throw to skip malformed snapshots.
    /// </summary>
    private static readonly UTF8Encoding RelaySnapshotUtf8 = new(false, true);

    /// <summary>
    /// Uses the process-wide defaults for every dependency.
    /// </summary>
    public PersonalVoiceClient()
    {
    }

    /// <summary>
    /// Same as the next constructor with no direct HTTP override, so DirectHttp is used.
    /// </summary>
    internal PersonalVoiceClient(CommercialClient client,
        Func<Setting?> settings, string sampleRoot, string draftRoot,
        Func<Task> invalidate) : this(client, settings, sampleRoot, draftRoot, invalidate, null)
    {
    }

    internal PersonalVoiceClient(CommercialClient client,
        Func<Setting?> settings, string sampleRoot, string draftRoot,
        Func<Task> invalidate, HttpClient? directHttp, Func<ITtsWebSocketTransport>? directSocketFactory = null)
    {
        clientOverride = client;
        settingsOverride = settings;
        sampleRootOverride = sampleRoot;
        draftRootOverride = draftRoot;
        invalidateOverride = invalidate;
        directHttpOverride = directHttp;
        if (directSocketFactory is not null)
            directWebSocket = CreateDirectWebSocket(directSocketFactory);
    }

    private CommercialClient Commercial => clientOverride ?? CommercialClient.Instance;
    private Setting? Settings => settingsOverride is not null ? settingsOverride() : Translator.Setting;
    /// <summary>
    /// Read under the lock because RefreshAsync and Clear replace owner from other threads.
    /// </summary>
    public long? AccountId
    {
        get { lock (sync) return owner; }
    }
    public PersonalVoiceCatalog Catalog
    {
        get { lock (sync) return catalog; }
    }
    /// <summary>
    /// Raised after an account change, a catalog load, Clear, a revocation or an adopted draft,
    /// always outside the lock. Handlers run synchronously on the raising thread, and several
    /// guards below subscribe to it to cancel live work.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Personal voice ids carry the "personal:" prefix, followed by the server's voice id.
    /// </summary>
    public static bool IsPersonal(string id) =>
        id.StartsWith(VoicePrefix, StringComparison.Ordinal);
    /// <summary>
    /// The store is scoped to the current SampleEnvironment and account. It throws when no account
    /// is loaded.
    /// </summary>
    public PersonalVoiceCreationDraftStore DraftStore()
    {
        var root = draftRootOverride ?? EchoAppData.PathFor("personal-voice-drafts");
        return new(root, SampleEnvironment,
            AccountId ?? throw new InvalidOperationException("请先登录账号。"));
    }
    /// <summary>
    /// Order of checks: consent, the creation gate, a fresh catalog, the expected account, service
    /// availability and free slots, and no unfinished draft. The draft is persisted before any
    /// upload, so an interrupted submission can be resumed later with the same request key.
    /// </summary>
    public async Task<string> CreateAsync(byte[] wave, string name, string language,
        bool consent, CancellationToken token = default, long? expectedAccountId = null)
    {
        if (!consent) throw new InvalidOperationException("请先确认声音归属及用途。");
        await creationGate.WaitAsync(token);
        try
        {
            var loaded = await RefreshAsync(token);
            var account = AccountId ?? throw new InvalidOperationException("请先登录账号。");
            if (expectedAccountId is not null && account != expectedAccountId.Value)
                throw new OperationCanceledException("账号已切换，请重新打开创建窗口。");
            if (!loaded.ServiceAvailable)
                throw new InvalidOperationException("个人音色创建暂不可用，请稍后再试。");
            // Only non-deleted voices count. For example, with MaximumVoices 1 and one live voice,
            // 1 >= 1 and creation is refused.
            if (loaded.Items.Count(v => !v.Deleted) >= loaded.MaximumVoices)
                throw new InvalidOperationException("当前账号已有个人音色，请先删除后再创建。");
            var drafts = DraftStore();
            var existing = drafts.Load();
            if (existing is not null)
            {
                // Existing drafts are loaded only to check for their presence, and their wave is
                // zeroed at once.
                CryptographicOperations.ZeroMemory(existing.Sample.Wave);
                throw new InvalidOperationException("有尚未确认结果的创建记录，请先继续或取消该记录。");
            }
            // Fresh per creation and stored in the draft. AcceptedCreation later matches the
            // server's CreationRequestKey against it.
            var key = Guid.NewGuid().ToString();
            // Here the sample's voice id slot holds the request key. It is replaced by the
            // server's voice id when the sample moves into the vault.
            var sample = new PersonalVoiceSample(
                SampleEnvironment, account, key, language,
                Convert.ToHexString(SHA256.HashData(wave)).ToLowerInvariant(), wave);
            drafts.Save(new(key, name, sample));
            return await ResumeCreationCoreAsync(token, account);
        }
        finally { creationGate.Release(); }
    }
    /// <summary>
    /// Resumes whatever draft is stored, without pinning an expected account.
    /// </summary>
    public async Task<string> ResumeCreationAsync(CancellationToken token = default)
    {
        await creationGate.WaitAsync(token);
        try { return await ResumeCreationCoreAsync(token); }
        finally { creationGate.Release(); }
    }
    /// <summary>
    /// The caller must hold creationGate. Either recognizes that the server already accepted the
    /// stored draft, or submits it again, then moves the sample into the vault or leaves a
    /// replacement draft pending.
    /// </summary>
    private async Task<string> ResumeCreationCoreAsync(CancellationToken token, long? expectedAccountId = null)
    {
        var loaded = await RefreshAsync(token);
        var account = AccountId ?? throw new InvalidOperationException("请先登录账号。");
        if (expectedAccountId is not null && account != expectedAccountId.Value)
            throw new OperationCanceledException("账号已切换。");
        var draftStore = DraftStore();
        var draft = draftStore.Load() ?? throw new InvalidOperationException("没有可继续的创建记录。");
        try
        {
            // A migration draft counts as accepted once the server shows the same voice with the
            // same sample hash and either a candidate model or a migrating or confirming state.
            // Otherwise it is resubmitted with the same request key.
            var accepted = draft.MigrationVoiceId is null
                ? AcceptedCreation(loaded, draft)
                : loaded.Items.FirstOrDefault(v =>
                    !v.Deleted &&
                    v.SampleSha256.Equals(draft.Sample.Sha256, StringComparison.OrdinalIgnoreCase) &&
                    v.Id == draft.MigrationVoiceId &&
                    (v.CandidateModel is not null ||
                        v.State is "migrating" or "confirming_result"));
            // SubmitAsync runs only when no accepted voice was found. It sends the draft's
            // original request key, so a retry after a lost response names the same submission.
            var voiceId = accepted?.Id ?? await SubmitAsync(draft.Sample.Wave, draft.Name,
                draft.Sample.Language, draft.RequestKey, draft.MigrationVoiceId, token,
                draft.ReplaceSample, account);
            // The account is verified again after submission, because the vault and draft are
            // keyed to the account.
            if (AccountId != account || !Commercial.HasAccountSession ||
                account != await Commercial.GetAccountIdAsync(token))
                throw new OperationCanceledException("账号已切换。");
            // A replacement sample is kept in the draft until the server shows the new model.
            // TryAdoptReplacement moves it to the vault only then.
            if (draft.ReplaceSample && draft.MigrationVoiceId != null)
            {
                TryAdoptReplacement(await RefreshAsync(token), draftStore, SampleVault());
                return voiceId;
            }
            // The vault is keyed to the voice id. Save before removing the draft so an
            // interrupted continuation cannot make the submitted sample unrecoverable.
            SampleVault().Save(draft.Sample with { VoiceId = voiceId });
            draftStore.Delete();
            await RefreshAsync(token);
            return voiceId;
        }
        finally
        {
            // The draft's wave is zeroed on success and on failure alike, because the draft store
            // holds its own copy.
            CryptographicOperations.ZeroMemory(draft.Sample.Wave);
        }
    }
    /// <summary>
    /// Cancelling first tries adoption: if the server already accepted the draft, it moves to the
    /// vault and nothing is cancelled. A plain creation whose hash already has an active model is
    /// refused instead of cancelled.
    /// </summary>
    public async Task CancelCreationAsync(CancellationToken token = default)
    {
        await creationGate.WaitAsync(token);
        try
        {
            var loaded = await RefreshAsync(token);
            // The owner is captured before any server call. The checks around the remote cancel
            // compare against the account that started the cancel.
            var scope = await CaptureAudioOwnerAsync(token);
            var drafts = DraftStore();
            if (TryAdoptCreation(loaded, drafts, SampleVault()))
            {
                Changed?.Invoke();
                return;
            }
            var draft = drafts.Load(); if (draft is null) return;
            try
            {
                if (draft.MigrationVoiceId is null &&
                    loaded.Items.Any(v => !v.Deleted && v.ActiveModel is not null &&
                        v.SampleSha256.Equals(draft.Sample.Sha256, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("音色已经创建完成，请在管理音色中操作，不再取消创建。");
                // Ownership is checked both before the server-side cancel and after it, before the
                // local draft is deleted.
                await AuthorizeHistoricalAudioAsync(scope, token);
                // Guid.Parse throws on a malformed request key before the request is sent. The key
                // goes into the path in the default hyphenated form.
                await OperationAsync(HttpMethod.Delete, "submissions/" +
                    Guid.Parse(draft.RequestKey), null, token);
                await AuthorizeHistoricalAudioAsync(scope, token);
                drafts.Delete();
            }
            finally { CryptographicOperations.ZeroMemory(draft.Sample.Wave); }
        }
        finally { creationGate.Release(); }
    }
    /// <summary>
    /// Re-records the sample of an existing voice so it can be trained on the catalog's
    /// MigrationModel. The draft carries the voice id with ReplaceSample set, which routes the
    /// resume to the migration endpoint.
    /// </summary>
    public async Task<string> ReRecordForMigrationAsync(string id, byte[] wave,
        string language, bool consent, CancellationToken token = default, long? expectedAccountId = null)
    {
        if (!consent) throw new InvalidOperationException("请先确认新样本的声音归属及用途。");
        await creationGate.WaitAsync(token);
        try
        {
            var loaded = await RefreshAsync(token);
            var account = AccountId ?? throw new InvalidOperationException("请先登录账号。");
            if (expectedAccountId is not null && account != expectedAccountId.Value)
                throw new OperationCanceledException("账号已切换，请重新打开创建窗口。");
            var voice = loaded.Items.SingleOrDefault(v => v.Id == id && !v.Deleted) ??
                throw new InvalidOperationException("个人音色不存在。");
            // Refused when no migration model is announced, when the voice already runs on it, or
            // when a candidate is waiting for confirmation.
            if (string.IsNullOrEmpty(loaded.MigrationModel) || voice.ActiveModel == loaded.MigrationModel ||
                voice.CandidateModel is not null)
                throw new InvalidOperationException("当前无需重录适配，或已有候选等待确认。");
            var drafts = DraftStore();
            var existing = drafts.Load();
            if (existing is not null)
            {
                CryptographicOperations.ZeroMemory(existing.Sample.Wave);
                throw new InvalidOperationException("请先继续或取消已有创建记录。");
            }
            var key = Guid.NewGuid().ToString();
            var sample = new PersonalVoiceSample(
                SampleEnvironment, account, id, language,
                Convert.ToHexString(SHA256.HashData(wave)).ToLowerInvariant(), wave);
            // The trailing arguments mark the draft as a migration of id with sample replacement.
            // ResumeCreationCoreAsync and TryAdoptReplacement branch on both.
            drafts.Save(new(key, voice.Name, sample, id, true));
            return await ResumeCreationCoreAsync(token, account);
        }
        finally { creationGate.Release(); }
    }
    /// <summary>
    /// Requires a local vault sample whose hash matches the server record for the voice. It exports
    /// on a worker thread, then confirms the owner is still current before handing out the backup.
    /// </summary>
    public async Task<byte[]> ExportBackupAsync(string id, string password,
        CancellationToken token = default)
    {
        var loaded = await RefreshAsync(token);
        var voice = loaded.Items.SingleOrDefault(v => v.Id == id && !v.Deleted) ??
            throw new InvalidOperationException("个人音色不存在。");
        var sample = SampleVault().Load(id) ??
            throw new InvalidOperationException("此电脑没有短样本，请从保留母本的电脑导出备份。");
        try
        {
            if (!sample.Sha256.Equals(voice.SampleSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("本机样本与账号记录不一致。");
            // The token only prevents the export from starting. Once it runs, it is not
            // interrupted.
            var backup = await Task.Run(() => PersonalVoiceSampleBackup.Export(sample, password), token);
            try
            {
                await AuthorizeHistoricalAudioAsync(new(sample.AccountId, sample.Environment), token);
                return backup;
            }
            catch
            {
                // A backup produced for an account that is no longer current is wiped before the
                // error propagates.
                CryptographicOperations.ZeroMemory(backup);
                throw;
            }
        }
        finally { CryptographicOperations.ZeroMemory(sample.Wave); }
    }
    /// <summary>
    /// The backup is decrypted against the current environment, account, voice id and server sample
    /// hash. It is saved to the vault only if the owner is unchanged after the import.
    /// </summary>
    public async Task ImportBackupAsync(string id, byte[] backup,
        string password, CancellationToken token = default)
    {
        var loaded = await RefreshAsync(token);
        var voice = loaded.Items.SingleOrDefault(v => v.Id == id && !v.Deleted) ??
            throw new InvalidOperationException("个人音色不存在。");
        var environment = SampleEnvironment;
        var account = AccountId.Value;
        var sample = await Task.Run(() => PersonalVoiceSampleBackup.Import(
            backup, password, environment, account, id, voice.SampleSha256), token);
        try
        {
            await AuthorizeHistoricalAudioAsync(new(account, environment), token);
            // A second, cheap account check immediately before the vault write.
            if (AccountId != account) throw new OperationCanceledException("账号已切换。");
            SampleVault().Save(sample);
        }
        finally { CryptographicOperations.ZeroMemory(sample.Wave); }
    }
    /// <summary>
    /// The vault is scoped by the same string SampleEnvironment produces and by the account.
    /// Normalizing through Uri.AbsoluteUri and trimming the trailing slash makes two spellings of
    /// one base URL share a vault.
    /// </summary>
    public PersonalVoiceSampleVault SampleVault()
    {
        var config = Commercial.Config;
        // The vault scope combines the normalized base URL, environment and update channel, so
        // samples from different deployments stay apart.
        var scope = new Uri(config.BaseUrl).AbsoluteUri.TrimEnd('/') +
            "|" + config.Environment + "|" + config.UpdateChannel;
        return new PersonalVoiceSampleVault(
            sampleRootOverride ?? EchoAppData.PathFor("personal-voice-samples"),
            scope, AccountId ?? throw new InvalidOperationException("请先登录账号。"));
    }
    /// <summary>
    /// Recomputed from the current config on every read. Callers snapshot it and compare later to
    /// detect a configuration change mid-operation.
    /// </summary>
    public string SampleEnvironment
    {
        get
        {
            var config = Commercial.Config;
            return new Uri(config.BaseUrl).AbsoluteUri.TrimEnd('/') +
                "|" + config.Environment + "|" + config.UpdateChannel;
        }
    }
    /// <summary>
    /// Under the creation gate: refresh the catalog, reconcile the vault with the ids of live
    /// voices, adopt any finished creation, and stop while a replacement is pending. Then submit a
    /// migration for each voice still on an older model, using its local sample.
    /// </summary>
    public async Task SynchronizeAsync(CancellationToken token = default)
    {
        await creationGate.WaitAsync(token);
        try
        {
        var loaded = await RefreshAsync(token);
        var ownerId = AccountId;
        var vault = SampleVault();
        // Only ids of non-deleted voices are handed to the vault's Reconcile.
        vault.Reconcile(loaded.Items.Where(v => !v.Deleted).Select(v => v.Id));
        if (TryAdoptCreation(loaded, DraftStore(), vault))
            Changed?.Invoke();
        if (TryAdoptReplacement(loaded, DraftStore(), vault))
            return;
        if (!loaded.ServiceAvailable || string.IsNullOrWhiteSpace(loaded.MigrationModel))
            return;
        // Candidates are live voices with an active model other than the migration model, no
        // candidate yet, and no migration already underway.
        var pending = loaded.Items.Where(v => !v.Deleted && v.ActiveModel is not null &&
            v.ActiveModel != loaded.MigrationModel && v.CandidateModel is null &&
            v.State is not ("migrating" or "confirming_result"));
        foreach (var voice in pending)
        {
            token.ThrowIfCancellationRequested();
            // Checked on each iteration, because every SubmitAsync awaits the network and the
            // account can change between voices.
            if (ownerId != AccountId) throw new OperationCanceledException("账号已切换。");
            var sample = vault.Load(voice.Id);
            // Voices with no local sample are skipped, because they cannot be migrated from this
            // computer.
            if (sample is null) continue;
            try
            {
                // The migration key is derived from the environment, owner, voice and model. A
                // retry for the same target therefore reuses the same request key, and the server
                // can deduplicate it.
                var key = new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                    $"{SampleEnvironment}|{ownerId}|{voice.Id}|{loaded.MigrationModel}"))
                    .AsSpan(0, 16)).ToString();
                // The sample's own account id is passed as the expected owner, so a sample from
                // another account is refused inside SubmitAsync.
                await SubmitAsync(sample.Wave, voice.Name, sample.Language, key,
                    voice.Id, token, expectedAccountId: sample.AccountId);
            }
            finally { CryptographicOperations.ZeroMemory(sample.Wave); }
        }
        }
        finally { creationGate.Release(); }
    }
    /// <summary>
    /// Matches only plain creations with a parseable request key. Keys are compared as parsed
    /// GUIDs, so hyphenation or case differences do not matter, and hash and language must also
    /// match. Migration drafts always yield null here.
    /// </summary>
    internal static PersonalVoiceItem? AcceptedCreation(
        PersonalVoiceCatalog loaded, PersonalVoiceCreationDraft draft)
    {
        if (draft.MigrationVoiceId is not null || !Guid.TryParse(draft.RequestKey, out var key))
            return null;
        return loaded.Items.FirstOrDefault(v =>
            !v.Deleted && Guid.TryParse(v.CreationRequestKey, out var itemKey) && itemKey == key &&
            v.SampleSha256.Equals(draft.Sample.Sha256, StringComparison.OrdinalIgnoreCase) &&
            v.SampleLanguage == draft.Sample.Language);
    }
    /// <summary>
    /// Returns true only when the stored draft was accepted by the server and has been moved into
    /// the vault under the server's voice id.
    /// </summary>
    private static bool TryAdoptCreation(PersonalVoiceCatalog loaded,
        PersonalVoiceCreationDraftStore drafts, PersonalVoiceSampleVault vault)
    {
        var draft = drafts.Load(); if (draft is null) return false;
        try
        {
            var item = AcceptedCreation(loaded, draft); if (item is null) return false;
            vault.Save(draft.Sample with { VoiceId = item.Id });
            drafts.Delete(); return true;
        }
        finally { CryptographicOperations.ZeroMemory(draft.Sample.Wave); }
    }
    /// <summary>
    /// Returns false when there is no draft, when the draft is not a replacement, or after the
    /// replacement has been adopted.
    /// </summary>
    private static bool TryAdoptReplacement(PersonalVoiceCatalog loaded,
        PersonalVoiceCreationDraftStore drafts, PersonalVoiceSampleVault vault)
    {
        var draft = drafts.Load(); if (draft is null) return false;
        try
        {
            if (!draft.ReplaceSample || draft.MigrationVoiceId is null) return false;
            // The replacement counts as accepted once the voice shows the new sample hash and
            // either has a candidate model or is ready on the migration model.
            var accepted = loaded.Items.FirstOrDefault(v =>
                !v.Deleted && v.Id == draft.MigrationVoiceId &&
                v.SampleSha256.Equals(draft.Sample.Sha256, StringComparison.OrdinalIgnoreCase) &&
                (v.CandidateModel is not null || (v.State == "ready" && v.ActiveModel == loaded.MigrationModel)));
            // Returning true means the replacement is still pending, so the caller stops
            // synchronizing and does not start another migration.
            if (accepted is null) return true;
            vault.Save(draft.Sample with { VoiceId = accepted.Id });
            drafts.Delete(); return false;
        }
        finally { CryptographicOperations.ZeroMemory(draft.Sample.Wave); }
    }
    /// <summary>
    /// Resets to signed-out state. The epoch and the revocation count both move, so every in-flight
    /// result and every lease is rejected. Changed is raised after leaving the lock.
    /// </summary>
    public void Clear()
    {
        lock (sync)
        {
            owner = null;
            catalog = new([], 1, 3, "", "", null, true, false);
            epoch++;
            synthesisCatalogAccess = null;
            synthesisCatalogEnvironment = null;
            ClearDirectAuthorizationLocked();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Fetches the catalog for the current session and publishes it only if nothing relevant
    /// changed during the request. It then restores a saved personal selection and raises Changed.
    /// With no session, it clears all state and throws.
    /// </summary>
    public async Task<PersonalVoiceCatalog> RefreshAsync(CancellationToken token = default)
    {
        var commercial = Commercial;
        if (!commercial.HasAccountSession) { Clear(); throw new InvalidOperationException("请先登录账号。"); }
        var accountId = await commercial.GetAccountIdAsync(token);
        var environment = SampleEnvironment;
        bool changed;
        long version, bindingVersion;
        // An account change discards the cached catalog and grants, and bumps the epoch so
        // in-flight results for the old account are rejected.
        lock (sync)
        {
            changed = owner != accountId;
            if (changed)
            {
                owner = accountId;
                catalog = new([], 1, 3, "", "", null, true, false);
                epoch++;
                synthesisCatalogAccess = null;
                ClearDirectAuthorizationLocked();
            }
            version = epoch;
            bindingVersion = relayBindingVersion;
        }
        if (changed) Changed?.Invoke();
        string? access = null;
        // The callback records the bearer token actually sent. That token is stored as
        // synthesisCatalogAccess, tying the catalog to the credential that fetched it.
        using var response = await commercial.SendAuthorizedAsync(
            HttpMethod.Get, "api/v1/account/personal-voices", null,
            HttpCompletionOption.ResponseContentRead, token,
            request => access = request.Headers.Authorization?.Parameter);
        await EnsureSuccessAsync(response, token);
        var loaded = await response.Content.ReadFromJsonAsync<PersonalVoiceCatalog>(token)
            ?? throw new InvalidDataException("个人音色列表无效。");
        // The account is read again after the response, because the session can end or switch
        // while the body is being read.
        if (!commercial.HasAccountSession ||
            accountId != await commercial.GetAccountIdAsync(token))
            throw new OperationCanceledException("账号已切换。");
        lock (sync)
        {
            // The result is discarded if the account, binding, device token or environment changed
            // while the request was in flight.
            if (version != epoch || bindingVersion != relayBindingVersion ||
                access is null || access != commercial.DeviceToken ||
                environment != SampleEnvironment || accountId != owner)
                throw new OperationCanceledException("账号或音色已更新，请重试。");
            // Grants are checked against the new catalog before it replaces the old one.
            ApplyDirectCatalogLocked(loaded);
            catalog = loaded;
            synthesisCatalogAccess = access;
            synthesisCatalogEnvironment = environment;
        }
        // The selection is applied only to the settings object. This method does not save it.
        var settings = Settings;
        // A saved personal selection is restored only for the same account, and only when its
        // model is current or allowed.
        if (loaded.ServiceAvailable && settings is not null &&
            settings.PersonalVoiceSelectionAccountId == accountId &&
            loaded.Items.Any(v => v.Id == settings.PersonalVoiceSelectionId && !v.Deleted &&
                (v.ActiveModel == settings.TtsModelId ||
                 (loaded.AllowedOldModels?.Contains(v.ActiveModel ?? "") ?? false))))
        {
            var id = VoicePrefix + settings.PersonalVoiceSelectionId;
            if (settings.TtsVoiceId != id) settings.TtsVoiceId = id;
        }
        // Raised after every successful load, whether or not anything differed.
        Changed?.Invoke();
        return loaded;
    }
    /// <summary>
    /// Only zh, en and ja are supported; any other language gets an empty list. Each descriptor
    /// advertises all three languages, whichever was asked for.
    /// </summary>
    public IReadOnlyList<TtsVoiceDescriptor> Available(string model, string language)
    {
        if (language is not ("zh" or "en" or "ja")) return [];
        lock (sync) return catalog.Items
            .Where(v => IsUsableCatalogVoiceLocked(v, model))
            .Select(v => new TtsVoiceDescriptor(
                VoicePrefix + v.Id, v.Name, "本人", new HashSet<string>
                { "zh", "en", "ja" }, "个人音色")).ToArray();
    }

    /// <summary>
    /// Example with current model M and allowed old models [O]: asking for M accepts voices on M or
    /// on O; asking for O accepts only voices on O; asking for any other model accepts nothing.
    /// </summary>
    private bool IsUsableCatalogVoiceLocked(PersonalVoiceItem voice, string model)
    {
        if (owner is null || !catalog.ServiceAvailable || voice.Deleted || voice.ActiveModel is null)
            return false;
        // The requested model must be current or allowed. The voice must be trained on that model,
        // or on an allowed old model when the current model is requested.
        if (model != catalog.CurrentModel && !(catalog.AllowedOldModels?.Contains(model ?? "") ?? false))
            return false;
        return voice.ActiveModel == model || model == catalog.CurrentModel &&
            (catalog.AllowedOldModels?.Contains(voice.ActiveModel) ?? false);
    }

    /// <summary>
    /// The text after the prefix is compared ordinally with the catalog id, so an id in a different
    /// GUID format does not match.
    /// </summary>
    private bool HasUsableCatalogVoiceLocked(string voiceId, string model) =>
        IsPersonal(voiceId) && catalog.Items.Any(voice =>
            voiceId.AsSpan(VoicePrefix.Length).SequenceEqual(voice.Id) &&
            IsUsableCatalogVoiceLocked(voice, model));

    /// <summary>
    /// Cleared only when the rejected token is the one that fetched the catalog. A catalog already
    /// refreshed with a newer token survives.
    /// </summary>
    private void InvalidateSynthesisCatalog(string access)
    {
        lock (sync)
            if (synthesisCatalogAccess == access)
                synthesisCatalogAccess = null;
    }

    /// <summary>
    /// These statuses suggest the catalog no longer reflects the server. Clearing the token makes
    /// the next synthesis refresh first.
    /// </summary>
    private void InvalidateSynthesisCatalogIfRejected(
        HttpStatusCode status, string access)
    {
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or
            HttpStatusCode.NotFound or HttpStatusCode.Conflict or
            HttpStatusCode.ServiceUnavailable)
            InvalidateSynthesisCatalog(access);
    }
    /// <summary>
    /// Validates the wave, then posts the sample with its metadata to the create endpoint, or to
    /// the migration endpoint of migrationId. It returns the server's voiceId. The owner and device
    /// token are checked before sending, and checked again when the request is built.
    /// </summary>
    public async Task<string> SubmitAsync(byte[] wave, string name, string language,
        string requestKey, string? migrationId = null, CancellationToken token = default,
        bool replaceSample = false, long? expectedAccountId = null)
    {
        PersonalVoiceWave.Validate(wave);
        var body = new
        {
            wave,
            metadata = new
            {
                requestKey, name, language,
                sampleSha256 = Convert.ToHexString(SHA256.HashData(wave)).ToLowerInvariant(),
                consent = true, replaceSample
            }
        };
        // An explicit expected account takes precedence over the cached AccountId.
        // SynchronizeAsync passes the sample's owner here.
        var expectedOwner = expectedAccountId ?? AccountId ??
            throw new InvalidOperationException("请先登录账号。");
        var accessToken = Commercial.DeviceToken;
        if (await Commercial.GetAccountIdAsync(token) != expectedOwner ||
            Commercial.DeviceToken != accessToken)
            throw new OperationCanceledException("账号已切换，请重新打开创建窗口。");
        using var response = await Commercial.SendAuthorizedAsync(
            HttpMethod.Post, "api/v1/account/personal-voices" +
            (migrationId == null ? "" : "/" + Guid.Parse(migrationId).ToString("N") + "/migration"),
            body, HttpCompletionOption.ResponseContentRead, token, request =>
            {
                // Runs while the request is being built. Throwing here aborts the submission if a
                // token refresh swapped the credential after the check above.
                if (Commercial.DeviceToken != accessToken ||
                    request.Headers.Authorization?.Parameter != accessToken)
                    throw new OperationCanceledException("账号已切换或登录状态已更新，请继续原创建记录。");
            });
        await EnsureSuccessAsync(response, token);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        return document.RootElement.GetProperty("voiceId").GetString()!;
    }
    /// <summary>
    /// Like every OperationAsync call, it refreshes the catalog after the server accepts the
    /// change.
    /// </summary>
    public async Task RenameAsync(string id, string name, CancellationToken token = default) =>
        await OperationAsync(HttpMethod.Put, id, new { name }, token);
    /// <summary>
    /// The server delete runs as a binding change. The local sample is removed only if that call
    /// succeeds, while the selection reset in the finally block runs regardless.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken token = default)
    {
        var settings = Settings;
        var vault = SampleVault();
        var accountId = AccountId;
        try
        {
            await ChangeDirectVoiceBindingAsync(HttpMethod.Delete, id, null, token);
            vault.Delete(id);
        }
        finally
        {
            // The selection is reset even if the delete fails. It falls back to the profile's
            // preferred voice, then to any non-personal voice for the target language, then to any
            // non-personal voice of the model.
            if (settings is not null && settings.PersonalVoiceSelectionAccountId == accountId &&
                settings.PersonalVoiceSelectionId == id)
            {
                settings.PersonalVoiceSelectionId = "";
                settings.PersonalVoiceSelectionAccountId = 0;
                var target = settings.SelfTranslation.ResolveTargetLanguage(settings.SourceLanguage);
                var fallback = AlibabaTtsModelCatalog.VoicesFor(settings.TtsModelId, target)
                    .Where(v => !IsPersonal(v.Id)).ToArray();
                var preferred = Commercial.Bootstrap?.LocalPolicy.TtsProfiles
                    ?.FirstOrDefault(p => p.ModelId == settings.TtsModelId)?.VoiceId;
                var selected = fallback.FirstOrDefault(v => v.Id == preferred) ?? fallback.FirstOrDefault();
                selected ??= AlibabaTtsModelCatalog.Get(settings.TtsModelId).Voices
                    .FirstOrDefault(v => !IsPersonal(v.Id));
                if (selected is not null)
                {
                    settings.TtsVoiceId = selected.Id;
                    settings.TtsVoiceUserSelected = false;
                }
                // The TTS cache is invalidated, through the injected callback when one exists,
                // before the reset selection is saved.
                if (invalidateOverride is not null) await invalidateOverride();
                else if (Translator.TtsCoordinator is not null)
                    await Translator.TtsCoordinator.InvalidateCacheAsync();
                settings.Save();
            }
        }
    }
    /// <summary>
    /// The revision goes in the request body, and the confirm runs as a binding change, so
    /// outstanding leases and previews are revoked first.
    /// </summary>
    public async Task ConfirmAsync(string id, long revision, CancellationToken token = default) =>
        await ChangeDirectVoiceBindingAsync(HttpMethod.Post, id + "/confirm", new { revision }, token);
    /// <summary>
    /// Wraps a server call that changes which resource backs a voice. It marks the change in
    /// progress, revokes direct authorization, and performs the call while holding the grant gate.
    /// </summary>
    private async Task ChangeDirectVoiceBindingAsync(HttpMethod method, string path,
        object? body, CancellationToken token)
    {
        lock (sync)
        {
            // The counter stays above zero for the whole server call. While it does, cached
            // catalogs and new grants are refused.
            directBindingChanges++;
            // Bumping this makes any RefreshAsync or SpeakStreamAsync that captured the old value
            // fail its check. Clearing the access token forces the next synthesis to refresh the
            // catalog.
            relayBindingVersion++;
            synthesisCatalogAccess = null;
        }
        try
        {
            // Grants are revoked before the call, and the grant gate is held during it, so no
            // lease is issued mid-change.
            RevokeDirectAuthorization();
            await directGrantGate.WaitAsync(token);
            try { await OperationAsync(method, path, body, token); }
            finally { directGrantGate.Release(); }
        }
        finally { lock (sync) directBindingChanges--; }
    }
    /// <summary>
    /// Any non-success status throws before the refresh. The paths appended here include rename,
    /// delete, confirm and submission cancel.
    /// </summary>
    private async Task OperationAsync(HttpMethod method, string path, object? body, CancellationToken token)
    {
        using var response = await Commercial.SendAuthorizedAsync(
            method, "api/v1/account/personal-voices/" + path, body,
            HttpCompletionOption.ResponseContentRead, token);
        await EnsureSuccessAsync(response, token);
        await RefreshAsync(token);
    }
    /// <summary>
    /// Non-candidate previews use direct synthesis when a runtime is active and the voice
    /// qualifies. Everything else uses the relay preview endpoint. Relay audio is returned only if
    /// the owner captured before the request is still current afterwards.
    /// </summary>
    public async Task<TtsAudioResult> PreviewAsync(string id, string model, string language,
        bool candidate = false, CancellationToken token = default)
    {
        // The id is normalized to "N" form so it matches the catalog ids that UsesDirectSynthesis
        // compares against.
        var logicalVoice = VoicePrefix + Guid.Parse(id).ToString("N");
        if (!candidate && Commercial.ActiveRuntimeId is not null)
        {
            await PrepareSynthesisCatalogAsync(logicalVoice, model, token);
            if (UsesDirectSynthesis(logicalVoice, model))
                return await PreviewDirectAsync(logicalVoice, model, language, token);
        }
        var audioOwner = await CaptureAudioOwnerAsync(token);
        var timer = Stopwatch.StartNew();
        using var response = await Commercial.SendAuthorizedAsync(HttpMethod.Get,
            $"api/v1/account/personal-voices/{Guid.Parse(id):N}/preview?language={Uri.EscapeDataString(language)}" +
            $"&candidate={candidate.ToString().ToLowerInvariant()}", null,
            HttpCompletionOption.ResponseContentRead, token,
            request => request.Headers.Add("X-Echo-Tts-Upstream", "websocket"));
        await EnsureSuccessAsync(response, token);
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        await AuthorizeHistoricalAudioAsync(audioOwner, token);
        return new(bytes, "audio/wav", "回音石个人音色", model, VoicePrefix + id,
            language, "固定音色试听", timer.Elapsed, "",
            default, audioOwner);
    }

    /// <summary>
    /// Refreshes the catalog if needed, then chooses the path: a direct lease when the voice
    /// qualifies, a streaming relay when a player is supplied, otherwise a buffered relay POST.
    /// Every path binds the audio to the owning account.
    /// </summary>
    public async Task<TtsAudioResult> SpeakAsync(TtsSynthesisRequest request, CancellationToken token)
    {
        if (!IsPersonal(request.VoiceId))
            throw new InvalidOperationException("音色类型错误。");
        await PrepareSynthesisCatalogAsync(request.VoiceId, request.ModelId, token);
        if (UsesDirectSynthesis(request.VoiceId, request.ModelId))
        {
            var lease = await GetDirectLeaseAsync(DirectId(request.VoiceId), request.ModelId,
                false, token);
            return await SpeakDirectAsync(request, lease, token);
        }
        // The relay path requires the voice in the usable list for the model and language. This
        // also refuses unsupported languages, which Available answers with an empty list.
        if (!Available(request.ModelId, request.Language).Any(v => v.Id == request.VoiceId))
            throw new InvalidOperationException("个人音色已删除、账号已切换或需要适配新模型。");
        var expectedAccount = AccountId;
        var access = Commercial.DeviceToken;
        var audioOwner = await CaptureAudioOwnerAsync(token);
        // The owner, account and token are compared after the await that captured the owner, so a
        // switch during that await aborts before any paid request.
        if (audioOwner.AccountId != expectedAccount || Commercial.DeviceToken != access)
            throw new OperationCanceledException("账号已切换，请重新发言。");
        if (request.StreamingPlayer is not null)
            return await SpeakStreamAsync(request, audioOwner, access, token);
        var id = Guid.Parse(request.VoiceId[VoicePrefix.Length..]).ToString("N");
        var timer = Stopwatch.StartNew();
        using var response = await Commercial.SendAuthorizedAsync(HttpMethod.Post,
            "api/v1/account/personal-voices/" + id + "/speak",
            new { request.Text, request.Language }, HttpCompletionOption.ResponseContentRead, token,
            message =>
            {
                if (Commercial.DeviceToken != access || message.Headers.Authorization?.Parameter != access)
                    throw new OperationCanceledException("账号已切换或登录状态已更新，请重新发言。");
                RequestRelaySnapshot(message, request);
            });
        // Runs before EnsureSuccessAsync throws, so a rejected request still forces the next
        // synthesis to refresh the catalog.
        InvalidateSynthesisCatalogIfRejected(response.StatusCode, access);
        await EnsureSuccessAsync(response, token, request);
        var body = await response.Content.ReadAsByteArrayAsync(token);
        await AuthorizeHistoricalAudioAsync(audioOwner, token);
        // Strips a framed request snapshot from the body when the content type says one is
        // present. Otherwise the body is returned as it is.
        body = ReadRelayAudio(request, response, body);
        request.StreamingInputCompleted?.Invoke();
        return new(body, "audio/wav", "回音石个人音色", request.ModelId, request.VoiceId,
            request.Language, request.Text, timer.Elapsed, "", default, audioOwner);
    }
    /// <summary>
    /// Re-authorizes cached audio before it is replayed. Non-personal audio passes, audio without
    /// an owner is refused, and directly synthesized audio must match the current lease stamp.
    /// Relay audio instead needs a fresh catalog that still lists the voice.
    /// </summary>
    public async Task AuthorizePlaybackAsync(TtsAudioResult audio, CancellationToken token)
    {
        if (!IsPersonal(audio.VoiceId)) return;
        await AuthorizeHistoricalAudioAsync(audio.PersonalVoiceOwner ??
            throw new InvalidOperationException("这段个人音色缓存缺少账号信息，请重新生成。"), token);
        if (audio.DirectVoiceAuthorization is { } stamp)
        {
            if (Commercial.ActiveRuntimeId != stamp.RuntimeId ||
                !UsesDirectSynthesis(audio.VoiceId, audio.ModelId))
                throw new OperationCanceledException("个人音色授权已改变，请重新生成。");
            var lease = await GetDirectLeaseAsync(DirectId(audio.VoiceId), audio.ModelId, false, token);
            GuardDirectLease(lease, token);
            if (!MatchesAuthorization(stamp, lease))
                throw new OperationCanceledException("个人音色授权已改变，请重新生成。");
            return;
        }
        await RefreshAsync(token);
        if (!Available(audio.ModelId, audio.Language).Any(v => v.Id == audio.VoiceId))
            throw new InvalidOperationException("个人音色已删除或不属于当前账号，请重新选择。");
    }

    /// <summary>
    /// The account is read before the session check. The result pairs that account with the current
    /// environment string.
    /// </summary>
    private async Task<PersonalVoiceAudioOwner> CaptureAudioOwnerAsync(CancellationToken token)
    {
        var accountId = await Commercial.GetAccountIdAsync(token);
        if (!Commercial.HasAccountSession || accountId is not { } id)
            throw new InvalidOperationException("请先登录账号。");
        return new PersonalVoiceAudioOwner(id, SampleEnvironment);
    }

    /// <summary>
    /// Both the environment and the account must equal the current ones. A configuration change
    /// therefore also locks out earlier audio.
    /// </summary>
    internal async Task AuthorizeHistoricalAudioAsync(
        PersonalVoiceAudioOwner audioOwner, CancellationToken token)
    {
        var current = audioOwner.Environment == SampleEnvironment &&
            Commercial.HasAccountSession &&
            audioOwner.AccountId == await Commercial.GetAccountIdAsync(token);
        if (!current || !Commercial.HasAccountSession)
            throw new PersonalVoiceAudioAccessException(
                "请登录生成这段个人音色语音的账号后再播放。");
    }

    /// <summary>
    /// Returns on success. Otherwise it reads an optional "error" code from a JSON object body and
    /// maps it to a user message, falling back to a generic one. A non-JSON or empty body leaves
    /// the code empty. For relay requests, an embedded request snapshot is reported first.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken token,
        TtsSynthesisRequest? relayRequest = null)
    {
        if (response.IsSuccessStatusCode) return;
        var code = "";
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (document.RootElement.TryGetProperty("error", out var value) &&
                    value.ValueKind == JsonValueKind.String)
                    code = value.GetString();
                if (relayRequest is not null && document.RootElement.TryGetProperty(
                        "requestSnapshot", out var snapshot) && snapshot.ValueKind == JsonValueKind.String)
                    ReportRelayEncodedSnapshot(relayRequest, "personal-voice-relay-http",
                        snapshot.GetString()!);
            }
        }
        catch (JsonException) { }
        throw new InvalidOperationException(code switch
        {
            "personal_voice_unavailable" or "personal_voice_credential_isolation_required" =>
                "个人音色尚未开放，请稍后重试。",
            "voice_direct_unavailable" => "这个音色暂时无法直连，请刷新音色后重试。",
            "voice_slot_full" => "当前账号已有个人音色，请先删除后再创建。",
            "voice_daily_limit" => "今天的创建提交次数已达上限，请明天再试。",
            "voice_migration_daily_limit" => "今天的模型适配次数已达上限，请明天再试。",
            "voice_creation_cancelled" => "这次创建已取消，请重新开始。",
            "voice_creation_already_finished" => "音色已创建完成，请在管理音色中操作。",
            "voice_migration_already_finished" => "候选音色已生成，请先查看试听结果。",
            "voice_job_in_progress" => "已有音色正在创建，请先查看当前进度。",
            "runtime_not_active" => "请先开始正常计费会话后使用个人音色发言。",
            "voice_not_found" or "voice_deleted" => "个人音色已删除或不属于当前账号。",
            _ => "个人音色操作未完成，请刷新后重试。"
        });
    }
    /// <summary>
    /// LazyInitializer publishes a single adapter even if two threads race to create it.
    /// </summary>
    private AlibabaAudioTtsWebSocketAdapter DirectWebSocket =>
        LazyInitializer.EnsureInitialized(ref directWebSocket,
            () => CreateDirectWebSocket(() => new ClientWebSocketTtsTransport()));
    /// <summary>
    /// The adapter's own credential provider returns null. SpeakDirectWebSocketAsync attaches the
    /// credential to each request through PersonalVoiceAccess instead.
    /// </summary>
    private static AlibabaAudioTtsWebSocketAdapter CreateDirectWebSocket(
        Func<ITtsWebSocketTransport> transport) =>
        new(transport, static (_, _, _) => Task.FromResult<AlibabaRecognitionCredentials?>(null),
            static () => new BufferedTtsChunkPlayer());
    /// <summary>
    /// For example, a personal voice requested with any other model returns false at once, without
    /// taking the lock.
    /// </summary>
    internal bool UsesDirectSynthesis(string voiceId, string model)
    {
        // Direct synthesis is used only for this one model, and only when the catalog enables it
        // for a live voice trained on that model.
        if (!IsPersonal(voiceId) || model != "qwen-audio-3.1-tts-flash") return false;
        lock (sync) return catalog.DirectSynthesisEnabled && catalog.ServiceAvailable &&
            catalog.CurrentModel == model &&
            catalog.Items.Any(v => !v.Deleted && v.ActiveModel == model &&
                VoicePrefix + v.Id == voiceId);
    }
    internal async Task PrepareSynthesisCatalogAsync(string voiceId, string model, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The catalog is reused only when it was fetched with the current device token and
        // environment and no binding change is pending. The check runs again under the gate so
        // that concurrent callers refresh once.
        bool hasUsableCatalog()
        {
            var commercial = Commercial;
            var access = commercial.HasAccountSession ? commercial.DeviceToken : null;
            var environment = SampleEnvironment;
            lock (sync) return access is not null && synthesisCatalogAccess == access &&
                synthesisCatalogEnvironment == environment && directBindingChanges == 0 &&
                HasUsableCatalogVoiceLocked(voiceId, model);
        }

        // A UI list can exist before the account or runtime snapshot is current.
        // Only a refreshed owner/device-token pair may authorize a personal
        // synthesis request; otherwise a stale selection must not enter a paid path.
        if (hasUsableCatalog()) return;

        await synthesisCatalogGate.WaitAsync(token);
        try
        {
            if (!hasUsableCatalog()) await RefreshAsync(token);
        }
        finally { synthesisCatalogGate.Release(); }
    }

    /// <summary>
    /// Strips the prefix and normalizes to 32 hex digits. A suffix that is not a GUID throws
    /// FormatException.
    /// </summary>
    private static string DirectId(string voiceId) =>
        Guid.Parse(voiceId[VoicePrefix.Length..]).ToString("N");

    /// <summary>
    /// The caller holds the lock. Incrementing the revocation count invalidates every lease and
    /// audio stamp issued before, even those not stored in the dictionaries.
    /// </summary>
    private void ClearDirectAuthorizationLocked()
    {
        directGrants.Clear();
        directPreviews.Clear();
        directCatalogCheckedAt = default;
        directRevocation++;
    }

    /// <summary>
    /// Raising Changed lets subscribed guards cancel any direct synthesis or playback using a
    /// revoked lease.
    /// </summary>
    private void RevokeDirectAuthorization()
    {
        lock (sync) ClearDirectAuthorizationLocked();
        Changed?.Invoke();
    }

    /// <summary>
    /// A single cached grant that no longer matches a live voice with the same model and revision
    /// clears all grants and previews, as does a catalog with direct synthesis or the service
    /// disabled.
    /// </summary>
    private void ApplyDirectCatalogLocked(PersonalVoiceCatalog loaded)
    {
        if (!loaded.DirectSynthesisEnabled || !loaded.ServiceAvailable ||
            directGrants.Values.Any(lease => !loaded.Items.Any(v =>
                v.Id == lease.Grant.VoiceId && !v.Deleted &&
                v.ActiveModel == lease.Grant.ModelId && v.Revision == lease.Grant.Revision)))
            ClearDirectAuthorizationLocked();
        directCatalogCheckedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Returns null when the voice does not use direct synthesis. Otherwise it returns a callback
    /// that stores a grant delivered with a runtime activation response, provided the session is
    /// unchanged since this call.
    /// </summary>
    internal Action<System.Text.Json.JsonElement?>? PrepareActivationGrant(
        string voiceId, string model, string runtime, string access)
    {
        if (!UsesDirectSynthesis(voiceId, model)) return null;
        var id = DirectId(voiceId); long expectedEpoch, expectedRevocation;
        // Captured now so the callback can detect an account switch or a revocation between
        // preparation and activation.
        lock (sync) { expectedEpoch = epoch; expectedRevocation = directRevocation; }
        // The returned callback may run later with the activation response. A null, malformed or
        // mismatched grant is ignored silently.
        return value =>
        {
            if (value is not { } element) return;
            DirectVoiceGrant? grant;
            try
            {
                grant = JsonSerializer.Deserialize<DirectVoiceGrant>(
                    element, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            }
            catch (JsonException) { return; }
            var now = DateTimeOffset.UtcNow;
            // The grant is accepted only when it names the same voice, model and runtime as the
            // activation. Its expiry must fall within the next two minutes, and the session must
            // still be billable.
            if (grant is null || grant.VoiceId != id || grant.ModelId != model ||
                grant.RuntimeId != runtime || grant.ConfigVersion < 1 || grant.Revision < 1 ||
                grant.ExpiresAt <= now ||
                grant.ExpiresAt > now.AddMinutes(2) || string.IsNullOrWhiteSpace(grant.ResourceId) ||
                Commercial.DeviceToken != access ||
                Commercial.ActiveRuntimeId != runtime || !Commercial.HasAccountSession ||
                Commercial.RemainingSeconds <= 0) return;
            lock (sync)
            {
                // Epoch, revocation count and binding changes are compared with the values
                // captured when the callback was created. A grant for a session or binding that
                // has since changed is dropped.
                if (epoch != expectedEpoch || directRevocation != expectedRevocation ||
                    directBindingChanges != 0 || !catalog.DirectSynthesisEnabled ||
                    !catalog.ServiceAvailable || catalog.CurrentModel != model ||
                    grant.AccountId != owner ||
                    !catalog.Items.Any(v => !v.Deleted && v.Id == id && v.ActiveModel == model &&
                        v.Revision == grant.Revision)) return;
                // A still-valid grant for the same access token, epoch and runtime is kept rather
                // than replaced.
                if (directGrants.TryGetValue(id, out var current) &&
                    current.Access == access && current.AccountEpoch == epoch &&
                    current.Grant.RuntimeId == runtime && current.Grant.ExpiresAt > now) return;
                directGrants[id] = new(grant, epoch, directRevocation, access);
            }
        };
    }
    /// <summary>
    /// Returns a cached lease still valid for at least the minimum window, or fetches a new grant
    /// under the gate. A grant is stored only if it matches the request, the owner and the state
    /// captured before the call.
    /// </summary>
    private async Task<DirectVoiceLease?> GetDirectLeaseAsync(string id, string model,
        bool prefetch, CancellationToken token)
    {
        // A prefetch asks for at least 20 seconds of remaining validity, so a grant that is about
        // to expire is renewed early. Synthesis accepts any grant that has not yet expired.
        var minimum = prefetch ? GrantRefreshWindow : TimeSpan.Zero;
        var access = Commercial.DeviceToken;
        var runtime = Commercial.ActiveRuntimeId;
        // Requires a device token, an active runtime, a session and positive remaining billed
        // time. It throws before consulting the cache.
        if (access is null || runtime is null || !Commercial.HasAccountSession ||
            Commercial.RemainingSeconds <= 0)
            throw new InvalidOperationException("请先开始正常计费会话后使用个人音色。");
        DirectVoiceLease? existing()
        {
            lock (sync)
                return directBindingChanges == 0 &&
                    directGrants.TryGetValue(id, out var value) &&
                    value.Access == access && value.AccountEpoch == epoch &&
                    value.Grant.RuntimeId == runtime && value.Grant.ModelId == model &&
                    value.Grant.ExpiresAt > DateTimeOffset.UtcNow + minimum ? value : null;
        }
        // Fast path without the gate. The cached lease is checked again under the gate, because
        // another caller may have fetched one while this caller waited.
        if (existing() is { } cached) return cached;
        await directGrantGate.WaitAsync(token);
        try
        {
            if (existing() is { } shared) return shared;
            // Eligibility is checked again under the gate, because the catalog may have changed
            // while this caller waited.
            if (!UsesDirectSynthesis(VoicePrefix + id, model))
                throw new InvalidOperationException("个人音色当前无法直连，请刷新后重试。");
            long expectedEpoch, expectedRevocation; long? expectedOwner;
            lock (sync)
            {
                // A binding change in progress blocks new grants, so a delete or confirm cannot
                // race a fresh lease for the old binding.
                if (directBindingChanges != 0)
                    throw new OperationCanceledException("个人音色正在更新，请重试。");
                expectedOwner = owner;
                expectedEpoch = epoch;
                expectedRevocation = directRevocation;
            }
            using var response = await Commercial.SendAuthorizedAsync(HttpMethod.Get,
                "api/v1/account/personal-voices/" + id + "/synthesis-grant?runtimeId=" +
                Uri.EscapeDataString(runtime), null, HttpCompletionOption.ResponseContentRead, token,
                request =>
                {
                    // Runs while the request is built. It aborts if the credential or the runtime
                    // changed after the checks above.
                    if (request.Headers.Authorization?.Parameter != access ||
                        Commercial.ActiveRuntimeId != runtime)
                        throw new OperationCanceledException("个人音色会话已改变，请重试。");
                });
            // Rejection statuses clear every direct grant and the synthesis catalog token. This
            // happens only when no other account switch or revocation has occurred since the
            // request started, so newer state is not wiped.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or
                HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.ServiceUnavailable)
            {
                bool changed;
                lock (sync)
                {
                    changed = epoch == expectedEpoch && directRevocation == expectedRevocation;
                    if (changed)
                    {
                        ClearDirectAuthorizationLocked();
                        if (synthesisCatalogAccess == access) synthesisCatalogAccess = null;
                    }
                }
                if (changed) Changed?.Invoke();
            }
            // Failure statuses still throw here, after the state clearing above has run.
            await EnsureSuccessAsync(response, token);
            var grant = await response.Content.ReadFromJsonAsync<DirectVoiceGrant>(token)
                ?? throw new InvalidDataException("个人音色授权无效。");
            var now = DateTimeOffset.UtcNow;
            // A returned grant must match the request and the owner captured before the call,
            // expire within two minutes, and be issued while the token and runtime are unchanged.
            if (grant.VoiceId != id || grant.ModelId != model || grant.RuntimeId != runtime ||
                grant.AccountId != expectedOwner || grant.Revision < 1 || grant.ConfigVersion < 1 ||
                grant.ExpiresAt <= now ||
                grant.ExpiresAt > now.AddMinutes(2) || string.IsNullOrWhiteSpace(grant.ResourceId) ||
                Commercial.DeviceToken != access || Commercial.ActiveRuntimeId != runtime)
                throw new InvalidDataException("个人音色授权已改变，请刷新后重试。");
            DirectVoiceLease lease;
            bool durableIdentityChanged;
            lock (sync)
            {
                if (epoch != expectedEpoch || directRevocation != expectedRevocation ||
                    directBindingChanges != 0 || !catalog.DirectSynthesisEnabled)
                    throw new OperationCanceledException("个人音色授权已改变，请重试。");
                // If the server's binding differs from the cached lease for this voice, every
                // lease and preview is cleared, because they may reference the old resource or
                // revision.
                durableIdentityChanged = directGrants.TryGetValue(id, out var current) &&
                    !SameBinding(current.Grant, grant);
                if (durableIdentityChanged) ClearDirectAuthorizationLocked();
                lease = new(grant, epoch, directRevocation, access);
                directGrants[id] = lease;
            }
            if (durableIdentityChanged) Changed?.Invoke();
            return lease;
        }
        finally { directGrantGate.Release(); }
    }

    /// <summary>
    /// Compares identity fields only. Expiry, endpoint and audio parameters are ignored, so a
    /// renewal differing only in those does not clear other leases.
    /// </summary>
    private static bool SameBinding(DirectVoiceGrant a, DirectVoiceGrant b) =>
        a.VoiceId == b.VoiceId && a.ResourceId == b.ResourceId && a.ModelId == b.ModelId &&
        a.Revision == b.Revision && a.ConfigVersion == b.ConfigVersion && a.AccountId == b.AccountId &&
        a.RuntimeId == b.RuntimeId;

    /// <summary>
    /// Throws OperationCanceledException unless the session, token, runtime, remaining time and
    /// stored lease all still match. It serves as the guard callback for direct synthesis and its
    /// players.
    /// </summary>
    private void GuardDirectLease(DirectVoiceLease lease, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Commercial.DeviceToken != lease.Access || !Commercial.HasAccountSession)
            throw new OperationCanceledException("账号已切换，请重新发言。");
        if (Commercial.ActiveRuntimeId != lease.Grant.RuntimeId || Commercial.RemainingSeconds <= 0)
            throw new OperationCanceledException("个人音色运行会话已结束。");
        lock (sync)
        {
            // A lease is usable only while its epoch and revocation count are current and the
            // stored grant is still the same binding and not expired.
            if (epoch != lease.AccountEpoch || directRevocation != lease.Revocation ||
                !directGrants.TryGetValue(lease.Grant.VoiceId, out var current) ||
                !SameBinding(lease.Grant, current.Grant) ||
                current.Grant.ExpiresAt <= DateTimeOffset.UtcNow)
                throw new OperationCanceledException("个人音色授权已过期或被撤回。");
        }
    }

    /// <summary>
    /// The credential endpoint must equal the grant endpoint exactly. The call to SpeechEndpoint
    /// runs the endpoint through its own validation as well.
    /// </summary>
    private static Uri ValidateDirectEndpoint(DirectVoiceLease lease, AlibabaRecognitionCredentials credential)
    {
        if (!Uri.TryCreate(credential.Endpoint, UriKind.Absolute, out var endpoint) ||
            !Uri.TryCreate(lease.Grant.Endpoint, UriKind.Absolute, out var expected) ||
            endpoint != expected)
            throw new InvalidOperationException("个人音色与当前云端授权不匹配，请刷新后重试。");
        _ = PersonalVoiceDirectSse.SpeechEndpoint(credential.Endpoint);
        return endpoint;
    }

    /// <summary>
    /// Audio format and prosody come from the grant, not from the caller's runtime profile. Only
    /// the protocol is taken from the caller.
    /// </summary>
    private static TtsModelRuntimeProfile DirectProfile(
        string voice,
        DirectVoiceLease lease,
        TtsProtocol protocol) => new(
            lease.Grant.ModelId, protocol, voice, "pcm", lease.Grant.SampleRate,
            0, lease.Grant.Volume, lease.Grant.SpeechRate, lease.Grant.Pitch, lease.Grant.Instructions);

    /// <summary>
    /// Stamps the audio with the grant's account and an authorization stamp. AuthorizePlaybackAsync
    /// and CancelPlaybackOnDirectRevocation later compare that stamp with the current lease.
    /// </summary>
    private TtsAudioResult BindDirectAudio(TtsAudioResult audio, DirectVoiceLease lease) =>
        audio with
        {
            Provider = "回音石个人音色",
            PersonalVoiceOwner = new PersonalVoiceAudioOwner(lease.Grant.AccountId, SampleEnvironment),
            DirectVoiceAuthorization = new PersonalVoiceAuthorization(
                lease.Grant.RuntimeId, lease.Grant.Revision, lease.Grant.ConfigVersion,
                lease.AccountEpoch, lease.Revocation)
        };

    /// <summary>
    /// Runs one direct synthesis under a lease. It fetches a cloud credential, checks the endpoint
    /// and sample rate, then streams either over WebSocket or by SSE into a buffer and an optional
    /// player. Usage is recorded, and the lease is re-checked at each step.
    /// </summary>
    private async Task<TtsAudioResult> SpeakDirectAsync(
        TtsSynthesisRequest request, DirectVoiceLease lease, CancellationToken token)
    {
        var grant = lease.Grant;
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The total timeout is clamped to between 1 and 45 seconds. The first-audio timeout is
        // clamped to between 1 and 120 seconds, and after that it is reset per chunk to between 1
        // and 30 seconds.
        lifetime.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.TotalTimeoutSeconds, 1, 45)));
        var lifetimeToken = lifetime.Token;
        using var receive = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
        receive.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.FirstAudioTimeoutSeconds, 1, 120)));
        var timer = Stopwatch.StartNew();
        // Checks the lease against the lifetime token, so a total timeout also fails the guard.
        void guard() => GuardDirectLease(lease, lifetimeToken);
        // Used as a Changed handler. It cancels instead of throwing, and ignores disposal because
        // a handler already running on another thread can reach sources this method has disposed.
        void guardToLifetime()
        {
            try { guard(); }
            catch (OperationCanceledException) { try { lifetime.Cancel(); } catch (ObjectDisposedException) { } }
            catch (ObjectDisposedException) { }
        }
        // Any Changed event re-checks the lease and cancels the whole synthesis if the lease has
        // been revoked.
        Changed += guardToLifetime;
        try
        {
            guard();
            // The credential fetch uses the receive token, so the first-audio deadline also covers
            // it.
            var credential = await Commercial.GetAlibabaCredentialAsync(
                grant.ModelId, "tts", receive.Token);
            guard();
            var endpoint = ValidateDirectEndpoint(lease, credential);
            // The grant's sample rate must agree with the caller's runtime profile. Otherwise the
            // audio would be played at the wrong rate.
            if (request.RuntimeProfile is { } expectedProfile &&
                expectedProfile.SampleRate != grant.SampleRate)
                throw new InvalidOperationException("语音配置已改变，请刷新后重试。");
            var protocol = request.RuntimeProfile?.Protocol ?? TtsProtocol.Http;
            var profile = DirectProfile(request.VoiceId, lease, protocol);
            // Wrapping the player re-authorizes every chunk and the completion before it plays.
            ITtsChunkPlayer? authorized = request.StreamingPlayer is null ? null :
                new AuthorizedPlayer(request.StreamingPlayer, guard);
            // Gives the caller the guard and a way to tie its own playback cancellation to Changed
            // events.
            request.LiveAudioAuthorized?.Invoke(new LiveTtsAuthorization(guard,
                playback => WatchLiveAudio(guard, playback)));
            if (protocol == TtsProtocol.WebSocket)
                return await SpeakDirectWebSocketAsync(
                    request, lease, credential, profile, authorized, guard, lifetime.Token);
            await using var pump = authorized is null ? null : new BoundedTtsChunkPump(authorized);
            using var audio = new MemoryStream();
            // Started with the character count of the text. The await using disposes the usage
            // attempt on every exit path after the callbacks below have filled in its fields.
            await using var usage = await UsageAttempt.BeginAsync("tts", grant.ModelId, endpoint,
                request.UsageContext,
                AlibabaCharacterBilling.Count(request.Text),
                0,
                UsageAttempt.TestRecorder.Value ?? Commercial.CreateUsageRecorder(), true);
            try
            {
                guard();
                await PersonalVoiceDirectSse.StreamAsync(
                    directHttpOverride ?? DirectHttp.Value, credential.Endpoint,
                    credential.ApiKey, grant.ModelId, grant.ResourceId, request.Language,
                    request.Text, profile, async (chunk, ct) =>
                    {
                        guard();
                        // After each chunk the receive deadline becomes the inter-packet window,
                        // clamped to 1 to 30 seconds. A stall later in the stream therefore still
                        // times out.
                        receive.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(
                            request.InterPacketTimeoutSeconds, 1, 30)));
                        await audio.WriteAsync(chunk, ct);
                        if (pump is not null) await pump.WriteAsync(chunk, ct);
                    }, (tokens, id, complete) =>
                    {
                        usage.Tokens = tokens;
                        usage.RequestId = id;
                        usage.UsageComplete = complete;
                    }, receive.Token, request.WireRequestSent);
                usage.Success = true;
                guard();
                // ToArray copies the buffer, so zeroing it afterwards leaves the result intact. At
                // a 24000 Hz grant the content type reads audio/pcm;rate=24000;channels=1;bits=16.
                var result = BindDirectAudio(new TtsAudioResult(audio.ToArray(),
                    $"audio/pcm;rate={grant.SampleRate};channels=1;bits=16",
                    "回音石个人音色", request.ModelId, request.VoiceId, request.Language, request.Text,
                    timer.Elapsed, usage.RequestId ?? "", usage.Tokens) { CostUsageRecorded = usage.Covered }, lease);
                // The caller learns that input is complete and that audio is ready before the
                // player is told to finish.
                request.StreamingInputCompleted?.Invoke();
                request.AudioReady?.Invoke(result);
                if (pump is not null) await pump.CompleteAsync(lifetime.Token);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Caller or lifetime cancellation is recorded as cancelled. Only the receive
                // deadline counts as a timeout.
                usage.ErrorCode = token.IsCancellationRequested || lifetime.IsCancellationRequested ? "cancelled" : "tts_timeout";
                throw;
            }
            catch
            {
                usage.ErrorCode = "personal_tts_direct_failed"; throw;
            }
            finally
            {
                if (audio.TryGetBuffer(out var used)) CryptographicOperations.ZeroMemory(used);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && receive.IsCancellationRequested)
        {
            GuardDirectLease(lease, token);
            throw new InvalidOperationException("个人音色直连等待音频超时，请重试。");
        }
        finally { Changed -= guardToLifetime; }
    }

    /// <summary>
    /// Runs the supplied unsubscribe action on dispose. Used to detach Changed handlers.
    /// </summary>
    private sealed class PlaybackSubscription(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }

    private sealed class AuthorizedPlayer(ITtsChunkPlayer inner, Action guard) : ITtsChunkPlayer
    {
        /// <summary>
        /// Every chunk and completion is re-authorized before it is played. Stop is always allowed.
        /// </summary>
        public Task PlayChunkAsync(ReadOnlyMemory<byte> chunk, CancellationToken token)
        { guard(); return inner.PlayChunkAsync(chunk, token); }
        public Task CompleteAsync(CancellationToken token)
        { guard(); return inner.CompleteAsync(token); }
        public Task StopAsync(CancellationToken token) => inner.StopAsync(token);
    }

    /// <summary>
    /// Server-issued authorization for direct synthesis. It names the resource, model, revision,
    /// configuration version, runtime, account, endpoint and audio settings, with an expiry checked
    /// to be at most two minutes ahead.
    /// </summary>
    private sealed record DirectVoiceGrant(
        string VoiceId, string ResourceId, string ModelId, long Revision, long ConfigVersion,
        DateTimeOffset ExpiresAt, int SampleRate, int Volume, double SpeechRate, double Pitch,
        Dictionary<string, string> Instructions, string RuntimeId, long AccountId, string Endpoint);

    /// <summary>
    /// A grant together with the epoch, revocation count and device token that were current when it
    /// was stored.
    /// </summary>
    private sealed record DirectVoiceLease(
        DirectVoiceGrant Grant, long AccountEpoch, long Revocation, string Access);

    /// <summary>
    /// Validates the request parameters before connecting. It hands the adapter the credential,
    /// resource, runtime and guard. The result is bound to the lease inside the adapter's
    /// audio-ready callback, which also runs the guard.
    /// </summary>
    private async Task<TtsAudioResult> SpeakDirectWebSocketAsync(
        TtsSynthesisRequest request, DirectVoiceLease lease, AlibabaRecognitionCredentials credential,
        TtsModelRuntimeProfile profile, ITtsChunkPlayer? player, Action guard, CancellationToken token)
    {
        PersonalVoiceDirectSse.ValidateRequest(
            credential.Endpoint, credential.ApiKey, lease.Grant.ModelId,
            lease.Grant.ResourceId, request.Language, request.Text, profile);
        TtsAudioResult? ready = null;
        var webSocketRequest = new TtsStreamingRequest(
            request.Text, request.Language, profile, "", player,
            () => { guard(); request.StreamingInputCompleted?.Invoke(); },
            request.ConnectionTimeoutSeconds, request.FirstAudioTimeoutSeconds,
            request.InterPacketTimeoutSeconds, request.TotalTimeoutSeconds,
            request.WireRequestSent is { } observe
                ? (kind, payload) => observe("personal-voice-" + kind, payload) : null,
            request.UsageContext,
            audio => { guard(); ready = BindDirectAudio(audio, lease); request.AudioReady?.Invoke(ready); })
        {
            PersonalVoiceAccess = new(credential, lease.Grant.ResourceId,
                lease.Grant.RuntimeId, guard,
                UsageAttempt.TestRecorder.Value ?? Commercial.CreateUsageRecorder())
        };
        // The result is returned only if the WebSocket task completed and the audio-ready callback
        // bound the audio to the lease.
        var result = await DirectWebSocket.SynthesizeAsync(webSocketRequest, token);
        guard();
        if (result.State != TtsTaskState.Completed || ready is null)
            throw new InvalidOperationException("个人音色 WebSocket 合成未完成，请重试。");
        return ready;
    }
    /// <summary>
    /// Serialized by the preview gate. It reuses a cached preview whose stamp matches the current
    /// lease, and otherwise synthesizes a fixed sentence over WebSocket.
    /// </summary>
    private async Task<TtsAudioResult> PreviewDirectAsync(
        string voiceId, string model, string language, CancellationToken token)
    {
        await directPreviewGate.WaitAsync(token);
        try
        {
            var lease = await GetDirectLeaseAsync(DirectId(voiceId), model, false, token);
            GuardDirectLease(lease, token);
            // Previews are cached per voice and language and are reused only while their
            // authorization stamp matches the current lease.
            var key = voiceId + "/" + language;
            lock (sync)
            {
                if (directPreviews.TryGetValue(key, out var cached) &&
                    MatchesAuthorization(cached.DirectVoiceAuthorization, lease))
                    return cached;
            }
            // Fixed preview sentence per supported language. Any other language throws before a
            // lease is used.
            var text = language switch
            {
                "zh" => "你好，这是我的回音石音色试听。",
                "en" => "Hello, this is my voice preview in Echo.",
                "ja" => "こんにちは、これは私の声の試聴です。",
                _ => throw new ArgumentException("暂不支持该试听语言。", nameof(language))
            };
            // Numeric arguments are the preview timeouts in seconds: connection 5, first audio 10,
            // inter-packet 5, total 45.
            var result = await SpeakDirectAsync(new(text, language, model, voiceId,
                DirectProfile(voiceId, lease, TtsProtocol.WebSocket),
                null, null, 5, 10, 5, 45, null,
                new UsageContext(null, null, "personal_preview"), null), lease, token);
            // A preview can outlive its grant. Paid model audio must never be
            // saved as a reusable preview unless it was authorized immediately
            // before insertion.
            GuardDirectLease(lease, token);
            // The preview is stored only if no revocation or account change happened during
            // synthesis.
            lock (sync)
                if (directRevocation == lease.Revocation && epoch == lease.AccountEpoch)
                    directPreviews[key] = result;
            return result;
        }
        finally { directPreviewGate.Release(); }
    }
    /// <summary>
    /// A null stamp never matches, so audio synthesized through the relay never passes as direct
    /// audio.
    /// </summary>
    private static bool MatchesAuthorization(PersonalVoiceAuthorization? stamp, DirectVoiceLease lease) =>
        stamp is not null && stamp.RuntimeId == lease.Grant.RuntimeId &&
        stamp.Revision == lease.Grant.Revision && stamp.ConfigVersion == lease.Grant.ConfigVersion &&
        stamp.AccountEpoch == lease.AccountEpoch && stamp.Revocation == lease.Revocation;

    /// <summary>
    /// Returns null for audio without a direct stamp. Otherwise it cancels playback as soon as the
    /// runtime changes, the stored lease stops matching the stamp, or the lease expires.
    /// </summary>
    internal IDisposable? CancelPlaybackOnDirectRevocation(
        TtsAudioResult audio, CancellationTokenSource playback)
    {
        if (audio.DirectVoiceAuthorization is not { } stamp) return null;
        var id = DirectId(audio.VoiceId);
        void check()
        {
            bool valid;
            lock (sync)
                valid = Commercial.ActiveRuntimeId == stamp.RuntimeId &&
                    directGrants.TryGetValue(id, out var lease) && MatchesAuthorization(stamp, lease) &&
                    lease.Grant.ExpiresAt > DateTimeOffset.UtcNow;
            if (!valid) { try { playback.Cancel(); } catch (ObjectDisposedException) { } }
        }
        // The subscription is added before the first check so a revocation between the two cannot
        // be missed. Disposing the returned object detaches the handler.
        Changed += check; check();
        return new PlaybackSubscription(() => Changed -= check);
    }

    /// <summary>
    /// Relays a streaming synthesis as NDJSON frames: one start frame, then audio frames, then a
    /// complete frame. Whole 16-bit samples are forwarded to an authorized player and a buffer.
    /// Each frame is re-checked against the session captured at entry.
    /// </summary>
    private async Task<TtsAudioResult> SpeakStreamAsync(TtsSynthesisRequest request,
        PersonalVoiceAudioOwner ownerScope, string access, CancellationToken token)
    {
        var language = request.Language;
        var voiceId = request.VoiceId;
        var runtime = Commercial.ActiveRuntimeId;
        long requestEpoch, bindingVersion;
        lock (sync)
        {
            requestEpoch = epoch;
            bindingVersion = relayBindingVersion;
        }
        // Every chunk is re-validated against the session captured at entry: device token,
        // runtime, environment, account epoch, relay binding version, no binding change in flight,
        // and the voice still usable in the catalog.
        bool stillCurrent()
        {
            var commercial = Commercial;
            if (!commercial.HasAccountSession || commercial.DeviceToken != access ||
                commercial.ActiveRuntimeId != runtime || SampleEnvironment != ownerScope.Environment ||
                language is not ("zh" or "en" or "ja")) return false;
            lock (sync) return epoch == requestEpoch &&
                relayBindingVersion == bindingVersion && directBindingChanges == 0 &&
                owner == ownerScope.AccountId &&
                HasUsableCatalogVoiceLocked(voiceId, request.ModelId);
        }
        void guard()
        {
            if (!stillCurrent()) throw new OperationCanceledException("个人音色所属账号、登录状态或可用状态已改变。");
        }
        guard();
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        lifetime.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.TotalTimeoutSeconds, 1, 45)));
        using var receive = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        receive.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.FirstAudioTimeoutSeconds, 1, 120)));
        // Changed fires on any account or catalog update. If authorization is lost, the handler
        // cancels the lifetime token instead of throwing, because it runs on the event raiser's
        // thread.
        void guardLive()
        {
            try { guard(); }
            catch (OperationCanceledException) { lifetime.Cancel(); }
        }
        Changed += guardLive;
        var timer = Stopwatch.StartNew();
        // Cancelling the lifetime token stops the streaming player, so a timeout or loss of
        // authorization silences audio that is already queued.
        var registration = lifetime.Token.Register(() => _ = (request.StreamingPlayer?.StopAsync(CancellationToken.None)));
        BoundedTtsChunkPump? pump = null;
        MemoryStream? audio = null;
        try
        {
        // The player is non-null here, because SpeakAsync calls this method only when a streaming
        // player is supplied.
        pump = new BoundedTtsChunkPump(new AuthorizedPlayer(request.StreamingPlayer!, guard));
        var audioComplete = false; var audioValid = false; var audioFormatSent = false;
        var sampleRate = 0;
        // The odd byte carries a split sample between frames. The relay model is compared later
        // with the completion record.
        byte? odd = null; string? relayModel = null;
        audio = new MemoryStream();
        PersonalVoiceRelayCompletion? relayCompletion = null;
        var id = Guid.Parse(request.VoiceId[VoicePrefix.Length..]).ToString("N");
        using var response = await Commercial.SendAuthorizedAsync(HttpMethod.Post,
            "api/v1/account/personal-voices/" + id + "/speak",
            new { request.Text, request.Language }, HttpCompletionOption.ResponseHeadersRead, receive.Token,
            message =>
            {
                guard();
                if (message.Headers.Authorization?.Parameter != access)
                    throw new OperationCanceledException("账号已切换，请重新发言。");
                // Asks the relay for NDJSON. A response of any other media type is refused below.
                message.Headers.Accept.ParseAdd("application/x-ndjson");
                RequestRelaySnapshot(message, request);
            });
        InvalidateSynthesisCatalogIfRejected(response.StatusCode, access);
        await EnsureSuccessAsync(response, receive.Token);
        if (response.Content.Headers.ContentType?.MediaType != "application/x-ndjson")
            throw new InvalidDataException("个人音色服务尚不支持流式播放。");
        await using var stream = await response.Content.ReadAsStreamAsync(receive.Token);
        // Lines are read with a 64 KiB limit passed to the reader and with the receive token,
        // which carries both deadlines.
        await foreach (var item in PersonalVoiceStreamWire.Lines(stream, 64 * 1024, receive.Token))
        {
            guard();
            // Blank lines are skipped without any other handling.
            if (item.Length == 0) continue;
            var frame = JsonSerializer.Deserialize<PersonalVoiceStreamFrame>(item, PersonalVoiceStreamWire.Json)
                ?? throw new InvalidDataException("个人音色流无效。");
            if (frame.Type == "start")
            {
                // Only the first start frame is accepted. Its sample rate must be a listed rate,
                // match the expected runtime profile, and come from the requested model or an
                // allowed old model. Any other start frame aborts the stream.
                if (!audioFormatSent && frame.SampleRate is 8_000 or 16_000 or 22_050 or
                    24_000 or 44_100 or 48_000 &&
                    request.RuntimeProfile?.SampleRate == frame.SampleRate &&
                    (frame.Model == request.ModelId ||
                        (Catalog.AllowedOldModels?.Contains(frame.Model ?? "") ?? false)))
                {
                    request.LiveAudioAuthorized?.Invoke(new LiveTtsAuthorization(guard,
                        playback => WatchLiveAudio(guard, playback)));
                    audioFormatSent = true;
                    sampleRate = frame.SampleRate;
                    relayModel = frame.Model;
                }
                else throw new InvalidDataException("语音配置已改变，请刷新后重试。");
                continue;
            }
            // Audio, error or complete frames arriving before a start frame are rejected, because
            // the player would not know the format.
            if (!audioFormatSent) throw new InvalidDataException("个人音色流缺少音频配置。");
            // The snapshot is reported before an error frame throws, so diagnostics survive a
            // failed stream.
            if (frame.Type is "error" or "complete")
                ReportRelayEncodedSnapshot(request, "personal-voice-relay-sse", frame.RequestSnapshot);
            if (frame.Type == "error")
            {
                InvalidateSynthesisCatalog(access);
                throw new InvalidDataException("个人音色播放已中断，请重新发言。");
            }
            // A complete frame ends the loop, and anything after it is not read.
            if (frame.Type == "complete") { audioComplete = true; relayCompletion = frame.RelayCompletion; break; }
            if (frame.Type != "audio" || string.IsNullOrEmpty(frame.Data))
                throw new InvalidDataException("个人音色流事件无效。");
            // Invalid base64 throws FormatException, which aborts the stream.
            var bytes = Convert.FromBase64String(frame.Data);
            // Buffered audio is capped at 10,000,000 bytes, checked before the chunk is appended.
            if (audio.Length + bytes.Length > 10_000_000) throw new InvalidDataException("个人音色音频过大。");
            // PCM frames are 16-bit, but relay chunks can split a sample. A trailing odd byte is
            // held back and prepended to the next chunk, so only whole samples reach the buffer
            // and the player. For example, chunks of 5 and 3 bytes give 4 bytes, then 1 carried
            // byte plus 3 bytes, which makes 4 more.
            var data = (odd is null ? bytes : [odd.Value, .. bytes]).ToArray();
            odd = data.Length % 2 == 0 ? null : data[^1];
            var even = data.Length - data.Length % 2;
            if (even > 0)
            {
                await audio.WriteAsync(data.AsMemory(0, even), receive.Token);
                await pump.WriteAsync(data.AsMemory(0, even), receive.Token);
            }
            // After each chunk the receive deadline is reset to the inter-packet window, so a
            // stalled stream times out even after the first audio has arrived.
            receive.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(request.InterPacketTimeoutSeconds, 1, 30)));
        }
        // A stream that ends without a complete frame, with no audio, or with a dangling half
        // sample is rejected rather than played as partial speech.
        if (!audioComplete || audio.Length == 0 || odd is not null)
            throw new InvalidDataException("个人音色音频尚未完整返回。");
        // Without a relay completion record, ownership is checked again through a full catalog
        // refresh. With one, the record must name this account, voice, model and runtime.
        if (relayCompletion is null)
            await AuthorizePlaybackAsync(new TtsAudioResult([], "", "", request.ModelId, request.VoiceId,
                request.Language, "", TimeSpan.Zero, "", default, ownerScope), lifetime.Token);
        else if (runtime is null || relayCompletion.AccountId != ownerScope.AccountId ||
            relayCompletion.VoiceId != id ||
            relayCompletion.Model != relayModel || relayCompletion.RuntimeId != runtime)
        {
            InvalidateSynthesisCatalog(access);
            throw new InvalidDataException("个人音色完成确认与当前会话不符，请重新发言。");
        }
        guard();
        timer.Stop();
        request.StreamingInputCompleted?.Invoke();
        // The content type carries the rate from the accepted start frame, mono 16-bit PCM.
        var result = new TtsAudioResult(audio.ToArray(),
            $"audio/pcm;rate={sampleRate};channels=1;bits=16", "回音石个人音色",
            request.ModelId, request.VoiceId, request.Language, request.Text, timer.Elapsed, "",
            default, ownerScope);
        request.AudioReady?.Invoke(result);
        await pump.CompleteAsync(lifetime.Token);
        return result;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested &&
            (receive.IsCancellationRequested || lifetime.IsCancellationRequested) && stillCurrent())
        {
            throw new InvalidOperationException("个人音色等待首音、音频分块或完整结果超时。");
        }
        finally
        {
            Changed -= guardLive;
            // Audio buffers are zeroed before disposal so voice audio does not linger in freed
            // memory.
            if (audio is not null && audio.TryGetBuffer(out var audioBuffer))
                CryptographicOperations.ZeroMemory(audioBuffer);
            audio?.Dispose();
            if (pump is not null) await pump.DisposeAsync();
            registration.Dispose();
        }
    }

    /// <summary>
    /// Asks the relay for a WebSocket upstream when the profile uses that protocol, and for a
    /// request snapshot only when the caller observes wire requests.
    /// </summary>
    private static void RequestRelaySnapshot(
        HttpRequestMessage message, TtsSynthesisRequest request)
    {
        if (request.RuntimeProfile?.Protocol == TtsProtocol.WebSocket)
            message.Headers.Add("X-Echo-Tts-Upstream", "websocket");
        if (request.WireRequestSent is not null)
            message.Headers.Add("X-Echo-Tts-Request-Snapshot", "1");
    }

    private static void ReportRelayEncodedSnapshot(
        TtsSynthesisRequest request, string kind, string? encoded)
    {
        // Snapshots are forwarded only when they are valid JSON whose voice field reads
        // "[REDACTED]". Anything else is dropped silently.
        if (request.WireRequestSent is null || string.IsNullOrEmpty(encoded) || encoded.Length > 64_000) return;
        byte[] raw;
        try { raw = Convert.FromBase64String(encoded); }
        catch (FormatException) { return; }
        ReportRelaySnapshot(request, kind, raw);
    }

    /// <summary>
    /// Example: a 10-byte body whose first four bytes encode 3 yields snapshot bytes 4 to 6 and
    /// returns bytes 7 to 9 as audio. A negative length, a length over 48,000, or one past the end
    /// throws.
    /// </summary>
    private static byte[] ReadRelayAudio(
        TtsSynthesisRequest request, HttpResponseMessage response, byte[] body)
    {
        if (response.Content.Headers.ContentType?.MediaType != "application/vnd.echo.personal-voice-audio")
            return body;
        if (body.Length < 4) throw new InvalidDataException("个人音色响应不完整。");
        // The body is laid out as a 4-byte little-endian snapshot length, then the snapshot (at
        // most 48,000 bytes), then the audio.
        var snapshotLength = BinaryPrimitives.ReadInt32LittleEndian(body);
        if (snapshotLength is < 0 or > 48_000 || snapshotLength > body.Length - 4)
            throw new InvalidDataException("个人音色响应无效。");
        ReportRelaySnapshot(request, "personal-voice-relay-http", body.AsMemory(4, snapshotLength));
        return body.AsSpan(4 + snapshotLength).ToArray();
    }

    /// <summary>
    /// Forwards the snapshot text only when it is a JSON object whose voice field is redacted. The
    /// WebSocket layout is runTask.payload.parameters, and it switches the kind label. The other
    /// layout is the top-level input object.
    /// </summary>
    private static void ReportRelaySnapshot(
        TtsSynthesisRequest request, string kind, ReadOnlyMemory<byte> raw)
    {
        if (request.WireRequestSent is null || raw.Length == 0 || raw.Length > 48_000) return;
        string cleanRequest;
        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return;
            var isWebSocket = document.RootElement.TryGetProperty("runTask", out var runTask) &&
                runTask.ValueKind == JsonValueKind.Object &&
                runTask.TryGetProperty("payload", out var payload) &&
                payload.ValueKind == JsonValueKind.Object &&
                payload.TryGetProperty("parameters", out var wsParameters) &&
                HasRedactedVoice(wsParameters);
            if (isWebSocket)
                kind = "personal-voice-relay-websocket";
            else if (!document.RootElement.TryGetProperty("input", out var sseInput) ||
                !HasRedactedVoice(sseInput)) return;
            // Strict UTF-8 decoding throws on invalid bytes, and such a snapshot is skipped.
            cleanRequest = RelaySnapshotUtf8.GetString(raw.Span);
        }
        catch (JsonException) { return; }
        catch (DecoderFallbackException) { return; }
        request.WireRequestSent(kind, cleanRequest);
    }

    /// <summary>
    /// True only for an object whose voice property is the exact string "[REDACTED]".
    /// </summary>
    private static bool HasRedactedVoice(JsonElement parameters)
    {
        return parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("voice", out var voice) &&
            voice.ValueKind == JsonValueKind.String && voice.GetString() == "[REDACTED]";
    }

    /// <summary>
    /// The returned subscription keeps playback tied to verify. Any Changed event that fails
    /// verification cancels the playback.
    /// </summary>
    private IDisposable WatchLiveAudio(Action verify, CancellationTokenSource playback)
    {
        void check()
        {
            try { verify(); }
            catch (OperationCanceledException)
            {
                try { playback.Cancel(); } catch (ObjectDisposedException) { }
            }
        }
        // As in CancelPlaybackOnDirectRevocation, the handler is subscribed before the first
        // check.
        Changed += check; check();
        return new PlaybackSubscription(() => Changed -= check);
    }
}
