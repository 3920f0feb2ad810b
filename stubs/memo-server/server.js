// A stand-in for the memo server: StickyMemo's OnlineService talks to it over REST and Socket.IO.
// It is not the real server. It keeps everything in memory, signs users in with plain tokens, and
// listens on 127.0.0.1 only. Start: `node server.js [port]` (or PORT=...); port 0 picks a free one.
// It prints "listening on http://127.0.0.1:<port>" once it is ready.

const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const path = require('path');
const express = require('express');
const { Server } = require('socket.io');

const app = express();
app.use(express.json({ limit: '30mb' }));
const server = http.createServer(app);
const io = new Server(server);

// ── State ──

const users = new Map();        // id -> { id, email, password, nickname, friendCode, lastSeen, lastHeartbeat }
const tokens = new Map();       // token -> user id
const sockets = new Map();      // user id -> number of connected sockets
const friends = new Map();      // user id -> Set of friend ids
const requests = [];            // { fromId, toId } pending friend requests
const blocks = new Set();       // "blockerId>blockedId"
const workspaces = new Map();   // id -> { id, name, description, color, members: Map(userId -> { role, groupId }), groups: Map }
const invites = new Map();      // code -> { code, type, inviterId, workspaceId, expiresAt, maxUses, uses }
const memos = new Map();        // id -> memo
const files = new Map();        // id -> { fileName, data }

const newId = () => crypto.randomUUID();
const code = (n) => Array.from(crypto.randomBytes(n), (b) => 'ABCDEFGHJKLMNPQRSTUVWXYZ23456789'[b % 32]).join('');
const now = () => new Date().toISOString();
const byCode = (friendCode) => [...users.values()].find((u) => u.friendCode === String(friendCode || '').toUpperCase());
const friendsOf = (id) => friends.get(id) || new Set();
const areFriends = (a, b) => friendsOf(a).has(b);
const blocked = (a, b) => blocks.has(`${a}>${b}`) || blocks.has(`${b}>${a}`);
const isOnline = (u) => (sockets.get(u.id) || 0) > 0 || Date.now() - (u.lastHeartbeat || 0) < 120000;
const emitTo = (userId, event, payload) => io.to(`user:${userId}`).emit(event, payload);

function friendJson(u) {
  return { id: u.id, nickname: u.nickname, friendCode: u.friendCode, isOnline: isOnline(u), lastSeen: u.lastSeen };
}

function makeFriends(a, b) {
  for (const [x, y] of [[a, b], [b, a]]) {
    if (!friends.has(x)) friends.set(x, new Set());
    friends.get(x).add(y);
  }
  dropRequests(a, b);
}

function unfriend(a, b) {
  friendsOf(a).delete(b);
  friendsOf(b).delete(a);
}

function dropRequests(a, b) {
  for (let i = requests.length - 1; i >= 0; i--) {
    const r = requests[i];
    if ((r.fromId === a && r.toId === b) || (r.fromId === b && r.toId === a)) requests.splice(i, 1);
  }
}

function statusChanged(u) {
  for (const id of friendsOf(u.id)) emitTo(id, 'friend:status', friendJson(u));
}

// ── Sign-in (a plain stand-in: password kept as given, tokens never expire) ──

function issueToken(u) {
  const token = crypto.randomBytes(24).toString('hex');
  tokens.set(token, u.id);
  return { token, user: { id: u.id, nickname: u.nickname, friendCode: u.friendCode } };
}

function auth(req, res, next) {
  const m = /^Bearer (.+)$/.exec(req.get('authorization') || '');
  req.user = m && users.get(tokens.get(m[1]));
  if (!req.user) return res.status(401).json({ error: '로그인이 필요합니다.' });
  next();
}

// ── Auth ──

app.post('/api/auth/register', (req, res) => {
  const { email, password, nickname } = req.body || {};
  if (!email || !password || !nickname) return res.status(400).json({ error: '이메일, 비밀번호, 닉네임을 입력해주세요.' });
  const mail = String(email).trim().toLowerCase();
  if ([...users.values()].some((u) => u.email === mail)) return res.status(409).json({ error: '이미 가입된 이메일입니다.' });
  let friendCode;
  do friendCode = `MEMO-${code(4)}`; while (byCode(friendCode));
  const u = { id: newId(), email: mail, password: String(password), nickname: String(nickname).trim(), friendCode, lastSeen: now() };
  users.set(u.id, u);
  res.status(201).json(issueToken(u));
});

