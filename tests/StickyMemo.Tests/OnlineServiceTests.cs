/*
 * Exercises the shared OnlineService end to end against the memo server at MEMO_SERVER_URL. It
 * covers registration and login, friend requests and blocking, memos with attachments, workspaces
 * and invites, and the presence socket. Each test registers fresh users under random e-mail
 * addresses, so no two tests share an account on the server. The service carries a single session
 * token, so each switch between users goes through SignIn, and every call after it acts as that
 * user until the next one. Friends, SignIn and Url are also used by ServicesTests.
 */
using StickyMemo.Models;
using StickyMemo.Services;

namespace StickyMemo.Tests;

/// <summary>
/// Drives OnlineService against the memo server stand-in (stubs/memo-server), which .ci/run starts
/// and names in MEMO_SERVER_URL. The service holds one token, so switching users is a Configure,
/// as the program does after a login.
/// </summary>
public class OnlineServiceTests
{
    /// <summary>
    /// Holds what RegisterAsync returned for one account. Token feeds SignIn, FriendCode addresses
    /// friend, memo and invite calls, and Id is compared with the user ids the server reports.
    /// </summary>
    internal record User(string Token, string Id, string Nickname, string FriendCode);

    /// <summary>
    /// Every test goes through this one instance, so the token from the latest Configure call
    /// decides whom the next request acts as.
    /// </summary>
    private static OnlineService Online => OnlineService.Instance;

    /// <summary>
    /// Read on each access. An unset or empty variable throws with instructions, so each test that
    /// needs the server fails at once with that message.
    /// </summary>
    internal static string Url => Environment.GetEnvironmentVariable("MEMO_SERVER_URL") is { Length: > 0 } url
        ? url
        : throw new InvalidOperationException("MEMO_SERVER_URL is not set: start stubs/memo-server (see README), or run .ci/run");

    /// <summary>
    /// A GUID in N format (32 hex digits, no dashes) makes each address unique, so a registration
    /// never collides with accounts left on the server by earlier runs.
    /// </summary>
    private static string NewEmail() => $"{Guid.NewGuid():N}@test.example";

    private static async Task<User> Register(string nickname)
    {
        // Clears the previous user's token before registering. Registration then leaves the
        // service holding the new user's token, as the first test checks through IsLoggedIn.
        Online.Configure(Url, "");
        var (ok, token, id, nick, code, error) = await Online.RegisterAsync(NewEmail(), "pw", nickname);
        // The failure text names the server address along with the returned error.
        Assert.True(ok, $"register at {Url} failed: {error}");
        return new User(token, id, nick, code);
    }

    internal static void SignIn(User u) => Online.Configure(Url, u.Token);

    /// <summary>
    /// Sends a request from a to b's friend code, then accepts it as b using a's code. The service
    /// is left signed in as b, so callers SignIn before acting as a.
    /// </summary>
    internal static async Task<(User a, User b)> Friends()
    {
        var a = await Register("Alice");
        var b = await Register("Bob");
        SignIn(a);
        Assert.True((await Online.SendFriendRequestAsync(b.FriendCode)).success);
        SignIn(b);
        Assert.True(await Online.AcceptFriendRequestAsync(a.FriendCode));
        return (a, b);
    }

    [Fact]
    public async Task RegisterThenLogin_WrongPasswordAndTakenEmailAreRefusedWithTheServersMessage()
    {
        // One address serves the registration, both logins and the later duplicate registration,
        // so the final refusal concerns the taken e-mail and not the password.
        var email = NewEmail();
        Online.Configure(Url, "");
        var reg = await Online.RegisterAsync(email, "secret", "Alice");
        Assert.True(reg.success, $"register at {Url} failed: {reg.error}");
        // A friend code is MEMO- followed by four uppercase letters or digits, for example
        // MEMO-7K2Q.
        Assert.Matches("^MEMO-[A-Z0-9]{4}$", reg.friendCode);
        Assert.True(Online.IsLoggedIn);

        var login = await Online.LoginAsync(email, "secret");
        Assert.True(login.success, login.error);
        // Login must report the id and friend code that registration assigned, and the nickname
        // given then.
        Assert.Equal((reg.userId, "Alice", reg.friendCode), (login.userId, login.nickname, login.friendCode));
        Assert.True(await Online.HeartbeatAsync());
        Assert.True(await Online.UpdateNicknameAsync("Alicia"));
        // A fresh login reads the new nickname back, so the rename was stored by the server.
        Assert.Equal("Alicia", (await Online.LoginAsync(email, "secret")).nickname);

        var wrong = await Online.LoginAsync(email, "nope");
        Assert.False(wrong.success);
        // The expected error is the server's exact message text, compared as a whole string.
        Assert.Equal("이메일 또는 비밀번호가 올바르지 않습니다.", wrong.error);
        var taken = await Online.RegisterAsync(email, "x", "Other");
        Assert.False(taken.success);
        Assert.Equal("이미 가입된 이메일입니다.", taken.error);
    }

