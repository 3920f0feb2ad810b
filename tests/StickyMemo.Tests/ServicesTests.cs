/*
 * Runs the background services through their real Start and Stop methods: reminders, scheduled
 * sends, and the update check and install. xUnit builds a new class instance for each test, and
 * the constructor deletes the database file and calls Initialize, so every test starts with empty
 * tables. Collect subscribes to a service event, starts the service, waits for the wanted number
 * of events and always stops the service afterwards. The scheduled-send test borrows Friends,
 * SignIn and Url from OnlineServiceTests, and the update test writes its offer into
 * MEMO_UPDATE_DIR.
 */
using System.IO.Compression;
using System.Text.Json;
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Tests;

/// <summary>
/// The background services as App starts them: their timers tick at once on Start. The scheduled
/// send and update tests use the memo server stand-in, which serves the update put in
/// MEMO_UPDATE_DIR (both set by .ci/run).
/// </summary>
public class ServicesTests
{
    private static DatabaseService Db => DatabaseService.Instance;

    public ServicesTests()
    {
        File.Delete(Db.DbPath);
        Db.Initialize();
    }

    /// <summary>Starts a service, collects what it raises until count items arrive, and stops it.</summary>
    private static async Task<List<T>> Collect<T>(int count, Action<Action<T>> subscribe, Action start, Action stop)
    {
        var items = new List<T>();
        var done = new TaskCompletionSource();
        // Events may arrive on a timer thread, so the list is locked. The task completes when
        // exactly count items are in; any later events are still added.
        subscribe(item => { lock (items) { items.Add(item); if (items.Count == count) done.TrySetResult(); } });
        start();
        // If too few events arrive within 15 seconds, WaitAsync throws a TimeoutException, and
        // stop runs either way.
        try { await done.Task.WaitAsync(TimeSpan.FromSeconds(15)); }
        finally { stop(); }
        return items;
    }

    [Fact]
    public async Task DueReminderIsRaisedWithItsNote_ARepeatingOneMovesOn_AOneOffIsDone()
    {
        var note = new Note { Title = "call Kim" };
        Db.SaveNote(note);
        var trashed = new Note();
        Db.SaveNote(trashed);
        Db.SoftDeleteNote(trashed.Id);
        var now = DateTime.Now;
        // daily is two days minus one minute overdue, once is three days overdue and belongs to a
        // trashed note, and the third is an hour ahead, so it must not be raised.
        var daily = new Reminder { NoteId = note.Id, RemindAt = now.AddDays(-2).AddMinutes(1), RepeatType = "daily" };
        var once = new Reminder { NoteId = trashed.Id, RemindAt = now.AddDays(-3) };
        Db.SaveReminder(daily);
        Db.SaveReminder(once);
        Db.SaveReminder(new Reminder { NoteId = note.Id, RemindAt = now.AddHours(1) });

        var raised = await Collect<(Reminder r, Note? n)>(2,
            h => ReminderService.Instance.ReminderTriggered += (r, n) => h((r, n)),
            ReminderService.Instance.Start, ReminderService.Instance.Stop);

        // Raised oldest first: once, at three days ago, comes before daily.
        Assert.Equal([once.Id, daily.Id], raised.Select(x => x.r.Id));
        Assert.Null(raised[0].n); // a note in the trash is gone for the reminder
        Assert.Equal("call Kim", raised[1].n!.Title);
        // The daily one skips the missed days to its next time after now; the one-off is removed.
        Assert.Empty(Db.GetDueReminders(DateTime.Now));
        // Worked example: daily was at now-2d+1m, and after skipping two days it sits at now+1m.
        // Both it and the hour-ahead reminder fall before now+1d+2m, which gives the count of two.
        var next = Db.GetDueReminders(now.AddDays(1).AddMinutes(2));
        Assert.Equal(2, next.Count);
        Assert.Equal(daily.RemindAt.AddDays(2), next.Single(r => r.Id == daily.Id).RemindAt);
    }