app.post('/api/auth/login', (req, res) => {
  const { email, password } = req.body || {};
  const mail = String(email || '').trim().toLowerCase();
  const u = [...users.values()].find((x) => x.email === mail);
  if (!u || u.password !== String(password || '')) return res.status(401).json({ error: '이메일 또는 비밀번호가 올바르지 않습니다.' });
  res.json(issueToken(u));
});

app.put('/api/auth/profile', auth, (req, res) => {
  const nickname = String((req.body || {}).nickname || '').trim();
  if (nickname.length < 1 || nickname.length > 20) return res.status(400).json({ error: '닉네임은 1~20자입니다.' });
  req.user.nickname = nickname;
  res.json({ message: '닉네임 변경 완료', user: { id: req.user.id, nickname, friendCode: req.user.friendCode } });
});

app.post('/api/auth/heartbeat', auth, (req, res) => {
  const wasOnline = isOnline(req.user);
  req.user.lastHeartbeat = Date.now();
  req.user.lastSeen = now();
  if (!wasOnline) statusChanged(req.user);
  res.json({ ok: true });
});

// ── Friends ──

app.get('/api/friends', auth, (req, res) => {
  res.json([...friendsOf(req.user.id)].map((id) => friendJson(users.get(id))));
});

app.post('/api/friends/request', auth, (req, res) => {
  const me = req.user;
  const target = byCode((req.body || {}).friendCode);
  if (!target) return res.status(404).json({ message: '해당 친구코드의 사용자가 없습니다.', status: 'not_found' });
  if (target.id === me.id) return res.status(400).json({ message: '자기 자신에게는 요청할 수 없습니다.', status: 'self' });
  if (blocked(me.id, target.id)) return res.status(403).json({ message: '요청할 수 없는 사용자입니다.', status: 'blocked' });
  if (areFriends(me.id, target.id)) return res.status(409).json({ message: '이미 친구입니다.', status: 'already_friends' });
  if (requests.some((r) => r.fromId === target.id && r.toId === me.id)) {
    makeFriends(me.id, target.id); // they asked first: asking back accepts
    emitTo(target.id, 'friend:accepted', friendJson(me));
    return res.json({ message: `${target.nickname}님과 친구가 되었습니다.`, status: 'accepted' });
  }
  if (requests.some((r) => r.fromId === me.id && r.toId === target.id)) return res.json({ message: '이미 요청을 보냈습니다.', status: 'pending' });
  requests.push({ fromId: me.id, toId: target.id });
  emitTo(target.id, 'friend:request', { id: me.id, nickname: me.nickname, friendCode: me.friendCode });
  res.status(201).json({ message: `${target.nickname}님에게 친구 요청을 보냈습니다.`, status: 'pending' });
});

app.get('/api/friends/requests', auth, (req, res) => {
  res.json(requests.filter((r) => r.toId === req.user.id).map((r) => {
    const u = users.get(r.fromId);
    return { id: u.id, nickname: u.nickname, friendCode: u.friendCode };
  }));
});

// :code is the requester's friend code
function pendingFrom(req, res) {
  const from = byCode(req.params.code);
  const found = from && requests.some((r) => r.fromId === from.id && r.toId === req.user.id);
  if (!found) res.status(404).json({ error: '친구 요청이 없습니다.' });
  return found ? from : null;
}

app.post('/api/friends/:code/accept', auth, (req, res) => {
  const from = pendingFrom(req, res);
  if (!from) return;
  makeFriends(req.user.id, from.id);
  emitTo(from.id, 'friend:accepted', friendJson(req.user));
  res.json({ message: '친구 요청을 수락했습니다.' });
});

app.post('/api/friends/:code/reject', auth, (req, res) => {
  const from = pendingFrom(req, res);
  if (!from) return;
  dropRequests(req.user.id, from.id);
  res.json({ message: '친구 요청을 거절했습니다.' });
});

app.delete('/api/friends/:code', auth, (req, res) => {
  const other = byCode(req.params.code);
  if (!other || !areFriends(req.user.id, other.id)) return res.status(404).json({ error: '친구가 아닙니다.' });
  unfriend(req.user.id, other.id);
  res.json({ message: '친구를 삭제했습니다.' });
});