    [Fact]
    public async Task FriendRequestAccepted_ShowsInBothFriendLists_AndAnUnknownCodeIsRefused()
    {
        var a = await Register("Alice");
        var b = await Register("Bob");
        SignIn(a);
        // A new request comes back with status pending until the receiver accepts it.
        var (ok, message, status) = await Online.SendFriendRequestAsync(b.FriendCode);
        Assert.True(ok, message);
        Assert.Equal("pending", status);
        // This code fits the MEMO-XXXX pattern but belongs to no registered user, so the refusal
        // carries the server's no-such-user message.
        var unknown = await Online.SendFriendRequestAsync("MEMO-0000");
        Assert.False(unknown.success);
        Assert.Equal("해당 친구코드의 사용자가 없습니다.", unknown.message);

        SignIn(b);
        // b sees exactly one incoming request, from a. Accepting it empties the list and makes a
        // b's only friend.
        Assert.Equal(a.FriendCode, Assert.Single(await Online.GetFriendRequestsAsync()).FriendCode);
        Assert.True(await Online.AcceptFriendRequestAsync(a.FriendCode));
        Assert.Empty(await Online.GetFriendRequestsAsync());
        Assert.Equal(a.FriendCode, Assert.Single(await Online.GetFriendsAsync()).FriendCode);
        SignIn(a);
        var friend = Assert.Single(await Online.GetFriendsAsync());
        // The friendship shows on a's side too, with the id, nickname and code b registered with.
        Assert.Equal((b.Id, "Bob", b.FriendCode), (friend.Id, friend.Nickname, friend.FriendCode));

        // Blocking drops b from a's friends and also refuses a new request to b's code.
        Assert.True(await Online.BlockUserAsync(b.FriendCode));
        Assert.Empty(await Online.GetFriendsAsync());
        Assert.False((await Online.SendFriendRequestAsync(b.FriendCode)).success);
    }

