/*
 * The main window's page. It speaks Host's protocol: each request goes out as
 * chrome.webview.postMessage({id, request}), one at a time, and comes back as {id, response}; Host
 * also pushes updateProgress, updateResult and accountError. "ready" is posted once on load.
 * Every action of Host and the Worker has its place here: the game folder and its add-ons, ZIP and
 * catalog installs, diagnosis, launch, Wow.exe properties, copying the game, WeakAuras profiles,
 * the ElvUI action, the account view and updates.
 */
'use strict';
const host = window.chrome && window.chrome.webview;
const $ = id => document.getElementById(id);
const changes = ['install', 'remove', 'restore', 'saveProfiles', 'saveElvProfile'];
const elvActions = { dpsCaster: 'Бой · заклинатель', healer: 'Лекарь', tank: 'Танк', reset: 'Сбросить профиль', restore: 'Вернуть профиль до действия' };
let game = null, tab = 'addons', busy = false, nextId = 1, queue = Promise.resolve(), catalog = [], accountShown = false;
let profiles = null, rows = null, elv = null, update = null;
const waiting = {};
class Cancelled extends Error {}

/** Builds an element; strings become text, never markup. */
function el(tag, props, ...children) {
  const node = Object.assign(document.createElement(tag), props || {});
  for (const child of children.flat()) if (child != null) node.append(child instanceof Node ? child : String(child));
  return node;
}
const button = (text, onclick, primary) => el('button', { onclick, className: primary ? 'primary' : '' }, text);
const status = text => { $('status').textContent = text; };

/** Sends one request after the one before it has its reply, and resolves to Host's response. */
function send(request) {
  const reply = queue.then(() => new Promise(resolve => { const id = nextId++; waiting[id] = resolve; host.postMessage({ id, request }); }));
  queue = reply.catch(() => {});
  return reply;
}

/**
 * Returns the reply's data or throws its error. A write-denied reply to a change offers lasting
 * access to the add-on folders or Windows approval of this change alone, as Classic does.
 */
async function call(request) {
  const reply = await send(request);
  if (reply.ok) return reply.data;
  if (reply.code === 'write-denied' && !request.askWindows && changes.includes(request.action)) {
    const answer = await ask(reply.error + '\n\nЕсли настроить доступ один раз, все программы вашей учётной записи Windows смогут изменять содержимое трёх папок этой игры: Interface\\AddOns, ObsavikBackups, .ObsavikWork.\n\nДля разового действия Windows запросит права только на него.',
      [['grant', 'Настроить один раз и повторить', true], ['once', 'Только сейчас'], ['cancel', 'Отмена']]);
    if (answer === 'once') return call(Object.assign({}, request, { askWindows: true }));
    if (answer !== 'grant') throw new Cancelled();
    status('Подтвердите настройку доступа в Windows…');
    const granted = await call({ action: 'grantAddonAccess', root: request.root });
    if (!granted || granted.root.toLowerCase() !== request.root.toLowerCase()) throw new Error('Не удалось подтвердить папку игры. Выберите её заново.');
    game = granted;
    if (game.blockedPath) throw new Error('Windows по-прежнему ограничивает запись в ' + game.blockedPath + '.');
    return call(request);
  }
  throw new Error(reply.error);
}

/** Shows a modal with the text, optional content and buttons, and resolves to the chosen value. */
function ask(text, buttons, content) {
  const dialog = $('dialog');
  return new Promise(resolve => {
    dialog.replaceChildren(el('div', null, text, content,
      el('div', { className: 'row' }, buttons.map(([value, label, primary]) => button(label, () => { dialog.close(); resolve(value); }, primary)))));
    dialog.oncancel = () => resolve('cancel');
    // Host's account view lies over the page; render places it again once the dialog is closed.
    hideAccount();
    dialog.showModal();
  });
}

/**
 * Runs one operation with the controls locked and shows the text it returns; failures other than
 * a cancel are shown in a message.
 */
async function run(operation) {
  if (busy) return;
  busy = true; render(); status('Проверяем файлы…');
  try { status(await operation() || ''); }
  catch (error) { status(''); if (!(error instanceof Cancelled)) await ask(error.message, [['ok', 'OK', true]]); }
  finally { busy = false; render(); }
}

