/*
 * xUnit tests against the shared DatabaseService singleton, each starting from a deleted and
 * re-initialized database file. They save notes, categories, reminders, scheduled sends,
 * received-memo ids, favourite slots and friend folders, then check what the query methods return.
 * This pins down which note states each list and count includes.
 */
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Tests;

public class DatabaseServiceTests
{
    private static DatabaseService Db => DatabaseService.Instance;

    public DatabaseServiceTests()
    {
        // File.Delete does nothing when the file is absent, so the first test starts clean too;
        // Initialize then sets up the store again.
        File.Delete(Db.DbPath); // each test starts from an empty store
        Db.Initialize();
    }

    [Fact]
    public void NoteIsSavedWithEveryFieldAndUpdatedInPlace()
    {
        // Every property gets a non-default value, so the reflection loop below fails for any
        // field that is not stored or read back. CreatedAt carries milliseconds to show they
        // survive the round trip.
        var n = new Note
        {
            Title = "t", Content = "c", ContentRich = "<FlowDocument/>", ContentType = "rich", Color = "#BBDEFB", Opacity = 0.5,
            FontFamily = "Consolas", FontSize = 18, PosX = 10, PosY = 20, Width = 300, Height = 200, IsFolded = true,
            IsPinned = true, IsVisible = false, IsLocked = true, LockHash = "h", IsFavorite = true, IsSent = true,
            CategoryId = "cat", TargetFriendCode = "MEMO-AB12", TargetFriendName = "Kim",
            CreatedAt = new DateTime(2024, 1, 2, 3, 4, 5, 678), UpdatedAt = DateTime.Now,
            DeletedAt = DateTime.Now.AddDays(-1), ArchivedAt = DateTime.Now.AddDays(-2),
        };
        Db.SaveNote(n);
        var back = Db.GetNote(n.Id)!;
        // Compares every public Note property by value, DateTimes to the tick, so a property added
        // to Note without storage fails here.
        foreach (var p in typeof(Note).GetProperties())
            Assert.Equal(p.GetValue(n), p.GetValue(back));

        n.Title = "t2";
        Db.SaveNote(n);
        Assert.Equal("t2", Db.GetNote(n.Id)!.Title);
        // DeletedAt is set, so the note counts as trash. The second SaveNote updates the same row
        // instead of adding one, which leaves exactly one.
        Assert.Single(Db.GetTrashNotes());
        Assert.Null(Db.GetNote("missing"));
    }

    [Fact]
    public void NoteListsAndCountsFollowTheNoteState()
    {
        var shown = Save(new Note { IsFavorite = true, CategoryId = "c1" });
        var hidden = Save(new Note { IsVisible = false });
        var archived = Save(new Note { ArchivedAt = DateTime.Now, IsFavorite = true });
        var trashed = Save(new Note());
        Db.SoftDeleteNote(trashed.Id);

        // Visible means not hidden, archived or trashed, which leaves only the shown note; the
        // active list also takes in the hidden one.
        Assert.Equal([shown.Id], Ids(Db.GetVisibleNotes()));
        Assert.Equivalent(new[] { hidden.Id, shown.Id }, Ids(Db.GetActiveNotes()));
        Assert.Equal([hidden.Id], Ids(Db.GetHiddenNotes()));
        Assert.Equal([archived.Id], Ids(Db.GetArchivedNotes()));
        // Favourites include the archived favourite but not the trashed note.
        Assert.Equivalent(new[] { archived.Id, shown.Id }, Ids(Db.GetFavoriteNotes()));
        Assert.Equal([trashed.Id], Ids(Db.GetTrashNotes()));
        Assert.NotNull(Db.GetNote(trashed.Id)!.DeletedAt);
        // The note count without a category counts shown and hidden (2). The favourite count
        // includes the archived one (2).
        Assert.Equal((2, 1, 1, 2, 1), (Db.GetNoteCount(null, false), Db.GetTrashCount(), Db.GetArchivedCount(),
            Db.GetFavoriteCount(), Db.GetHiddenCount()));
        Assert.Equal(1, Db.GetNoteCount("c1", false));
        // Passing true counts one note more than false does.
        Assert.Equal(3, Db.GetNoteCount(null, true));

        // Restoring takes the note out of the trash, and it is listed as visible again because it
        // was never hidden or archived.
        Db.RestoreNote(trashed.Id);
        Assert.Empty(Db.GetTrashNotes());
        Assert.Contains(trashed.Id, Ids(Db.GetVisibleNotes()));
        Db.PermanentDeleteNote(trashed.Id);
        Assert.Null(Db.GetNote(trashed.Id));
    }

