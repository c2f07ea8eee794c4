// TorviVel – die Oberfläche im Fenster. Kein Framework, nichts von außen.
// Die Nachrichten an den Dienst und ihre Namen stehen oben in 001_TorviVelKern/src/Dienst.cs.
'use strict';

// ======== Rahmen: Nachrichten und Ereignisse ========

const web = window.chrome.webview;
let naechsteId = 1;
const offen = new Map();           // id → { ja, nein } der wartenden Aufrufe
const hoerer = {};                 // Ereignis → Funktionen
let seitenHoerer = [];             // [Ereignis, Funktion] der offenen Seite, beim Seitenwechsel entfernt
let programm = {};                 // programm.info
let zustand = { admin: false, konsole: false, aufruf: null };   // aufruf: letzter Explorer-Aufruf, die Seiten lesen ihn

/// Eine Nachricht an das Fenster oder den Dienst; das Versprechen liefert "d" oder einen Fehler (f.passwort bei fehlendem Passwort).
function rufen(m, p) {
  const id = naechsteId++;
  return new Promise((ja, nein) => {
    offen.set(id, { ja, nein });
    web.postMessage(JSON.stringify({ m, id, p: p || {} }));
  });
}

/// Ein Ereignis abonnieren (seite, aufruf, geraete, fenster, lizenz, fortschritt, ...).
function hoeren(e, f) { (hoerer[e] = hoerer[e] || []).push(f); }
/// Wie hoeren, aber nur solange die Seite offen ist.
function seiteHoeren(e, f) { hoeren(e, f); seitenHoerer.push([e, f]); }

web.addEventListener('message', ereignis => {
  let n;
  try { n = typeof ereignis.data === 'string' ? JSON.parse(ereignis.data) : ereignis.data; } catch { return; }
  if ('e' in n) { (hoerer[n.e] || []).slice().forEach(f => f(n.d)); return; }
  const w = offen.get(n.id);
  if (!w) return;
  offen.delete(n.id);
  if (n.ok) w.ja(n.d);
  else { const f = new Error(n.fehler); f.passwort = !!n.passwort; w.nein(f); }
});

// ======== Rahmen: Bausteine der Seiten ========

/// Ein Element: knoten('button', { text: 'OK', className: 'haupt', onclick: f }, kind, ...).
function knoten(art, eigen, ...kinder) {
  const k = document.createElement(art);
  for (const [s, w] of Object.entries(eigen || {})) {
    if (s.startsWith('on')) k.addEventListener(s.slice(2), w);
    else if (s === 'text') k.textContent = w;
    else if (s in k) k[s] = w;
    else k.setAttribute(s, w);
  }
  for (const c of kinder) if (c != null) k.append(c);
  return k;
}

/// Ein Ergebnis lesbar: Text bleibt Text, null heißt erledigt, sonst JSON.
function alsText(d) {
  if (d == null) return 'Erledigt.';
  return typeof d === 'object' ? knoten('pre', { text: JSON.stringify(d, null, 2) }) : String(d);
}

/// Zeigt in box "Läuft …", dann das Ergebnis (darstellen(d) oder alsText) oder den Fehler; liefert d oder null.
function ergebnis(box, versprechen, darstellen) {
  box.className = 'ergebnis leise';
  box.textContent = 'Läuft …';
  return Promise.resolve(versprechen).then(d => {
    box.className = 'ergebnis';
    box.replaceChildren(darstellen ? darstellen(d) : alsText(d));
    return d;
  }, f => { fehlerZeigen(box, f); return null; });
}

function fehlerZeigen(box, f) {
  box.className = 'ergebnis fehler';
  box.textContent = f && f.message ? f.message : String(f);
}