async function chooseGame() {
  const chosen = await call({ action: 'chooseGame' });
  if (chosen) { game = chosen; profiles = elv = null; }
  return game;
}

async function needGame() {
  if (!game && !await chooseGame()) throw new Cancelled();
}

function addonRow(addon, backup) {
  const stamp = backup ? backup.id.slice(0, 8) + '  ' + backup.id.slice(9, 15) : '';
  const act = backup ? button('Восстановить', () => run(() => change(addon, backup))) : button('Перенести в копии', () => run(() => change(addon)));
  return el('tr', null, el('td', null, addon.title), el('td', null, addon.folder), el('td', null, addon.version), el('td', null, addon.api), el('td', null, stamp), el('td', null, act));
}

async function change(addon, backup) {
  const prompt = backup ? 'Восстановить ' + addon.folder + ' из копии? Текущая версия будет сохранена.' : 'Перенести ' + addon.folder + ' в резервные копии?';
  if (await ask(prompt, [['ok', 'OK', true], ['cancel', 'Отмена']]) !== 'ok') return;
  game = await call({ action: backup ? 'restore' : 'remove', root: game.root, folder: addon.folder, backup: backup ? backup.id : null });
}

/** Preview, the folder choice with the overlap note, then install with the preview's hash. */
async function install(entry) {
  await needGame();
  const zip = entry ? null : await call({ action: 'chooseZip' });
  if (!entry && !zip) return;
  const source = entry ? { packageId: entry.id } : { zip };
  status(entry ? 'Получаем и проверяем ' + entry.name + '…' : 'Проверяем ZIP…');
  const preview = await call(Object.assign({ action: 'preview', root: game.root }, source));
  const boxes = preview.items.map(item => el('input', { type: 'checkbox', checked: item.status === 'match' || !!entry, disabled: !!entry || item.status === 'newer' }));
  const list = el('div', null, preview.overlap ? el('p', { className: 'note' }, preview.overlap) : null,
    preview.items.map((item, i) => el('label', null, boxes[i], ' ' + item.folder + '   ·   ' + (item.installed ? 'Замена ' + item.current + ' → ' : 'Установка ') + item.version + '   ·   Interface ' + item.api
      + (item.status === 'match' ? '' : item.status === 'newer' ? '   ·   Не поддерживается' : '   ·   Проверьте совместимость'))));
  const intro = (entry ? entry.name + ' · SHA-256 совпадает. Установка всех модулей.' : 'Используйте только доверенные ZIP.') + ' При замене предыдущая версия сохраняется в ObsavikBackups. Настройки WTF не меняются.';
  if (await ask(intro, [['ok', 'Установить выбранные', true], ['cancel', 'Отмена']], list) !== 'ok') return;
  const folders = preview.items.filter((item, i) => boxes[i].checked).map(item => item.folder);
  if (!folders.length) return;
  status('Устанавливаем аддоны…');
  game = await call(Object.assign({ action: 'install', root: game.root, hash: preview.hash, folders }, source));
  tab = 'addons';
}

/** The report text of a diagnosis, compared by save mark with an earlier one when given. */
function report(now, before) {
  const lines = [now.partial ? 'Частичная проверка' : 'Проверка завершена',
    'Файлов — ' + now.files + '    Папок — ' + now.directories + '    Модулей — ' + now.modules,
    'Сохранений — ' + now.saved + '    Копий .bak — ' + now.backups + '    Ссылок TOC — ' + now.checkedRefs];
  if (before) {
    const old = new Map(before.marks.map(mark => [mark.id, mark]));
    let changed = 0;
    lines.push('', 'После /reload');
    for (const mark of now.marks) {
      const then = old.get(mark.id);
      const detail = !then ? 'Появился' : mark.size !== then.size || (then.hash && mark.hash && mark.hash !== then.hash) ? 'Содержимое изменилось' : mark.written !== then.written ? 'Обновилось время записи' : null;
      old.delete(mark.id);
      if (detail) { lines.push(mark.name + ' · ' + mark.scope + ' · ' + detail); changed++; }
    }
    for (const mark of old.values()) lines.push(mark.name + ' · нет в повторном отчёте');
    if (!old.size && !changed) lines.push('Изменений не видно. Это само по себе не доказывает сбой.');
  }
  for (const finding of now.findings) lines.push('', finding.title + ' (' + finding.count + ')', finding.detail, ...finding.examples.map(x => '   ' + x));
  lines.push('', 'Проверены доступные пути и файлы. Содержимое MPQ и работа Lua не проверяются.');
  return lines.join('\n');
}