app.post('/api/friends/block/:code', auth, (req, res) => {
  const other = byCode(req.params.code);
  if (!other || other.id === req.user.id) return res.status(404).json({ error: '사용자가 없습니다.' });
  blocks.add(`${req.user.id}>${other.id}`);
  unfriend(req.user.id, other.id);
  dropRequests(req.user.id, other.id);
  res.json({ message: '차단했습니다.' });
});

// ── Workspaces ──

function wsSummary(ws, userId) {
  return { id: ws.id, name: ws.name, description: ws.description, color: ws.color, role: ws.members.get(userId).role, memberCount: ws.members.size };
}

// Finds the workspace the caller belongs to, with at least one of the roles given (any role if none).
function wsFor(req, res, ...roles) {
  const ws = workspaces.get(req.params.id);
  const me = ws && ws.members.get(req.user.id);
  if (!me) res.status(404).json({ error: '워크스페이스가 없습니다.' });
  else if (roles.length && !roles.includes(me.role)) res.status(403).json({ error: '권한이 없습니다.' });
  else return ws;
  return null;
}

app.get('/api/workspaces/mine', auth, (req, res) => {
  res.json([...workspaces.values()].filter((ws) => ws.members.has(req.user.id)).map((ws) => wsSummary(ws, req.user.id)));
});

app.post('/api/workspaces', auth, (req, res) => {
  const { name, description, color } = req.body || {};
  if (!name || !String(name).trim()) return res.status(400).json({ error: '이름을 입력해주세요.' });
  const ws = { id: newId(), name: String(name).trim(), description: description || '', color: color || '#42A5F5', members: new Map(), groups: new Map() };
  ws.members.set(req.user.id, { role: 'owner', groupId: null });
  workspaces.set(ws.id, ws);
  res.status(201).json(wsSummary(ws, req.user.id));
});

// Invites live under /api/workspaces/invites; they come before the /:id routes.

app.post('/api/workspaces/invites/create', auth, (req, res) => {
  const { type, workspaceId, expiresInHours, maxUses } = req.body || {};
  if (type !== 'friend' && type !== 'both') return res.status(400).json({ error: '초대 종류가 올바르지 않습니다.' });
  if (type === 'both') {
    const ws = workspaces.get(workspaceId);
    if (!ws || !ws.members.has(req.user.id)) return res.status(404).json({ error: '워크스페이스가 없습니다.' });
  }
  let c;
  do c = code(8); while (invites.has(c) || c.startsWith('MEMO'));
  const hours = expiresInHours > 0 ? expiresInHours : 168;
  const invite = { code: c, type, inviterId: req.user.id, workspaceId: type === 'both' ? workspaceId : null,
    expiresAt: new Date(Date.now() + hours * 3600000).toISOString(), maxUses: maxUses > 0 ? maxUses : 0, uses: 0 };
  invites.set(c, invite);
  const { inviterId, uses, ...shown } = invite;
  res.status(201).json(shown);
});

function validInvite(req, res) {
  const inv = invites.get(String(req.params.code).toUpperCase());
  if (!inv) res.status(404).json({ error: '초대 코드가 없습니다.' });
  else if (Date.parse(inv.expiresAt) < Date.now() || (inv.maxUses > 0 && inv.uses >= inv.maxUses)) res.status(410).json({ error: '만료된 초대입니다.' });
  else return inv;
  return null;
}

app.get('/api/workspaces/invites/:code', auth, (req, res) => {
  const inv = validInvite(req, res);
  if (!inv) return;
  const ws = inv.workspaceId && workspaces.get(inv.workspaceId);
  res.json({ code: inv.code, type: inv.type, inviterNickname: users.get(inv.inviterId).nickname, workspaceName: ws ? ws.name : null });
});

app.post('/api/workspaces/invites/:code/accept', auth, (req, res) => {
  const inv = validInvite(req, res);
  if (!inv) return;
  const me = req.user;
  const inviter = users.get(inv.inviterId);
  if (inviter.id === me.id) return res.status(400).json({ error: '자신의 초대는 수락할 수 없습니다.' });
  const ws = inv.workspaceId && workspaces.get(inv.workspaceId);
  const workspaceJoined = !!ws && !ws.members.has(me.id);
  if (workspaceJoined) ws.members.set(me.id, { role: 'member', groupId: null });
  const friendAdded = !areFriends(me.id, inviter.id) && !blocked(me.id, inviter.id);
  if (friendAdded) {
    makeFriends(me.id, inviter.id);
    emitTo(inviter.id, 'friend:accepted', friendJson(me));
  }
  inv.uses++;
  res.json({ message: workspaceJoined ? `${ws.name}에 참여했습니다.` : '초대를 수락했습니다.', workspaceJoined, friendAdded });
});