    [Fact]
    public async Task MemoWithAttachment_IsPending_DownloadsAndOnceConfirmedIsNoLongerPending()
    {
        var (a, b) = await Friends();
        // Carol is never befriended, so a memo to her must be refused.
        var stranger = await Register("Carol");
        SignIn(a);
        var note = new Note { Title = "Plan", Content = "see the file", Width = 300, Height = 200 };
        // The note's attachments are read from LocalApplicationData/StickyMemo/attachments/<note
        // id>, which TestData moves into a temp folder. The file written there is what arrives as
        // the memo's attachment.
        var attachments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StickyMemo", "attachments");
        Directory.CreateDirectory(Path.Combine(attachments, note.Id));
        File.WriteAllText(Path.Combine(attachments, note.Id, "plan.txt"), "step one");
        var (sent, message) = await Online.SendMemoAsync(b.FriendCode, note);
        Assert.True(sent, message);
        // A success flag is not enough here: the message must also carry no ⚠ warning.
        Assert.DoesNotContain("⚠", message);
        // A second memo without attachments gives b two pending memos and sets the history order
        // checked at the end.
        Assert.True((await Online.SendMemoAsync(b.FriendCode, new Note { Content = "second" })).success);
        var refused = await Online.SendMemoAsync(stranger.FriendCode, note);
        Assert.False(refused.success);
        Assert.Equal("친구나 같은 워크스페이스 멤버에게만 보낼 수 있습니다.", refused.message);

        SignIn(b);
        var pending = await Online.GetPendingMemosAsync();
        Assert.Equal(2, pending.Count);
        // The order of pending memos is not asserted, so the Plan memo is picked by its title.
        var memo = pending.Single(m => m.Title == "Plan");
        Assert.Equal((a.FriendCode, "Alice", "see the file", 300.0), (memo.SenderFriendCode, memo.SenderNickname, memo.Content, memo.Width));
        Assert.Equal("plan.txt", Assert.Single(memo.Attachments).FileName);

        // Downloads go into the folder of a new local id, not the sender's note.Id folder, so the
        // read below proves the download wrote the file.
        var localId = Guid.NewGuid().ToString();
        await Online.DownloadAttachmentsAsync(localId, memo.Attachments);
        Assert.Equal("step one", File.ReadAllText(Path.Combine(attachments, localId, "plan.txt")));

        // A file kept on another host is fetched without the session token.
        var other = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the OS pick a free port, and LocalEndpoint supplies it for the URL below.
        other.Start();
        // Serves a single connection: it reads until the blank line ending the headers, answers
        // with the 4-byte body note, and returns the raw request text for inspection.
        var head = Task.Run(async () =>
        {
            using var client = await other.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[8192];
            var text = "";
            // Reading stops at the header terminator or when the client closes the connection.
            for (int n; !text.Contains("\r\n\r\n") && (n = await stream.ReadAsync(buffer)) > 0;)
                text += System.Text.Encoding.ASCII.GetString(buffer, 0, n);
            // Content-Length 4 matches the body note, and Connection: close ends the exchange
            // after this one response.
            await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\nnote"u8.ToArray());
            return text;
        });
        var elsewhere = new SharedAttachment { FileName = "elsewhere.txt", FileUrl = $"http://{other.LocalEndpoint}/elsewhere.txt" };
        // The URL points at the listener rather than the memo server, so the session token must
        // not go with this request.
        await Online.DownloadAttachmentsAsync(localId, [elsewhere]);
        other.Stop();
        Assert.Equal("note", File.ReadAllText(Path.Combine(attachments, localId, "elsewhere.txt")));
        // Awaiting head yields the received request text, which must contain no Authorization
        // header in any letter case.
        Assert.DoesNotContain("Authorization", await head, StringComparison.OrdinalIgnoreCase);

        // Confirming one memo removes only that memo, leaving second pending.
        await Online.ConfirmReceivedAsync(memo.Id);
        Assert.Equal("second", Assert.Single(await Online.GetPendingMemosAsync()).Content);
        // Bulk confirm is given both ids, including one already confirmed, and the pending list
        // still ends up empty.
        await Online.ConfirmReceivedBulkAsync(pending.Select(m => m.Id).ToList());
        Assert.Empty(await Online.GetPendingMemosAsync());

        var history = await Online.GetHistoryAsync(a.FriendCode);
        // History with the sender includes confirmed memos, newest first. second was sent after
        // see the file, and limit: 1 keeps only second.
        Assert.Equal(["second", "see the file"], history.Select(m => m.Content));
        Assert.Equal("second", Assert.Single(await Online.GetHistoryAsync(a.FriendCode, limit: 1)).Content);
    }

    [Fact]
    public async Task WorkspaceInviteAcceptedByAnother_JoinsAndBefriends_AndOnlyTheOwnerSideMayEdit()
    {
        var owner = await Register("Owner");
        var joiner = await Register("Joiner");
        SignIn(owner);
        // #42A5F5 is checked at the end as the colour that survives a rename.
        var (ok, message, ws) = await Online.CreateWorkspaceAsync("Team", null!, "#42A5F5");
        Assert.True(ok && ws != null, message);
        var (groupOk, groupMessage, group) = await Online.CreateWorkspaceGroupAsync(ws!.Id, "Dev", "#66BB6A");
        Assert.True(groupOk && group != null, groupMessage);
        // Type both makes an invite that joins the workspace and befriends the inviter, with an
        // expiry of 168 hours (seven days). The code is accepted twice below.
        var (inviteOk, inviteMessage, invite) = await Online.CreateInviteAsync("both", workspaceId: ws.Id, expiresInHours: 168, maxUses: 0);
        Assert.True(inviteOk && invite != null, inviteMessage);

        SignIn(joiner);
        // The lowercased code still finds the invite, so codes are matched regardless of case.
        var info = await Online.GetInviteInfoAsync(invite!.Code.ToLowerInvariant());
        Assert.Equal(("Owner", "Team"), (info?.InviterNickname, info?.WorkspaceName));
        var accepted = await Online.AcceptInviteAsync(invite.Code);
        Assert.True(accepted.success, accepted.message);
        Assert.True(accepted.workspaceJoined && accepted.friendAdded);
        Assert.Equal(owner.FriendCode, Assert.Single(await Online.GetFriendsAsync()).FriendCode);
        // A second accept by the same user changes nothing, because the user is already a member
        // and already a friend.
        var again = await Online.AcceptInviteAsync(invite.Code);
        Assert.False(again.workspaceJoined || again.friendAdded);

        var detail = await Online.GetWorkspaceDetailAsync(ws.Id);
        Assert.NotNull(detail);
        // The joiner sees itself as member, sees the owner's single group, and sees both users.
        // Order() makes the member comparison independent of listing order.
        Assert.Equal("member", detail.MyRole);
        Assert.Equal(group!.Id, Assert.Single(detail.Groups).Id);
        Assert.Equal(new[] { owner.FriendCode, joiner.FriendCode }.Order(), detail.Members.Select(m => m.FriendCode).Order());
        Assert.Equal(2, Assert.Single(await Online.GetMyWorkspacesAsync()).MemberCount);
        // A member's edit is refused, and the test compares the whole (success, message) tuple
        // with the server's no-permission text.
        var denied = await Online.UpdateWorkspaceAsync(ws.Id, color: "#000000");
        Assert.Equal((false, "권한이 없습니다."), denied);

        SignIn(owner);
        Assert.True((await Online.UpdateWorkspaceAsync(ws.Id, name: "Team 2")).success);
        // The owner puts the joiner in Dev, and the detail fetched afterwards shows that GroupId
        // on the joiner's entry.
        Assert.True((await Online.AssignMemberGroupAsync(ws.Id, joiner.Id, group.Id)).success);
        var mine = Assert.Single(await Online.GetMyWorkspacesAsync());
        // A rename that passes only a name leaves the colour from creation in place.
        Assert.Equal(("Team 2", "#42A5F5", "owner"), (mine.Name, mine.Color, mine.Role));
        detail = await Online.GetWorkspaceDetailAsync(ws.Id);
        Assert.Equal(group.Id, detail!.Members.Single(m => m.UserId == joiner.Id).GroupId);
    }