async function diagnose() {
  await needGame();
  const request = { action: 'diagnose', root: game.root };
  const first = await call(request);
  let text = report(first, null);
  while (await ask('Измените настройку аддона в игре, выполните /reload и нажмите «Сравнить».', [['again', 'Сравнить после /reload', true], ['close', 'Закрыть']], el('pre', null, text)) === 'again')
    text = report(await call(request), first);
}

async function launch() {
  await needGame();
  const result = await call({ action: 'launchGame', root: game.root, standardLaunch: !$('asAdmin').checked });
  if (!result.started) throw new Cancelled();
  return 'Wow.exe запущен.';
}

async function copyGame() {
  const useVirtual = el('input', { type: 'checkbox' });
  const text = 'Скопировать игру целиком в отдельную папку вашей учётной записи? Исходная папка не меняется.';
  if (await ask(text, [['ok', 'Копировать', true], ['cancel', 'Отмена']], el('label', null, useVirtual, ' Взять более новые настройки WTF из VirtualStore')) !== 'ok') return;
  status('Копируем игру…');
  game = await call({ action: 'copyGame', root: game.root, useVirtual: useVirtual.checked });
  profiles = elv = null;
  await ask('Копия создана и выбрана:\n' + game.root, [['ok', 'OK', true]]);
}

/**
 * A select of the characters found under WTF/Account, led by the current one when it isn't among
 * them, or text fields when none were found.
 */
function person(people, current) {
  if (!people.length) return [el('input', { type: 'text', placeholder: 'Персонаж', value: current ? current.character : '' }), el('input', { type: 'text', placeholder: 'Мир', value: current ? current.realm : '' })];
  const same = p => !!current && p.character === current.character && p.realm === current.realm;
  const list = current && !people.some(same) ? [current].concat(people) : people;
  const select = el('select', { people: list }, list.map((p, i) => el('option', { value: i, selected: same(p) }, p.character + ' · ' + p.realm)));
  return [select];
}
function picked(fields) {
  const p = fields.length === 1 ? fields[0].people[fields[0].value] : { character: fields[0].value.trim(), realm: fields[1].value.trim() };
  return { character: p.character, realm: p.realm };
}

async function loadProfiles() { await needGame(); profiles = await call({ action: 'waProfiles', root: game.root }); rows = null; }
async function loadElv() { await needGame(); elv = await call({ action: 'elvProfiles', root: game.root }); }

/** The profiles as read, one editable row each; edits stay until they are saved or read again. */
function weakAurasView() {
  if (!profiles) return el('div', null, el('p', null, 'Профили отслеживания эффектов WeakAuras для персонажей.'), button('Открыть профили', () => run(loadProfiles), true));
  const row = p => ({ fields: person(profiles.people, p), template: el('input', { type: 'text', value: p ? p.template : 'main', size: 12 }), spells: el('input', { type: 'text', value: p ? p.spells.join(', ') : '', placeholder: 'ID эффектов через запятую', size: 40 }) });
  rows = rows || profiles.profiles.map(row);
  const redraw = () => $('view').replaceChildren(weakAurasView());
  return el('div', null,
    profiles.partial ? el('p', { className: 'note' }, 'Часть папок WTF прочитать не удалось.') : null,
    rows.map((r, i) => el('div', { className: 'row' }, r.fields, r.template, r.spells, button('Удалить', () => { rows.splice(i, 1); redraw(); }))),
    el('div', { className: 'row' },
      button('Добавить персонажа', () => { rows.push(row(null)); redraw(); }),
      button('Сохранить', () => run(async () => {
        const saved = rows.map(r => Object.assign(picked(r.fields), { template: r.template.value.trim(), spells: r.spells.value.split(/[\s,]+/).filter(Boolean).map(x => /^\d{1,6}$/.test(x) ? Number(x) : 0) }));
        game = await call({ action: 'saveProfiles', root: game.root, hash: profiles.hash, profiles: saved });
        await loadProfiles();
        return 'Профили WeakAuras сохранены.';
      }), true)),
    el('p', { className: 'note' }, 'Шаблон — от 2 до 16 латинских строчных букв, от 1 до 12 разных ID эффектов. Нужен WeakAuras 1.0 из каталога.'));
}

