/*
 * Maps the models to SQLite tables through one private pipeline. Public methods hold fixed SQL
 * with $0, $1… placeholders and hand the values to Query, Scalar or Execute, which all pass
 * through Run for a locked, freshly opened connection per command. Initialize has to run first: it
 * creates the data folder and every table, and commands against a missing table fail. Notes change
 * state only through the deleted_at and archived_at columns, which the Active and Hidden filters
 * combine for each list and count. Saves use INSERT OR REPLACE, so saving an object whose id
 * already exists overwrites that whole row.
 */
using Microsoft.Data.Sqlite;
using StickyMemo.Models;

namespace StickyMemo.Services;

/// <summary>
/// The local store: notes, categories, favourite slots, reminders, scheduled sends, received memo
/// ids and friend folders in stickymemo.db in the program's data folder. Each call opens its own
/// connection (no pooling), so the file is never held open and can be copied over while the
/// program runs; a lock keeps the UI thread and the service timers one at a time.
/// </summary>
public class DatabaseService : IDisposable
{
    /// <summary>
    /// The per-user local app-data folder; the database file and each note's attachments folder
    /// both live under it.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StickyMemo");
    /// <summary>
    /// The single shared instance. Its construction does no I/O, so Initialize still has to be
    /// called before use.
    /// </summary>
    public static DatabaseService Instance { get; } = new();

    /// <summary>
    /// Guards every command through Run, and Dispose too, so two threads never use the file at
    /// once.
    /// </summary>
    private readonly object _lock = new();

    public string DbPath { get; } = Path.Combine(DataFolder, "stickymemo.db");

    /// <summary>
    /// The order of these columns has to match the $0..$26 values in SaveNote and the reader
    /// indexes 0..26 in Notes. Adding a column means changing all three together with CREATE TABLE.
    /// </summary>
    private const string NoteColumns =
        "id, title, content, content_rich, content_type, color, opacity, font_family, font_size, " +
        "pos_x, pos_y, width, height, is_folded, is_pinned, is_visible, is_locked, lock_hash, is_favorite, " +
        "is_sent, category_id, target_friend_code, target_friend_name, created_at, updated_at, deleted_at, archived_at";
    /// <summary>
    /// Active means neither trashed nor archived; visibility plays no part.
    /// </summary>
    private const string Active = "deleted_at IS NULL AND archived_at IS NULL";
    /// <summary>
    /// Only hidden notes that are also active; a hidden note in the trash or the archive is left
    /// out.
    /// </summary>
    private const string Hidden = "is_visible = 0 AND " + Active;