/// Ein Formular aus Feldbeschreibungen { name, text, art: text|zahl|passwort|schalter|auswahl|farbe|ordner|datei,
/// wert, optionen: [[wert, text]], speichern, filter }. Der Knopf ruft aktion(werte) (ein Versprechen), das
/// Ergebnis steht darunter. Liefert die Eingabefelder nach Namen.
function formular(el, felder, knopf, aktion, darstellen) {
  const form = knoten('form', { className: 'formular' });
  const eingaben = {};
  for (const f of felder) {
    let e;
    if (f.art === 'schalter') e = knoten('input', { type: 'checkbox', checked: !!f.wert });
    else if (f.art === 'auswahl') e = knoten('select', {}, ...f.optionen.map(([w, t]) => knoten('option', { value: w, text: t, selected: w === f.wert })));
    else e = knoten('input', { type: { zahl: 'number', passwort: 'password', farbe: 'color' }[f.art] || 'text', value: f.wert ?? '' });
    eingaben[f.name] = e;
    const zeile = knoten('label', {}, knoten('span', { text: f.text }), e);
    if (f.art === 'ordner' || f.art === 'datei')
      zeile.append(knoten('button', { type: 'button', text: '…', onclick: () =>
        rufen(f.art === 'ordner' ? 'host.ordnerWaehlen' : 'host.dateiWaehlen', { vorschlag: e.value, speichern: !!f.speichern, filter: f.filter || '' })
          .then(w => { if (w) e.value = w; }, () => {}) }));
    form.append(zeile);
  }
  const box = knoten('div');
  form.append(knoten('button', { type: 'submit', className: 'haupt', text: knopf }), box);
  form.addEventListener('submit', ev => {
    ev.preventDefault();
    const werte = {};
    for (const f of felder) {
      const e = eingaben[f.name];
      werte[f.name] = f.art === 'schalter' ? e.checked : f.art === 'zahl' ? Number(e.value) : e.value;
    }
    ergebnis(box, aktion(werte), darstellen);
  });
  el.append(form);
  return eingaben;
}

/// Fortschrittsbalken eines langen Auftrags: Ereignis "fortschritt" mit auftrag = Name der Nachricht; mit Abbrechen.
function balken(el, auftrag) {
  const b = knoten('progress', { max: 100 });
  const t = knoten('span', { className: 'leise' });
  const k = knoten('div', { className: 'balken' }, b, t,
    knoten('button', { type: 'button', text: 'Abbrechen', onclick: () => rufen(auftrag.split('.')[0] + '.abbrechen', { auftrag }) }));
  seiteHoeren('fortschritt', d => {
    if (d.auftrag !== auftrag) return;
    const prozent = d.gesamt > 0 ? Math.floor(d.erledigt * 100 / d.gesamt) : -1;
    if (prozent >= 0) b.value = prozent; else b.removeAttribute('value');
    t.textContent = d.phase + (prozent >= 0 ? ' ' + prozent + ' %' : ' …');
  });
  el.append(k);
  return k;
}

// ======== Rahmen: Fenster, Navigation, Ereignisse ========

const navigation = [
  ['partitionen', 'Partitionen'], ['gesundheit', 'Gesundheit der Platten'],
  ['backups', 'Backups verwalten'], ['backupJetzt', 'Backup jetzt'], ['backupOeffnen', 'Backup öffnen'], ['laufAnzeigen', 'Laufendes Backup'],
  ['dateien', 'Dateien'], ['retten', 'Gelöschte Dateien retten'], ['werkzeuge', 'Werkzeuge'], ['notfall', 'Notfall-Medium'],
  ['lizenz', 'Lizenz'], ['einstellungen', 'Einstellungen'], ['update', 'Nach Updates suchen'], ['hilfe', 'Hilfe'],
];
let offeneSeite = '';

/// Zeigt eine Seite: Überschrift aus der Navigation, darunter seiten[name](el).
function zeigen(name) {
  if (!seiten[name]) name = 'partitionen';
  for (const [e, f] of seitenHoerer) hoerer[e].splice(hoerer[e].indexOf(f), 1);
  seitenHoerer = [];
  offeneSeite = name;
  for (const b of document.querySelectorAll('#navi button')) b.classList.toggle('aktiv', b.dataset.seite === name);
  const el = knoten('div');
  document.getElementById('seite').replaceChildren(knoten('h1', { text: (navigation.find(x => x[0] === name) || [0, name])[1] }), el);
  try { Promise.resolve(seiten[name](el)).catch(f => el.append(knoten('p', { className: 'fehler', text: f.message }))); }
  catch (f) { el.append(knoten('p', { className: 'fehler', text: f.message })); }
}