app.get('/api/workspaces/:id', auth, (req, res) => {
  const ws = wsFor(req, res);
  if (!ws) return;
  res.json({
    id: ws.id, name: ws.name, description: ws.description, color: ws.color, myRole: ws.members.get(req.user.id).role,
    members: [...ws.members].map(([userId, m]) => {
      const u = users.get(userId);
      return { userId, nickname: u.nickname, friendCode: u.friendCode, groupId: m.groupId, role: m.role, isOnline: isOnline(u) };
    }),
    groups: [...ws.groups.values()],
  });
});

app.put('/api/workspaces/:id', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner', 'admin');
  if (!ws) return;
  for (const k of ['name', 'description', 'color']) if (req.body && req.body[k] != null) ws[k] = String(req.body[k]);
  res.json({ message: '워크스페이스를 수정했습니다.' });
});

app.post('/api/workspaces/:id/leave', auth, (req, res) => {
  const ws = wsFor(req, res);
  if (!ws) return;
  if (ws.members.get(req.user.id).role === 'owner') return res.status(400).json({ error: '소유자는 나갈 수 없습니다. 워크스페이스를 삭제하세요.' });
  ws.members.delete(req.user.id);
  res.json({ message: '워크스페이스에서 나갔습니다.' });
});

app.delete('/api/workspaces/:id', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner');
  if (!ws) return;
  workspaces.delete(ws.id);
  res.json({ message: '워크스페이스를 삭제했습니다.' });
});

app.post('/api/workspaces/:id/groups', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner', 'admin');
  if (!ws) return;
  const { name, color } = req.body || {};
  if (!name || !String(name).trim()) return res.status(400).json({ error: '이름을 입력해주세요.' });
  const group = { id: newId(), name: String(name).trim(), color: color || '#90A4AE' };
  ws.groups.set(group.id, group);
  res.status(201).json(group);
});

app.put('/api/workspaces/:id/groups/:groupId', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner', 'admin');
  if (!ws) return;
  const group = ws.groups.get(req.params.groupId);
  if (!group) return res.status(404).json({ error: '부서가 없습니다.' });
  for (const k of ['name', 'color']) if (req.body && req.body[k] != null) group[k] = String(req.body[k]);
  res.json({ message: '부서를 수정했습니다.' });
});

app.delete('/api/workspaces/:id/groups/:groupId', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner', 'admin');
  if (!ws) return;
  if (!ws.groups.delete(req.params.groupId)) return res.status(404).json({ error: '부서가 없습니다.' });
  for (const m of ws.members.values()) if (m.groupId === req.params.groupId) m.groupId = null;
  res.json({ message: '부서를 삭제했습니다.' });
});

// The member the route names, in a workspace the caller may manage; null (and an error sent) otherwise.
function memberOf(ws, req, res) {
  const m = ws && ws.members.get(req.params.userId);
  if (ws && !m) res.status(404).json({ error: '멤버가 없습니다.' });
  return m || null;
}

app.put('/api/workspaces/:id/members/:userId/group', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner', 'admin');
  const m = memberOf(ws, req, res);
  if (!m) return;
  const groupId = (req.body || {}).groupId || null;
  if (groupId && !ws.groups.has(groupId)) return res.status(404).json({ error: '부서가 없습니다.' });
  m.groupId = groupId;
  res.json({ message: groupId ? '부서를 지정했습니다.' : '부서 지정을 해제했습니다.' });
});

app.put('/api/workspaces/:id/members/:userId/role', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner');
  const m = memberOf(ws, req, res);
  if (!m) return;
  const role = (req.body || {}).role;
  if (role !== 'admin' && role !== 'member') return res.status(400).json({ error: '역할이 올바르지 않습니다.' });
  if (m.role === 'owner') return res.status(400).json({ error: '소유자의 역할은 바꿀 수 없습니다.' });
  m.role = role;
  res.json({ message: role === 'admin' ? '관리자로 지정했습니다.' : '일반 멤버로 변경했습니다.' });
});

