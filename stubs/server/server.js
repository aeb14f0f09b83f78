// Stand-in for the Dalriria web service, which can't be had here: the HTTP API the client's WebAPI calls,
// the site pages it opens (browser sign-in, redirect with token, share links), the update feed and the
// cache files, and the realtime channel (socket.io). Start: node server.js --port N --data DIR.
// Everything it is sent is kept under DIR: <table>.json files, uploaded bytes in files/ and chunks/,
// feedback in feedback/. Files that tests provide are served from DIR/public (update/, tour/, ...).
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { Server } = require('socket.io');

const arg = (name, def) => { const i = process.argv.indexOf('--' + name); return i > 0 ? process.argv[i + 1] : def; };
const PORT = +arg('port', 8080);
const DATA = path.resolve(arg('data', 'data'));
const FREE = { max_file_size: 100 * 1024 * 1024, uploads: 25, storage: 2 * 1024 * 1024 * 1024, free_actions: 10 };
const TABLES = ['users', 'workspaces', 'items', 'tokens', 'codes', 'shares', 'requests', 'mail'];
const DURATIONS = { '1 hour': 3600e3, '1 day': 86400e3, '1 week': 7 * 86400e3, '1 month': 30 * 86400e3 };

const db = {};
for (const t of TABLES)
{
    try { db[t] = JSON.parse(fs.readFileSync(path.join(DATA, t + '.json'), 'utf8')); } catch { db[t] = {}; }
}
const save = (...tables) => tables.forEach(t => fs.writeFileSync(path.join(DATA, t + '.json'), JSON.stringify(db[t], null, 1)));
const dir = (...p) => { const d = path.join(DATA, ...p); fs.mkdirSync(d, { recursive: true }); return d; };
const id = (n = 8) => crypto.randomBytes(n).toString('hex');
const hash = (pw, salt) => crypto.createHash('sha256').update(salt + pw).digest('hex');
const now = () => new Date().toISOString();
const fail = (status, message) => ({ status, body: { errors: [{ message }] } });
const ok = data => ({ status: 200, body: { data } });

// ---- accounts --------------------------------------------------------------------------------------

function createUser(first, last, email, password)
{
    email = String(email || '').trim().toLowerCase();
    if (!/^[^@\s]+@[^@\s]+$/.test(email)) return 'The email must be a valid email address.';
    if (Object.values(db.users).some(u => u.email === email)) return 'The email has already been taken.';
    if (String(password || '').length < 6) return 'The password must be at least 6 characters.';
    const u = { id: id(), first_name: first || '', last_name: last || '', email, salt: id(), verified: false,
        short_url: false, theme: 'light', workspaces: [], custom_data: { desktop_onboarding: { show_onboard: true,
        steps_completed_status: { screenshot: false, screencast: false, drag_and_drop: false, view_file_preview: false,
        visit_web_dashboard: false, setup_dalriria: false } }, show_no_activity_popup: true } };
    u.password = hash(password, u.salt);
    // Every new account starts on the free plan, in a workspace of its own.
    const w = { id: id(), name: ((first || email) + ' ' + (last || '')).trim(), plan: 'free', owner: u.id,
        free_actions: FREE.free_actions };
    db.workspaces[w.id] = w;
    u.workspaces.push(w.id);
    db.users[u.id] = u;
    save('users', 'workspaces');
    return u;
}

function issueCode(user, kind)
{
    const code = id(16);
    db.codes[code] = { user: user.id, kind, expires: Date.now() + 10 * 60e3 };
    save('codes');
    return code;
}

function takeCode(code, kind)
{
    const c = db.codes[code];
    if (!c || c.kind !== kind) return null;
    delete db.codes[code];
    save('codes');
    return c.expires > Date.now() ? db.users[c.user] : null;
}