    [Fact]
    public async Task FriendOnlyInvite_AddsTheFriendWithoutAWorkspace()
    {
        var inviter = await Register("Inviter");
        // No SignIn is needed here because registration leaves the service holding the inviter's
        // token.
        var (ok, message, invite) = await Online.CreateInviteAsync("friend", expiresInHours: 168, maxUses: 0);
        Assert.True(ok && invite != null, message);
        // Invite codes are distinct from friend codes: they neither start with MEMO- nor are
        // exactly four characters long.
        Assert.DoesNotMatch("^MEMO-|^.{4}$", invite!.Code);
        SignIn(await Register("Guest"));
        Assert.Null((await Online.GetInviteInfoAsync(invite.Code))?.WorkspaceName);
        var accepted = await Online.AcceptInviteAsync(invite.Code);
        // A friend-only invite adds the friend without joining any workspace, and its info reports
        // no workspace name.
        Assert.Equal((true, false, true), (accepted.success, accepted.workspaceJoined, accepted.friendAdded));
        Assert.Equal(inviter.FriendCode, Assert.Single(await Online.GetFriendsAsync()).FriendCode);
        // An unknown code yields null rather than throwing.
        Assert.Null(await Online.GetInviteInfoAsync("NOSUCH99"));
    }

    [Fact]
    public async Task SocketConnectsWithTheToken_TheFriendSeesThePresenceUntilItCloses_AWrongTokenIsRefused()
    {
        // Friends leaves the service signed in as b, so the socket connects as b.
        var (a, b) = await Friends();
        try
        {
            // The 20-second WaitAsync bounds the connect, so a connection that hangs fails the
            // test instead of stalling it.
            await Online.ConnectSocketAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.True(Online.IsConnected);
            // As the program does after connecting; the heartbeat must not keep b online once its
            // socket is gone.
            Assert.True(await Online.HeartbeatAsync());
            SignIn(a);
            // Signed in as a, the single friend b shows as online while b's socket is open.
            Assert.True(Assert.Single(await Online.GetFriendsAsync()).IsOnline);

            // A token the server rejects must leave the service disconnected after the attempt.
            Online.Configure(Url, "not-a-token");
            await Online.ConnectSocketAsync().WaitAsync(TimeSpan.FromSeconds(20));
            Assert.False(Online.IsConnected);
        }
        finally
        {
            // Runs even when an assertion fails, so no socket stays open into later tests.
            await Online.DisconnectSocketAsync();
        }
        SignIn(a);
        // Presence may lag behind the close, so this polls up to 50 times at 100 ms intervals
        // (about 5 seconds) before the final check.
        for (var i = 0; i < 50 && Assert.Single(await Online.GetFriendsAsync()).IsOnline; i++) await Task.Delay(100);
        Assert.False(Assert.Single(await Online.GetFriendsAsync()).IsOnline);
    }
}
