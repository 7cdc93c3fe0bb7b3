/*
 * The page's side of MainForm: each request goes out as {id, op, args} through
 * chrome.webview.postMessage and its reply comes back with the same id; messages with an
 * "event" (signedOut, update, notifications, openTicket, remoteClosed) come unasked.
 * The server is reached only through the "api" op, as the page's connect-src is 'none'.
 */
'use strict';

const $ = id => document.getElementById(id);
const pending = new Map();
let nextId = 0;
let settings = {};
let systemDark = true;

function call(op, args = {}) {
  return new Promise((resolve, reject) => {
    const id = ++nextId;
    pending.set(id, { resolve, reject });
    chrome.webview.postMessage({ id, op, args });
  });
}

/** Relays a request to the server; a failed call throws with the server's error text. */
async function api(method, path, body) {
  const r = await call('api', { method, path, body });
  if (r.error) throw new Error(r.error);
  return r.data;
}

function say(text) { $('status').textContent = text; }

/** Runs an action and shows its error, so no click fails silently. */
function guard(action) {
  return async e => {
    if (e) e.preventDefault();
    try { await action(); } catch (err) { say(err.message); }
  };
}

chrome.webview.addEventListener('message', e => {
  const m = e.data;
  if (m.event) { onEvent(m); return; }
  const p = pending.get(m.id);
  if (!p) return;
  pending.delete(m.id);
  if ('error' in m) p.reject(new Error(m.error)); else p.resolve(m.result);
});

function onEvent(m) {
  switch (m.event) {
    case 'signedOut': showSignedIn(false); break;
    case 'update': showUpdate(m.status); break;
    case 'notifications': if (m.workspace === workspace()) loadNotifications(); break;
    case 'openTicket': openTicket(m.workspace, m.ticket); break;
    case 'remoteClosed': say('Remote ' + m.id + ' closed.'); break;
  }
}

// sign in ----------------------------------------------------------------
function showSignedIn(on, email) {
  $('signin').hidden = on;
  $('main').hidden = !on;
  if (on) { $('who').textContent = email || ''; loadWorkspaces(); }
}

$('signin').addEventListener('submit', guard(async () => {
  $('signinError').textContent = '';
  const r = await call('login', { email: $('email').value, password: $('password').value, remember: $('remember').checked });
  if (r.error) { $('signinError').textContent = r.error; return; }
  showSignedIn(true, r.data && r.data.email);
}));

$('logout').addEventListener('click', guard(async () => { await call('logout'); showSignedIn(false); }));

// workspaces and notifications -------------------------------------------
const workspace = () => Number($('workspace').value) || 0;

async function loadWorkspaces() {
  const data = await api('GET', '/user-workspaces/mine');
  const select = $('workspace');
  select.replaceChildren(...(data.workspaces || []).map(w => new Option(w.name, w.id)));
  if (settings.workspace) select.value = settings.workspace;
  await watch();
}

async function watch() {
  const select = $('workspace');
  if (!workspace()) return;
  await call('watch', { workspace: workspace(), name: select.options[select.selectedIndex].text });
  await loadNotifications();
}

$('workspace').addEventListener('change', guard(watch));

async function loadNotifications() {
  const data = await api('GET', '/tickets/' + workspace() + '/workspace/notifications?unread_only=1');
  $('notifications').replaceChildren(...(data.notifications || []).map(n => {
    const li = document.createElement('li');
    li.textContent = n.title + (n.ticket_number ? ' · #' + n.ticket_number : '') + ': ' + (n.body || '');
    li.onclick = guard(() => openTicket(workspace(), n.ticket_id));
    return li;
  }));
}

$('testNotification').addEventListener('click', guard(() => call('testNotification')));

// ticket panel -------------------------------------------------------------
async function openTicket(ws, ticket) {
  if (ws && ws !== workspace()) { $('workspace').value = ws; await watch(); }
  $('ticket').value = ticket;
  await loadAttachments();
}

async function loadAttachments() {
  const ticket = $('ticket').value;
  const data = await api('GET', '/tickets/' + workspace() + '/workspace/' + encodeURIComponent(ticket) + '/attachments');
  $('attachments').replaceChildren(...(data.attachments || []).map(a => {
    const li = document.createElement('li');
    const button = document.createElement('button');
    button.textContent = 'Download';
    button.onclick = guard(async () => {
      if (await call('download', { workspace: workspace(), ticket, attachment: a.id, name: a.name })) say('Saved ' + a.name + '.');
    });
    li.append(a.name + ' ', button);
    return li;
  }));
}

$('showTicket').addEventListener('click', guard(loadAttachments));
$('copyTicket').addEventListener('click', guard(() => call('copy', { text: $('ticket').value })));

$('upload').addEventListener('change', guard(async () => {
  const file = $('upload').files[0];
  if (!file) return;
  const url = await new Promise((resolve, reject) => {
    const reader = new FileReader();
    reader.onload = () => resolve(reader.result);
    reader.onerror = () => reject(reader.error);
    reader.readAsDataURL(file);
  });
  $('upload').value = '';
  await call('upload', {
    workspace: workspace(), ticket: $('ticket').value, name: file.name,
    mime: file.type || 'application/octet-stream', data: url.slice(url.indexOf(',') + 1)
  });
  await loadAttachments();
}));

// clipboard and remote ----------------------------------------------------------
$('copySecret').addEventListener('click', guard(() => call('copySecret', { text: $('secret').value, clearAfter: 30 })));

$('remote').addEventListener('click', guard(() =>
  call('remote', { id: Number($('deviceId').value), name: $('deviceName').value || 'Remote' })));

// settings -----------------------------------------------------------------------
const checks = ['closeToTray', 'notify', 'autoUpdate', 'remoteMaximized'];

function applyTheme() {
  const dark = settings.theme === 'light' ? false : settings.theme === 'system' ? systemDark : true;
  document.body.className = dark ? '' : 'light';
}

function showSettings(launchAtSignIn) {
  $('theme').value = settings.theme || 'dark';
  $('layout').value = settings.layout || 'full';
  for (const k of checks) $(k).checked = settings[k] !== false;
  $('launchAtSignIn').checked = launchAtSignIn;
  applyTheme();
}

$('settings').addEventListener('submit', guard(async () => {
  settings = Object.assign({}, settings, { theme: $('theme').value, layout: $('layout').value, workspace: workspace() || undefined });
  for (const k of checks) settings[k] = $(k).checked;
  await call('saveSettings', { settings, launchAtSignIn: $('launchAtSignIn').checked });
  applyTheme();
  say('Settings saved.');
}));

// updates and links ------------------------------------------------------------------
function showUpdate(s) {
  $('update').textContent = 'Version ' + s.current + (s.available ? ', ' + s.latest + ' available' : ', up to date')
    + (s.error ? ' (' + s.error + ')' : '');
  $('installUpdate').hidden = !s.available;
}

$('checkUpdate').addEventListener('click', guard(async () => showUpdate(await call('checkUpdate'))));
$('installUpdate').addEventListener('click', guard(() => call('installUpdate')));
$('site').addEventListener('click', guard(() => call('openSite', { url: '/tickets' })));
$('help').addEventListener('click', guard(() => call('openUrl', { url: 'https://app.lorvoria.example/help' })));

// start ---------------------------------------------------------------------------------
guard(async () => {
  const s = await call('init');
  settings = s.settings || {};
  systemDark = s.systemDark;
  $('version').textContent = s.product + ' ' + s.version;
  showSettings(s.launchAtSignIn);
  showUpdate(await call('updateStatus'));
  showSignedIn(s.signedIn, s.email);
})();