function wsView(w)
{
    const items = Object.values(db.items).filter(i => i.workspace === w.id && i.type === 'file');
    const used = items.reduce((s, i) => s + (i.size || 0), 0);
    const free = w.plan === 'free';
    const total = free ? FREE.storage : 1024 * FREE.storage;
    return { id: w.id, name: w.name, uri: '/w/' + w.id, plan: w.plan, max_file_size: free ? FREE.max_file_size : 0,
        uploads_available: free ? Math.max(0, FREE.uploads - items.length) : -1, upload_allowed: true,
        download_allowed: true, trial_type: w.trial_type || null, free_actions_available: free ? w.free_actions : -1,
        total_storage: total, storage_used: used, percentage_used: Math.round(100 * used / total),
        unread_activities_count: 0 };
}

function userView(u, base)
{
    return { id: u.id, name: (u.first_name + ' ' + u.last_name).trim(), email: u.email, verified: u.verified, short_url: u.short_url, theme: u.theme, avatar_url: '',
        team_invite_url: base + '/w/' + u.workspaces[0] + '/invite', custom_data: u.custom_data,
        workspaces: u.workspaces.map(w => db.workspaces[w]).filter(Boolean).map(wsView) };
}

// ---- items -----------------------------------------------------------------------------------------

function itemView(i, uid, base)
{
    const file = i.type === 'file';
    const ext = i.file_ext ? '.' + i.file_ext : '';
    const url = base + '/f/' + i.code + '/' + encodeURIComponent(i.name + ext);
    const image = /^(png|jpe?g|gif|bmp)$/i.test(i.file_ext || '');
    const v = { code: i.code, name: i.name, file_ext: i.file_ext || '', type: i.type, parent: i.parent,
        owner_id: i.owner, state: i.state, progress: i.progress || 0, is_favorite: i.favorites.includes(uid),
        is_locked: !!i.password, is_streaming_manifest: !!i.stream,
        share_url: base + (file ? '/v/' : '/b/') + i.code,
        download_url: !file ? '' : i.stream ? base + '/f/' + i.code + '/index.m3u8' : url,
        stats_url: file ? base + '/v/' + i.code + '/stats' : '',
        thumb_url: image ? url : '', embed_thumb_url: image ? url : '' };
    if (!file) v.items_count = Object.values(db.items).filter(c => c.parent === i.code).length;
    return v;
}

function emitItem(i, action, base)
{
    // Each socket of the room gets the item as its user sees it (is_favorite is the user's own).
    io.in('workspace:' + i.workspace).fetchSockets().then(sockets => sockets.forEach(s =>
        s.emit('items_updated', { items: [{ ...itemView(i, s.data.uid, base), action }] })));
}

function removeItem(i, base)
{
    Object.values(db.items).filter(c => c.parent === i.code).forEach(c => removeItem(c, base));
    delete db.items[i.code];
    fs.rmSync(path.join(DATA, 'files', i.code), { force: true });
    fs.rmSync(path.join(DATA, 'chunks', i.code), { force: true, recursive: true });
    emitItem(i, 'deleted', base);
}

// Items whose self-destruct time has come are removed before any request is answered.
function sweep(base)
{
    const due = Object.values(db.items).filter(i => i.destroy_at && Date.parse(i.destroy_at) <= Date.now());
    due.forEach(i => db.items[i.code] && removeItem(i, base));
    if (due.length) save('items');
}

function canSee(u, i)
{
    return i && (u.workspaces.includes(i.workspace) || (i.shared_with || []).includes(u.email));
}

function list(u, q, base)
{
    const ws = q.workspace_id || u.workspaces[0];
    if (!u.workspaces.includes(ws)) return fail(403, 'Not a member of this workspace.');
    let all = Object.values(db.items).filter(i => i.workspace === ws);
    const search = (q.search || '').toLowerCase();
    if (search) all = all.filter(i => (i.owner === u.id || i.parent === 'team') && i.name.toLowerCase().includes(search));
    else if (q.list === 'team') all = all.filter(i => i.parent === 'team');
    else if (q.list === 'favorites') all = all.filter(i => i.favorites.includes(u.id));
    else if (q.list === 'shared') all = Object.values(db.items).filter(i => (i.shared_with || []).includes(u.email));
    else all = all.filter(i => i.owner === u.id && i.parent !== 'team');
    all.sort((a, b) => b.updated_at.localeCompare(a.updated_at));
    const offset = +q.offset || 0, limit = +q.limit || 50;
    return { status: 200, body: { data: all.slice(offset, offset + limit).map(i => itemView(i, u.id, base)),
        total: all.length, next_offset: Math.min(all.length, offset + limit) } };
}

