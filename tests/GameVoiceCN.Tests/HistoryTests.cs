using System.Text;
using LiveCaptionsTranslator.history;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;
using Microsoft.Data.Sqlite;

namespace GameVoiceCN.Tests;

/// <summary>
/// The caption history as GameVoiceCaptionService writes it and the History page reads it through
/// SQLiteHistoryLogger; all but the first test use a store in a folder of their own.
/// </summary>
public sealed class HistoryTests : IAsyncDisposable
{
    /// <summary>
    /// Shared by every test in the class; records are stamped at Start plus their own second, so a
    /// higher second always means a newer record, and all of them lie in the past.
    /// </summary>
    private static readonly DateTimeOffset Start = DateTimeOffset.UtcNow.AddMinutes(-5);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a folder of its own and never
    /// sees another test's records.
    /// </summary>
    private readonly string dir = Path.Combine(TestHost.Root, "history-" + Guid.NewGuid().ToString("N"));
    private readonly ChatHistoryStore store;

    /// <summary>
    /// Points the legacy import at a database file the tests never create, so these stores start
    /// empty.
    /// </summary>
    public HistoryTests() => store = new ChatHistoryStore(dir, Path.Combine(dir, "none.db"));

    public async ValueTask DisposeAsync()
    {
        // The store is disposed before the folder is deleted, so its open database files do not
        // stop the delete.
        await store.DisposeAsync();
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>
    /// Self lines go from zh to en and teammate lines from en to zh. Every record starts as
    /// Translating, so only a later CompleteTranslationAsync fills in its translation.
    /// </summary>
    private static ChatRecord Record(string session, string segment, ChatSpeaker speaker, string text,
        int second, long revision = 1) => new()
    {
        SessionId = session, SegmentId = segment, Revision = revision,
        TimestampUtc = Start.AddSeconds(second), TimestampLocal = Start.AddSeconds(second).ToLocalTime(),
        Speaker = speaker, AudioSource = "TeammateVoice", Language = speaker == ChatSpeaker.Self ? "zh" : "en",
        TargetLanguage = speaker == ChatSpeaker.Self ? "en" : "zh",
        TranslationDirection = speaker == ChatSpeaker.Self
            ? TranslationDirection.SelfToRoomLanguage : TranslationDirection.TeammateToChinese,
        SourceText = text, TranslationStatus = ChatTranslationStatus.Translating
    };

    /// <summary>
    /// The translation is applied only while the stored revision still equals expectedRevision;
    /// otherwise the call yields null.
    /// </summary>
    private Task<ChatRecord?> Translate(string segment, string text, long revision) =>
        store.CompleteTranslationAsync("s", segment, text, "AlibabaBailian", 80,
            ChatTranslationStatus.Completed, expectedRevision: revision);

    /// <summary>The caption and TTS clips CaptionAudioStore keeps for a record.</summary>
    private string[] Audio(string segment)
    {
        // CreateDirectory also returns a folder that already exists, so this helper can be called
        // once per segment.
        var audio = Directory.CreateDirectory(Path.Combine(dir, "audio")).FullName;
        // Clips are named after the session and segment ("s_a.wav", "s_a_tts.mp3"), which is how
        // deleting a record finds its audio.
        string[] files = [Path.Combine(audio, $"s_{segment}.wav"), Path.Combine(audio, $"s_{segment}_tts.mp3")];
        foreach (var file in files) File.WriteAllBytes(file, [1, 2, 3]);
        return files;
    }

    private string Jsonl => Path.Combine(dir, "chat_history.jsonl");

    [Fact]
    public async Task KeepsTranslatedLinesEncryptedAndTheHistoryPageFindsThem()
    {
        // The pipeline's store and the History page's logger both open the default history folder.
        await using var pipelineStore = new ChatHistoryStore();
        var session = (await pipelineStore.StartSessionAsync()).Id;
        // A random tag makes the search match only this run's lines, even though the default
        // folder holds other history.
        var tag = "tag" + Guid.NewGuid().ToString("N")[..10];
        Assert.True(await pipelineStore.InsertRecognizedAsync(
            Record(session, "t1", ChatSpeaker.Teammate, $"{tag} rotate to B", 1)));
        Assert.True(await pipelineStore.InsertRecognizedAsync(Record(session, "s1", ChatSpeaker.Self, "我去A点", 2)));
        // finalOriginal replaces the recognised source text, so the page shows "rotate to B now".
        await pipelineStore.CompleteTranslationAsync(session, "t1", "转B点", "AlibabaBailian", 120,
            ChatTranslationStatus.Completed, expectedRevision: 1, finalOriginal: $"{tag} rotate to B now");
        await pipelineStore.CompleteTranslationAsync(session, "s1", $"{tag} going A", "AlibabaBailian", 90,
            ChatTranslationStatus.Completed, expectedRevision: 1);

        // A page size of 1 puts one record on each page. Newest comes first, so the self line at
        // second 2 comes before the teammate line.
        var first = await SQLiteHistoryLogger.LoadHistoryPageAsync(1, 1, tag);
        var second = await SQLiteHistoryLogger.LoadHistoryPageAsync(2, 1, tag);

        Assert.Equal(2, first.TotalPages);
        Assert.Equal([("自己", "我去A点", $"{tag} going A"), ("队友", $"{tag} rotate to B now", "转B点")],
            first.Records.Concat(second.Records).Select(entry => (entry.Speaker, entry.SourceText, entry.TranslatedText)));
        // The WAL and JSONL files may not exist, so only files that are present are read. The tag
        // appears in a source text and in a translation, so neither may be stored as plain text.
        foreach (var file in new[] { "chat_history.db", "chat_history.db-wal", "chat_history.jsonl" }
                     .Select(name => Path.Combine(pipelineStore.HistoryDirectory, name)).Where(File.Exists))
            Assert.DoesNotContain(tag, Encoding.UTF8.GetString(File.ReadAllBytes(file)));
    }

    [Fact]
    public async Task StoresASegmentOnceUnlessANewerRevisionReplacesIt()
    {
        var line = Record("s", "a", ChatSpeaker.Teammate, "hello", 1);
        Assert.True(await store.InsertRecognizedAsync(line));
        // The same revision again is refused even with new text, and the first text is kept.
        Assert.False(await store.InsertRecognizedAsync(line with { SourceText = "hello again" }));
        Assert.True(await store.InsertRecognizedAsync(line with { Revision = 2, SourceText = "hello there" }));

        var stored = Assert.Single((await store.SearchAsync(1, 10)).Records);
        Assert.Equal((2L, "hello there"), (stored.Revision, stored.SourceText));
        // One JSONL line for each accepted insert; the refused insert writes nothing.
        Assert.Equal(2, File.ReadAllLines(Jsonl).Length);
    }

    [Fact]
    public async Task RefusesATranslationOfAStaleRevision()
    {
        await store.InsertRecognizedAsync(Record("s", "a", ChatSpeaker.Teammate, "hello", 1));
        await store.InsertRecognizedAsync(Record("s", "a", ChatSpeaker.Teammate, "hello there", 1, revision: 2));

        Assert.Null(await Translate("a", "你好", revision: 1));
        // A refused translation leaves the translated text empty.
        Assert.Equal("", (await store.GetAsync("s", "a"))!.TranslatedText);
        Assert.Equal("你好啊", (await Translate("a", "你好啊", revision: 2))!.TranslatedText);
    }

    [Fact]
    public async Task DeleteLastRemovesOnlyTheNewestRecordAndItsAudio()
    {
        await store.InsertRecognizedAsync(Record("s", "a", ChatSpeaker.Teammate, "first", 1));
        await store.InsertRecognizedAsync(Record("s", "b", ChatSpeaker.Self, "second", 2));
        var kept = Audio("a");
        var removed = Audio("b");

        // The newest record is "b", stamped at second 2.
        await store.DeleteLastAsync();

        Assert.Equal("first", Assert.Single((await store.SearchAsync(1, 10)).Records).SourceText);
        Assert.All(kept, file => Assert.True(File.Exists(file)));
        Assert.All(removed, file => Assert.False(File.Exists(file)));
        Assert.Single(File.ReadAllLines(Jsonl));
    }

    [Fact]
    public async Task ClearRemovesRecordsEventsAudioAndBackups()
    {
        await store.InsertRecognizedAsync(Record("s", "a", ChatSpeaker.Teammate, "first", 1));
        await store.InsertRecognizedAsync(Record("s", "b", ChatSpeaker.Self, "second", 2));
        var audio = Audio("a").Concat(Audio("b"));
        // A privacy backup next to the database and a stray JSONL in the folder must go as well.
        string[] leftovers = [store.DatabasePath + ".preprivacy.enc", Path.Combine(dir, "old.jsonl")];
        foreach (var file in leftovers) File.WriteAllText(file, "plain");

        await store.ClearAsync();

        Assert.Equal(0, (await store.SearchAsync(1, 10)).TotalCount);
        Assert.Null(await store.GetLastAsync());
        // The JSONL file is emptied but kept; ReadAllText would throw if it had been deleted.
        Assert.Equal("", File.ReadAllText(Jsonl));
        Assert.All(audio.Concat(leftovers), file => Assert.False(File.Exists(file)));
    }

    [Fact]
    public async Task ImportsAnOldTranslationHistoryOnce()
    {
        var legacy = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "old")).FullName, "translation_history.db");
        // Pooling=False lets the file close on dispose, so the store can open it and the folder
        // can later be deleted.
        await using (var connection = new SqliteConnection($"Data Source={legacy};Pooling=False"))
        {
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Timestamps are stored as Unix seconds in text, and the second row has no ApiUsed.
            command.CommandText = """
                CREATE TABLE TranslationHistory (Id INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp TEXT,
                    SourceText TEXT, TranslatedText TEXT, TargetLanguage TEXT, ApiUsed TEXT);
                INSERT INTO TranslationHistory (Timestamp, SourceText, TranslatedText, TargetLanguage, ApiUsed)
                VALUES ('1700000000', 'nice shot', '好枪', 'zh-CN', 'OpenAI'),
                       ('1700000060', 'push B', '打B', 'zh-CN', NULL);
                """;
            await command.ExecuteNonQueryAsync();
        }
        var target = Path.Combine(dir, "imported");

        await using (var importer = new ChatHistoryStore(target, legacy))
        {
            var page = await importer.SearchAsync(1, 10);
            // A NULL ApiUsed is shown as 旧版引擎, and the later row comes first.
            Assert.Equal([("push B", "打B", "旧版引擎"), ("nice shot", "好枪", "OpenAI")],
                page.Records.Select(record => (record.SourceText, record.TranslatedText, record.TranslationProvider)));
            // Records[1] is the older row; its text timestamp is read as Unix seconds.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), page.Records[1].TimestampUtc);
            await importer.ClearAsync();
        }
        // Reopening with the same legacy path must not import it again, even though the history
        // was cleared.
        await using var reopened = new ChatHistoryStore(target, legacy);
        Assert.Equal(0, (await reopened.SearchAsync(1, 10)).TotalCount);
    }
}
