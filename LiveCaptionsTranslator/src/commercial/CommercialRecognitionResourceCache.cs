/*
 * Caches glossary recognition resources and per-game manifests on disk. Each file is passed
 * through LocalDataProtection with a purpose string built from a hashed owner scope and the item's
 * identity. StoreAsync and LoadAsync both check the descriptor's SHA-256 hex against the plain
 * bytes and validate the deserialized document against the descriptor before returning it.
 * StoreManifestAsync requires every referenced resource to load first, so resources must be stored
 * before their manifest. Writes take a per-file lock file and write a temporary file that is then
 * moved over the target.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;
public sealed class CommercialRecognitionResourceCache {
	/// <summary>
	/// Used for every serialize and deserialize call in this class, so resource documents and
	/// manifests match property names regardless of case.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions {
		PropertyNameCaseInsensitive = true
	};
	public string RootDirectory { get; }
	/// <summary>
	/// Defaults to the fixed scope "local" until SetOwnerScope replaces it. The function is called
	/// again on every CurrentScope read, so a changed owner sends later reads and writes to a
	/// different directory and purpose.
	/// </summary>
	private Func<string> ownerScope = static () => "local";
	internal void SetOwnerScope(Func<string> ownerScope) => this.ownerScope = ownerScope;
	/// <summary>
	/// The scope text is hashed before it is used, so the raw owner value never appears as a
	/// directory name or in a purpose.
	/// </summary>
	private string CurrentScope => Echo.Security.ResourceProtection.Hash(Encoding.UTF8.GetBytes(this.ownerScope()));
	/// <summary>
	/// For example, scope "s" and item "g1/3/2/en" give "glossary/s/g1/3/2/en".
	/// </summary>
	private static string Purpose(string scope, string item) => "glossary/" + scope + "/" + item;
	public CommercialRecognitionResourceCache(string? rootDirectory = null) {
		// A relative root is resolved to an absolute path against the current directory once, at
		// construction.
		this.RootDirectory = Path.GetFullPath(rootDirectory ?? LiveCaptionsTranslator.utils.EchoAppData.PathFor("recognition-resources"));
	}
	public async Task<RecognitionResourceDocument?> StoreAsync(RecognitionResourceDescriptor descriptor, byte[] bytes, CancellationToken cancellationToken = default) {
		if (!ValidDescriptor(descriptor)) return null;
		// The hash is lowercase hex and the comparison ignores case, so a descriptor may carry
		// uppercase digits.
		var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
		if (!actual.Equals(descriptor.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
		var document = Deserialize(bytes);
		if (!Valid(descriptor, document)) return null;
		var scope = this.CurrentScope;
		var path = PathFor(descriptor, scope);
		// The original bytes are protected rather than a re-serialized document, so LoadAsync can
		// rehash them against the same Sha256.
		var encrypted = LiveCaptionsTranslator.security.LocalDataProtection.Protect(bytes, Purpose(scope, descriptor.GameId + "/" + descriptor.SchemaVersion + "/" + descriptor.ConfigVersion + "/" + descriptor.Language));
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// The lock is held until the method returns, covering both the write and the move; other
		// writers of the same path wait for it.
		await using var writeLock = await AcquireWriteLockAsync(path, cancellationToken);
		// A GUID-suffixed name keeps concurrent attempts apart, and CreateNew fails instead of
		// overwriting an existing file.
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous | FileOptions.WriteThrough)) {
				await stream.WriteAsync(encrypted, cancellationToken);
				await stream.FlushAsync(cancellationToken);
				// FlushAsync empties the managed buffer, and Flush(true) then asks the OS to
				// commit the data to storage before the move.
				stream.Flush(flushToDisk: true);
			}
			// The target path only ever receives a completely written file. The finally block
			// removes the temporary file if the write or move threw.
			File.Move(temporary, path, overwrite: true);
		} finally { if (File.Exists(temporary)) File.Delete(temporary); }
		return document;
	}
	public async Task<RecognitionResourceDocument?> LoadAsync(RecognitionResourceDescriptor descriptor, CancellationToken cancellationToken = default) {
		if (!ValidDescriptor(descriptor)) return null;
		var scope = this.CurrentScope;
		var path = PathFor(descriptor, scope);
		// A missing file is a cache miss and returns null instead of throwing.
		if (!File.Exists(path)) return null;
		byte[] bytes;
		// Unprotect failures reported as CryptographicException count as a miss; other exceptions
		// propagate.
		try { bytes = LiveCaptionsTranslator.security.LocalDataProtection.Unprotect(await ReadSharedAsync(path, cancellationToken), Purpose(scope, descriptor.GameId + "/" + descriptor.SchemaVersion + "/" + descriptor.ConfigVersion + "/" + descriptor.Language)); } catch (CryptographicException) { return null; }
		var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
		// Rehashing the unprotected bytes rejects cached content that no longer matches the
		// descriptor.
		if (!actual.Equals(descriptor.Sha256, StringComparison.OrdinalIgnoreCase)) return null;
		var document = Deserialize(bytes);
		return Valid(descriptor, document) ? document : null;
	}
	public async Task StoreManifestAsync(ClientGlossaryManifest manifest, CancellationToken cancellationToken = default) {
		if (!Valid(manifest)) throw new InvalidDataException("词库清单不是完整的 schema 3 三语资源。");
		// Each resource is loaded and verified in turn; the first one missing or invalid aborts
		// the store with InvalidDataException.
		foreach (var resource in manifest.Resources) if (await LoadAsync(resource, cancellationToken) == null) throw new InvalidDataException("词库清单引用的三语资源尚未完整下载并校验。");
		var scope = this.CurrentScope;
		var path = ManifestPath(manifest.GameId, scope);
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		await using var writeLock = await AcquireWriteLockAsync(path, cancellationToken);
		var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		var plain = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
		// The manifest purpose uses the item "gameId/manifest", separate from the per-language
		// resource purposes.
		var encrypted = LiveCaptionsTranslator.security.LocalDataProtection.Protect(plain, Purpose(scope, manifest.GameId + "/manifest"));
		try { await File.WriteAllBytesAsync(temporary, encrypted, cancellationToken); File.Move(temporary, path, overwrite: true); }
		finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}
	public async Task<ClientGlossaryManifest?> LoadManifestAsync(string gameId, CancellationToken cancellationToken = default) {
		// The game id is checked before it reaches any path, so unsafe ids return null here.
		if (!IsSafeSegment(gameId)) return null;
		var scope = this.CurrentScope;
		var path = ManifestPath(gameId, scope);
		if (!File.Exists(path)) return null;
		try {
			var bytes = LiveCaptionsTranslator.security.LocalDataProtection.Unprotect(await ReadSharedAsync(path, cancellationToken), Purpose(scope, gameId + "/manifest"));
			var manifest = JsonSerializer.Deserialize<ClientGlossaryManifest>(bytes, JsonOptions);
			// The stored manifest must name the requested game, compared without case.
			return Valid(manifest) && manifest!.GameId.Equals(gameId, StringComparison.OrdinalIgnoreCase) ? manifest : null;
		} catch (Exception exception) when (exception is JsonException or CryptographicException) { return null; }
	}
	/// <summary>
	/// Malformed JSON gives null, and so does a JSON null literal.
	/// </summary>
	private static RecognitionResourceDocument? Deserialize(byte[] bytes) { try { return JsonSerializer.Deserialize<RecognitionResourceDocument>(bytes, JsonOptions); } catch (JsonException) { return null; } }
	/// <summary>
	/// Retries every 25 ms while the lock file is held elsewhere. Once 5 seconds have passed, the
	/// IOException propagates, and cancellation throws OperationCanceledException.
	/// </summary>
	private static async Task<FileStream> AcquireWriteLockAsync(string path, CancellationToken cancellationToken) {
		var watch = System.Diagnostics.Stopwatch.StartNew();
		while (true) {
			cancellationToken.ThrowIfCancellationRequested();
			try { return new FileStream(path + ".write.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
			catch (IOException) when (watch.Elapsed < TimeSpan.FromSeconds(5)) { await Task.Delay(25, cancellationToken); }
		}
	}
	/// <summary>
	/// FileShare.Delete lets the file be deleted or renamed while it is being read.
	/// </summary>
	private static async Task<byte[]> ReadSharedAsync(string path, CancellationToken cancellationToken) { await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 81_920, FileOptions.Asynchronous); using var result = new MemoryStream(); await stream.CopyToAsync(result, cancellationToken); return result.ToArray(); }
	/// <summary>
	/// For example, game "g1", schema 3, config 2 and "en" give
	/// RootDirectory/protected-v1/&lt;scope&gt;/g1/schema-3/2/en.json.
	/// </summary>
	private string PathFor(RecognitionResourceDescriptor descriptor, string scope) => Path.Combine(this.ResourceRoot(descriptor.GameId, descriptor.SchemaVersion, scope), descriptor.ConfigVersion.ToString(), Safe(descriptor.Language) + ".json");
	/// <summary>
	/// Passing schema 3 always places the manifest under the "schema-3" directory.
	/// </summary>
	private string ManifestPath(string gameId, string scope) => Path.Combine(this.ResourceRoot(gameId, 3, scope), "manifest.json");
	/// <summary>
	/// The document must echo the descriptor's schema, config version, game and language. Schema 3
	/// additionally needs the concept checks in ValidSchemaThree.
	/// </summary>
	private static bool Valid(RecognitionResourceDescriptor descriptor, RecognitionResourceDocument? document) => ValidDescriptor(descriptor) && document != null && (document.SchemaVersion is >= 1 and <= 3) && document.SchemaVersion == descriptor.SchemaVersion && document.ConfigVersion == descriptor.ConfigVersion && document.Concepts != null && !string.IsNullOrWhiteSpace(document.GameId) && !string.IsNullOrWhiteSpace(document.Language) && document.GameId.Equals(descriptor.GameId, StringComparison.OrdinalIgnoreCase) && document.Language.Equals(descriptor.Language, StringComparison.OrdinalIgnoreCase) && (document.SchemaVersion < 3 || ValidSchemaThree(document));
	private static bool ValidDescriptor(RecognitionResourceDescriptor? descriptor) => descriptor != null && (descriptor.SchemaVersion is >= 1 and <= 3) && descriptor.ConfigVersion > 0 && IsSafeSegment(descriptor.GameId) && IsSafeSegment(descriptor.Language) && IsSha256(descriptor.Sha256);
	/// <summary>
	/// Every concept needs non-null zh, ja and en expression entries and a necessity of "required",
	/// "suggested" or "none". Every form needs a non-blank id, language and text, plus both
	/// misrecognition collections. An empty concept list passes.
	/// </summary>
	private static bool ValidSchemaThree(RecognitionResourceDocument document) => document.Concepts!.All(concept => concept != null && !string.IsNullOrWhiteSpace(concept.ConceptId) && concept.Forms != null && concept.OrderedExpressionsByLanguage != null && concept.OrderedExpressionsByLanguage.TryGetValue("zh", out var chinese) && chinese != null && concept.OrderedExpressionsByLanguage.TryGetValue("ja", out var japanese) && japanese != null && concept.OrderedExpressionsByLanguage.TryGetValue("en", out var english) && english != null && concept.TranslationPromptNecessity is "required" or "suggested" or "none" && concept.Forms.All(form => form != null && !string.IsNullOrWhiteSpace(form.FormId) && !string.IsNullOrWhiteSpace(form.Language) && !string.IsNullOrWhiteSpace(form.Text) && form.DeterministicMisrecognitions != null && form.AmbiguousMisrecognitions != null));
	/// <summary>
	/// Requires exactly three entries whose valid members normalize to exactly zh, ja and en.
	/// "zh-Hans", "ja-JP" and "en-US" pass. Two "en" entries fail because the set then has only two
	/// members. An invalid or null entry is dropped and its language goes missing.
	/// </summary>
	private static bool Valid(ClientGlossaryManifest? manifest) => manifest != null && manifest.SchemaVersion == 3 && manifest.ConfigVersion > 0 && IsSafeSegment(manifest.GameId) && manifest.Resources != null && manifest.Resources.Length == 3 && manifest.Resources.Where(resource => resource != null && ValidDescriptor(resource) && resource.SchemaVersion == 3 && resource.ConfigVersion == manifest.ConfigVersion && resource.GameId.Equals(manifest.GameId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(resource.Sha256) && ValidDownloadPath(resource)).Select(resource => NormalizeLanguage(resource.Language)).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(["zh", "ja", "en"]);
	/// <summary>
	/// For game "g1", config 4 and "en", the expected path is
	/// "api/v1/client/glossary-resources/g1/4/en". Leading slashes and case are ignored.
	/// </summary>
	private static bool ValidDownloadPath(RecognitionResourceDescriptor resource) { var path = "api/v1/client/glossary-resources/" + Uri.EscapeDataString(resource.GameId) + "/" + resource.ConfigVersion + "/" + Uri.EscapeDataString(resource.Language); return !string.IsNullOrWhiteSpace(resource.DownloadPath) && resource.DownloadPath.TrimStart('/').Equals(path, StringComparison.OrdinalIgnoreCase); }
	/// <summary>
	/// Schemas 1 and 2 share the game directory, while schema 3 is nested under "schema-3".
	/// </summary>
	private string ResourceRoot(string gameId, int schemaVersion, string scope) => schemaVersion < 3 ? Path.Combine(this.RootDirectory, "protected-v1", scope, Safe(gameId)) : Path.Combine(this.RootDirectory, "protected-v1", scope, Safe(gameId), "schema-3");
	/// <summary>
	/// Throws instead of returning null, because callers reaching path building expect ids that
	/// were already validated.
	/// </summary>
	private static string Safe(string value) { if (!IsSafeSegment(value)) throw new InvalidDataException("词库缓存路径标识无效。"); return value; }
	/// <summary>
	/// Allows only letters, digits, hyphen and underscore, up to 100 characters. Separators are
	/// excluded, so a segment cannot leave its parent directory.
	/// </summary>
	private static bool IsSafeSegment(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 100 && value is not "." and not ".." && value.All(character => char.IsLetterOrDigit(character) || character is '-' or '_');
	/// <summary>
	/// Requires exactly 64 hex digits, in either case.
	/// </summary>
	private static bool IsSha256(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
	/// <summary>
	/// Matching is by prefix only, so "en-GB" becomes "en", and a language without a matching
	/// prefix is returned unchanged.
	/// </summary>
	private static string NormalizeLanguage(string language) => language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? "ja" : language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh" : language;
}