function chunkUrls(i, offset, base)
{
    const chunks = [];
    for (let n = offset; n < offset + 10; n++) chunks.push({ chunk_number: n, video_url: `${base}/api/stream/${i.code}/${n}` });
    return { item: itemView(i, i.owner, base), urls: { chunks }, bucket_file_code: i.code, next_offset: offset + 10 };
}

function createItem(u, b, base)
{
    const ws = db.workspaces[b.workspace_id || u.workspaces[0]];
    if (!ws || !u.workspaces.includes(ws.id)) return fail(403, 'Not a member of this workspace.');
    const type = b.type === 'folder' ? 'folder' : 'file';
    const view = wsView(ws);
    if (type === 'file' && view.uploads_available === 0)
        return fail(402, 'The free plan upload limit is reached. Upgrade your plan to upload more.');
    if (type === 'file' && view.max_file_size && +b.size > view.max_file_size)
        return fail(413, 'The file is larger than your plan allows. Upgrade your plan to upload it.');
    const i = { code: id(6), name: String(b.name || 'Untitled'), file_ext: String(b.file_ext || ''), type,
        parent: b.parent || 'root', workspace: ws.id, owner: u.id, state: type === 'file' ? 'uploading' : 'ready',
        size: 0, favorites: [], shared_with: [], views: 0, created_at: now(), updated_at: now() };
    if (b.res_type === 'stream') i.stream = { durations: {} };
    db.items[i.code] = i;
    save('items');
    emitItem(i, 'created', base);
    const v = itemView(i, u.id, base);
    return ok(i.stream ? { ...v, ...chunkUrls(i, 0, base) } : { ...v, item: v, upload_url: base + '/api/upload/' + i.code });
}

function updateItem(u, i, b, base)
{
    if ('name' in b) i.name = String(b.name);
    if ('favorite' in b) i.favorites = i.favorites.filter(x => x !== u.id).concat(b.favorite ? [u.id] : []);
    if ('locked' in b)
    {
        if (db.workspaces[i.workspace].plan === 'free') return fail(402, 'Locking needs a paid plan. Upgrade to lock items.');
        if (b.locked && String(b.password || '').length < 4) return fail(422, 'The password must be at least 4 characters.');
        i.password = b.locked ? hash(b.password, i.code) : undefined;
    }
    if ('self_destruct' in b)
    {
        if (b.self_destruct && !DURATIONS[b.self_destruct]) return fail(422, 'Unknown self-destruct time.');
        i.destroy_at = b.self_destruct ? new Date(Date.now() + DURATIONS[b.self_destruct]).toISOString() : undefined;
    }
    i.updated_at = now();
    save('items');
    emitItem(i, 'updated', base);
    return ok(itemView(i, u.id, base));
}

function finishUpload(i, base)
{
    i.state = 'ready';
    i.progress = 100;
    i.updated_at = now();
    save('items');
    emitItem(i, 'updated', base);
    if (/^(png|jpe?g|gif|bmp)$/i.test(i.file_ext))
        io.to('workspace:' + i.workspace).emit('previews_updated', { items: [{ code: i.code, thumb_url: itemView(i, i.owner, base).thumb_url }] });
    return ok({ item: itemView(i, i.owner, base) });
}