app.delete('/api/workspaces/:id/members/:userId', auth, (req, res) => {
  const ws = wsFor(req, res, 'owner', 'admin');
  const m = memberOf(ws, req, res);
  if (!m) return;
  if (m.role === 'owner') return res.status(400).json({ error: '소유자는 내보낼 수 없습니다.' });
  ws.members.delete(req.params.userId);
  res.json({ message: '멤버를 내보냈습니다.' });
});

// ── Files ──

app.post('/api/files/upload', auth, (req, res) => {
  const { fileName, dataBase64 } = req.body || {};
  if (!fileName || typeof dataBase64 !== 'string') return res.status(400).json({ error: '파일이 없습니다.' });
  const id = newId();
  const data = Buffer.from(dataBase64, 'base64');
  files.set(id, { fileName: String(fileName), data });
  res.status(201).json({ fileUrl: `/api/files/${id}`, fileName: String(fileName), fileSize: data.length });
});

app.get('/api/files/:id', auth, (req, res) => {
  const f = files.get(req.params.id);
  if (!f) return res.status(404).json({ error: '파일이 없습니다.' });
  res.type('application/octet-stream').send(f.data);
});

// ── Memos ──

function memoJson(m) {
  const s = users.get(m.senderId);
  const { senderId, receiverId, reactions, ...rest } = m;
  return { ...rest, senderNickname: s.nickname, senderFriendCode: s.friendCode, receiverFriendCode: users.get(receiverId).friendCode,
    reactions: [...reactions].map(([key, userIds]) => ({ emoji: key, count: userIds.size })) };
}

function shareWorkspace(a, b) {
  return [...workspaces.values()].some((ws) => ws.members.has(a) && ws.members.has(b));
}

// The memo the route names, if the caller is its receiver (or its sender too, when senderToo).
function memoFor(req, res, senderToo) {
  const m = memos.get(req.params.id);
  const mine = m && (m.receiverId === req.user.id || (senderToo && m.senderId === req.user.id));
  if (!mine) res.status(404).json({ error: '메모가 없습니다.' });
  return mine ? m : null;
}

function markDelivered(m) {
  if (m.deliveredAt) return;
  m.deliveredAt = now();
  emitTo(m.senderId, 'memo:delivered', { memoId: m.id });
}

app.post('/api/memos/send', auth, (req, res) => {
  const b = req.body || {};
  const to = byCode(b.receiverFriendCode);
  if (!to) return res.status(404).json({ error: '받는 사람이 없습니다.' });
  if (blocked(req.user.id, to.id) || !(areFriends(req.user.id, to.id) || shareWorkspace(req.user.id, to.id)))
    return res.status(403).json({ error: '친구나 같은 워크스페이스 멤버에게만 보낼 수 있습니다.' });
  const m = {
    id: newId(), senderId: req.user.id, receiverId: to.id,
    title: b.title || '', content: b.content || '', contentRich: b.contentRich || null,
    color: b.color || '#FFF9C4', fontFamily: b.fontFamily || '맑은 고딕', fontSize: Number(b.fontSize) || 14,
    width: Number(b.width) || null, height: Number(b.height) || null,
    attachments: (Array.isArray(b.attachments) ? b.attachments : [])
      .map((a) => ({ fileUrl: String(a.fileUrl || ''), fileName: a.fileName || null, fileSize: Number(a.fileSize) || 0 })),
    sentAt: now(), deliveredAt: null, readAt: null, reactions: new Map(),
  };
  memos.set(m.id, m);
  emitTo(to.id, 'memo:receive', memoJson(m));
  res.status(201).json({ message: `${to.nickname}님에게 보냈습니다.`, memoId: m.id });
});

app.get('/api/memos/pending', auth, (req, res) => {
  res.json([...memos.values()].filter((m) => m.receiverId === req.user.id && !m.deliveredAt).map(memoJson));
});

app.post('/api/memos/received-bulk', auth, (req, res) => {
  const ids = Array.isArray((req.body || {}).memoIds) ? req.body.memoIds : [];
  let confirmed = 0;
  for (const id of ids) {
    const m = memos.get(id);
    if (m && m.receiverId === req.user.id && !m.deliveredAt) { markDelivered(m); confirmed++; }
  }
  res.json({ message: `${confirmed}개 수신 확인`, confirmed });
});

