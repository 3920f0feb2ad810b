/*
 * Wraps the memo server's REST API and its Socket.IO push channel behind one lazily created shared
 * instance. Configure, called directly or by a successful login or registration, sets the base URL
 * and bearer token on one HttpClient that every request method reuses. Each request method catches
 * failures and returns a success flag, an empty list, null or a message instead of throwing,
 * except the register and login calls, which convert only network and timeout exceptions.
 * ConnectSocketAsync needs a token already set; it then maps server push events to the public C#
 * events on the WPF dispatcher thread. LogMessage carries diagnostic text from uploads, downloads,
 * receipt confirmation and the socket.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SocketIOClient;
using StickyMemo.Models;

namespace StickyMemo.Services;

public class OnlineService : IDisposable
{
    /// <summary>
    /// Returns the one shared instance; it is built on first access, and Lazy's default
    /// thread-safety mode builds it only once even if several threads read this property at the
    /// same time.
    /// </summary>
    public static OnlineService Instance => _instance.Value;
    private static readonly Lazy<OnlineService> _instance = new(() => new OnlineService());
    /// <summary>
    /// Shared serializer settings: C# property names map to camelCase JSON keys in both directions,
    /// and null values are left out when writing, so a null argument never reaches the request
    /// body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// One client for the whole process; Configure changes its default headers, so every later
    /// request carries the current bearer token.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Null until ConnectSocketAsync builds a socket, and null again after DisconnectSocketAsync.
    /// </summary>
    private SocketIOClient.SocketIO? _socket;
    private bool _disposed;

    // Events
    public event Action<SharedMemo>? MemoReceived;
    public event Action<string>? MemoDelivered; // memoId
    public event Action<FriendRequest>? FriendRequestReceived;
    public event Action<Friend>? FriendAccepted;
    public event Action<Friend>? FriendStatusChanged;
    public event Action<bool>? ConnectionChanged;

    /// <summary>
    /// False both when no socket exists and when the socket exists but is not connected.
    /// </summary>
    public bool IsConnected => _socket?.Connected == true;
    /// <summary>
    /// An empty token means logged out; Configure with an empty token returns to this state.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(_token);

    /// <summary>
    /// Set only through Configure; HeartbeatAsync and ConnectSocketAsync check it before doing
    /// anything.
    /// </summary>
    private string _token = "";
    private string _serverUrl = "https://memo.example";

    /// <summary>
    /// Private so the only instance is the one Instance creates.
    /// </summary>
    private OnlineService() 
    {
        // Create a resilient HttpClient with timeout and connection pooling
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 10,
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            EnableMultipleHttp2Connections = true,
        };
        
        // A request running longer than 60 seconds is cancelled, which surfaces as
        // TaskCanceledException in the callers' catch blocks.
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
        // Default headers apply to every request this client sends, so no method sets them itself.
        _http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("gzip"));
        _http.DefaultRequestHeaders.AcceptEncoding.Add(new System.Net.Http.Headers.StringWithQualityHeaderValue("deflate"));
        // Asks the server to keep the connection open so the pooled connections above can be
        // reused.
        _http.DefaultRequestHeaders.ConnectionClose = false;
    }

    /// <summary>
    /// Overwrites both URL and token each time, so callers that only want to change the token pass
    /// the current URL back in.
    /// </summary>
    public void Configure(string serverUrl, string token)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _token = token;
        // An empty token removes the Authorization header completely rather than sending an empty
        // bearer value.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    // ── Auth ──

    public async Task<(bool success, string token, string userId, string nickname, string friendCode, string error)> RegisterAsync(string email, string password, string nickname)
    {
        try
        {
            // Json serializes with the shared options, so the anonymous properties email, password
            // and nickname become keys of the same names.
            var json = Json(new { email, password, nickname });
            var res = await _http.PostAsync($"{_serverUrl}/api/auth/register", json);
            // Yields a default JsonElement when the body is not JSON, so the error lookup below
            // falls back to the built-in Korean message.
            var body = await ParseResponse(res);
            if (!res.IsSuccessStatusCode)
                return (false, "", "", "", "", body.GetStringOrDefault("error", "가입 실패"));

            var token = body.GetStringOrDefault("token", "");
            // Only HttpRequestException and TaskCanceledException are turned into a failure result
            // below; any other exception from this point propagates to the caller.
            var user = body.GetProperty("user");
            // Installs the new token on the shared client immediately, so requests and socket
            // connections made after registration are authenticated.
            Configure(_serverUrl, token);
            return (true, token, user.GetStringOrDefault("id", ""), user.GetStringOrDefault("nickname", ""), user.GetStringOrDefault("friendCode", ""), "");
        }
        catch (HttpRequestException)
        {
            // The tuple keeps its shape on every path: success false, empty token and user fields,
            // and a user-facing message in the last slot.
            return (false, "", "", "", "", "서버에 연결할 수 없습니다.");
        }
        catch (TaskCanceledException)
        {
            // The 60-second client timeout lands here, as do other cancellations.
            return (false, "", "", "", "", "서버 응답 시간이 초과되었습니다.");
        }
    }

    public async Task<(bool success, string token, string userId, string nickname, string friendCode, string error)> LoginAsync(string email, string password)
    {
        try
        {
            var json = Json(new { email, password });
            var res = await _http.PostAsync($"{_serverUrl}/api/auth/login", json);
            // Same flow as RegisterAsync: the error text comes from the body on failure, and the
            // token and user fields from the body on success.
            var body = await ParseResponse(res);
            if (!res.IsSuccessStatusCode)
                return (false, "", "", "", "", body.GetStringOrDefault("error", "로그인 실패"));

            var token = body.GetStringOrDefault("token", "");
            var user = body.GetProperty("user");
            // Replaces any previous session's token.
            Configure(_serverUrl, token);
            return (true, token, user.GetStringOrDefault("id", ""), user.GetStringOrDefault("nickname", ""), user.GetStringOrDefault("friendCode", ""), "");
        }
        catch (HttpRequestException)
        {
            return (false, "", "", "", "", "서버에 연결할 수 없습니다.");
        }
        catch (TaskCanceledException)
        {
            return (false, "", "", "", "", "서버 응답 시간이 초과되었습니다.");
        }
    }

    /// <summary>
    /// Reports only whether the server accepted the change; every exception becomes false.
    /// </summary>
    public async Task<bool> UpdateNicknameAsync(string nickname)
    {
        try
        {
            var json = Json(new { nickname });
            var res = await _http.PutAsync($"{_serverUrl}/api/auth/profile", json);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> HeartbeatAsync()
    {
        // Without a token no request is sent and false is returned.
        if (string.IsNullOrEmpty(_token)) return false;
        try
        {
            // Sends an empty JSON object "{}" as the body.
            var json = Json(new { });
            var res = await _http.PostAsync($"{_serverUrl}/api/auth/heartbeat", json);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Friends ──

    public async Task<List<Friend>> GetFriendsAsync()
    {
        // Every failure, whether a non-success status, an exception or a JSON null body, collapses
        // to an empty list, so callers see no difference between an error and having no friends.
        try
        {
            var res = await _http.GetAsync($"{_serverUrl}/api/friends");
            if (!res.IsSuccessStatusCode) return new();
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<Friend>>(body, JsonOpts) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Returns the server's status string as well, or an empty string when the body has none.
    /// </summary>
    public async Task<(bool success, string message, string status)> SendFriendRequestAsync(string friendCode)
    {
        try
        {
            var json = Json(new { friendCode });
            var res = await _http.PostAsync($"{_serverUrl}/api/friends/request", json);
            var body = await ParseResponse(res);
            // When the body has no message, the fallback text depends on the status: a "done" text
            // on success and a "failed" text otherwise.
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", res.IsSuccessStatusCode ? "요청 완료" : "요청 실패"),
                body.GetStringOrDefault("status", ""));
        }
        catch (Exception ex) { return (false, $"오류: {ex.Message}", ""); }
    }

    public async Task<List<FriendRequest>> GetFriendRequestsAsync()
    {
        try
        {
            var res = await _http.GetAsync($"{_serverUrl}/api/friends/requests");
            if (!res.IsSuccessStatusCode) return new();
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<FriendRequest>>(body, JsonOpts) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Posts with no body; the request id goes straight into the path.
    /// </summary>
    public async Task<bool> AcceptFriendRequestAsync(string requestId)
    {
        try
        {
            var res = await _http.PostAsync($"{_serverUrl}/api/friends/{requestId}/accept", null);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> RejectFriendRequestAsync(string requestId)
    {
        try
        {
            var res = await _http.PostAsync($"{_serverUrl}/api/friends/{requestId}/reject", null);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    /// <summary>
    /// Uses the friend code, not a friend id, to name the friend to delete.
    /// </summary>
    public async Task<bool> DeleteFriendAsync(string friendCode)
    {
        try
        {
            var res = await _http.DeleteAsync($"{_serverUrl}/api/friends/{friendCode}");
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    public async Task<bool> BlockUserAsync(string friendCode)
    {
        try
        {
            var res = await _http.PostAsync($"{_serverUrl}/api/friends/block/{friendCode}", null);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Workspaces ──

    public async Task<List<Workspace>> GetMyWorkspacesAsync()
    {
        // Same empty-list-on-any-failure pattern as GetFriendsAsync.
        try
        {
            var res = await _http.GetAsync($"{_serverUrl}/api/workspaces/mine");
            if (!res.IsSuccessStatusCode) return new();
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<Workspace>>(body, JsonOpts) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// On success the returned workspace is deserialized from the response body; it can still be
    /// null if the body is JSON null.
    /// </summary>
    public async Task<(bool success, string message, Workspace? workspace)> CreateWorkspaceAsync(string name, string description, string color)
    {
        try
        {
            var json = Json(new { name, description, color });
            var res = await _http.PostAsync($"{_serverUrl}/api/workspaces", json);
            var body = await ParseResponse(res);
            if (!res.IsSuccessStatusCode)
                return (false, body.GetStringOrDefault("error", "생성 실패"), null);

            // The response content was buffered when the request completed, so it can be read
            // again here as a string after ParseResponse has read it.
            var bodyStr = await res.Content.ReadAsStringAsync();
            var ws = JsonSerializer.Deserialize<Workspace>(bodyStr, JsonOpts);
            return (true, "워크스페이스 생성 완료", ws);
        }
        catch (Exception ex) { return (false, $"오류: {ex.Message}", null); }
    }

    public async Task<WorkspaceDetail?> GetWorkspaceDetailAsync(string workspaceId)
    {
        try
        {
            var res = await _http.GetAsync($"{_serverUrl}/api/workspaces/{workspaceId}");
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<WorkspaceDetail>(body, JsonOpts);
        }
        catch { return null; }
    }

    /// <summary>
    /// The optional arguments allow partial updates, because nulls are left out of the body:
    /// calling it with only name = "Team" sends {"name":"Team"}.
    /// </summary>
    public async Task<(bool success, string message)> UpdateWorkspaceAsync(string workspaceId, string? name = null, string? description = null, string? color = null)
    {
        try
        {
            var json = Json(new { name, description, color });
            // Builds the PUT request by hand and sends it through the same client, so the default
            // headers still apply.
            var req = new HttpRequestMessage(HttpMethod.Put, $"{_serverUrl}/api/workspaces/{workspaceId}") { Content = json };
            var res = await _http.SendAsync(req);
            var body = await ParseResponse(res);
            // The message is the body's "message" if present, else its "error", else an empty
            // string; success comes only from the status code.
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public async Task<(bool success, string message)> LeaveWorkspaceAsync(string workspaceId)
    {
        try
        {
            var res = await _http.PostAsync($"{_serverUrl}/api/workspaces/{workspaceId}/leave", null);
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public async Task<(bool success, string message)> DeleteWorkspaceAsync(string workspaceId)
    {
        try
        {
            var res = await _http.DeleteAsync($"{_serverUrl}/api/workspaces/{workspaceId}");
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Follows the same pattern as CreateWorkspaceAsync: an error text on failure, and the typed
    /// group from a second read of the buffered body on success.
    /// </summary>
    public async Task<(bool success, string message, WorkspaceGroup? group)> CreateWorkspaceGroupAsync(string workspaceId, string name, string color)
    {
        try
        {
            var json = Json(new { name, color });
            var res = await _http.PostAsync($"{_serverUrl}/api/workspaces/{workspaceId}/groups", json);
            var body = await ParseResponse(res);
            if (!res.IsSuccessStatusCode)
                return (false, body.GetStringOrDefault("error", "생성 실패"), null);
            var bodyStr = await res.Content.ReadAsStringAsync();
            var group = JsonSerializer.Deserialize<WorkspaceGroup>(bodyStr, JsonOpts);
            return (true, "그룹 생성 완료", group);
        }
        catch (Exception ex) { return (false, $"오류: {ex.Message}", null); }
    }

    public async Task<(bool success, string message)> UpdateWorkspaceGroupAsync(string workspaceId, string groupId, string name, string color)
    {
        try
        {
            var json = Json(new { name, color });
            var req = new HttpRequestMessage(HttpMethod.Put, $"{_serverUrl}/api/workspaces/{workspaceId}/groups/{groupId}") { Content = json };
            var res = await _http.SendAsync(req);
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public async Task<(bool success, string message)> DeleteWorkspaceGroupAsync(string workspaceId, string groupId)
    {
        try
        {
            var res = await _http.DeleteAsync($"{_serverUrl}/api/workspaces/{workspaceId}/groups/{groupId}");
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Moves one member into a group; only the group id goes in the body, and the workspace and
    /// user ids are in the path.
    /// </summary>
    public async Task<(bool success, string message)> AssignMemberGroupAsync(string workspaceId, string userId, string groupId)
    {
        try
        {
            var json = Json(new { groupId });
            var req = new HttpRequestMessage(HttpMethod.Put, $"{_serverUrl}/api/workspaces/{workspaceId}/members/{userId}/group") { Content = json };
            var res = await _http.SendAsync(req);
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    public async Task<(bool success, string message)> ChangeMemberRoleAsync(string workspaceId, string userId, string newRole)
    {
        try
        {
            // The body key is "role", taken from the anonymous property name, not from the
            // parameter name.
            var json = Json(new { role = newRole });
            var req = new HttpRequestMessage(HttpMethod.Put, $"{_serverUrl}/api/workspaces/{workspaceId}/members/{userId}/role") { Content = json };
            var res = await _http.SendAsync(req);
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Removes a member with DELETE; the result message follows the same message/error/empty order
    /// as UpdateWorkspaceAsync.
    /// </summary>
    public async Task<(bool success, string message)> KickMemberAsync(string workspaceId, string userId)
    {
        try
        {
            var res = await _http.DeleteAsync($"{_serverUrl}/api/workspaces/{workspaceId}/members/{userId}");
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("message", body.GetStringOrDefault("error", "")));
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    // ── Invites ──

    public async Task<(bool success, string message, CreatedInvite? invite)> CreateInviteAsync(string type, string? workspaceId = null, int? expiresInHours = null, int? maxUses = null)
    {
        try
        {
            // Arguments left null are omitted, so a friend-type invite with no limits sends only
            // {"type":...}.
            var json = Json(new { type, workspaceId, expiresInHours, maxUses });
            var res = await _http.PostAsync($"{_serverUrl}/api/workspaces/invites/create", json);
            var body = await ParseResponse(res);
            if (!res.IsSuccessStatusCode)
                return (false, body.GetStringOrDefault("error", "생성 실패"), null);

            var bodyStr = await res.Content.ReadAsStringAsync();
            var invite = JsonSerializer.Deserialize<CreatedInvite>(bodyStr, JsonOpts);
            return (true, "초대 생성 완료", invite);
        }
        catch (Exception ex) { return (false, $"오류: {ex.Message}", null); }
    }

    /// <summary>
    /// Returns null for any failure, including an unknown code.
    /// </summary>
    public async Task<InviteInfo?> GetInviteInfoAsync(string code)
    {
        try
        {
            var res = await _http.GetAsync($"{_serverUrl}/api/workspaces/invites/{code}");
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<InviteInfo>(body, JsonOpts);
        }
        catch { return null; }
    }

    public async Task<(bool success, string message, bool workspaceJoined, bool friendAdded)> AcceptInviteAsync(string code)
    {
        try
        {
            var res = await _http.PostAsync($"{_serverUrl}/api/workspaces/invites/{code}/accept", null);
            var json = await ParseResponse(res);
            if (!res.IsSuccessStatusCode)
                return (false, json.GetStringOrDefault("error", "수락 실패"), false, false);

            // Parses the buffered body again to read the two boolean flags.
            var body = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // A missing flag counts as false; a flag present but not a JSON boolean makes
            // GetBoolean throw, and the general catch turns that into a failure result.
            bool wsJoined = doc.RootElement.TryGetProperty("workspaceJoined", out var wj) && wj.GetBoolean();
            bool friendAdded = doc.RootElement.TryGetProperty("friendAdded", out var fa) && fa.GetBoolean();
            return (true, json.GetStringOrDefault("message", "수락 완료"), wsJoined, friendAdded);
        }
        catch (Exception ex) { return (false, $"오류: {ex.Message}", false, false); }
    }

    // ── Reactions ──

    public async Task<(bool success, string action)> ToggleReactionAsync(string memoId, string emoji)
    {
        // The returned action string is whatever the server reports, or an empty string if the
        // body has none.
        try
        {
            var json = Json(new { emoji });
            var res = await _http.PostAsync($"{_serverUrl}/api/memos/{memoId}/reactions", json);
            var body = await ParseResponse(res);
            return (res.IsSuccessStatusCode, body.GetStringOrDefault("action", ""));
        }
        catch { return (false, ""); }
    }

    // ── Read ──

    public async Task<bool> MarkMemoReadAsync(string memoId)
    {
        // Posts with no body and returns only whether the server accepted it.
        try
        {
            var res = await _http.PostAsync($"{_serverUrl}/api/memos/{memoId}/read", null);
            return res.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── Memos ──

    public async Task<(bool success, string message)> SendMemoAsync(string receiverFriendCode, Note note)
    {
        try
        {
            var attachments = new List<object>();
            var skipped = new List<string>();

            // 포스트잇 첨부파일 업로드
            var attachDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StickyMemo", "attachments", note.Id);

            // A note with no attachment folder is sent with an empty attachments list.
            if (Directory.Exists(attachDir))
            {
                // Each file has its own try block, so one bad file is recorded in skipped and the
                // loop continues with the next.
                foreach (var file in Directory.GetFiles(attachDir))
                {
                    var fileName = Path.GetFileName(file);
                    try
                    {
                        var ext = Path.GetExtension(file).ToLowerInvariant();
                        // Only these extensions count as images; for example ".gif" is treated as
                        // an ordinary file and sent as-is.
                        var isImage = ext is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".webp";
                        var info = new FileInfo(file);

                        // 20MB 초과 비이미지는 건너뜀.
                        if (info.Length > 20 * 1024 * 1024 && !isImage)
                        {
                            // The limit is 20 * 1024 * 1024 = 20,971,520 bytes, and it is checked
                            // before the file is read, so an oversized non-image is never loaded
                            // into memory.
                            skipped.Add($"{fileName} (크기 초과)");
                            LogMessage?.Invoke($"[Upload] skip {fileName} — {info.Length/1024/1024}MB > 20MB");
                            continue;
                        }

                        // 이미지는 최적화, 그 외는 원본 사용.
                        byte[] fileBytes;
                        // Images skip the size check above whatever their size, because shrinking
                        // them may bring them under the limit.
                        if (isImage)
                        {
                            // OptimizeImage returns an empty array only when the file is missing,
                            // has no pixels, or cannot even be read as raw bytes.
                            fileBytes = OptimizeImage(file);
                            if (fileBytes.Length == 0)
                            {
                                skipped.Add($"{fileName} (이미지 처리 실패)");
                                continue;
                            }
                        }
                        else
                        {
                            fileBytes = await File.ReadAllBytesAsync(file);
                        }

                        // A second check on the bytes actually sent: an image still over the limit
                        // after optimizing, such as a large WebP that is kept unchanged, is
                        // dropped here.
                        if (fileBytes.Length > 20 * 1024 * 1024)
                        {
                            skipped.Add($"{fileName} (압축 후에도 크기 초과)");
                            continue;
                        }

                        // The bytes are sent as base64 inside JSON, which grows the payload by
                        // about a third: a 15 MB file becomes about 20 MB of text.
                        var base64 = Convert.ToBase64String(fileBytes);
                        LogMessage?.Invoke($"[Upload] {fileName} ({fileBytes.Length / 1024}KB)");
                        // A timeout or connection error on this upload is caught by the per-file
                        // catch, so it only skips this file.
                        var uploadRes = await _http.PostAsync($"{_serverUrl}/api/files/upload",
                            Json(new { fileName, dataBase64 = base64 }));

                        // Uploads that fail are listed in skipped instead of stopping the memo.
                        if (uploadRes.IsSuccessStatusCode)
                        {
                            var uploadBody = await ParseResponse(uploadRes);
                            // The server-returned name is preferred, with the local name used if
                            // the response has none; the size is that of the bytes actually
                            // uploaded.
                            attachments.Add(new
                            {
                                fileUrl = uploadBody.GetStringOrDefault("fileUrl", ""),
                                fileName = uploadBody.GetStringOrDefault("fileName", fileName),
                                fileSize = fileBytes.Length
                            });
                        }
                        else
                        {
                            // The numeric status code is added to the skip reason shown to the
                            // user.
                            skipped.Add($"{fileName} (업로드 실패: {(int)uploadRes.StatusCode})");
                            LogMessage?.Invoke($"[Upload] server rejected {fileName}: {uploadRes.StatusCode}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The skip reason records only the exception type name; the full message
                        // goes to the log.
                        skipped.Add($"{fileName} ({ex.GetType().Name})");
                        LogMessage?.Invoke($"[Upload] {fileName} 예외: {ex.Message}");
                        continue;
                    }
                }
            }

            // 메모 전송
            var json = Json(new
            {
                receiverFriendCode,
                title = note.Title,
                content = note.Content,
                contentRich = note.ContentRich,
                color = note.Color,
                fontFamily = note.FontFamily,
                fontSize = note.FontSize,
                width = note.Width,
                height = note.Height,
                attachments
            });

            // The memo is sent even when every attachment was skipped.
            var res = await _http.PostAsync($"{_serverUrl}/api/memos/send", json);
            var body = await ParseResponse(res);
            // On failure the skipped list is not reported; the message falls back to one that
            // includes the numeric status.
            if (!res.IsSuccessStatusCode)
                return (false, body.GetStringOrDefault("error", $"전송 실패 ({(int)res.StatusCode})"));

            var msg = body.GetStringOrDefault("message", "전송 완료");
            // On success each skipped file is listed on its own bulleted line after the server's
            // message.
            if (skipped.Count > 0)
                msg += $"\n\n⚠ 첨부 {skipped.Count}개 제외됨:\n  • " + string.Join("\n  • ", skipped);
            return (true, msg);
        }
        catch (TaskCanceledException)
        {
            // Catch order matters: cancellation first, then connection errors, then everything
            // else; these only cover work outside the per-file loop, mainly the final send.
            return (false, "전송 실패: 네트워크가 느리거나 서버 응답이 지연됩니다. 잠시 후 다시 시도해주세요.");
        }
        catch (HttpRequestException ex)
        {
            return (false, $"전송 실패: 서버 연결 불가 ({ex.Message})");
        }
        catch (Exception ex)
        {
            return (false, $"전송 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// 이미지를 최적화합니다.
    /// - 최대 1920px 리사이즈 후 원래 형식(JPEG, PNG, BMP)으로 인코딩, 그 외 형식은 원본 사용
    /// - 작은 이미지이거나 결과가 원본보다 크면 원본 사용
    /// - 예외 시 원본 파일 폴백 반환
    /// </summary>
    private static byte[] OptimizeImage(string filePath)
    {
        try
        {
            // A missing file returns an empty array, which SendMemoAsync treats as an image
            // processing failure.
            var fi = new FileInfo(filePath);
            if (!fi.Exists) return Array.Empty<byte>();

            // Loads the image through WPF imaging to read its pixel size and to resize it.
            var src = new System.Windows.Media.Imaging.BitmapImage();
            src.BeginInit();
            src.UriSource = new Uri(filePath);
            // OnLoad reads the whole image during EndInit, so the file is not kept open after
            // loading.
            src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            src.EndInit();
            // Freezing makes the bitmap read-only, so it can be used from whatever thread runs the
            // upload.
            src.Freeze();

            var origW = src.PixelWidth;
            var origH = src.PixelHeight;
            // An image that decodes to no pixels is treated as a failure.
            if (origW <= 0 || origH <= 0) return Array.Empty<byte>();

            const int maxDim = 1920;
            // Both conditions are needed to keep the original: a 1200x800 image of 300 KB is
            // returned unchanged, but a 1200x800 image of 900 KB goes on to be re-encoded.
            var smallEnough = origW <= maxDim && origH <= maxDim && fi.Length < 512000;
            if (smallEnough) return File.ReadAllBytes(filePath);

            // Scales the longer side down to 1920 and never scales up: 4000x3000 gives 1920/4000 =
            // 0.48 and a result of 1920x1440, while 1600x1200 gives min(1.0, 1.2) = 1.0, a
            // re-encode at the same size.
            var scale = Math.Min(1.0, (double)maxDim / Math.Max(origW, origH));

            // The same factor on both axes keeps the aspect ratio.
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(src,
                new System.Windows.Media.ScaleTransform(scale, scale));

            // Re-encoded in the file's own format, since it is uploaded under its own name.
            System.Windows.Media.Imaging.BitmapEncoder? encoder = Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 },
                ".png" => new System.Windows.Media.Imaging.PngBitmapEncoder(),
                ".bmp" => new System.Windows.Media.Imaging.BmpBitmapEncoder(),
                _ => null
            };
            // Formats without an encoder here, such as ".webp", are sent as their original bytes.
            if (encoder == null) return File.ReadAllBytes(filePath);
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));

            using var ms = new MemoryStream();
            encoder.Save(ms);
            var encodedBytes = ms.ToArray();
            // 결과가 원본보다 오히려 크거나 인코딩 실패면 원본 사용
            if (encodedBytes.Length == 0) return File.ReadAllBytes(filePath);
            // The re-encoded bytes are used only when they are smaller than the file on disk;
            // otherwise the original bytes are sent.
            return src.PixelWidth > 0 && encodedBytes.Length < fi.Length
                ? encodedBytes
                : File.ReadAllBytes(filePath);
        }
        catch (Exception)
        {
            // On any exception the original bytes are still tried; only if reading them also fails
            // is an empty array returned.
            try { return File.ReadAllBytes(filePath); } catch { return Array.Empty<byte>(); }
        }
    }

    /// <summary>
    /// 수신한 메모의 첨부파일을 서버에서 다운로드하여 로컬에 저장합니다.
    /// </summary>
    public async Task DownloadAttachmentsAsync(string noteId, List<SharedAttachment> attachments)
    {
        // With an empty list nothing is done, and no folder is created.
        if (attachments.Count == 0) return;

        var attachDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StickyMemo", "attachments", noteId);
        // The folder is keyed by note id, the same layout that SendMemoAsync reads from when
        // sending a note's attachments.
        Directory.CreateDirectory(attachDir);
        // The trailing separator matters for the prefix check below: without it, a base of
        // "...\abc" would also match a path in a sibling folder named "...\abcd".
        var baseDir = Path.GetFullPath(attachDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;

        foreach (var att in attachments)
        {
            try
            {
                // GetFileName keeps only the last path segment of the server-supplied name, so
                // "../../x.exe" becomes "x.exe"; a null name becomes an empty string.
                var path = Path.GetFullPath(Path.Combine(baseDir, Path.GetFileName(att.FileName ?? "")));
                // Rejects any path outside the note's folder, and also the folder itself, which is
                // what an empty file name resolves to.
                if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || path.Length <= baseDir.Length)
                {
                    LogMessage?.Invoke($"[Download] {att.FileName} 실패: 잘못된 파일 이름");
                    continue;
                }

                // Absolute URLs are used as-is; a relative one such as "/files/a.png" is joined to
                // the configured server URL.
                var url = att.FileUrl.StartsWith("http") ? att.FileUrl : $"{_serverUrl}{att.FileUrl}";
                // The session token goes only to the memo server; a file on another host is fetched without it.
                using var plain = Uri.Compare(new Uri(url), new Uri(_serverUrl), UriComponents.SchemeAndServer,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0 ? null : new HttpClient();
                var data = await (plain ?? _http).GetByteArrayAsync(url);
                // An existing file with the same name in the folder is overwritten.
                await File.WriteAllBytesAsync(path, data);
                LogMessage?.Invoke($"[Download] {att.FileName} ({data.Length / 1024}KB)");
            }
            catch (Exception ex)
            {
                // A failure on one attachment is logged and the loop moves on to the next.
                LogMessage?.Invoke($"[Download] {att.FileName} 실패: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Returns an empty list on any failure, the same as the other list queries.
    /// </summary>
    public async Task<List<SharedMemo>> GetPendingMemosAsync()
    {
        try
        {
            var res = await _http.GetAsync($"{_serverUrl}/api/memos/pending");
            if (!res.IsSuccessStatusCode) return new();
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<SharedMemo>>(body, JsonOpts) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// 메모 수신 확인. 실패 시 재시도.
    /// 1차 즉시 → 1초 → 4초 → 포기.
    /// </summary>
    public async Task ConfirmReceivedAsync(string memoId)
    {
        // A null or empty id returns at once without sending a request.
        if (string.IsNullOrEmpty(memoId)) return;

        var delays = new[] { 0, 1000, 4000 };
        // At most three attempts; if none returns early, the total wait is about 5 seconds plus
        // the request times.
        for (var i = 0; i < delays.Length; i++)
        {
            if (delays[i] > 0) await Task.Delay(delays[i]);
            try
            {
                var res = await _http.PostAsync($"{_serverUrl}/api/memos/{memoId}/received", null);
                // A 5xx status, or an exception caught below, falls through to the next delay and
                // tries again.
                if (res.IsSuccessStatusCode) return;
                // 4xx(인증/이미 확인 등)는 재시도 무의미 — 포기
                if ((int)res.StatusCode >= 400 && (int)res.StatusCode < 500)
                {
                    LogMessage?.Invoke($"[Confirm] give up ({res.StatusCode}): {memoId}");
                    return;
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"[Confirm] attempt {i + 1} failed: {ex.Message}");
            }
        }
        // Reached only after all three attempts ended in a retryable failure.
        LogMessage?.Invoke($"[Confirm] all attempts failed: {memoId}");
    }

    /// <summary>
    /// 여러 메모를 일괄로 수신 확인 (bulk-confirm).
    /// </summary>
    public async Task ConfirmReceivedBulkAsync(List<string> memoIds)
    {
        // A single request with no retry; the outcome, whether success or error status, is only
        // logged and never returned.
        try
        {
            LogMessage?.Invoke($"[Confirm] 수신 확인 요청: {memoIds.Count}개");
            var res = await _http.PostAsync($"{_serverUrl}/api/memos/received-bulk", 
                Json(new { memoIds }));
            // The whole response body is written to the log, whatever the status.
            var body = await res.Content.ReadAsStringAsync();
            LogMessage?.Invoke($"[Confirm] 응답: {res.StatusCode} - {body}");
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke($"[Confirm] 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Paging is done by the server: limit and offset go into the query string, and the defaults
    /// fetch the first 50 entries.
    /// </summary>
    public async Task<List<SharedMemo>> GetHistoryAsync(string friendCode, int limit = 50, int offset = 0)
    {
        try
        {
            var res = await _http.GetAsync($"{_serverUrl}/api/memos/history/{friendCode}?limit={limit}&offset={offset}");
            if (!res.IsSuccessStatusCode) return new();
            var body = await res.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<SharedMemo>>(body, JsonOpts) ?? new();
        }
        catch { return new(); }
    }

    // ── Socket.IO ──

    // 로그 이벤트
    public event Action<string>? LogMessage;

    /// <summary>
    /// Requires a token set by Configure or a successful login; any exception is logged rather than
    /// thrown, so callers check IsConnected or wait for ConnectionChanged.
    /// </summary>
    public async Task ConnectSocketAsync()
    {
        // Without a token no socket is created, and only a log entry is written.
        if (string.IsNullOrEmpty(_token))
        {
            LogMessage?.Invoke("[Socket] 토큰 없음 - 연결 안 함");
            return;
        }

        try
        {
            // Any previous socket is torn down first, so its handlers are not left running beside
            // the new ones.
            await DisconnectSocketAsync();

            LogMessage?.Invoke($"[Socket] 연결 시도: {_serverUrl}");

            // The token is sent both in the handshake auth payload and as a "token" query
            // parameter, and reconnection attempts are effectively unlimited.
            _socket = new SocketIOClient.SocketIO(new Uri(_serverUrl), new SocketIOOptions
            {
                Auth = new { token = _token },
                Query = new System.Collections.Specialized.NameValueCollection
                {
                    { "token", _token }
                },
                ReconnectionAttempts = int.MaxValue,
            });

            // Connection state changes are raised through the WPF dispatcher; without a running
            // Application, ConnectionChanged is not raised.
            _socket.OnConnected += (_, _) =>
            {
                LogMessage?.Invoke("[Socket] 연결 성공!");
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ConnectionChanged?.Invoke(true));
            };
            _socket.OnDisconnected += (_, reason) =>
            {
                LogMessage?.Invoke($"[Socket] 연결 해제: {reason}");
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => ConnectionChanged?.Invoke(false));
            };
            _socket.OnError += (_, e) =>
            {
                LogMessage?.Invoke($"[Socket] 에러: {e}");
            };
            _socket.OnReconnectAttempt += (_, attempt) =>
            {
                LogMessage?.Invoke($"[Socket] 재연결 시도 #{attempt}");
            };

            // Handlers are registered before ConnectAsync, so events that arrive right after
            // connecting are not missed.
            RegisterSocketEvent<SharedMemo>("memo:receive", (memo) => MemoReceived?.Invoke(memo));

            // Taken as a raw JsonElement because only the memoId field is needed; a payload
            // without it raises nothing.
            RegisterSocketEvent<JsonElement>("memo:delivered", (data) =>
            {
                var memoId = data.GetStringOrDefault("memoId", "");
                if (!string.IsNullOrEmpty(memoId)) MemoDelivered?.Invoke(memoId);
            });

            RegisterSocketEvent<FriendRequest>("friend:request", (req) => FriendRequestReceived?.Invoke(req));
            RegisterSocketEvent<Friend>("friend:accepted", (f) => FriendAccepted?.Invoke(f));
            RegisterSocketEvent<Friend>("friend:status", (f) => FriendStatusChanged?.Invoke(f));

            // ConnectAsync may return before the connection is up, so the Connected value logged
            // next can still be false.
            await _socket.ConnectAsync();
            LogMessage?.Invoke($"[Socket] ConnectAsync 완료, Connected={_socket.Connected}");
        }
        catch (Exception ex)
        {
            LogMessage?.Invoke($"[Socket] 연결 실패: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Socket.IO 이벤트를 등록하는 헬퍼: JsonElement를 받아서 T로 역직렬화 후 UI 스레드에서 콜백 호출
    /// </summary>
    private void RegisterSocketEvent<T>(string eventName, Action<T> handler)
    {
        // Only the first argument of each event is read; with no socket the call does nothing.
        _socket?.On(eventName, async ctx =>
        {
            try
            {
                var json = ctx.GetValue<JsonElement>(0);
                T? obj;
                // A JsonElement request is passed through by boxing it to object and casting back,
                // instead of serializing and deserializing it again.
                if (typeof(T) == typeof(JsonElement))
                {
                    obj = (T)(object)json;
                }
                else
                {
                    var raw = json.GetRawText();
                    // Deserializes with the shared camelCase options, the same way as the REST
                    // responses.
                    obj = JsonSerializer.Deserialize<T>(raw, JsonOpts);
                }
                // A JSON null payload gives a null object and is dropped.
                if (obj != null)
                {
                    // The handler runs on the UI thread; any exception from reading or
                    // deserializing the payload is caught below, and that event is dropped without
                    // a log entry.
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => handler(obj!));
                }
            }
            catch (Exception)
            {
            }
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// Does nothing when no socket exists; otherwise the socket is always disposed and cleared,
    /// even if disconnecting throws.
    /// </summary>
    public async Task DisconnectSocketAsync()
    {
        if (_socket != null)
        {
            // Errors while disconnecting are ignored so the cleanup below still runs.
            try { await _socket.DisconnectAsync(); } catch { }
            _socket.Dispose();
            // Clearing the field makes IsConnected false and lets ConnectSocketAsync build a fresh
            // socket.
            _socket = null;
        }
    }

    // ── Helpers ──

    private static StringContent Json(object obj) =>
        new(JsonSerializer.Serialize(obj, JsonOpts), Encoding.UTF8, "application/json");

    /// <summary>
    /// Returns a default JsonElement, whose ValueKind is Undefined, when the body is empty or not
    /// JSON, such as an HTML error page.
    /// </summary>
    private static async Task<JsonElement> ParseResponse(HttpResponseMessage res)
    {
        var body = await res.Content.ReadAsStringAsync();
        try { return JsonDocument.Parse(body).RootElement; }
        catch { return default; }
    }

    /// <summary>
    /// Guarded by _disposed, so repeated calls do nothing; Instance still returns this same object
    /// afterwards, and its HTTP methods can no longer send requests.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposes the socket without calling DisconnectAsync first, unlike DisconnectSocketAsync.
        _socket?.Dispose();
        _http.Dispose();
    }
}