function elvView() {
  if (!elv) return el('div', null, el('p', null, 'Одноразовое действие с профилем ElvUI при следующем входе персонажа.'), button('Открыть действия ElvUI', () => run(loadElv), true));
  const fields = person(elv.people);
  const action = el('select', null, Object.keys(elvActions).map(key => el('option', { value: key }, elvActions[key])));
  const save = template => run(async () => {
    game = await call({ action: 'saveElvProfile', root: game.root, hash: elv.hash, elv: Object.assign(template.character ? template : picked(fields), { template: template.template || action.value }) });
    await loadElv();
  });
  return el('div', null,
    el('table', null, el('tr', null, el('th', null, 'Персонаж'), el('th', null, 'Мир'), el('th', null, 'Действие'), el('th')),
      elv.profiles.map(plan => el('tr', null, el('td', null, plan.character), el('td', null, plan.realm), el('td', null, elvActions[plan.template] || plan.template),
        el('td', null, button('Отменить', () => save({ character: plan.character, realm: plan.realm, template: 'cancel' })))))),
    el('div', { className: 'row' }, fields, action, button('Сохранить действие', () => save({}), true)),
    el('p', { className: 'note' }, 'Нужны оба модуля ElvUI 6.09 из каталога.'));
}

function catalogView() {
  const query = el('input', { type: 'search', placeholder: 'Найти аддон по названию, категории или описанию', size: 50 });
  const list = el('div');
  const filter = () => list.replaceChildren(...catalog
    .filter(entry => [entry.name, entry.summary, entry.category, entry.alias, entry.folder].join(' ').toLowerCase().includes(query.value.trim().toLowerCase()))
    .sort((a, b) => a.name.localeCompare(b.name))
    .map(entry => el('div', { className: 'row' }, button('Проверить и показать модули', () => run(() => install(entry)), true),
      el('div', null, el('b', null, entry.name + '   ·   ' + entry.category + '   ·   ' + (entry.version || '#' + entry.sha256.slice(0, 8))),
        el('div', { className: 'note' }, entry.summary + '   ·   Модулей — ' + entry.modules.length + '   ·   ' + entry.repo + '   ·   SHA-256 ' + entry.sha256.slice(0, 12)),
        el('div', { className: 'note' }, 'Пробная установка пройдена. Работа в игре пока не проверена.')))));
  query.oninput = filter;
  filter();
  return el('div', null, query, list);
}

/** Sends the account area's rectangle and the viewport size, so Host places its view there. */
function placeAccount() {
  const area = $('account');
  if (!area) return;
  const box = area.getBoundingClientRect();
  accountShown = true;
  send({ action: 'accountView', visible: true, left: box.left, top: box.top, width: box.width, height: box.height, viewportWidth: innerWidth, viewportHeight: innerHeight })
    .then(reply => { if (!reply.ok) area.textContent = reply.error; });
}
function hideAccount() {
  if (accountShown) { accountShown = false; send({ action: 'accountView', visible: false }); }
}

function updatesView() {
  return el('div', null, el('div', { className: 'row' }, button('Проверить обновления', () => run(async () => {
    const found = await call({ action: 'checkUpdate' });
    const text = { unconfigured: 'Сервер обновлений не настроен (update-server.txt).', empty: 'На сервере нет выпуска.', current: 'Установлена последняя версия.' }[found.state];
    update = text ? el('span', null, text) : el('span', null, 'Доступна версия ' + found.version + ' · ' + (found.size / 1048576).toFixed(1) + ' МБ  ',
      button('Установить', () => run(() => call({ action: 'installUpdate' })), true));
  }), true)), el('div', { className: 'row' }, update));
}