    /// <summary>
    /// Safe to call again, because every CREATE uses IF NOT EXISTS. Tables that already exist are
    /// left unchanged, so a column added below does not reach a database created earlier.
    /// </summary>
    public void Initialize()
    {
        // SQLite creates the database file but not its folder; this call does nothing when the
        // folder already exists.
        Directory.CreateDirectory(DataFolder);
        // One command holds several statements, and Microsoft.Data.Sqlite runs them one after
        // another.
        Execute(@"
CREATE TABLE IF NOT EXISTS notes (id TEXT PRIMARY KEY, title TEXT NOT NULL, content TEXT NOT NULL, content_rich TEXT,
  content_type TEXT NOT NULL, color TEXT NOT NULL, opacity REAL NOT NULL, font_family TEXT NOT NULL, font_size REAL NOT NULL,
  pos_x REAL NOT NULL, pos_y REAL NOT NULL, width REAL NOT NULL, height REAL NOT NULL, is_folded INTEGER NOT NULL,
  is_pinned INTEGER NOT NULL, is_visible INTEGER NOT NULL, is_locked INTEGER NOT NULL, lock_hash TEXT, is_favorite INTEGER NOT NULL,
  is_sent INTEGER NOT NULL, category_id TEXT, target_friend_code TEXT, target_friend_name TEXT,
  created_at TEXT NOT NULL, updated_at TEXT NOT NULL, deleted_at TEXT, archived_at TEXT);
CREATE TABLE IF NOT EXISTS categories (id TEXT PRIMARY KEY, name TEXT NOT NULL, color TEXT NOT NULL, sort_order INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS favorites (slot INTEGER PRIMARY KEY, note_id TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS reminders (id TEXT PRIMARY KEY, note_id TEXT NOT NULL, remind_at TEXT NOT NULL, repeat_type TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS scheduled_sends (id TEXT PRIMARY KEY, note_id TEXT NOT NULL, friend_code TEXT NOT NULL,
  friend_name TEXT NOT NULL, send_at TEXT NOT NULL, status TEXT NOT NULL, error_message TEXT);
CREATE TABLE IF NOT EXISTS received_memos (memo_id TEXT PRIMARY KEY, received_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS friend_folders (id TEXT PRIMARY KEY, name TEXT NOT NULL, color TEXT NOT NULL, sort_order INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS friend_folder_members (folder_id TEXT NOT NULL, friend_code TEXT NOT NULL,
  PRIMARY KEY (folder_id, friend_code));");
    }

    /// <summary>Nothing stays open between calls, so this only lets go of pooled handles; a second call does nothing more.</summary>
    public void Dispose()
    {
        lock (_lock) SqliteConnection.ClearAllPools();
    }

    // ── Notes ──

    public void SaveNote(Note n) => Execute(
        $"INSERT OR REPLACE INTO notes ({NoteColumns}) VALUES ($0,$1,$2,$3,$4,$5,$6,$7,$8,$9,$10,$11,$12,$13,$14,$15,$16,$17,$18,$19,$20,$21,$22,$23,$24,$25,$26)",
        n.Id, n.Title, n.Content, n.ContentRich, n.ContentType, n.Color, n.Opacity, n.FontFamily, n.FontSize,
        n.PosX, n.PosY, n.Width, n.Height, n.IsFolded, n.IsPinned, n.IsVisible, n.IsLocked, n.LockHash, n.IsFavorite,
        n.IsSent, n.CategoryId, n.TargetFriendCode, n.TargetFriendName, n.CreatedAt, n.UpdatedAt, n.DeletedAt, n.ArchivedAt);

    /// <summary>
    /// Returns null when no row has that id.
    /// </summary>
    public Note? GetNote(string id) => Notes("id = $0", id).FirstOrDefault();

    /// <summary>Neither trashed nor archived; hidden notes included.</summary>
    public List<Note> GetActiveNotes() => Notes(Active);
    /// <summary>
    /// Visible, active notes only, newest update first like every Notes list.
    /// </summary>
    public List<Note> GetVisibleNotes() => Notes("is_visible = 1 AND " + Active);
    public List<Note> GetHiddenNotes() => Notes(Hidden);
    /// <summary>
    /// Ignores archived_at, so a trashed note that had also been archived appears here.
    /// </summary>
    public List<Note> GetTrashNotes() => Notes("deleted_at IS NOT NULL");
    /// <summary>
    /// An archived note that was then trashed shows in the trash, not here.
    /// </summary>
    public List<Note> GetArchivedNotes() => Notes("archived_at IS NOT NULL AND deleted_at IS NULL");
    /// <summary>
    /// Archived favourites are included; only trashed ones are left out.
    /// </summary>
    public List<Note> GetFavoriteNotes() => Notes("is_favorite = 1 AND deleted_at IS NULL");

    /// <summary>
    /// The booleans bind as 1 or 0. For example, categoryId null with includeDeleted false gives
    /// "$0 IS NULL" true and "$1" false, so it counts every non-archived, non-trashed note. Hidden
    /// notes are counted in every case, and archived notes never are.
    /// </summary>
    public int GetNoteCount(string? categoryId, bool includeDeleted) => Count(
        "archived_at IS NULL AND ($1 OR deleted_at IS NULL) AND ($0 IS NULL OR category_id = $0)", categoryId, includeDeleted);
    /// <summary>
    /// Each count here uses the same filter as the list of the same name.
    /// </summary>
    public int GetTrashCount() => Count("deleted_at IS NOT NULL");
    public int GetArchivedCount() => Count("archived_at IS NOT NULL AND deleted_at IS NULL");
    public int GetFavoriteCount() => Count("is_favorite = 1 AND deleted_at IS NULL");
    public int GetHiddenCount() => Count(Hidden);

    /// <summary>Notes out of the trash whose title or content holds the query, in any case.</summary>
    public List<Note> SearchNotes(string query) => Notes("deleted_at IS NULL")
        .Where(n => n.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || n.Content.Contains(query, StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>
    /// Stamps the local time now and leaves archived_at alone, so a restored note that had been
    /// archived returns to the archive.
    /// </summary>
    public void SoftDeleteNote(string id) => Execute("UPDATE notes SET deleted_at = $1 WHERE id = $0", id, DateTime.Now);
    /// <summary>
    /// Clears only deleted_at; other columns, updated_at among them, stay as they were.
    /// </summary>
    public void RestoreNote(string id) => Execute("UPDATE notes SET deleted_at = NULL WHERE id = $0", id);
    /// <summary>
    /// Removes only the notes row. Rows in favorites, reminders and scheduled_sends that name this
    /// id, and its attachments folder, are left as they are.
    /// </summary>
    public void PermanentDeleteNote(string id) => Execute("DELETE FROM notes WHERE id = $0", id);

    /// <summary>Removes for good the notes that went to the trash more than the given days ago.</summary>
    public void CleanupTrash(int days) =>
        Execute("DELETE FROM notes WHERE deleted_at < $0", DateTime.Now.AddDays(-days));

    /// <summary>Notes out of the trash with a blank title and content and no attachments, as the note list judges them.</summary>
    public List<string> GetEmptyNoteIds()
    {
        // Whitespace-only text counts as blank. Archived and hidden notes are checked too, because
        // only deleted_at is filtered.
        var blank = Notes("deleted_at IS NULL").Where(n => string.IsNullOrWhiteSpace(n.Title) && string.IsNullOrWhiteSpace(n.Content))
            .Select(n => n.Id).ToList();
        // The dictionary gets a key for every id in blank, so the indexer on the next line always
        // finds one.
        var attachments = GetAttachmentCounts(blank);
        return blank.Where(id => attachments[id] == 0).ToList();
    }

    /// <summary>
    /// Repeats the full query and the folder scan; only the length is kept.
    /// </summary>
    public int GetEmptyNoteCount() => GetEmptyNoteIds().Count;

    /// <summary>The number of files in each note's attachments folder (0 when it has none).</summary>
    public Dictionary<string, int> GetAttachmentCounts(List<string> noteIds)
    {
        // An empty id list gives an empty dictionary. A repeated id writes the same key twice.
        var counts = new Dictionary<string, int>();
        foreach (var id in noteIds)
        {
            var dir = Path.Combine(DataFolder, "attachments", id);
            // Directory.GetFiles counts only files directly in the folder, not those in
            // subfolders.
            counts[id] = Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0;
        }
        return counts;
    }

    // ── Categories ──

    public List<Category> GetCategories() => Query("SELECT id, name, color, sort_order FROM categories ORDER BY sort_order, name",
        r => new Category { Id = r.GetString(0), Name = r.GetString(1), Color = r.GetString(2), SortOrder = r.GetInt32(3) });

    /// <summary>
    /// Saving an id that already exists replaces its name, colour and order.
    /// </summary>
    public void SaveCategory(Category c) => Execute(
        "INSERT OR REPLACE INTO categories (id, name, color, sort_order) VALUES ($0, $1, $2, $3)", c.Id, c.Name, c.Color, c.SortOrder);

    /// <summary>Deletes the category; its notes stay, with no category.</summary>
    public void DeleteCategory(string id) =>
        Execute("UPDATE notes SET category_id = NULL WHERE category_id = $0; DELETE FROM categories WHERE id = $0", id);

    // ── Favourite slots (Ctrl+Shift+1..9) ──

    public Dictionary<int, string> GetFavorites() =>
        Query("SELECT slot, note_id FROM favorites", r => (Slot: r.GetInt32(0), NoteId: r.GetString(1))).ToDictionary(f => f.Slot, f => f.NoteId);

    /// <summary>Points the slot at the note, or clears it when noteId is null.</summary>
    public void SetFavorite(int slot, string? noteId)
    {
        // slot is the primary key, so a slot holds one note; the same note can sit in several
        // slots.
        if (noteId == null) Execute("DELETE FROM favorites WHERE slot = $0", slot);
        else Execute("INSERT OR REPLACE INTO favorites (slot, note_id) VALUES ($0, $1)", slot, noteId);
    }

    // ── Reminders ──

    public void SaveReminder(Reminder r) => Execute(
        "INSERT OR REPLACE INTO reminders (id, note_id, remind_at, repeat_type) VALUES ($0, $1, $2, $3)", r.Id, r.NoteId, r.RemindAt, r.RepeatType);

    /// <summary>
    /// Microsoft.Data.Sqlite stores DateTime as sortable text, so &lt;= compares times in order. A
    /// reminder stays due on every later call until DeleteReminder removes it or SaveReminder moves
    /// RemindAt later.
    /// </summary>
    public List<Reminder> GetDueReminders(DateTime now) => Query(
        "SELECT id, note_id, remind_at, repeat_type FROM reminders WHERE remind_at <= $0 ORDER BY remind_at",
        r => new Reminder { Id = r.GetString(0), NoteId = r.GetString(1), RemindAt = r.GetDateTime(2), RepeatType = r.GetString(3) }, now);

    /// <summary>
    /// Deletes only the reminder row; the note is untouched.
    /// </summary>
    public void DeleteReminder(string id) => Execute("DELETE FROM reminders WHERE id = $0", id);

    // ── Scheduled sends ──

    public void SaveScheduledSend(ScheduledSend s) => Execute(
        "INSERT OR REPLACE INTO scheduled_sends (id, note_id, friend_code, friend_name, send_at, status, error_message) VALUES ($0, $1, $2, $3, $4, $5, $6)",
        s.Id, s.NoteId, s.FriendCode, s.FriendName, s.SendAt, s.Status, s.ErrorMessage);

    /// <summary>
    /// Only pending rows are returned, so a send stays due until UpdateScheduledSendStatus gives it
    /// another status.
    /// </summary>
    public List<ScheduledSend> GetDueScheduledSends(DateTime now) => ScheduledSends("status = 'pending' AND send_at <= $0", now);

    /// <summary>The note's sends still waiting to go.</summary>
    public List<ScheduledSend> GetScheduledSendsForNote(string noteId) => ScheduledSends("status = 'pending' AND note_id = $0", noteId);

    /// <summary>
    /// Any status string is accepted. Passing null clears error_message.
    /// </summary>
    public void UpdateScheduledSendStatus(string id, string status, string? errorMessage) =>
        Execute("UPDATE scheduled_sends SET status = $1, error_message = $2 WHERE id = $0", id, status, errorMessage);

    /// <summary>
    /// The row is kept; its "cancelled" status takes it out of both pending queries.
    /// </summary>
    public void CancelScheduledSend(string id) => UpdateScheduledSendStatus(id, "cancelled", null);

    // ── Received memos ──

    public bool IsMemoReceived(string memoId) => Scalar("SELECT COUNT(*) FROM received_memos WHERE memo_id = $0", memoId) > 0;

    /// <summary>Records the memo id; true only the first time, so a memo that arrives twice is dropped.</summary>
    public bool MarkMemoReceived(string memoId) =>
        Execute("INSERT OR IGNORE INTO received_memos (memo_id, received_at) VALUES ($0, $1)", memoId, DateTime.Now) == 1;

    /// <summary>
    /// Once an id is removed here, MarkMemoReceived returns true for it again.
    /// </summary>
    public void CleanupOldReceivedMemoIds(int days) =>
        Execute("DELETE FROM received_memos WHERE received_at < $0", DateTime.Now.AddDays(-days));

    // ── Friend folders ──

    public List<FriendFolder> GetFriendFolders() => Query("SELECT id, name, color, sort_order FROM friend_folders ORDER BY sort_order, name",
        r => new FriendFolder { Id = r.GetString(0), Name = r.GetString(1), Color = r.GetString(2), SortOrder = r.GetInt32(3) });

    /// <summary>
    /// An existing id is overwritten, the same as with categories.
    /// </summary>
    public void SaveFriendFolder(FriendFolder f) => Execute(
        "INSERT OR REPLACE INTO friend_folders (id, name, color, sort_order) VALUES ($0, $1, $2, $3)", f.Id, f.Name, f.Color, f.SortOrder);

    /// <summary>Deletes the folder and its memberships; the friends themselves are untouched.</summary>
    public void DeleteFriendFolder(string folderId) =>
        Execute("DELETE FROM friend_folder_members WHERE folder_id = $0; DELETE FROM friend_folders WHERE id = $0", folderId);

    /// <summary>
    /// COUNT(*) comes back as a long and is narrowed to int here.
    /// </summary>
    public int GetFolderMemberCount(string folderId) =>
        (int)Scalar("SELECT COUNT(*) FROM friend_folder_members WHERE folder_id = $0", folderId);

    /// <summary>
    /// Friend codes in no particular order.
    /// </summary>
    public List<string> GetFolderMembers(string folderId) =>
        Query("SELECT friend_code FROM friend_folder_members WHERE folder_id = $0", r => r.GetString(0), folderId);

    /// <summary>
    /// A friend can belong to several folders; each folder id is returned once.
    /// </summary>
    public List<string> GetFoldersForFriend(string friendCode) =>
        Query("SELECT folder_id FROM friend_folder_members WHERE friend_code = $0", r => r.GetString(0), friendCode);

    /// <summary>
    /// The composite primary key together with OR IGNORE makes a second add of the same pair do
    /// nothing.
    /// </summary>
    public void AddFriendToFolder(string folderId, string friendCode) =>
        Execute("INSERT OR IGNORE INTO friend_folder_members (folder_id, friend_code) VALUES ($0, $1)", folderId, friendCode);

    /// <summary>
    /// Deleting a pair that is not there affects no rows and raises no error.
    /// </summary>
    public void RemoveFriendFromFolder(string folderId, string friendCode) =>
        Execute("DELETE FROM friend_folder_members WHERE folder_id = $0 AND friend_code = $1", folderId, friendCode);

    /// <summary>
    /// Takes the friend out of every folder; the folders remain.
    /// </summary>
    public void RemoveFriendFromAllFolders(string friendCode) =>
        Execute("DELETE FROM friend_folder_members WHERE friend_code = $0", friendCode);

    // ── Plumbing ──

    private List<Note> Notes(string where, params object?[] args) =>
        Query($"SELECT {NoteColumns} FROM notes WHERE {where} ORDER BY updated_at DESC", r => new Note
        {
            Id = r.GetString(0), Title = r.GetString(1), Content = r.GetString(2), ContentRich = Str(r, 3),
            ContentType = r.GetString(4), Color = r.GetString(5), Opacity = r.GetDouble(6), FontFamily = r.GetString(7),
            FontSize = r.GetDouble(8), PosX = r.GetDouble(9), PosY = r.GetDouble(10), Width = r.GetDouble(11),
            Height = r.GetDouble(12), IsFolded = r.GetBoolean(13), IsPinned = r.GetBoolean(14), IsVisible = r.GetBoolean(15),
            IsLocked = r.GetBoolean(16), LockHash = Str(r, 17), IsFavorite = r.GetBoolean(18), IsSent = r.GetBoolean(19),
            CategoryId = Str(r, 20), TargetFriendCode = Str(r, 21), TargetFriendName = Str(r, 22),
            CreatedAt = r.GetDateTime(23), UpdatedAt = r.GetDateTime(24),
            DeletedAt = r.IsDBNull(25) ? null : r.GetDateTime(25), ArchivedAt = r.IsDBNull(26) ? null : r.GetDateTime(26),
        }, args);

    /// <summary>
    /// Takes exactly one bound value, as $0, and orders the rows by send time, earliest first.
    /// </summary>
    private List<ScheduledSend> ScheduledSends(string where, object arg) => Query(
        $"SELECT id, note_id, friend_code, friend_name, send_at, status, error_message FROM scheduled_sends WHERE {where} ORDER BY send_at",
        r => new ScheduledSend
        {
            Id = r.GetString(0), NoteId = r.GetString(1), FriendCode = r.GetString(2), FriendName = r.GetString(3),
            SendAt = r.GetDateTime(4), Status = r.GetString(5), ErrorMessage = Str(r, 6),
        }, arg);

    /// <summary>
    /// Reads the nullable text columns and turns SQL NULL into a C# null.
    /// </summary>
    private static string? Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    /// <summary>
    /// Shares the where-fragments with the Notes lists, so each count and its list agree.
    /// </summary>
    private int Count(string where, params object?[] args) => (int)Scalar($"SELECT COUNT(*) FROM notes WHERE {where}", args);

    /// <summary>
    /// The rows are read into a list inside Run, so nothing reads from the reader after the
    /// connection closes.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args) => Run(sql, args, cmd =>
    {
        var list = new List<T>();
        // The reader is disposed when this lambda returns, before Run disposes the command and the
        // connection.
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(read(r));
        return list;
    });

    /// <summary>
    /// The null-forgiving cast expects one non-null integer value; the callers use it only with
    /// COUNT(*), which always returns a row.
    /// </summary>
    private long Scalar(string sql, params object?[] args) => Run(sql, args, cmd => (long)cmd.ExecuteScalar()!);

    /// <summary>
    /// Returns the number of rows changed. MarkMemoReceived relies on this being 1 for a new id and
    /// 0 when OR IGNORE skips the insert.
    /// </summary>
    private int Execute(string sql, params object?[] args) => Run(sql, args, cmd => cmd.ExecuteNonQuery());

    /// <summary>Runs one command on a connection of its own, with the values bound as $0, $1, ….</summary>
    private T Run<T>(string sql, object?[] args, Func<SqliteCommand, T> run)
    {
        // The whole open, run and close sequence sits inside the lock, so commands from different
        // threads never overlap.
        lock (_lock)
        {
            // With pooling off, disposing the connection closes the file itself.
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath, Pooling = false }.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The where-text is always a constant from this class, and the values are bound as
            // parameters. Null becomes DBNull, booleans are stored as 0 or 1, and DateTime values
            // as text.
            for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
            // run executes before the using declarations dispose the command and the connection.
            return run(cmd);
        }
    }
}