function share(u, i, b, base)
{
    // A link share (sharePlatformType 1: the app's CopyLink) answers the link to hand out instead of mailing.
    if (+b.sharePlatformType === 1)
    {
        const l = { id: id(), item: i.code, from: u.id, emails: [], schedule_date: b.schedule_date || '', expiry_count: b.expiry_count,
            expiry_type: b.expiry_type, disable_download: b.disable_download === '1', created_at: now() };
        db.shares[l.id] = l;
        save('shares');
        return ok({ url: itemView(i, u.id, base).share_url + '?s=' + l.id });
    }
    const emails = String(b.emailsList || b.emails || '').split(',').map(e => e.trim().toLowerCase()).filter(Boolean);
    if (!emails.length) return fail(422, 'Add at least one email address.');
    const s = { id: id(), item: i.code, from: u.id, emails, message: b.message || '', schedule_date: b.schedule_date || '',
        expiry_count: b.expiry_count, expiry_type: b.expiry_type, disable_download: b.disable_download === '1', created_at: now() };
    db.shares[s.id] = s;
    i.shared_with = [...new Set([...(i.shared_with || []), ...emails])];
    save('shares', 'items');
    const name = (u.first_name + ' ' + u.last_name).trim() || u.email;
    for (const r of Object.values(db.users).filter(x => emails.includes(x.email)))
    {
        io.to('user:' + r.id).emit('notification', { notification: { message: `${name} shared ${i.name} with you`,
            link: itemView(i, r.id, base).share_url } });
    }
    return ok({});
}

// ---- browser pages ---------------------------------------------------------------------------------