/// Ein Aufruf aus dem Explorer oder einem zweiten Start { laufwerk, aktion, datei }.
function aufrufZeigen(a) {
  zustand.aufruf = a;
  zeigen(a.aktion && seiten[a.aktion] ? a.aktion : a.datei ? 'backupOeffnen' : 'partitionen');
}

function lizenzZeigen(z) {
  document.getElementById('lizenzText').textContent = z.art === 'lizenziert' || z.art === 'master' ? '' : z.text;
}

function fensterZeigen(d) { document.body.classList.toggle('max', !!d.max); }

hoeren('seite', zeigen);
hoeren('aufruf', aufrufZeigen);
hoeren('fenster', fensterZeigen);
hoeren('lizenz', lizenzZeigen);
hoeren('geraete', () => {});      // Platten angesteckt oder entfernt: die Seiten hören selbst mit seiteHoeren

function rahmenAufbauen() {
  const titel = document.getElementById('titel');
  titel.addEventListener('mousedown', e => { if (e.button === 0 && e.target.tagName !== 'BUTTON') rufen('fenster.ziehen'); });
  titel.addEventListener('dblclick', e => { if (e.target.tagName !== 'BUTTON') rufen('fenster.max').then(fensterZeigen); });
  for (const b of titel.querySelectorAll('button[data-fenster]'))
    b.addEventListener('click', () => rufen('fenster.' + b.dataset.fenster).then(fensterZeigen));
  for (const r of ['l', 'r', 'o', 'u', 'lo', 'ro', 'lu', 'ru'])
    document.body.append(knoten('div', { className: 'rand ' + r, onmousedown: e => { if (e.button === 0) rufen('fenster.groesse', { r }); } }));
  const navi = document.getElementById('navi');
  for (const [name, text] of navigation)
    navi.append(knoten('button', { text, 'data-seite': name, onclick: () => zeigen(name) }));
}

async function starten() {
  rahmenAufbauen();
  const [bereit, info] = await Promise.all([rufen('fenster.bereit'), rufen('programm.info')]);
  programm = info;
  zustand.admin = bereit.admin;
  zustand.konsole = bereit.konsole;
  fensterZeigen(bereit);
  if (bereit.aufruf) aufrufZeigen(bereit.aufruf);
  else if (!offeneSeite) zeigen(bereit.konsole ? 'backups' : 'partitionen');
  rufen('lizenz.zustand').then(lizenzZeigen, () => {});
  requestAnimationFrame(() => rufen('fenster.fertig'));
}

// ======== Seiten: je Bereich ein Block, in fester Reihenfolge ========