    [Fact]
    public void CleanupTrashRemovesOnlyTrashOlderThanTheDays()
    {
        // Notes 31 and 29 days in the trash fall either side of the 30-day limit. A year-old note
        // that is not in the trash stays regardless of age.
        var old = Save(new Note { DeletedAt = DateTime.Now.AddDays(-31) });
        var recent = Save(new Note { DeletedAt = DateTime.Now.AddDays(-29) });
        var kept = Save(new Note { UpdatedAt = DateTime.Now.AddYears(-1) });
        Db.CleanupTrash(30);
        Assert.Null(Db.GetNote(old.Id));
        Assert.NotNull(Db.GetNote(recent.Id));
        Assert.NotNull(Db.GetNote(kept.Id));
    }

    [Fact]
    public void SearchMatchesTitleOrContentInAnyCaseAndSkipsTheTrash()
    {
        var byTitle = Save(new Note { Title = "Shopping 50%" });
        var byContent = Save(new Note { Content = "buy milk, SHOPPING later" });
        Save(new Note { Title = "other", Content = "50 things" });
        Save(new Note { Title = "shopping", DeletedAt = DateTime.Now });
        // Matching ignores case in both title and content, and the trashed 'shopping' note is left
        // out.
        Assert.Equivalent(new[] { byContent.Id, byTitle.Id }, Ids(Db.SearchNotes("shopping")));
        // '50%' must match literally. 'other' / '50 things' starts with 50 but has no percent
        // sign, so a wildcard reading of % would wrongly match it too.
        Assert.Equal([byTitle.Id], Ids(Db.SearchNotes("50%")));
    }

    [Fact]
    public void EmptyNotesAreBlankWithoutAttachmentsAndOutOfTheTrash()
    {
        // Whitespace-only title and content count as blank.
        var empty = Save(new Note { Title = " ", Content = "\n" });
        var withFile = Save(new Note());
        Save(new Note { Content = "x" });
        Save(new Note { DeletedAt = DateTime.Now });
        // One file in the note's attachments folder keeps an otherwise blank note out of the empty
        // list. The other two notes have content or are in the trash.
        var dir = Directory.CreateDirectory(Path.Combine(TestData.AppFolder, "attachments", withFile.Id));
        File.WriteAllText(Path.Combine(dir.FullName, "a.txt"), "a");

        Assert.Equal([empty.Id], Db.GetEmptyNoteIds());
        Assert.Equal(1, Db.GetEmptyNoteCount());
        // Every id asked for comes back, with 0 for a note without attachments.
        Assert.Equal(new Dictionary<string, int> { [empty.Id] = 0, [withFile.Id] = 1 },
            Db.GetAttachmentCounts([empty.Id, withFile.Id]));
    }

    [Fact]
    public void FavoriteSlotsAreSetReplacedAndCleared()
    {
        // Setting slot 1 again replaces 'a' with 'b', one note may sit in two slots, and null
        // empties slot 3.
        Db.SetFavorite(1, "a");
        Db.SetFavorite(2, "a");
        Db.SetFavorite(1, "b");
        Db.SetFavorite(3, "c");
        Db.SetFavorite(3, null);
        Assert.Equal(new Dictionary<int, string> { [1] = "b", [2] = "a" }, Db.GetFavorites());
    }

    [Fact]
    public void CategoriesAreOrderedAndDeletingOneLeavesItsNotesUncategorized()
    {
        // An explicit Id is kept as given. Saving work a second time renames the same row, and the
        // expected order puts SortOrder 1 before 99.
        Db.SaveCategory(new Category { Id = "received", Name = "받은 메모", SortOrder = 99 });
        var work = new Category { Name = "Work", Color = "#F8BBD0", SortOrder = 1 };
        Db.SaveCategory(work);
        work.Name = "Job";
        Db.SaveCategory(work);
        Assert.Equal(["Job", "받은 메모"], Db.GetCategories().Select(c => c.Name));

        var note = Save(new Note { CategoryId = work.Id });
        // Deleting the category keeps its note and clears the note's CategoryId.
        Db.DeleteCategory(work.Id);
        Assert.Equal(["received"], Db.GetCategories().Select(c => c.Id));
        Assert.Null(Db.GetNote(note.Id)!.CategoryId);
    }