app.get('/api/memos/history/:code', auth, (req, res) => {
  const other = byCode(req.params.code);
  if (!other) return res.status(404).json({ error: '사용자가 없습니다.' });
  const me = req.user.id;
  const limit = Math.max(0, parseInt(req.query.limit, 10) || 50);
  const offset = Math.max(0, parseInt(req.query.offset, 10) || 0);
  const between = [...memos.values()]
    .filter((m) => (m.senderId === me && m.receiverId === other.id) || (m.senderId === other.id && m.receiverId === me))
    .sort((a, b) => b.sentAt.localeCompare(a.sentAt));
  res.json(between.slice(offset, offset + limit).map(memoJson));
});

app.post('/api/memos/:id/received', auth, (req, res) => {
  const m = memoFor(req, res, false);
  if (!m) return;
  markDelivered(m);
  res.json({ message: '수신 확인' });
});

app.post('/api/memos/:id/reactions', auth, (req, res) => {
  const m = memoFor(req, res, true);
  if (!m) return;
  const emoji = String((req.body || {}).emoji || '');
  if (!emoji) return res.status(400).json({ error: '이모지가 없습니다.' });
  if (!m.reactions.has(emoji)) m.reactions.set(emoji, new Set());
  const who = m.reactions.get(emoji);
  const action = who.has(req.user.id) ? 'removed' : 'added';
  if (action === 'removed') who.delete(req.user.id); else who.add(req.user.id);
  if (!who.size) m.reactions.delete(emoji);
  res.json({ action, reactions: memoJson(m).reactions });
});

app.post('/api/memos/:id/read', auth, (req, res) => {
  const m = memoFor(req, res, false);
  if (!m) return;
  markDelivered(m);
  m.readAt = m.readAt || now();
  res.json({ message: '읽음' });
});

// ── Updates: what the folder MEMO_UPDATE_DIR holds, read on each request. Its latest.json is
// {version, releaseNotes, file}, and file (a zip of the program folder) lies beside it. ──

const updateDir = process.env.MEMO_UPDATE_DIR || path.join(__dirname, 'update');
const latestUpdate = () => {
  try { return JSON.parse(fs.readFileSync(path.join(updateDir, 'latest.json'), 'utf8')); } catch { return null; }
};

app.get('/api/update/latest', (req, res) => {
  const u = latestUpdate();
  if (!u) return res.status(404).json({ error: '업데이트 정보가 없습니다.' });
  res.json({ version: String(u.version), releaseNotes: u.releaseNotes || '' });
});

app.get('/api/update/download', (req, res) => {
  const u = latestUpdate();
  if (!u || !u.file) return res.status(404).json({ error: '업데이트 파일이 없습니다.' });
  res.sendFile(path.resolve(updateDir, u.file));
});

// ── Anything else, and errors: JSON as well ──

app.use((req, res) => res.status(404).json({ error: `없는 경로입니다: ${req.method} ${req.path}` }));
app.use((err, req, res, next) => res.status(err.status || 500).json({ error: err.message || '서버 오류' }));

// ── Socket.IO: the user is known by the handshake token ──

io.use((socket, next) => {
  const token = (socket.handshake.auth && socket.handshake.auth.token) || socket.handshake.query.token;
  socket.user = users.get(tokens.get(token));
  next(socket.user ? undefined : new Error('unauthorized'));
});

io.on('connection', (socket) => {
  const u = socket.user;
  const wasOnline = isOnline(u);
  socket.join(`user:${u.id}`);
  sockets.set(u.id, (sockets.get(u.id) || 0) + 1);
  if (!wasOnline) statusChanged(u);
  socket.on('disconnect', () => {
    const left = sockets.get(u.id) - 1;
    sockets.set(u.id, left);
    u.lastSeen = now();
    // The last socket gone means the program quit: offline at once, whatever the last heartbeat.
    if (left === 0) {
      u.lastHeartbeat = 0;
      statusChanged(u);
    }
  });
});

const port = Number(process.env.PORT || process.argv[2] || 3000);
server.listen(port, '127.0.0.1', () => console.log(`listening on http://127.0.0.1:${server.address().port}`));