    [Fact]
    public async Task DueScheduledSendReachesTheFriend_AndAFailureIsRecorded()
    {
        var (alice, bob) = await OnlineServiceTests.Friends();
        // Friends leaves the service signed in as bob, so this switches to alice, the sender.
        OnlineServiceTests.SignIn(alice);
        var note = new Note { Title = "later", Content = "see you" };
        Db.SaveNote(note);
        // toNobody is older than toBob, which sets the order of the completion events below.
        // notYet is an hour ahead and must stay.
        var toBob = new ScheduledSend { NoteId = note.Id, FriendCode = bob.FriendCode, FriendName = "Bob", SendAt = DateTime.Now.AddMinutes(-1) };
        var toNobody = new ScheduledSend { NoteId = note.Id, FriendCode = "MEMO-0000", FriendName = "?", SendAt = DateTime.Now.AddMinutes(-2) };
        var notYet = new ScheduledSend { NoteId = note.Id, FriendCode = bob.FriendCode, FriendName = "Bob", SendAt = DateTime.Now.AddHours(1) };
        foreach (var s in new[] { toBob, toNobody, notYet }) Db.SaveScheduledSend(s);

        var done = await Collect<(ScheduledSend s, bool ok)>(2,
            h => ScheduledSendService.Instance.ScheduledSendCompleted += (s, ok) => h((s, ok)),
            ScheduledSendService.Instance.Start, ScheduledSendService.Instance.Stop);

        // Each event carries the send with its updated Status. The failed send also keeps the
        // server's error text, checked next.
        Assert.Equal([(toNobody.Id, false, "failed"), (toBob.Id, true, "sent")], done.Select(d => (d.s.Id, d.ok, d.s.Status)));
        Assert.Equal("받는 사람이 없습니다.", done[0].s.ErrorMessage);
        Assert.Empty(Db.GetDueScheduledSends(DateTime.Now));
        // Of the three sends for the note, only notYet is still listed, since it has not been sent
        // or failed.
        Assert.Equal([notYet.Id], Db.GetScheduledSendsForNote(note.Id).Select(s => s.Id));

        OnlineServiceTests.SignIn(bob);
        var memo = Assert.Single(await OnlineService.Instance.GetPendingMemosAsync());
        // The memo reaches bob with the note's title and content and with alice as the sender.
        Assert.Equal(("later", "see you", alice.Nickname), (memo.Title, memo.Content, memo.SenderNickname));
    }

    [Fact]
    public async Task UpdateCheckFindsOnlyANewerVersion_AndTheDownloadIsInstalledWhole()
    {
        var dir = Environment.GetEnvironmentVariable("MEMO_UPDATE_DIR") is { Length: > 0 } d
            ? d : throw new InvalidOperationException("MEMO_UPDATE_DIR is not set: run .ci/run");
        // Writes the manifest that the server offers: the version, the release notes and the zip
        // file name.
        void Offer(string version) => File.WriteAllText(Path.Combine(dir, "latest.json"),
            JsonSerializer.Serialize(new { version, releaseNotes = "fixes", file = "update.zip" }));
        var update = UpdateService.Instance;
        update.Configure(OnlineServiceTests.Url);

        // Offering the running version reports no update, while 99.1 is reported as newer.
        Offer(update.GetCurrentVersionString());
        Assert.False((await update.CheckForUpdateAsync()).hasUpdate);
        Offer("99.1");
        Assert.Equal((true, "99.1", "fixes"), await update.CheckForUpdateAsync());

        var payload = new byte[300_000];
        Random.Shared.NextBytes(payload);
        // Deleted first because ZipArchiveMode.Create refuses to open an existing file left by an
        // earlier run.
        File.Delete(Path.Combine(dir, "update.zip"));
        // The entry path update-test/payload.bin decides where the file lands under the app's base
        // directory. Storing it uncompressed keeps the archive about the size of the 300,000
        // random bytes.
        using (var zip = ZipFile.Open(Path.Combine(dir, "update.zip"), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("update-test/payload.bin", CompressionLevel.NoCompression).Open())
            entry.Write(payload);
        var installed = Path.Combine(AppContext.BaseDirectory, "update-test", "payload.bin");
        var progress = new List<int>();
        update.DownloadProgress += progress.Add;
        try
        {
            Assert.True(await update.DownloadAndApplyUpdateAsync());
            Assert.Equal(payload, File.ReadAllBytes(installed));
            // Whatever steps came before, the last progress value reported is 100.
            Assert.Equal(100, progress[^1]);

            // Installed again, the file in place is set aside as *.old, which the next start removes.
            Assert.True(await update.DownloadAndApplyUpdateAsync());
            Assert.Equal(payload, File.ReadAllBytes(installed + ".old"));
            UpdateService.CleanupOldFiles();
            Assert.False(File.Exists(installed + ".old"));
            Assert.True(File.Exists(installed));
        }
        finally
        {
            update.DownloadProgress -= progress.Add;
            // Removes the installed update-test folder so no file from the update stays in the
            // test output.
            Directory.Delete(Path.GetDirectoryName(installed)!, true);
        }
    }
}