/** Pushed while installUpdate runs, so the locked view is redrawn here. */
function progress(info) {
  tab = 'updates';
  const bar = el('progress', { max: info.total || 1, value: info.bytes || 0 });
  update = el('span', null, info.phase === 'download' ? 'Загрузка обновления… ' : info.phase === 'verify' ? 'Проверка подписи и архива… ' : 'Перезапуск…', info.phase === 'restart' ? null : bar);
  $('view').replaceChildren(updatesView());
  render();
}

function render() {
  document.querySelectorAll('button:not(dialog *), input:not(dialog *), select:not(dialog *)').forEach(control => {
    control.disabled = busy || (control.hasAttribute('data-game') && !game);
  });
  document.querySelectorAll('#tabs button').forEach(b => b.classList.toggle('active', b.dataset.tab === tab));
  const path = $('path');
  path.classList.toggle('blocked', !!(game && game.blockedPath));
  if (game) path.textContent = game.blockedPath ? 'Доступ можно настроить при установке аддона · ' + game.blockedPath : game.root;
  if (tab !== 'account') hideAccount();
  if (busy) return;
  const view = $('view');
  const table = rows => el('table', null, el('tr', null, ['Аддон', 'Папка', 'Версия', 'Интерфейс', 'Копия', ''].map(h => el('th', null, h))), rows);
  if (tab === 'addons' || tab === 'backups') {
    view.replaceChildren(!game ? el('p', { className: 'note' }, 'Выберите папку игры.') : el('div', null,
      game.alerts.length ? el('ul', { className: 'alerts' }, game.alerts.map(alert => el('li', null, alert))) : null,
      table(tab === 'addons' ? game.installed.map(a => addonRow(a)) : game.backups.map(b => addonRow(b.addon, b))),
      el('p', { className: 'note' }, (tab === 'addons' ? 'Установлено — ' + game.installed.length : 'Копий — ' + game.backups.length))));
  }
  else if (tab === 'catalog') view.replaceChildren(catalogView());
  else if (tab === 'weakauras') view.replaceChildren(weakAurasView());
  else if (tab === 'elvui') view.replaceChildren(elvView());
  else if (tab === 'updates') view.replaceChildren(updatesView());
  else if (tab === 'account') { view.replaceChildren(el('div', { id: 'account' }, 'Открываем кабинет…')); placeAccount(); }
}

$('choose').onclick = () => run(async () => { if (await chooseGame()) tab = 'addons'; });
$('scan').onclick = () => run(async () => { game = await call({ action: 'scan', root: game.root }); });
$('zip').onclick = () => run(() => install(null));
$('diagnose').onclick = () => run(diagnose);
$('properties').onclick = () => run(async () => { await call({ action: 'gameProperties', root: game.root }); });
$('copy').onclick = () => run(copyGame);
$('launch').onclick = () => run(launch);
// Profiles and ElvUI actions already read are read again when their tab is opened.
document.querySelectorAll('#tabs button').forEach(b => { b.onclick = () => {
  tab = b.dataset.tab;
  if (tab === 'weakauras' && profiles) run(loadProfiles);
  else if (tab === 'elvui' && elv) run(loadElv);
  else render();
}; });
addEventListener('resize', () => { if (tab === 'account' && accountShown) placeAccount(); });

if (host) {
  host.addEventListener('message', event => {
    const message = event.data;
    if (message.id && waiting[message.id]) { waiting[message.id](message.response); delete waiting[message.id]; }
    else if (message.updateProgress) progress(message.updateProgress);
    else if (message.updateResult) { tab = 'updates'; update = el('span', null, message.updateResult === 'updated' ? 'Обновление установлено.' : 'Новая версия не запустилась. Восстановлена предыдущая версия.'); render(); }
    else if (message.accountError) { const area = $('account'); if (area) area.textContent = message.accountError; status(message.accountError); }
  });
  fetch('assets/catalog.json').then(r => r.json()).then(data => { catalog = data.packages; render(); }).catch(() => {});
  host.postMessage({ id: 0, request: { action: 'ready' } });
} else status('Страница работает только в окне PlanGames.');
render();