const seiten = {

  // ---- Partitionen ----
  partitionen: function (el) {},
  gesundheit: function (el) {},

  // ---- Sicherungen ----
  backups: function (el) {},
  backupJetzt: function (el) {},
  backupOeffnen: function (el) {},
  laufAnzeigen: function (el) {},

  // ---- Dateien ----
  dateien: function (el) {},

  // ---- Retten ----
  retten: function (el) {},

  // ---- Werkzeuge ----
  werkzeuge: function (el) {},

  // ---- Notfall-Medium ----
  notfall: function (el) {
    const mb = b => Math.round(b / 1048576) + ' MB';
    const pruefung = knoten('div', { className: 'karte' });
    el.append(knoten('p', { className: 'leise', text: 'Das Notfall-Medium ist die Windows-Wiederherstellungsumgebung dieses PCs mit TorviVel als Oberfläche: '
      + 'der PC startet davon auch dann, wenn Windows nicht mehr startet. Erstellen braucht nach der Testzeit eine Lizenz.' }), pruefung);
    ergebnis(pruefung, rufen('notfall.pruefen'), i => knoten('p', { className: i.fehler ? 'fehler' : 'gut', text: (i.fehler || 'Windows RE gefunden (' + mb(i.groesse) + ').')
      + ' Startdateien für BIOS: ' + (i.bios ? 'ja' : 'nein') + ', für UEFI: ' + (i.uefi ? 'ja' : 'nein') + '.' }));
    const fertig = d => 'Fertig: ' + (d.datei || 'Laufwerk ' + d.laufwerk + ':') + ', ' + mb(d.groesse) + '.' + (d.warnung ? ' ' + d.warnung : '');

    el.append(knoten('h2', { text: 'ISO-Datei' }));
    formular(el, [{ name: 'ziel', text: 'Zieldatei', art: 'datei', speichern: true, filter: 'ISO-Datei|*.iso', wert: 'TorviVel-Notfall.iso' }],
      'ISO erstellen', w => rufen('notfall.iso', w), fertig);
    balken(el, 'notfall.iso');

    const sticks = knoten('div');
    el.append(knoten('h2', { text: 'USB-Stick' }), knoten('p', { className: 'leise', text: 'Der Stick wird dabei ganz gelöscht; er braucht mindestens 2 GB.' }), sticks);
    rufen('notfall.sticks').then(liste => {
      if (!liste.length) { sticks.append(knoten('p', { text: 'Kein USB-Stick angesteckt.' })); return; }
      formular(sticks, [{ name: 'platte', text: 'Stick', art: 'auswahl', wert: String(liste[0].nr),
        optionen: liste.map(s => [String(s.nr), 'Platte ' + s.nr + ': ' + (s.name || s.modell) + ', ' + (s.groesse / 1e9).toFixed(1) + ' GB']) }],
        'Auf den Stick schreiben', w => rufen('notfall.usb', { platte: Number(w.platte) }), fertig);
      balken(sticks, 'notfall.usb');
    }, f => fehlerZeigen(sticks, f));

    const eintrag = knoten('div', { className: 'karte' });
    const eintragZeigen = () => ergebnis(eintrag, rufen('notfall.startEintragStatus'), s => (s.eingerichtet
      ? 'Eingerichtet auf Laufwerk ' + s.laufwerk + ': seit ' + s.erstellt + '.' : 'Nicht eingerichtet.') + ' Der PC startet mit ' + (s.uefi ? 'UEFI.' : 'BIOS.'));
    el.append(knoten('h2', { text: 'Rettung beim PC-Start' }), knoten('p', { className: 'leise', text: 'Legt das Rettungssystem auf ein eingebautes NTFS-Laufwerk '
      + '(mindestens 3 GB frei, ohne BitLocker) und nimmt „TorviVel Rettung“ in die Startauswahl auf.' }), eintrag);
    eintragZeigen();
    formular(el, [{ name: 'laufwerk', text: 'Laufwerk', art: 'text', wert: 'C' }], 'Einrichten',
      w => rufen('notfall.startEintragErstellen', w).then(d => { eintragZeigen(); return d; }), d => 'Eingerichtet auf Laufwerk ' + d.laufwerk + ':, ' + mb(d.groesse) + '.');
    balken(el, 'notfall.startEintragErstellen');
    const box = knoten('div');
    el.append(knoten('p', {}, knoten('button', { text: 'Eintrag entfernen', onclick: () => ergebnis(box,
      rufen('notfall.startEintragEntfernen').then(d => { eintragZeigen(); return d; }), d => d.entfernt ? 'Entfernt.' : 'Es war kein Eintrag eingerichtet.') })), box);
  },

  // ---- Lizenz ----
  lizenz: function (el) {
    const stand = knoten('div', { className: 'karte' });
    const standZeigen = z => stand.replaceChildren(knoten('div', {},
      knoten('p', { className: z.darf ? 'gut' : 'fehler', text: z.text }),
      z.token ? knoten('p', { text: 'Token: ' + z.token }) : null,
      z.abgelehnt ? knoten('p', { className: 'fehler', text: 'Abgelehnt: ' + z.abgelehnt }) : null,
      knoten('p', { className: 'leise', text: 'Rechner-ID: ' + z.rechner })));
    el.append(stand, knoten('p', { className: 'leise', text: 'Nach der Testzeit bleiben Wiederherstellen, Anzeigen, Partitionen und Werkzeuge frei. '
      + 'Sichern, Abgleichen, Partitionen und Platten kopieren, Windows umziehen, Dateien retten und das Notfall-Medium brauchen eine Lizenz.' }));
    rufen('lizenz.zustand').then(standZeigen, f => fehlerZeigen(stand, f));
    seiteHoeren('lizenz', standZeigen);
    formular(el, [{ name: 'token', text: 'Token', art: 'text' }], 'Freischalten', w => rufen('lizenz.aktivieren', w), z => z.text);
    const box = knoten('div');
    el.append(knoten('p', {},
      knoten('button', { text: 'Token entfernen', onclick: () => ergebnis(box, rufen('lizenz.entfernen'), () => 'Der Token ist entfernt.') }),
      knoten('button', { text: 'Jetzt kaufen', onclick: () => rufen('host.oeffnen', { ziel: programm.shop }) })), box);
  },

  // ---- Programm: Einstellungen, Update, Hilfe ----
  einstellungen: async function (el) {
    const [e, autostart] = await Promise.all([rufen('einstellungen.alle'), rufen('host.autostartAn')]);
    const schalter = (name, vorgabe) => typeof e[name] === 'boolean' ? e[name] : vorgabe;
    formular(el, [
      { name: 'sprache', text: 'Sprache (Explorer, Notfall-Medium)', art: 'auswahl', wert: e.sprache || 'de', optionen: [['de', 'Deutsch'], ['en', 'English']] },
      { name: 'autostart', text: 'Mit Windows starten', art: 'schalter', wert: autostart },
      { name: 'fensterBeimStart', text: 'Beim Windows-Start das Fenster zeigen', art: 'schalter', wert: schalter('fensterBeimStart', false) },
      { name: 'imHintergrund', text: 'Schließen (×) läuft im Infobereich weiter', art: 'schalter', wert: schalter('imHintergrund', true) },
      { name: 'kontextmenue', text: 'Eintrag im Explorer-Kontextmenü', art: 'schalter', wert: schalter('kontextmenue', true) },
      { name: 'akzent', text: 'Akzentfarbe', art: 'farbe', wert: e.akzentFarbe || '#18c8ff' },
    ], 'Speichern', async w => {
      await rufen('einstellungen.setzen', { name: 'sprache', wert: w.sprache });
      await rufen('fenster.sprache', { s: w.sprache });
      await rufen('host.autostart', { an: w.autostart });
      await rufen('einstellungen.setzen', { name: 'fensterBeimStart', wert: w.fensterBeimStart });
      await rufen('einstellungen.setzen', { name: 'imHintergrund', wert: w.imHintergrund });
      await rufen('host.kontextmenue', { an: w.kontextmenue });
      await rufen('fenster.farbe', { akzent: w.akzent, hg: e.hgFarbe || '#070d16' });
      document.documentElement.style.setProperty('--akzent', w.akzent);
      return 'Gespeichert.';
    });
  },

  update: function (el) {
    const box = knoten('div');
    const suchen = () => ergebnis(box, rufen('lizenz.update'), u => u.neuer
      ? knoten('div', {}, knoten('p', { className: 'gut', text: 'Version ' + u.version + ' ist da.' }),
          u.hinweis ? knoten('p', { text: u.hinweis }) : null,
          u.download ? knoten('button', { className: 'haupt', text: 'Herunterladen', onclick: () => rufen('host.oeffnen', { ziel: u.download }) }) : null)
      : 'TorviVel ist aktuell (Version ' + u.aktuell + ').');
    el.append(knoten('p', { text: 'Installiert: Version ' + programm.version }),
      knoten('button', { className: 'haupt', text: 'Nach Updates suchen', onclick: suchen }), box);
    suchen();
  },

  hilfe: function (el) {
    el.append(
      knoten('p', { text: programm.name + ' ' + programm.version + ' – Partitionen, Backups und Rettung für Windows.' }),
      knoten('p', { text: 'Links wählst du den Bereich: Partitionen anlegen, ändern und kopieren; Backups planen, öffnen und wiederherstellen; '
        + 'Dateien verwalten; gelöschte Dateien retten; Werkzeuge für Sektoren, Oberfläche und Geschwindigkeit; ein Notfall-Medium, das ohne Windows startet.' }),
      knoten('p', { text: 'Lange Vorgänge zeigen ihren Fortschritt und lassen sich abbrechen. Mit × läuft TorviVel im Infobereich weiter (siehe Einstellungen).' }),
      knoten('h2', { text: 'Was ist neu' }),
      knoten('div', { className: 'karte' }, knoten('pre', { text: programm.neu })));
  },

};

starten();