const page = (title, body) => ({ status: 200, type: 'text/html', body: `<!doctype html><title>${title}</title><h1>${title}</h1>${body}` });
const esc = s => String(s).replace(/[&<>"]/g, c => '&#' + c.charCodeAt(0) + ';');

// The sign-in providers (e-mail, SSO, Google, Microsoft, Apple) are a plain form here: it signs the user in
// or up on the free plan, issues a one-time code and sends the browser back to the app with it, or, for a
// loopback sign-in (redirect_uri on this machine), to the app's listener as id_token (error=access_denied
// when cancelled).
function signInPage(kind, form, error, query = {})
{
    const loopback = /^http:\/\/(127\.0\.0\.1|localhost)(:\d+)?\//.test(query.redirect_uri || '') && query.redirect_uri;
    const back = p => loopback + '?' + new URLSearchParams({ ...p, state: query.state || '' });
    const field = (n, t = 'text') => `<p><label>${n} <input name="${n}" type="${t}"></label></p>`;
    if (!form)
    {
        return page('Sign in to Dalriria', (error ? `<p>${esc(error)}</p>` : '') + '<form method="post">' + field('email') +
            (kind === 'signup' ? field('first_name') + field('last_name') : '') +
            (kind === 'login' || kind === 'signup' ? field('password', 'password') : '') + '<button>Continue</button></form>' +
            (loopback ? `<p><a href="${esc(back({ error: 'access_denied' }))}">Cancel</a></p>` : ''));
    }
    let u;
    const email = String(form.email || '').trim().toLowerCase();
    if (kind === 'login')
    {
        u = Object.values(db.users).find(x => x.email === email);
        if (!u || u.password !== hash(form.password, u.salt)) return signInPage(kind, null, 'Invalid email or password.', query);
    }
    else
    {
        u = kind !== 'signup' && Object.values(db.users).find(x => x.email === email);
        u = u || createUser(form.first_name, form.last_name, email, kind === 'signup' ? form.password : id());
        if (typeof u === 'string') return signInPage(kind, null, u, query);
    }
    if (loopback) return { status: 302, headers: { Location: back({ id_token: issueCode(u, 'provider') }) }, body: '' };
    const token = Buffer.from(JSON.stringify({ provider: kind, code: issueCode(u, 'provider') })).toString('base64');
    const link = 'dalriria://oauth?token=' + token;
    return { status: 302, headers: { Location: link }, type: 'text/html', body: `<a href="${link}">Open Dalriria</a>` };
}

function hlsManifest(i, base)
{
    const names = fs.existsSync(path.join(DATA, 'chunks', i.code)) ? fs.readdirSync(path.join(DATA, 'chunks', i.code)) : [];
    const segs = names.map(Number).filter(n => n > 0).sort((a, b) => a - b);
    const url = n => `${base}/f/${i.code}/chunk/${n}`;
    const d = n => +(i.stream.durations[n] || 2);
    return ['#EXTM3U', '#EXT-X-VERSION:7', '#EXT-X-PLAYLIST-TYPE:VOD',
        '#EXT-X-TARGETDURATION:' + Math.ceil(Math.max(2, ...segs.map(d))), `#EXT-X-MAP:URI="${url(0)}"`,
        ...segs.flatMap(n => [`#EXTINF:${d(n).toFixed(3)},`, url(n)]), '#EXT-X-ENDLIST', ''].join('\n');
}

// A file from DIR/public; the update feed gets its installer's MD5 filled in when the feed leaves it out.
function publicFile(p)
{
    const file = path.join(DATA, 'public', path.normalize(decodeURIComponent(p)).replace(/^(\.\.[/\\])+/, ''));
    if (!fs.existsSync(file) || !fs.statSync(file).isFile()) return null;
    if (path.basename(file) === 'feed.json')
    {
        const feed = JSON.parse(fs.readFileSync(file, 'utf8'));
        const installer = feed.installer && path.join(path.dirname(file), feed.installer.name);
        if (installer && !feed.installer.hash && fs.existsSync(installer))
            feed.installer.hash = crypto.createHash('md5').update(fs.readFileSync(installer)).digest('hex');
        return { status: 200, body: feed };
    }
    return { status: 200, file };
}

// ---- routes ----------------------------------------------------------------------------------------

const routes = [];
const route = (method, pattern, auth, fn) => routes.push({ method, re: new RegExp('^' + pattern + '$'), auth, fn });

route('POST', '/api/auth/signup', false, c =>
{
    const u = createUser(c.body.first_name, c.body.last_name, c.body.email, c.body.password);
    return typeof u === 'string' ? fail(401, u) : ok({ code: issueCode(u, 'login') });
});
route('POST', '/api/auth/login', false, c =>
{
    const u = Object.values(db.users).find(x => x.email === String(c.body.email || '').trim().toLowerCase());
    if (!u || u.password !== hash(c.body.password, u.salt)) return fail(401, 'Invalid email or password.');
    return ok({ code: issueCode(u, 'login') });
});
route('POST', '/api/auth/(oauth|google)', false, c =>
{
    const u = takeCode(c.body.code || c.body.id_token, 'provider');
    return u ? ok({ code: issueCode(u, 'login') }) : fail(401, 'The sign-in has expired. Please try again.');
});
route('POST', '/api/auth/token', false, c =>
{
    const u = takeCode(c.body.code, 'login');
    if (!u) return fail(401, 'Invalid or expired code.');
    const token = id(16);
    db.tokens[token] = u.id;
    save('tokens');
    return ok({ access_token: token });
});
route('POST', '/api/auth/logout', true, c =>
{
    delete db.tokens[c.token];
    save('tokens');
    return ok({});
});
route('GET', '/api/user', true, c => ok(userView(c.user, c.base)));
route('PUT', '/api/user', true, c =>
{
    const u = c.user, b = c.body;
    if ('theme' in b) u.theme = String(b.theme);
    if ('short_url' in b) u.short_url = !!b.short_url;
    save('users');
    io.to('user:' + u.id).emit('user_update', { user: userView(u, c.base) });
    return ok(userView(u, c.base));
});
route('PUT', '/api/user/custom_data', true, c =>
{
    c.user.custom_data = c.body;
    save('users');
    return ok(c.user.custom_data);
});
route('POST', '/api/user/verification', true, c =>
{
    if (c.user.verified) return ok({});
    const code = id(16);
    db.mail[code] = { to: c.user.email, subject: 'Verify your email', link: c.base + '/verify/' + code, user: c.user.id, sent_at: now() };
    save('mail');
    return ok({});
});
route('GET', '/api/items', true, c => list(c.user, c.query, c.base));
route('POST', '/api/items', true, c => createItem(c.user, c.body, c.base));
route('GET', '/api/items/(\\w+)', true, c => canSee(c.user, c.item) ? ok(itemView(c.item, c.user.id, c.base)) : fail(404, 'Not found.'));
route('PUT', '/api/items/(\\w+)', true, c => c.mine ? updateItem(c.user, c.item, c.body, c.base) : fail(404, 'Not found.'));
route('DELETE', '/api/items/(\\w+)', true, c =>
{
    if (!c.mine) return fail(404, 'Not found.');
    removeItem(c.item, c.base);
    save('items');
    return ok({});
});
route('POST', '/api/items/(\\w+)/share', true, c => c.mine ? share(c.user, c.item, c.body, c.base) : fail(404, 'Not found.'));
route('PUT', '/api/upload/(\\w+)', true, c =>
{
    if (!c.mine || c.item.type !== 'file') return fail(404, 'Not found.');
    fs.writeFileSync(path.join(dir('files'), c.item.code), c.raw);
    c.item.size = c.raw.length;
    return finishUpload(c.item, c.base);
});
route('GET', '/api/stream/(\\w+)/urls', true, c =>
    c.mine && c.item.stream ? ok(chunkUrls(c.item, +c.query.offset || 0, c.base)) : fail(404, 'Not found.'));
route('PUT', '/api/stream/(\\w+)/(\\d+)', true, c =>
{
    if (!c.mine || !c.item.stream) return fail(404, 'Not found.');
    fs.writeFileSync(path.join(dir('chunks', c.item.code), c.m[2]), c.raw);
    if (c.query.duration) c.item.stream.durations[c.m[2]] = +c.query.duration;
    c.item.size = (c.item.size || 0) + c.raw.length;
    c.item.progress = +c.m[2];
    save('items');
    emitItem(c.item, 'progress', c.base);
    return ok({ chunk_number: +c.m[2] });
});
route('POST', '/api/stream/(\\w+)/complete', true, c => c.mine && c.item.stream ? finishUpload(c.item, c.base) : fail(404, 'Not found.'));
route('GET', '/api/folders', true, c =>
{
    const ws = c.query.workspace_id || c.user.workspaces[0];
    const parent = c.query.folder || (c.query.role === 'team' ? 'team' : 'root');
    const items = Object.values(db.items).filter(i => i.workspace === ws && i.parent === parent && (parent !== 'root' || i.owner === c.user.id));
    const offset = +c.query.offset || 0;
    return ok(items.slice(offset, offset + (+c.query.limit || 100)).map(i => itemView(i, c.user.id, c.base)));
});
route('POST', '/api/requests', true, c =>
{
    const r = { code: id(6), name: String(c.body.name || 'Request'), submit_type: c.body.submit_type,
        destination: c.body.destination, owner: c.user.id, workspace: c.body.workspace_id || c.user.workspaces[0], created_at: now() };
    db.requests[r.code] = r;
    save('requests');
    return ok({ code: r.code, name: r.name, url: c.base + '/r/' + r.code });
});
route('POST', '/api/workspaces/(\\w+)/invite', true, c =>
{
    const w = db.workspaces[c.m[1]];
    if (!w || !c.user.workspaces.includes(w.id)) return fail(403, 'Not a member of this workspace.');
    const emails = String(c.body.emails || '').split(',').map(e => e.trim().toLowerCase()).filter(Boolean);
    for (const e of emails)
    {
        db.mail[id(16)] = { to: e, subject: `Join ${w.name} on Dalriria`, message: c.body.message || '', workspace: w.id, sent_at: now() };
        const u = Object.values(db.users).find(x => x.email === e);
        if (u && !u.workspaces.includes(w.id))
        {
            u.workspaces.push(w.id);
            io.to('user:' + u.id).emit('user_update', { user: userView(u, c.base) });
        }
    }
    save('mail', 'users');
    return ok({});
});
route('POST', '/api/workspaces/(\\w+)/free_actions', true, c =>
{
    const w = db.workspaces[c.m[1]];
    if (!w || !c.user.workspaces.includes(w.id)) return fail(403, 'Not a member of this workspace.');
    if (w.plan === 'free' && w.free_actions <= 0) return fail(402, 'No free actions left. Upgrade your plan.');
    if (w.plan === 'free') w.free_actions--;
    save('workspaces');
    return ok({ free_actions_available: wsView(w).free_actions_available });
});
route('GET', '/api/contacts', true, c =>
{
    const match = String(c.query.match || '').toLowerCase();
    const known = Object.values(db.shares).filter(s => s.from === c.user.id).flatMap(s => s.emails)
        .concat(Object.values(db.users).filter(u => u.id !== c.user.id && u.workspaces.some(w => c.user.workspaces.includes(w))).map(u => u.email));
    return ok([...new Set(known)].filter(e => e.includes(match)).slice(0, 10));
});
route('POST', '/api/feedback', true, c =>
{
    const f = { id: id(), user: c.user.id, email: c.user.email, ...c.body, logs: undefined, created_at: now() };
    if (c.body.logs)
    {
        f.logs_file = f.id + '-' + path.basename(String(c.body.logs_name || 'logs.zip'));
        fs.writeFileSync(path.join(dir('feedback'), f.logs_file), Buffer.from(c.body.logs, 'base64'));
    }
    fs.writeFileSync(path.join(dir('feedback'), f.id + '.json'), JSON.stringify(f, null, 1));
    return ok({});
});
// The stock-image search ImageImport calls (setting StockImagesSearchUrl): the PNG files in DIR/public/stock
// whose names hold a word of the query, a page at a time, with next_page while more remain.
route('GET', '/v1/search', false, c =>
{
    const words = String(c.query.query || '').toLowerCase().split(/\s+/).filter(w => w);
    const folder = dir('public', 'stock');
    const names = fs.readdirSync(folder).filter(n => words.some(w => n.toLowerCase().includes(w))).sort();
    const per = Math.max(1, +c.query.per_page || 15), page = Math.max(1, +c.query.page || 1);
    const photos = names.slice((page - 1) * per, page * per).map(n =>
    {
        const head = Buffer.alloc(24);
        const fd = fs.openSync(path.join(folder, n), 'r');
        fs.readSync(fd, head, 0, 24, 0);
        fs.closeSync(fd);
        const png = head.toString('latin1', 12, 16) === 'IHDR';
        const url = `${c.base}/stock/${encodeURIComponent(n)}`;
        return { width: png ? head.readUInt32BE(16) : 0, height: png ? head.readUInt32BE(20) : 0, src: { original: url, large: url, tiny: url } };
    });
    const next = page * per < names.length
        ? `${c.base}/v1/search?query=${encodeURIComponent(c.query.query)}&per_page=${per}&page=${page + 1}` : undefined;
    return { status: 200, body: { photos, next_page: next } };
});

const kind = m => m[1] === 'login/sso/' ? 'sso' : m[2] || m[1];
route('GET', '/(login|signup|login/sso/|auth/(\\w+))', false, c => signInPage(kind(c.m), null, null, c.query));
route('POST', '/(login|signup|login/sso/|auth/(\\w+))', false, c =>
    signInPage(kind(c.m), Object.fromEntries(new URLSearchParams(c.raw.toString())), null, c.query));
route('GET', '/redirect', false, c =>
{
    const to = String(c.query.url || '/');
    return { status: 302, headers: { Location: to.startsWith('/') ? to : '/' }, body: '' };
});
route('GET', '/verify/(\\w+)', false, c =>
{
    const m = db.mail[c.m[1]], u = m && db.users[m.user];
    if (!u) return page('Link expired', '');
    u.verified = true;
    save('users');
    io.to('user:' + u.id).emit('user_update', { user: userView(u, c.base) });
    return page('Email verified', `<p>${esc(u.email)} is verified.</p>`);
});
route('GET', '/v/(\\w+)(/stats)?', false, c =>
{
    if (!c.item) return page('Not found', '');
    if (c.m[2]) return page('Stats', `<p>${esc(c.item.name)}: ${c.item.views || 0} views</p>`);
    return { status: 302, headers: { Location: itemView(c.item, '', c.base).download_url }, body: '' };
});
route('GET', '/f/(\\w+)/index.m3u8', false, c =>
    c.item && c.item.stream ? { status: 200, type: 'application/vnd.apple.mpegurl', body: hlsManifest(c.item, c.base) } : null);
route('GET', '/f/(\\w+)/chunk/(\\d+)', false, c => c.item ? { status: 200, file: path.join(DATA, 'chunks', c.item.code, c.m[2]) } : null);
route('GET', '/f/(\\w+)/[^/]+', false, c =>
{
    const i = c.item;
    if (!i || i.type !== 'file') return null;
    if (i.password && !(c.user && c.user.id === i.owner) && hash(c.query.password || '', i.code) !== i.password)
        return fail(403, 'This item is locked.');
    i.views = (i.views || 0) + 1;
    save('items');
    return { status: 200, file: path.join(DATA, 'files', i.code) };
});

// ---- server ----------------------------------------------------------------------------------------

function answer(res, r)
{
    if (!r || (r.file && !fs.existsSync(r.file))) r = fail(404, 'Not found.');
    const headers = { ...(r.headers || {}) };
    if (r.file)
    {
        res.writeHead(r.status, { ...headers, 'Content-Type': 'application/octet-stream', 'Content-Length': fs.statSync(r.file).size });
        return fs.createReadStream(r.file).pipe(res);
    }
    const text = typeof r.body === 'string' ? r.body : JSON.stringify(r.body);
    res.writeHead(r.status, { ...headers, 'Content-Type': r.type || 'application/json; charset=utf-8' });
    res.end(text);
}

const server = http.createServer((req, res) =>
{
    const chunks = [];
    req.on('data', d => chunks.push(d));
    req.on('end', () =>
    {
        const url = new URL(req.url, 'http://' + req.headers.host);
        const c = { base: 'http://' + req.headers.host, query: Object.fromEntries(url.searchParams), raw: Buffer.concat(chunks) };
        try
        {
            sweep(c.base);
            c.token = (req.headers.authorization || '').replace(/^Bearer /, '');
            c.user = db.users[db.tokens[c.token]];
            const r = routes.find(x => x.method === req.method && x.re.test(url.pathname));
            if (!r)
            {
                return answer(res, req.method === 'GET' ? publicFile(url.pathname) : null);
            }
            if (r.auth && !c.user) return answer(res, fail(401, 'Unauthenticated.'));
            c.m = url.pathname.match(r.re);
            c.item = c.m[1] && db.items[c.m[1]];
            c.mine = !!(c.item && c.user && c.user.workspaces.includes(c.item.workspace));
            const json = (req.headers['content-type'] || '').startsWith('application/json');
            c.body = json && c.raw.length ? JSON.parse(c.raw) : {};
            answer(res, r.fn(c));
        }
        catch (e)
        {
            console.error(e);
            answer(res, fail(500, 'Server error.'));
        }
    });
});

// The realtime channel: a client authenticates with its access token, then joins its workspace's room.
const io = new Server(server);
io.on('connection', s =>
{
    s.on('authentication', (p, ack) =>
    {
        const uid = db.tokens[p && p.token];
        if (uid) s.join('user:' + uid);
        s.data.uid = uid;
        if (typeof ack === 'function') ack(uid ? { ok: true } : { ok: false, reason: 'invalid_token' });
    });
    s.on('join', (p, ack) =>
    {
        const u = db.users[s.data.uid];
        const ws = p && p.workspace_id;
        const allowed = !!u && u.workspaces.includes(ws);
        if (allowed)
        {
            [...s.rooms].filter(r => r.startsWith('workspace:')).forEach(r => s.leave(r));
            s.join('workspace:' + ws);
        }
        if (typeof ack === 'function') ack(allowed ? { ok: true } : { ok: false, reason: u ? 'forbidden' : 'invalid_token' });
    });
});

dir('.');
server.listen(PORT, '127.0.0.1', () => console.log(`Dalriria stand-in server on http://127.0.0.1:${PORT}, data in ${DATA}`));