    [Fact]
    public void DueRemindersAndScheduledSendsAreThoseAtOrBeforeNow()
    {
        var now = DateTime.Now;
        // A RemindAt equal to now already counts as due.
        var due = new Reminder { NoteId = "n", RemindAt = now, RepeatType = "daily" };
        Db.SaveReminder(due);
        Db.SaveReminder(new Reminder { NoteId = "n", RemindAt = now.AddMinutes(5) });
        Assert.Equal([due.Id], Db.GetDueReminders(now).Select(r => r.Id));
        due.RemindAt = now.AddDays(1); // moved on by its repeat
        Db.SaveReminder(due);
        Assert.Empty(Db.GetDueReminders(now));
        Db.DeleteReminder(due.Id);
        // With the daily one deleted, only the five-minute reminder remains, due by two days on.
        Assert.Single(Db.GetDueReminders(now.AddDays(2)));

        var send = new ScheduledSend { NoteId = "n", FriendCode = "MEMO-1", FriendName = "Lee", SendAt = now.AddSeconds(-1) };
        var later = new ScheduledSend { NoteId = "n", SendAt = now.AddHours(1) };
        var cancelled = new ScheduledSend { NoteId = "n", SendAt = now.AddHours(2) };
        Db.SaveScheduledSend(send);
        Db.SaveScheduledSend(later);
        Db.SaveScheduledSend(cancelled);
        // A cancelled send leaves both the due list and the note's list, as the two asserts below
        // show.
        Db.CancelScheduledSend(cancelled.Id);
        Assert.Equal([send.Id], Db.GetDueScheduledSends(now).Select(s => s.Id));
        Assert.Equal([send.Id, later.Id], Db.GetScheduledSendsForNote("n").Select(s => s.Id)); // by SendAt

        // A failed send drops out of both lists, so it is not picked up again; three hours on,
        // only the pending one is due.
        Db.UpdateScheduledSendStatus(send.Id, "failed", "offline");
        Assert.Equal([later.Id], Db.GetDueScheduledSends(now.AddHours(3)).Select(s => s.Id));
        Assert.Equal([later.Id], Db.GetScheduledSendsForNote("n").Select(s => s.Id));
    }

    [Fact]
    public void MemoIsMarkedReceivedOnceUntilCleanedUp()
    {
        Assert.False(Db.IsMemoReceived("m1"));
        // Marking reports true only the first time an id is marked, which lets a caller skip a
        // memo it has already received.
        Assert.True(Db.MarkMemoReceived("m1"));
        Assert.False(Db.MarkMemoReceived("m1"));
        Assert.True(Db.IsMemoReceived("m1"));

        // With 30 days an id marked moments ago stays; with 0 days it is removed.
        Db.CleanupOldReceivedMemoIds(30);
        Assert.True(Db.IsMemoReceived("m1"));
        Db.CleanupOldReceivedMemoIds(0);
        Assert.False(Db.IsMemoReceived("m1"));
    }

    [Fact]
    public void FriendFoldersKeepTheirMembers()
    {
        var a = new FriendFolder { Name = "A", SortOrder = 1 };
        var b = new FriendFolder { Name = "B", SortOrder = 0 };
        Db.SaveFriendFolder(a);
        Db.SaveFriendFolder(b);
        // B comes first with SortOrder 0, so folders are ordered by SortOrder, not by name.
        Assert.Equal(["B", "A"], Db.GetFriendFolders().Select(f => f.Name));

        Db.AddFriendToFolder(a.Id, "F1");
        // Adding the same friend twice keeps one membership, so folder A counts 2 (F1 and F2).
        Db.AddFriendToFolder(a.Id, "F1");
        Db.AddFriendToFolder(a.Id, "F2");
        Db.AddFriendToFolder(b.Id, "F1");
        Assert.Equal(2, Db.GetFolderMemberCount(a.Id));
        Assert.Equivalent(new[] { a.Id, b.Id }, Db.GetFoldersForFriend("F1"));

        Db.RemoveFriendFromFolder(a.Id, "F2");
        // Removing a friend who is not a member is a no-op.
        Db.RemoveFriendFromFolder(a.Id, "not-a-member");
        Assert.Equal(["F1"], Db.GetFolderMembers(a.Id));
        Db.RemoveFriendFromAllFolders("F1");
        Assert.Empty(Db.GetFoldersForFriend("F1"));

        Db.AddFriendToFolder(b.Id, "F3");
        // Deleting a folder also removes its memberships, so F3 belongs to none.
        Db.DeleteFriendFolder(b.Id);
        Assert.Equal(["A"], Db.GetFriendFolders().Select(f => f.Name));
        Assert.Empty(Db.GetFoldersForFriend("F3"));
    }

    private static Note Save(Note n)
    {
        Db.SaveNote(n);
        return n;
    }

    /// <summary>
    /// Reduces a note list to its ids in the order returned, for Equal (order checked) or
    /// Equivalent (order ignored).
    /// </summary>
    private static List<string> Ids(List<Note> notes) => notes.Select(n => n.Id).ToList();
}
