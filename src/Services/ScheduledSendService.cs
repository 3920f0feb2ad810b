using StickyMemo.Models;

namespace StickyMemo.Services;

/// <summary>
/// Every 30 seconds, while signed in, sends the scheduled memos that are due through
/// OnlineService, records each outcome ("sent", or "failed" with ErrorMessage) and raises
/// ScheduledSendCompleted on the timer's thread.
/// </summary>
public class ScheduledSendService
{
    public static ScheduledSendService Instance { get; } = new();

    public event Action<ScheduledSend, bool>? ScheduledSendCompleted;

    private Timer? _timer;
    private int _busy;

    public void Start() => _timer ??= new Timer(_ => _ = SendDueAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private async Task SendDueAsync()
    {
        // Sends can outlast a tick; the next tick must not send the same item again.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (!OnlineService.Instance.IsLoggedIn) return;
            var db = DatabaseService.Instance;
            foreach (var item in db.GetDueScheduledSends(DateTime.Now))
            {
                var note = db.GetNote(item.NoteId);
                var (success, message) = note == null || note.DeletedAt != null
                    ? (false, "메모가 삭제되었습니다.")
                    : await OnlineService.Instance.SendMemoAsync(item.FriendCode, note);
                item.Status = success ? "sent" : "failed";
                item.ErrorMessage = success ? null : message;
                db.UpdateScheduledSendStatus(item.Id, item.Status, item.ErrorMessage);
                ScheduledSendCompleted?.Invoke(item, success);
            }
        }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }
}
