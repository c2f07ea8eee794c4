// TorviVel – die Oberfläche im Fenster. Kein Framework, nichts von außen.
// Die Nachrichten an den Dienst und ihre Namen stehen oben in TorviVelKern/src/Dienst.cs.
'use strict';

// ======== Rahmen: Nachrichten und Ereignisse ========

const web = window.chrome.webview;
let naechsteId = 1;
const offen = new Map();           // id → { ja, nein } der wartenden Aufrufe
const hoerer = {};                 // Ereignis → Funktionen
let seitenHoerer = [];             // [Ereignis, Funktion] der offenen Seite, beim Seitenwechsel entfernt
let programm = {};                 // programm.info
let zustand = { admin: false, konsole: false, aufruf: null };   // aufruf: letzter Explorer-Aufruf, die Seiten lesen ihn
let startDaten = null;             // Versprechen auf fenster.bereit und programm.info; "seite" wartet darauf
const lange = new Set();           // Aufträge, die Fortschritt gemeldet haben und noch laufen
let langEnde = false;              // eben kam die Antwort eines langen Auftrags: ergebnis meldet sie am Symbol

/// Eine Nachricht an das Fenster oder den Dienst; das Versprechen liefert "d" oder einen Fehler (f.passwort bei fehlendem Passwort).
function rufen(m, p) {
  const id = naechsteId++;
  return new Promise((ja, nein) => {
    offen.set(id, { ja, nein, m });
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
  if (lange.delete(w.m)) { langEnde = true; setTimeout(() => { langEnde = false; }); }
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
    amSymbol(box, true);
    return d;
  }, f => { fehlerZeigen(box, f); amSymbol(box, false); return null; });
}

/// Ist eben ein langer Auftrag zu Ende gegangen, steht sein Ergebnis auch als Sprechblase am Symbol (wenn das Fenster nicht vorn ist).
function amSymbol(box, ok) {
  if (!langEnde) return;
  langEnde = false;
  rufen('fenster.meldung', { text: box.innerText, ok });
}

/// Bytes lesbar: 1.5 GB, 300.0 MB, 12.0 KB.
function groesse(b) {
  return b >= 1 << 30 ? (b / (1 << 30)).toFixed(1) + ' GB' : b >= 1 << 20 ? (b / (1 << 20)).toFixed(1) + ' MB' : b >= 1024 ? (b / 1024).toFixed(1) + ' KB' : b + ' Bytes';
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
    knoten('button', { type: 'button', text: 'Abbrechen', onclick: () => rufen(auftrag.split('.')[0] + '.abbrechen', { auftrag }) }),
    auftrag === 'sicherungen.ausfuehren' ? knoten('button', { type: 'button', text: 'Im Hintergrund weiter', onclick: () => rufen('fenster.hintergrund') }) : null);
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
  zustand.aufruf = null;          // die Seite hat ihn beim Aufbau gelesen; ein Aufruf gilt einmal
}

function lizenzZeigen(z) {
  document.getElementById('lizenzText').textContent = z.art === 'lizenziert' || z.art === 'master' ? '' : z.text;
}

function fensterZeigen(d) { document.body.classList.toggle('max', !!d.max); }

/// Die gemerkten Farben auf der Seite und am Fenster (Hintergrund, Menü am Symbol).
function farbenSetzen(akzent, hg) {
  document.documentElement.style.setProperty('--akzent', akzent);
  document.documentElement.style.setProperty('--hg', hg);
  return rufen('fenster.farbe', { akzent, hg });
}

hoeren('seite', name => startDaten.then(() => zeigen(name)));
hoeren('aufruf', aufrufZeigen);
hoeren('fenster', fensterZeigen);
hoeren('lizenz', lizenzZeigen);
hoeren('fortschritt', d => lange.add(d.auftrag));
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
  navi.append(knoten('button', { text: 'TorviVel beenden', onclick: () => rufen('fenster.beenden') }));   // fragt, solange ein Backup läuft
}

async function starten() {
  rahmenAufbauen();
  startDaten = Promise.all([rufen('fenster.bereit'), rufen('programm.info')]);
  const [bereit, info] = await startDaten;
  programm = info;
  zustand.admin = bereit.admin;
  zustand.konsole = bereit.konsole;
  if (bereit.konsole) { document.body.classList.add('konsole'); document.title = document.getElementById('name').textContent = 'LANVEDOR Backup'; }
  fensterZeigen(bereit);
  if (bereit.aufruf) aufrufZeigen(bereit.aufruf);
  else if (!offeneSeite) zeigen(bereit.konsole ? 'backups' : 'partitionen');
  rufen('lizenz.zustand').then(lizenzZeigen, () => {});
  rufen('einstellungen.alle').then(e => { if (e.akzentFarbe) farbenSetzen(e.akzentFarbe, e.hgFarbe || '#070d16'); }, () => {});
  requestAnimationFrame(() => rufen('fenster.fertig'));
}

// ======== Seiten: je Bereich ein Block, in fester Reihenfolge ========

const seiten = {

  // ---- Partitionen ----
  partitionen: function (el) {
    const MB = 1048576;
    const karte = knoten('div'), auswahl = knoten('div'), listeEl = knoten('div'), lauf = knoten('div');
    const liste = [];                 // die Vorgänge in der Warteschlange, je { v: Vorgang, zustand, text }
    let daten = { platten: [], freieBuchstaben: [], offen: [] }, gewaehlt = null, laufend = [];
    const aufruf = zustand.aufruf;    // aus dem Explorer auf einem Laufwerk: dessen Partition wählen

    // Felder, wie die Vorgänge sie lesen. mb: in MB eingegeben, in Bytes gesendet; zahl: als Zahl gesendet.
    const fsListe = ['NTFS', 'FAT32', 'exFAT', 'ReFS', 'FAT', 'Ext2', 'Ext3', 'Ext4', 'Linux-Swap'];
    const F = {
      fs: (ohne) => ({ name: 'fs', text: 'Dateisystem', art: 'auswahl', wert: ohne ? '' : 'NTFS', optionen: (ohne ? [['', '(keines)']] : []).concat(fsListe.map(f => [f, f])) }),
      name: (w) => ({ name: 'name', text: 'Bezeichnung', art: 'text', wert: w || '' }),
      cluster: { name: 'cluster', text: 'Clustergröße', art: 'auswahl', zahl: true, wert: '0', optionen: [['0', 'Standard']].concat([512, 1024, 2048, 4096, 8192, 16384, 32768, 65536].map(c => [String(c), c >= 1024 ? c / 1024 + ' KB' : c + ' Bytes'])) },
      voll: { name: 'voll', text: 'Vollständig formatieren', art: 'schalter' },
      buchstabe: (name, text) => ({ name, text: text || 'Laufwerksbuchstabe', art: 'auswahl', wert: '', optionen: [['', '(keiner)']].concat(daten.freieBuchstaben.map(b => [b, b + ':'])) }),
      verfahren: { name: 'verfahren', text: 'Verfahren', art: 'auswahl', wert: 'nullen', optionen: [['nullen', 'Nullen (1 Durchgang)'], ['einsen', 'Einsen'], ['zufall', 'Zufall'], ['dod', 'DoD 5220.22-M (3 Durchgänge)'], ['gutmann', 'Gutmann (35 Durchgänge)']] },
      stil: (leer) => ({ name: 'stil', text: 'Partitionsstil', art: 'auswahl', wert: 'GPT', optionen: [['GPT', 'GPT'], ['MBR', 'MBR']].concat(leer ? [['', 'nicht initialisieren']] : []) }),
      an: (text, wert) => ({ name: 'an', text, art: 'schalter', wert }),
      ziel: (selbst) => ({ name: 'ziel', text: 'Zielplatte', art: 'auswahl', zahl: true, wert: '', optionen: daten.platten.filter(p => selbst || p.nr !== gewaehlt.platte.nr).map(p => [String(p.nr), 'Platte ' + p.nr + ': ' + (p.name || p.modell || '') + ', ' + groesse(p.groesse)]) }),
    };
    // Je Vorgang: wofür (platte, teil, frei, dyn), ob er passt, seine Felder und was die Auswahl festlegt.
    const arten = [
      { art: 'formatieren', text: 'Formatieren', fuer: 'teil', felder: t => [F.fs(), F.name(t.name), F.cluster, F.voll], fest: t => ({ offset: t.offset, groesse: t.groesse }) },
      { art: 'loeschen', text: 'Löschen', fuer: 'teil', fest: t => ({ offset: t.offset }) },
      { art: 'sicherLoeschen', text: 'Sicher löschen (überschreiben)', fuer: 'teil', felder: () => [F.verfahren], fest: t => ({ offset: t.offset }) },
      { art: 'buchstabe', text: 'Laufwerksbuchstabe', fuer: 'teil', felder: () => [F.buchstabe('neu', 'Neuer Buchstabe')], fest: t => ({ offset: t.offset }) },
      { art: 'bezeichnung', text: 'Bezeichnung', fuer: 'teil', felder: t => [F.name(t.name)], fest: t => ({ offset: t.offset }) },
      { art: 'groesse', text: 'Größe ändern', fuer: 'teil', grenzen: true, felder: t => [{ name: 'neu', text: 'Neue Größe (MB)', art: 'zahl', mb: true, wert: Math.floor(t.groesse / MB) }], fest: t => ({ offset: t.offset }) },
      { art: 'verschieben', text: 'Verschieben', fuer: 'teil', felder: t => [{ name: 'neuOffset', text: 'Neuer Start (MB)', art: 'zahl', mb: true, wert: t.offset / MB }], fest: t => ({ offset: t.offset }) },
      { art: 'kopieren', text: 'Kopieren (Lizenz)', fuer: 'teil', felder: () => [F.ziel(true), { name: 'zielOffset', text: 'Start am Ziel (MB)', art: 'zahl', mb: true, wert: 1 }, { name: 'neueSerie', text: 'Neue Seriennummer', art: 'schalter', wert: true }, F.buchstabe('buchstabe')], fest: t => ({ offset: t.offset }) },
      { art: 'typ', text: 'Typ-ID', fuer: 'teil', felder: t => [{ name: 'typ', text: 'GUID oder MBR-Typ (hex)', art: 'text', wert: t.gptTyp || (t.mbrTyp || 0).toString(16) }], fest: t => ({ offset: t.offset }) },
      { art: 'aktiv', text: 'Aktiv', fuer: 'teil', wann: (t, p) => p.stil === 'MBR', felder: t => [F.an('Aktiv', !t.aktiv)], fest: t => ({ offset: t.offset }) },
      { art: 'versteckt', text: 'Versteckt', fuer: 'teil', felder: t => [F.an('Versteckt', !t.versteckt)], fest: t => ({ offset: t.offset }) },
      { art: 'zusammenfuehren', text: 'Zusammenführen', fuer: 'teil', wann: t => !!t.buchstabe,
        felder: (t, p) => [{ name: 'offsetB', text: 'Zweite Partition (wird gelöscht)', art: 'auswahl', zahl: true, wert: '', optionen: p.partitionen.filter(x => x.buchstabe && x !== t).map(x => [String(x.offset), x.buchstabe + ': ' + (x.name || '') + ' ' + groesse(x.groesse)]) },
          { name: 'ordner', text: 'Ordner für ihre Dateien', art: 'text', wert: 'Zusammengefuehrt' }],
        fest: (t, p, w) => ({ offset: t.offset, buchstabeA: t.buchstabe, buchstabeB: (p.partitionen.find(x => x.offset === w.offsetB) || {}).buchstabe }) },
      { art: 'primaerLogisch', text: 'In primär / logisch umwandeln', fuer: 'teil', wann: (t, p) => p.stil === 'MBR', fest: t => ({ offset: t.offset, logisch: !t.logisch }) },
      { art: 'seriennummer', text: 'Seriennummer', fuer: 'teil', felder: () => [{ name: 'neu', text: 'Neue Seriennummer (hex)', art: 'text', wert: '' }], fest: t => ({ offset: t.offset }) },
      { art: 'fsWechsel', text: 'Dateisystem wechseln (Daten bleiben)', fuer: 'teil', wann: t => !!t.buchstabe,
        felder: () => [F.fs(), F.cluster, { name: 'zwischen', text: 'Ordner für die Zwischenkopie', art: 'ordner', wert: '' }], fest: t => ({ offset: t.offset, buchstabe: t.buchstabe, groesse: t.groesse }) },
      { art: 'nachNtfs', text: 'Nach NTFS umwandeln', fuer: 'teil', wann: t => !!t.buchstabe && /^FAT/.test(t.dateisystem || ''), fest: t => ({ buchstabe: t.buchstabe }) },
      { art: 'erstellen', text: 'Partition erstellen', fuer: 'frei', felder: (f, p) => [{ name: 'groesse', text: 'Größe (MB)', art: 'zahl', mb: true, wert: Math.floor(f.groesse / MB) },
          { name: 'max', text: 'Den ganzen Bereich nutzen', art: 'schalter' }, F.fs(true), F.name(), F.cluster, F.buchstabe('buchstabe')].concat(p.stil === 'MBR'
          ? [{ name: 'logisch', text: 'Logisches Laufwerk', art: 'schalter' }, { name: 'aktiv', text: 'Aktiv', art: 'schalter' }] : [], [F.voll]),
        fest: (f, p) => ({ offset: f.offset, stil: p.stil }) },
      { art: 'dynErstellen', text: 'Dynamisches Volume erstellen', fuer: 'frei', wann: (f, p) => p.dynamisch,
        felder: f => [{ name: 'groesse', text: 'Größe (MB)', art: 'zahl', mb: true, wert: Math.floor(f.groesse / MB) }, F.buchstabe('buchstabe'), F.fs(true), F.name(), F.cluster] },
      { art: 'dynLoeschen', text: 'Volume löschen', fuer: 'dyn', fest: t => ({ volPfad: t.volPfad }) },
      { art: 'dynSicherLoeschen', text: 'Volume sicher löschen', fuer: 'dyn', felder: () => [F.verfahren], fest: t => ({ volPfad: t.volPfad }) },
      { art: 'dynBuchstabe', text: 'Laufwerksbuchstabe', fuer: 'dyn', felder: () => [F.buchstabe('neu', 'Neuer Buchstabe')], fest: t => ({ volPfad: t.volPfad, alt: t.buchstabe || '' }) },
      { art: 'dynFormatieren', text: 'Formatieren', fuer: 'dyn', felder: t => [F.fs(), F.name(t.name), F.cluster], fest: t => ({ volPfad: t.volPfad }) },
      { art: 'dynName', text: 'Bezeichnung', fuer: 'dyn', felder: t => [F.name(t.name)], fest: t => ({ volPfad: t.volPfad }) },
      { art: 'dynGroesse', text: 'Größe ändern', fuer: 'dyn', felder: t => [{ name: 'neu', text: 'Neue Größe (MB)', art: 'zahl', mb: true, wert: Math.floor(t.groesse / MB) }], fest: t => ({ volPfad: t.volPfad, alt: t.groesse }) },
      { art: 'bereinigen', text: 'Bereinigen (alles löschen)', fuer: 'platte', felder: () => [F.stil(true)] },
      { art: 'initialisieren', text: 'Initialisieren', fuer: 'platte', wann: p => p.stil === 'RAW', felder: () => [F.stil()] },
      { art: 'umwandeln', text: 'MBR / GPT umwandeln', fuer: 'platte', felder: p => [F.stil(), { name: 'daten', text: 'Daten behalten', art: 'schalter', wert: true }], fest: p => ({ system: !!p.system }) },
      { art: 'offline', text: 'Offline', fuer: 'platte', felder: p => [F.an('Offline', !p.offline)] },
      { art: 'schreibschutz', text: 'Schreibschutz', fuer: 'platte', felder: p => [F.an('Schreibgeschützt', !p.schreibgeschuetzt)] },
      { art: 'sicherLeeren', text: 'Ganze Platte überschreiben', fuer: 'platte', felder: () => [F.verfahren] },
      { art: 'platteKopieren', text: 'Platte klonen / Windows umziehen (Lizenz)', fuer: 'platte',
        felder: () => [F.ziel(), { name: 'nur', text: 'Nur die Partitionen Nr. (leer: alle)', art: 'text', wert: '' }, { name: 'anpassen', text: 'An das Ziel anpassen', art: 'schalter', wert: true },
          { name: 'vergroessern', text: 'Letzte Partition vergrößern', art: 'schalter' }, { name: 'kennungenBehalten', text: 'Kennungen behalten', art: 'schalter' }],
        fest: (p, _, w) => ({ nur: w.nur.trim() ? w.nur.split(/[ ,;]+/).map(n => (p.partitionen.find(x => String(x.nr) === n) || {}).offset) : null }) },
      { art: 'mbrNeu', text: 'MBR neu aufbauen', fuer: 'platte' },
      { art: 'nachDynamisch', text: 'In dynamisch umwandeln', fuer: 'platte', wann: p => !p.dynamisch },
      { art: 'nachBasis', text: 'In Basisplatte umwandeln', fuer: 'platte', wann: p => p.dynamisch },
    ];

    function beschreiben(v) {
      const p = gewaehlt.platte, t = gewaehlt.teil, f = gewaehlt.frei;
      return (arten.find(a => a.art === v.art) || { text: v.art }).text + ' – Platte ' + p.nr
        + (t ? ', ' + (t.buchstabe ? t.buchstabe + ': ' : '') + groesse(t.groesse) : f ? ', freier Bereich ' + groesse(f.groesse) : '');
    }

    // Prüft den Vorgang mit dem Skript, wie Windows es bekäme, und stellt ihn dann in die Liste.
    function einreihen(v, text) {
      v.text = text;
      return rufen('vorgaenge.pruefen', v).then(() => { liste.push({ v, zustand: 'wartet', text }); listeZeigen(); return 'In der Liste.'; });
    }

    function listeZeigen() {
      listeEl.replaceChildren(knoten('h2', { text: 'Vorgänge' }), ...(liste.length ? liste.map((e, i) => knoten('div', { className: 'karte' },
        knoten('span', { className: e.zustand === 'fehler' ? 'fehler' : e.zustand === 'ok' ? 'gut' : '', text: (i + 1) + '. ' + e.text + ' – ' + e.zustand + (e.meldung ? ': ' + e.meldung : '') }),
        e.zustand === 'laeuft' ? null : knoten('button', { text: 'Entfernen', onclick: () => { liste.splice(i, 1); listeZeigen(); } })))
        : [knoten('p', { className: 'leise', text: 'Noch keine Vorgänge. Wähle oben eine Platte, eine Partition oder einen freien Bereich.' })]));
      if (liste.length) listeEl.append(knoten('button', { className: 'haupt', text: 'Ausführen', onclick: ausfuehren }));
    }

    function ausfuehren() {
      laufend = liste.filter(e => e.zustand !== 'ok');
      laufend.forEach(e => { e.zustand = 'wartet'; e.meldung = ''; });
      listeZeigen();
      // Ein Fehler außerhalb eines Vorgangs (etwa Windows nicht erreichbar) kommt nur mit der Antwort.
      const antwort = rufen('vorgaenge.ausfuehren', { liste: laufend.map(e => e.v) }).catch(f => {
        laufend.filter(e => e.zustand === 'laeuft').forEach(e => { e.zustand = 'fehler'; e.meldung = f.message; });
        throw f;
      });
      ergebnis(lauf, antwort, d => 'Alle ' + d.erledigt + ' Vorgänge erledigt.')
        .then(() => { for (let i = liste.length - 1; i >= 0; i--) if (liste[i].zustand === 'ok') liste.splice(i, 1); listeZeigen(); laden(); });
    }

    // Der Stand jedes Vorgangs kommt mit dem Fortschritt (extra.i zählt in der gesendeten Liste).
    seiteHoeren('fortschritt', d => {
      const e = d.auftrag === 'vorgaenge.ausfuehren' && d.extra && laufend[d.extra.i];
      if (!e) return;
      e.zustand = d.extra.zustand;
      e.meldung = d.extra.fehler || d.extra.warnung || d.extra.hinweis || '';
      listeZeigen();
    });

    // Die Formulare der Vorgänge, die zur Auswahl passen.
    function auswahlZeigen() {
      auswahl.replaceChildren();
      if (!gewaehlt) return;
      const p = gewaehlt.platte, t = gewaehlt.teil, f = gewaehlt.frei;
      const fuer = f ? 'frei' : t ? (t.dynamisch ? 'dyn' : 'teil') : 'platte', ding = f || t || p;
      auswahl.append(knoten('h2', { text: t ? 'Partition ' + (t.buchstabe ? t.buchstabe + ': ' : '') + (t.name || '') + ' (' + (t.dateisystem || t.art || '') + ', ' + groesse(t.groesse) + ')'
        : f ? 'Freier Bereich, ' + groesse(f.groesse) + ' ab ' + groesse(f.offset) : 'Platte ' + p.nr + ': ' + (p.name || p.modell || '') }));
      for (const a of arten.filter(a => a.fuer === fuer && (!a.wann || a.wann(ding, p)))) {
        const box = knoten('details', {}, knoten('summary', { text: a.text }));
        auswahl.append(box);
        if (a.grenzen) rufen('vorgaenge.grenzen', { p: p.nr, offset: t.offset }).then(g => box.append(knoten('p', { className: 'leise', text: 'Möglich: ' + groesse(g.min) + ' bis ' + groesse(g.max) })),
          e => box.append(knoten('p', { className: 'leise', text: 'Grenzen: ' + e.message })));
        const felder = a.felder ? a.felder(ding, p) : [];
        formular(box, felder, 'In die Liste', w => {
          for (const x of felder) if (x.mb) w[x.name] = Math.round(w[x.name] * MB); else if (x.zahl) w[x.name] = Number(w[x.name]);
          const v = Object.assign({ art: a.art, p: p.nr }, w, a.fest ? a.fest(ding, p, w) : {});
          if (['formatieren', 'erstellen', 'loeschen'].includes(a.art) && p.bus === 'USB') v.usb = true;
          return einreihen(v, beschreiben(v));
        });
      }
      if (t && t.buchstabe && !t.dynamisch) {
        const box = knoten('details', {}, knoten('summary', { text: 'Prüfen und optimieren' }));
        formular(box, [{ name: 'reparieren', text: 'Fehler reparieren', art: 'schalter' }], 'Prüfen', w => rufen('vorgaenge.laufwerkPruefen', { buchstabe: t.buchstabe, reparieren: w.reparieren }), d => d.ergebnis);
        formular(box, [], 'Optimieren', () => rufen('vorgaenge.optimieren', { buchstabe: t.buchstabe }));
        auswahl.append(box);
      }
      if (!t && !f) {
        const box = knoten('details', {}, knoten('summary', { text: 'Verlorene Partitionen suchen' }));
        const funde = knoten('div');
        formular(box, [{ name: 'gruendlich', text: 'Gründlich (jeder Sektor)', art: 'schalter' }], 'Suchen',
          w => rufen('platten.suchen', { p: p.nr, sektor: p.sektorLogisch || 512, gruendlich: w.gruendlich }).then(l => { fundeZeigen(funde, l); return l.length + ' gefunden.'; }));
        balken(box, 'platten.suchen');
        box.append(funde);
        auswahl.append(box);
        if (daten.offen.length) {
          const box2 = knoten('details', { open: true }, knoten('summary', { text: 'Unterbrochenes Verschieben fortsetzen' }));
          formular(box2, [], 'Fortsetzen', () => rufen('vorgaenge.fortsetzen', { p: p.nr }).then(d => { laden(); return d; }));
          balken(box2, 'vorgaenge.fortsetzen');
          auswahl.append(box2);
        }
      }
    }

    function fundeZeigen(el2, l) {
      el2.replaceChildren(...l.map(x => {
        const k = knoten('div', { className: 'karte' }, knoten('p', { text: x.fs + ' ' + (x.name || '') + ', ' + groesse(x.groesse) + ' ab ' + groesse(x.offset) + (x.ausKopie ? ' (aus der Sicherungskopie des Startsektors)' : '') }));
        formular(k, [F.buchstabe('buchstabe')], 'Wiederherstellen in die Liste',
          w => einreihen(Object.assign({ art: 'wiederherstellen', p: gewaehlt.platte.nr, offset: x.offset, groesse: x.groesse }, w), 'Wiederherstellen – Platte ' + gewaehlt.platte.nr + ', ' + x.fs + ' ab ' + groesse(x.offset)));
        return k;
      }));
    }

    // Die Karte: je Platte ihre Partitionen und freien Bereiche in Reihenfolge, jedes wählbar.
    function karteZeigen() {
      karte.replaceChildren(...daten.platten.map(p => {
        const stuecke = (p.partitionen || []).filter(t => !t.erweitert).map(t => ({ t, offset: t.offset })).concat((p.frei || []).map(f => ({ f, offset: f.offset }))).sort((a, b) => a.offset - b.offset);
        return knoten('div', { className: 'karte' },
          knoten('button', { className: gewaehlt && gewaehlt.platte === p && !gewaehlt.teil && !gewaehlt.frei ? 'haupt' : '', onclick: () => waehlen({ platte: p }),
            text: 'Platte ' + p.nr + ': ' + (p.name || p.modell || '') + ' – ' + groesse(p.groesse) + ', ' + p.stil + (p.bus ? ', ' + p.bus : '') + (p.system ? ', Windows' : '') + (p.dynamisch ? ', dynamisch' : '') }),
          knoten('div', { className: 'teile' }, ...stuecke.map(s => knoten('button', {
            className: gewaehlt && (gewaehlt.teil === s.t && s.t || gewaehlt.frei === s.f && s.f) ? 'haupt' : s.f ? 'leise' : '',
            style: 'flex-grow:' + Math.max(1, Math.round(100 * (s.t || s.f).groesse / p.groesse)),
            onclick: () => waehlen({ platte: p, teil: s.t, frei: s.f }),
            text: s.f ? 'frei ' + groesse(s.f.groesse) : (s.t.buchstabe ? s.t.buchstabe + ': ' : '') + (s.t.name || '') + ' ' + (s.t.dateisystem || s.t.art || '') + ' ' + groesse(s.t.groesse) + (s.t.logisch ? ' (logisch)' : '') }))));
      }), ...(daten.offen.length ? [knoten('p', { className: 'fehler', text: daten.offen.length + ' unterbrochenes Verschieben: die Platte wählen und fortsetzen.' })] : []),
        ...(daten.fehler || []).map(x => knoten('p', { className: 'fehler', text: x })));
    }

    function waehlen(w) { gewaehlt = w; karteZeigen(); auswahlZeigen(); }

    function laden() {
      return rufen('platten.lesen').then(d => {
        daten = Object.assign({ platten: [], freieBuchstaben: [], offen: [] }, d);
        gewaehlt = null;
        karteZeigen(); auswahlZeigen();
      }, f => fehlerZeigen(karte, f));
    }

    el.append(knoten('button', { text: 'Neu einlesen', onclick: laden }), karte, auswahl, listeEl);
    balken(el, 'vorgaenge.ausfuehren');
    el.append(lauf);
    const vhd = knoten('details', {}, knoten('summary', { text: 'Virtuelle Festplatte (VHD)' }));
    formular(vhd, [{ name: 'pfad', text: 'Datei', art: 'datei', speichern: true, filter: 'Virtuelle Festplatte|*.vhdx;*.vhd', wert: '' }, { name: 'mb', text: 'Größe (MB)', art: 'zahl', wert: 1024 },
      { name: 'fest', text: 'Feste Größe', art: 'schalter' }], 'Erstellen und anhängen', w => rufen('vorgaenge.vhdErstellen', w).then(d => { laden(); return d; }));
    formular(vhd, [{ name: 'pfad', text: 'Datei', art: 'datei', filter: 'Virtuelle Festplatte|*.vhdx;*.vhd', wert: '' }], 'Anhängen', w => rufen('vorgaenge.vhdAnhaengen', w).then(d => { laden(); return d; }));
    formular(vhd, [{ name: 'pfad', text: 'Datei', art: 'datei', filter: 'Virtuelle Festplatte|*.vhdx;*.vhd', wert: '' }], 'Trennen', w => rufen('vorgaenge.vhdTrennen', w).then(d => { laden(); return d; }));
    el.append(vhd);
    seiteHoeren('geraete', laden);
    listeZeigen();
    return laden().then(() => {
      const b = aufruf && aufruf.laufwerk ? aufruf.laufwerk[0].toUpperCase() : '';
      for (const p of b ? daten.platten : []) for (const t of p.partitionen || []) if (t.buchstabe === b) waehlen({ platte: p, teil: t });
    });
  },
  gesundheit: async function (el) {
    const platten = await rufen('werkzeuge.gesundheit');
    if (!platten.length) el.append(knoten('p', { className: 'leise', text: 'Keine Platten gefunden.' }));
    for (const p of platten)
      el.append(knoten('div', { className: 'karte' },
        knoten('h2', { text: 'Platte ' + p.nr + ': ' + p.name + ' (' + groesse(p.groesse) + ')' + (p.gesundheit ? ' – ' + p.gesundheit : '') }),
        p.werte.fehler ? knoten('p', { className: 'fehler', text: p.werte.fehler }) : null,
        ...Object.entries(p.werte).filter(([k]) => k !== 'fehler').map(([k, w]) => knoten('div', { text: k + ': ' + w }))));
  },

  // ---- Sicherungen ----
  ...(() => {
    const liste = s => s.split(';').map(x => x.trim()).filter(x => x);
    const fehlerListe = d => d.fehlerAnzahl ? knoten('pre', { className: 'fehler', text: d.fehlerAnzahl + ' Fehler:\n' + d.fehler.join('\n') }) : null;
    const zurueck = el => el.append(knoten('button', { text: '← Backups', onclick: () => zeigen('backups') }));

    /// Ein langer Auftrag mit Balken in box; danach steht das Ergebnis dort.
    function mitBalken(box, m, p, darstellen) {
      box.replaceChildren();
      const b = balken(box, m);
      const e = knoten('div');
      box.append(e);
      return ergebnis(e, rufen(m, p), darstellen).then(d => { b.remove(); return d; });
    }

    const laufErgebnis = d => knoten('div', {},
      knoten('p', { className: 'gut', text: d.sync
        ? `Abgeglichen: ${d.dateien} Dateien kopiert (${groesse(d.bytes)}), ${d.geloeschtAnzahl} gelöscht, ${d.konflikte} Konflikte.`
        : `Gesichert: ${d.dateien} Dateien (${groesse(d.bytes)}, Sicherung ${groesse(d.groesse)}) in ${d.datei}.` }),
      d.geloescht && d.geloescht.length ? knoten('p', { className: 'leise', text: 'Alte Versionen entfernt: ' + d.geloescht.join(', ') }) : null,
      fehlerListe(d));

    const jetzt = (box, p) => mitBalken(box, 'sicherungen.ausfuehren', p, laufErgebnis);

    /// Das Formular eines Auftrags (a: gespeicherter aus sicherungen.liste, sonst neu). fertig() nach dem Speichern.
    function auftragFormular(el, a, fertig) {
      a = a || { art: 'ordner', typ: 'voll', komprimieren: true, behalten: 0, plan: 'aus', zeit: '02:00', tag: 'mo', monatstag: 1, quellen: [], ausschluss: [] };
      const f = a.fern || {};
      const felder = [
        { name: 'name', text: 'Name', art: 'text', wert: a.name || '' },
        { name: 'art', text: 'Art', art: 'auswahl', wert: a.art, optionen: [['ordner', 'Ordner'], ['partition', 'Partition (Laufwerk)'], ['system', 'System (ganzes Systemlaufwerk)'], ['sync', 'Ordner abgleichen']] },
        { name: 'quellen', text: 'Quellen (mehrere mit ; trennen)', art: 'ordner', wert: (a.quellen || []).join('; ') },
        { name: 'ziel', text: 'Zielordner (beim Abgleich: der zweite Ordner; bei Server leer)', art: 'ordner', wert: a.fern ? '' : a.ziel || '' },
        { name: 'typ', text: 'Typ', art: 'auswahl', wert: a.typ, optionen: [['voll', 'Voll'], ['inkrementell', 'Inkrementell'], ['differentiell', 'Differentiell']] },
        { name: 'passwort', text: a.hatPasswort ? 'Passwort (leer: bleibt wie es ist)' : 'Passwort (leer: unverschlüsselt)', art: 'passwort' },
        { name: 'passwortWeg', text: 'Passwort entfernen', art: 'schalter', wert: false },
        { name: 'komprimieren', text: 'Komprimieren', art: 'schalter', wert: a.komprimieren },
        { name: 'behalten', text: 'Volle Sicherungen behalten (0 = alle)', art: 'zahl', wert: a.behalten },
        { name: 'plan', text: 'Zeitplan', art: 'auswahl', wert: a.plan, optionen: [['aus', 'Aus'], ['taeglich', 'Täglich'], ['woechentlich', 'Wöchentlich'], ['monatlich', 'Monatlich'], ['anmeldung', 'Bei der Anmeldung'], ['abmeldung', 'Bei der Abmeldung']] },
        { name: 'zeit', text: 'Uhrzeit (HH:mm)', art: 'text', wert: a.zeit },
        { name: 'tag', text: 'Wochentag', art: 'auswahl', wert: a.tag, optionen: [['mo', 'Montag'], ['di', 'Dienstag'], ['mi', 'Mittwoch'], ['do', 'Donnerstag'], ['fr', 'Freitag'], ['sa', 'Samstag'], ['so', 'Sonntag']] },
        { name: 'monatstag', text: 'Tag im Monat (1–28)', art: 'zahl', wert: a.monatstag },
        { name: 'ausschluss', text: 'Ausschließen (z. B. *.tmp; \\Cache\\)', art: 'text', wert: (a.ausschluss || []).join('; ') },
        { name: 'schatten', text: 'Schattenkopie (Dateien in Benutzung)', art: 'schalter', wert: a.schatten },
        { name: 'richtung', text: 'Abgleich: Richtung', art: 'auswahl', wert: a.richtung || 'einseitig', optionen: [['einseitig', 'Einseitig (Quelle → Ziel)'], ['beidseitig', 'Beidseitig']] },
        { name: 'spiegeln', text: 'Abgleich: Spiegeln (im Ziel löschen, was in der Quelle fehlt)', art: 'schalter', wert: a.spiegeln },
        { name: 'fernArt', text: 'Server als Ziel', art: 'auswahl', wert: f.art || '', optionen: [['', 'Kein Server'], ['sftp', 'SFTP'], ['ftp', 'FTP'], ['ftps', 'FTPS'], ['webdav', 'WebDAV'], ['nextcloud', 'Nextcloud'], ['lanvedor', 'LANVEDOR-Konsole']] },
        { name: 'server', text: 'Server', art: 'text', wert: f.server || '' },
        { name: 'port', text: 'Port (0 = üblicher)', art: 'zahl', wert: f.port || 0 },
        { name: 'pfad', text: 'Ordner auf dem Server', art: 'text', wert: f.pfad || '' },
        { name: 'benutzer', text: 'Benutzer', art: 'text', wert: f.benutzer || '' },
        { name: 'fernPasswort', text: f.hatPasswort ? 'Server-Passwort (leer: bleibt)' : 'Server-Passwort', art: 'passwort' },
        { name: 'anmeldung', text: 'SFTP-Anmeldung', art: 'auswahl', wert: f.anmeldung || '', optionen: [['', 'Passwort'], ['schluessel', 'Schlüsseldatei'], ['lanvedor', 'TorviVel-Schlüssel']] },
        { name: 'schluesselDatei', text: 'Schlüsseldatei', art: 'datei', wert: f.schluesselDatei || '' },
        { name: 'schluesselKennwort', text: 'Kennwort des Schlüssels', art: 'passwort' },
        { name: 'adresse', text: 'Konsole: Adresse (nur ohne Speichern; sonst die Verbindung dieses PCs)', art: 'text' },
        { name: 'token', text: 'Konsole: Geräte-Token (nur ohne Speichern)', art: 'passwort' },
      ];
      let wahl = 'speichern';
      const auftrag = w => {
        const n = { name: w.name, art: w.art, quellen: liste(w.quellen), ziel: w.ziel, typ: w.typ, komprimieren: w.komprimieren, behalten: w.behalten,
          plan: w.plan, zeit: w.zeit, tag: w.tag, monatstag: w.monatstag, ausschluss: liste(w.ausschluss), schatten: w.schatten, richtung: w.richtung, spiegeln: w.spiegeln };
        if (a.id) n.id = a.id;
        if (w.passwort || w.passwortWeg) n.passwort = w.passwortWeg ? '' : w.passwort;
        if (w.fernArt) {
          n.fern = { art: w.fernArt, server: w.server || (w.fernArt === 'lanvedor' ? w.adresse || 'LANVEDOR-Konsole' : ''), port: w.port, pfad: w.pfad, benutzer: w.benutzer,
            anmeldung: w.anmeldung, schluesselDatei: w.schluesselDatei, adresse: w.adresse, token: w.token };
          if (w.fernPasswort) n.fern.passwort = w.fernPasswort;
          if (w.schluesselKennwort) n.fern.schluesselKennwort = w.schluesselKennwort;
        }
        // Leere Felder gehen nicht mit, so meldet der Kern selbst, was fehlt; mit Server bleibt das Ziel leer.
        for (const k in n) if (n[k] === '' && !(k === 'ziel' && n.fern)) delete n[k];
        return n;
      };
      const box = knoten('div');
      const eingaben = formular(el, felder, 'Speichern', w => {
        const n = auftrag(w);
        if (wahl === 'testen') return rufen('fern.testen', { fern: n.fern || {} }).then(t => `Verbindung in Ordnung (${t.ms} ms), ${t.sicherungen} Sicherungen auf dem Server.`);
        if (wahl === 'schluessel') return rufen('fern.schluessel', { fern: n.fern || {} });
        if (wahl === 'jetzt') return jetzt(box, { auftrag: n }).then(() => 'Siehe unten.');
        return rufen('sicherungen.speichern', n).then(id => { a.id = id; if (fertig) fertig(); return 'Gespeichert.'; });
      });
      const form = eingaben.name.closest('form');
      const knopf = form.querySelector('button[type=submit]');
      knopf.onclick = () => { wahl = 'speichern'; };
      // Kein Submit-Knopf, sonst wäre er der erste im Formular und Enter erzeugte einen Schlüssel.
      eingaben.anmeldung.after(knoten('button', { type: 'button', text: 'Schlüssel erzeugen und auf den Server legen', onclick: () => { wahl = 'schluessel'; form.requestSubmit(); } }));
      knopf.after(knoten('button', { type: 'submit', text: 'Jetzt ausführen (ohne Speichern)', onclick: () => { wahl = 'jetzt'; } }),
        knoten('button', { type: 'submit', text: 'Server-Verbindung testen', onclick: () => { wahl = 'testen'; } }));
      form.after(box);
      return eingaben;
    }

    /// Die gespeicherten Aufträge als Karten; mit bearbeiten/ansehen, wenn voll.
    async function auftraege(el, voll, neuLaden) {
      const alle = await rufen('sicherungen.liste');
      if (!alle.length) el.append(knoten('p', { className: 'leise', text: 'Noch keine Sicherung eingerichtet.' }));
      for (const a of alle) {
        const box = knoten('div'), z = a.zuletzt;
        const arten = { ordner: 'Ordner', partition: 'Partition', system: 'System', sync: 'Abgleich' };
        el.append(knoten('div', { className: 'karte' },
          knoten('h2', { text: a.name }),
          knoten('p', { className: 'leise', text: `${arten[a.art]}${a.art === 'sync' ? ' ' + a.richtung : ', ' + a.typ}: ${a.quellen.join('; ') || 'Systemlaufwerk'} → ${a.zielText || a.ziel}`
            + (a.plan !== 'aus' ? `, Zeitplan ${a.plan} ${a.zeit}` : '') + (a.hatPasswort ? ', verschlüsselt' : '') }),
          z ? knoten('p', { className: z.ok ? 'gut' : 'fehler', text: `Zuletzt ${z.zeit.replace('T', ' ')}: ` + (z.ok ? `${z.dateien} Dateien, ${groesse(z.bytes)}` + (z.fehlerAnzahl ? `, ${z.fehlerAnzahl} Fehler` : '') : z.fehler) }) : null,
          knoten('button', { className: 'haupt', text: 'Jetzt ausführen', onclick: () => jetzt(box, { id: a.id }) }),
          voll ? knoten('button', { text: 'Bearbeiten', onclick: () => { box.replaceChildren(); auftragFormular(box, a, neuLaden); } }) : null,
          voll && a.art !== 'sync' ? knoten('button', { text: 'Sicherungsdateien', onclick: () => { zustand.sicherungAuftrag = a; zeigen('backupOeffnen'); } }) : null,
          voll ? knoten('button', { text: 'Entfernen', onclick: () => confirm(`„${a.name}“ entfernen? Die Sicherungsdateien bleiben.`) && rufen('sicherungen.entfernen', { id: a.id }).then(neuLaden, f => fehlerZeigen(box, f)) }) : null,
          box));
      }
    }

    return {
      backups: function (el) {
        const liste = knoten('div'), neu = knoten('div');
        const neuLaden = () => { liste.replaceChildren(); neu.replaceChildren(); return auftraege(liste, true, neuLaden); };
        el.append(knoten('button', { className: 'haupt', text: 'Neue Sicherung', onclick: () => { neu.replaceChildren(knoten('h2', { text: 'Neue Sicherung' })); auftragFormular(neu, null, neuLaden); } }),
          knoten('button', { text: 'Backup öffnen …', onclick: () => zeigen('backupOeffnen') }), neu, liste);
        return neuLaden();
      },

      backupJetzt: async function (el) {
        zurueck(el);
        const a = zustand.aufruf;
        zustand.aufruf = null;
        const liste = knoten('div');
        el.append(liste);
        await auftraege(liste, false, () => {});
        el.append(knoten('h2', { text: 'Einmalig sichern' }));
        auftragFormular(el, null, () => zeigen('backups')).quellen.value = a && a.laufwerk || '';
      },

      backupOeffnen: function (el) {
        zurueck(el);
        const a = zustand.sicherungAuftrag, aufruf = zustand.aufruf;
        zustand.sicherungAuftrag = zustand.aufruf = null;
        const ansicht = knoten('div');
        let datei = '', passwort = null;
        const auswahl = new Set();

        const haken = p => knoten('input', { type: 'checkbox', checked: auswahl.has(p), onchange: e => e.target.checked ? auswahl.add(p) : auswahl.delete(p) });
        const zeile = (e, ordner) => knoten('div', {}, haken(e.p), ordner
          ? knoten('button', { text: '📁 ' + e.n, onclick: () => ordnerZeigen(e.p) })
          : knoten('span', { text: ` ${e.z ? e.n : e.p}  ` }, knoten('span', { className: 'leise', text: groesse(e.g) + (e.z ? '  ' + e.z : '') })));

        function ordnerZeigen(pfad) {
          return rufen('sicherung.ordner', { datei, passwort, pfad }).then(o => {
            const k = o.kopf;
            const oben = pfad.includes('\\') ? pfad.slice(0, pfad.lastIndexOf('\\')) : '';
            ansicht.replaceChildren(knoten('div', {},
              knoten('div', { className: 'karte' }, knoten('p', { text: `${k.name}: ${k.typ}, erstellt ${k.erstellt.replace('T', ' ')} auf ${k.rechner}` + (k.verschluesselt ? ', verschlüsselt' : '') + (k.fern ? ', liegt auf dem Server' : '') }),
                knoten('p', { className: 'leise', text: `Gesichert: ${k.quellen.join('; ')} – ${o.anzahl} Dateien, ${groesse(o.bytes)}` })),
              knoten('p', {}, knoten('b', { text: 'Ordner: \\' + o.pfad + '  ' }), pfad ? knoten('button', { text: '↑ Nach oben', onclick: () => ordnerZeigen(oben) }) : null),
              ...o.ordner.map(e => zeile(e, true)), ...o.dateien.map(e => zeile(e, false)),
              o.ordner.length + o.dateien.length ? null : knoten('p', { className: 'leise', text: 'Leer.' })));
            return 'Geöffnet: ' + datei;
          }, f => {
            if (!f.passwort) throw f;
            ansicht.replaceChildren(knoten('p', { text: 'Diese Sicherung ist verschlüsselt.' }));
            formular(ansicht, [{ name: 'passwort', text: 'Passwort', art: 'passwort' }], 'Öffnen', w => { passwort = w.passwort; return ordnerZeigen(''); });
            return 'Bitte das Passwort eingeben.';
          });
        }
        const oeffnen = d => { datei = d; passwort = null; auswahl.clear(); werkzeug.hidden = false; return ordnerZeigen(''); };

        const sicherungen = l => l.length ? knoten('div', {}, ...l.map(k => knoten('div', {},
          knoten('button', { type: 'button', text: k.fernName ? 'Vom Server holen und öffnen' : 'Öffnen', onclick: ev => {
            const box = ev.target.parentElement.lastChild;
            if (!k.fernName) return ergebnis(box, oeffnen(k.datei));
            mitBalken(box, 'sicherung.fernHolen', { id: a.id, name: k.fernName }, d => d).then(d => d && ergebnis(box, oeffnen(d)));
          } }),
          knoten('span', { text: ` ${k.name} – ${k.typ}, ${k.erstellt.replace('T', ' ')}, ${groesse(k.groesse)}` + (k.verschluesselt ? ', verschlüsselt' : '') }),
          knoten('div')))) : 'Hier liegen keine Sicherungen.';

        if (a) {
          el.append(knoten('h2', { text: 'Sicherungen von „' + a.name + '“' }));
          const box = knoten('div');
          el.append(box);
          ergebnis(box, rufen('sicherung.liste', { id: a.id }), sicherungen);
        }
        const dateiFeld = formular(el, [{ name: 'datei', text: 'Sicherungsdatei', art: 'datei', filter: 'Sicherungen (*.lanvedor_backup)|*.lanvedor_backup', wert: aufruf && aufruf.datei || '' }], 'Öffnen', w => oeffnen(w.datei)).datei;
        formular(el, [{ name: 'ordner', text: 'Oder ein Ordner mit Sicherungen', art: 'ordner' }], 'Auflisten', w => rufen('sicherung.liste', { ordner: w.ordner }), sicherungen);

        const werkzeug = knoten('div', { hidden: true });
        el.append(ansicht, werkzeug);
        werkzeug.append(knoten('h2', { text: 'Suchen' }));
        formular(werkzeug, [{ name: 'text', text: 'Dateiname enthält', art: 'text' }], 'Suchen', w => rufen('sicherung.suchen', { datei, passwort, text: w.text }),
          l => l.length ? knoten('div', {}, ...l.map(e => zeile(e, false))) : 'Nichts gefunden.');
        werkzeug.append(knoten('h2', { text: 'Wiederherstellen' }), knoten('p', { className: 'leise', text: 'Angehakte Ordner und Dateien, ohne Haken alles.' }));
        const box = knoten('div');
        formular(werkzeug, [
          { name: 'ziel', text: 'Zielordner (leer: an den ursprünglichen Ort)', art: 'ordner' },
          { name: 'modus', text: 'Vorhandene Dateien', art: 'auswahl', wert: 'ueberschreiben', optionen: [['ueberschreiben', 'Überschreiben'], ['neuer', 'Nur wenn die gesicherte neuer ist'], ['ueberspringen', 'Behalten']] },
        ], 'Wiederherstellen', w => mitBalken(box, 'sicherung.wiederherstellen', { datei, passwort, auswahl: [...auswahl], ziel: w.ziel, modus: w.modus },
          d => knoten('div', {}, knoten('p', { className: 'gut', text: `${d.dateien} Dateien wiederhergestellt (${groesse(d.bytes)}), ${d.uebersprungen} übersprungen.` }), fehlerListe(d)))
          .then(() => 'Siehe unten.'));
        werkzeug.append(box, knoten('h2', { text: 'Prüfen' }));
        const pbox = knoten('div');
        werkzeug.append(knoten('button', { text: 'Sicherung prüfen', onclick: () => mitBalken(pbox, 'sicherung.pruefen', { datei, passwort },
          d => knoten('div', {}, knoten('p', { className: d.ok ? 'gut' : 'fehler', text: (d.ok ? 'In Ordnung: ' : 'Beschädigt: ') + `${d.geprueft} Dateien nachgerechnet, ${d.verweise} in früheren Teilen der Kette.` }), fehlerListe(d))) }), pbox);
        if (aufruf && aufruf.datei) dateiFeld.form.requestSubmit();     // wie der Knopf Öffnen, das Ergebnis darunter
      },

      laufAnzeigen: function (el) {
        const text = knoten('p'), box = knoten('div');
        el.append(text, box);
        let war = false, beendet = false;
        const sehen = () => {
          if (!el.isConnected) return;
          rufen('sicherungen.stand').then(s => {
            if (s.laeuft && !war) { box.replaceChildren(); balken(box, 'sicherungen.ausfuehren'); }
            if (!s.laeuft && war) { box.replaceChildren(); beendet = true; }
            text.textContent = s.laeuft ? 'Ein Backup läuft' + (s.prozent >= 0 ? ` (${s.prozent} %).` : '.') : beendet ? 'Das Backup ist beendet. Das Ergebnis steht unter Backups verwalten.' : 'Es läuft gerade kein Backup.';
            war = s.laeuft;
            setTimeout(sehen, 1000);
          }, () => {});
        };
        zurueck(el);
        sehen();
      },
    };
  })(),

  // ---- Dateien ----
  dateien: function (el) {
    let stand = { pfad: '', eltern: null };
    let kopie = '';                                   // id der laufenden Kopie, aus ihrem Fortschritt
    const box = knoten('div'), fortschritt = knoten('div'), laufwerke = knoten('p');
    const liste = knoten('table');
    const pfadFeld = knoten('input', { type: 'text', size: 60 });
    const versteckte = knoten('input', { type: 'checkbox', onchange: () => laden(stand.pfad) });
    const name = knoten('input', { type: 'text', placeholder: 'Name' });
    const endgueltig = knoten('input', { type: 'checkbox' });
    const ziel = knoten('input', { type: 'text', size: 50, placeholder: 'Zielordner' });
    const modus = knoten('select', {}, ...[['ueberschreiben', 'Überschreiben'], ['neuere', 'Nur neuere'], ['ueberspringen', 'Überspringen'], ['umbenennen', 'Umbenennen']]
      .map(([w, t]) => knoten('option', { value: w, text: t })));
    const pruefen = knoten('input', { type: 'checkbox' });
    const knopf = (text, f) => knoten('button', { type: 'button', text, onclick: f });
    const voll = n => stand.pfad + (/[\\/]$/.test(stand.pfad) ? '' : stand.pfad.includes('\\') ? '\\' : '/') + n;
    const gewaehlt = () => [...liste.querySelectorAll('input:checked')].map(c => c.value);
    const laden = p => rufen('dateien.liste', { pfad: p, versteckte: versteckte.checked }).then(l => {
      stand = l;
      pfadFeld.value = l.pfad;
      liste.replaceChildren(...l.eintraege.sort((a, b) => b.o - a.o || a.n.localeCompare(b.n)).map(e => knoten('tr', {},
        knoten('td', {}, knoten('input', { type: 'checkbox', value: voll(e.n) })),
        knoten('td', {}, e.o ? knoten('a', { href: '#', style: 'color:var(--akzent)', text: e.n + '\\', onclick: ev => { ev.preventDefault(); laden(voll(e.n)); } }) : e.n),
        knoten('td', { text: e.o ? '' : Math.ceil(e.g / 1024) + ' KB' }),
        knoten('td', { className: 'leise', text: e.z ? new Date(e.z).toLocaleString('de') : '' }))));
    }, f => fehlerZeigen(box, f));
    const tun = (versprechen, darstellen) => ergebnis(box, versprechen, darstellen).then(d => { laden(stand.pfad); return d; });
    const kopieren = async verschieben => {
      const quellen = gewaehlt();
      try {
        const schon = await rufen('dateien.konflikte', { quellen, ziel: ziel.value });
        if (schon.length && !confirm('Im Ziel gibt es schon: ' + schon.join(', ') + '\nWeiter mit „' + modus.selectedOptions[0].text + '“?')) return;
      } catch (f) { fehlerZeigen(box, f); return; }
      fortschritt.replaceChildren();
      balken(fortschritt, 'dateien.kopieren');
      fortschritt.append(knopf('Anhalten', () => rufen('dateien.anhalten', { id: kopie })), knopf('Weiter', () => rufen('dateien.weiter', { id: kopie })));
      await tun(rufen('dateien.kopieren', { quellen, ziel: ziel.value, verschieben, modus: modus.value, pruefen: pruefen.checked }), s =>
        (s.phase === 'fertig' ? 'Fertig: ' : 'Abgebrochen: ') + s.dateienFertig + ' von ' + s.dateienGesamt + ' Dateien, ' + s.uebersprungen + ' übersprungen'
        + (s.fehlerAnzahl ? '\n' + s.fehlerAnzahl + ' Fehler:\n' + s.fehler.join('\n') : ''));
      fortschritt.replaceChildren();
    };
    seiteHoeren('fortschritt', d => { if (d.auftrag === 'dateien.kopieren') kopie = d.extra.id; });
    el.append(laufwerke,
      knoten('p', {}, knopf('Hoch', () => stand.eltern && laden(stand.eltern)), pfadFeld, knopf('Öffnen', () => laden(pfadFeld.value)),
        knoten('label', {}, versteckte, ' versteckte zeigen')),
      liste,
      knoten('p', {}, name, knopf('Neuer Ordner', () => tun(rufen('dateien.neuerOrdner', { ordner: stand.pfad, name: name.value }))),
        knopf('Umbenennen', () => tun(rufen('dateien.umbenennen', { pfad: gewaehlt()[0] || '', neu: name.value })))),
      knoten('p', {}, knopf('Löschen', () => confirm(gewaehlt().length + ' Einträge löschen?') && tun(rufen('dateien.loeschen', { pfade: gewaehlt(), endgueltig: endgueltig.checked }),
          d => d.papierkorb ? 'In den Papierkorb gelegt.' : 'Gelöscht.')),
        knoten('label', {}, endgueltig, ' endgültig'),
        knopf('Größe', () => ergebnis(box, rufen('dateien.info', { pfade: gewaehlt() }), i => groesse(i.groesse) + ' in ' + i.dateien + ' Dateien und ' + i.ordner + ' Ordnern')),
        knopf('Kontextmenü', () => ergebnis(box, rufen('host.shellMenue', { pfade: gewaehlt() }))),
        knopf('Eigenschaften', () => ergebnis(box, rufen('host.eigenschaften', { pfad: gewaehlt()[0] || stand.pfad })))),
      knoten('p', {}, ziel, knopf('…', () => rufen('host.ordnerWaehlen', { vorschlag: ziel.value }).then(w => { if (w) ziel.value = w; })), modus,
        knoten('label', {}, pruefen, ' prüfen'), knopf('Kopieren', () => kopieren(false)), knopf('Verschieben', () => kopieren(true))),
      fortschritt, box);
    rufen('dateien.laufwerke').then(lw => {
      laufwerke.replaceChildren(...lw.map(l => knopf(l.pfad + (l.name && l.name !== l.pfad ? ' ' + l.name : ''), () => laden(l.pfad))));
      if (lw.length) laden(lw[0].pfad);
    }, f => fehlerZeigen(box, f));
  },

  // ---- Retten ----
  retten: function (el) {
    let funde = [], quelle = null;
    const wahl = knoten('select', {}, knoten('option', { text: 'Partition wählen …', value: '' }));
    el.append(knoten('p', {}, wahl));
    const e = formular(el, [
      { name: 'platte', text: 'Platte', art: 'zahl', wert: 0 },
      { name: 'offset', text: 'Beginn der Partition (Byte)', art: 'zahl', wert: 0 },
      { name: 'sektor', text: 'Sektorgröße', art: 'auswahl', wert: '512', optionen: [['512', '512'], ['4096', '4096']] },
    ], 'Gelöschte Dateien suchen', w => {
      w.sektor = Number(w.sektor);
      return rufen('retten.suchen', w).then(f => { funde = f; quelle = w; anzeigen(); return f.length + ' gelöschte Dateien gefunden.'; });
    });
    rufen('platten.lesen').then(k => {
      for (const p of k.platten || []) for (const t of p.partitionen || [])
        wahl.append(knoten('option', { value: JSON.stringify([p.nr, t.offset, p.sektorLogisch || 512]),
          text: 'Platte ' + p.nr + ', ' + (t.buchstabe ? t.buchstabe + ': ' : '') + (t.art || '') + ' ' + groesse(t.groesse) }));
    }, () => {});
    wahl.onchange = () => { if (wahl.value) [e.platte.value, e.offset.value, e.sektor.value] = JSON.parse(wahl.value); };
    balken(el, 'retten.suchen');
    const filter = knoten('input', { type: 'text', placeholder: 'Filter (Name oder Ordner)', oninput: () => anzeigen() });
    const liste = knoten('table');
    const anzeigen = () => {
      const f = filter.value.toLowerCase();
      liste.replaceChildren(...funde.map((x, i) => [x, i]).filter(([x]) => (x.pfad + '\\' + x.name).toLowerCase().includes(f)).slice(0, 1000).map(([x, i]) => knoten('tr', {},
        knoten('td', {}, knoten('input', { type: 'checkbox', value: i })),
        knoten('td', { text: (x.pfad ? x.pfad + '\\' : '') + x.name }),
        knoten('td', { text: Math.ceil(x.groesse / 1024) + ' KB' }),
        knoten('td', { className: 'leise', text: new Date(x.geaendert).toLocaleString('de') }),
        knoten('td', { className: x.zustand === 'gut' ? 'gut' : 'fehler', text: x.zustand }))));
    };
    el.append(knoten('p', {}, filter, knoten('button', { type: 'button', text: 'Alle anhaken', onclick: () => liste.querySelectorAll('input').forEach(c => c.checked = true) })), liste);
    formular(el, [{ name: 'ziel', text: 'Retten nach (anderes Laufwerk)', art: 'ordner', wert: '' }], 'Angehakte retten', w => {
      const gewaehlt = [...liste.querySelectorAll('input:checked')].map(c => funde[c.value]);
      if (!quelle || !gewaehlt.length) return Promise.reject(new Error('Bitte erst suchen und Dateien anhaken.'));
      return rufen('retten.holen', { ...quelle, funde: gewaehlt.map(x => ({ nr: x.nr, pfad: x.pfad })), ziel: w.ziel });
    }, r => r.dateien + ' Dateien (' + Math.ceil(r.bytes / 1024) + ' KB) nach ' + r.ziel + ' gerettet.' + (r.fehlerAnzahl ? '\nFehler:\n' + r.fehler.join('\n') : ''));
    balken(el, 'retten.holen');
  },

  // ---- Werkzeuge ----
  werkzeuge: function (el) {
    const tabelle = zeilen => knoten('table', {}, ...zeilen.map(z => knoten('tr', {}, ...z.map(w => knoten('td', { text: w })))));

    el.append(knoten('h2', { text: 'Speicherbelegung' }));
    formular(el, [{ name: 'pfad', text: 'Ordner oder Laufwerk', art: 'ordner', wert: 'C:\\' }], 'Belegung lesen', w => rufen('werkzeuge.belegung', w), b => knoten('div', {},
      knoten('p', { text: b.baum.n + ': ' + groesse(b.baum.g) + ' in ' + b.baum.d + ' Dateien, ' + b.baum.o + ' Ordnern' + (b.fehler ? ', ' + b.fehler + ' nicht lesbar' : '') }),
      tabelle((b.baum.k || []).map(k => [k.n + (k.rest ? ' (' + k.rest + ' weitere)' : ''), groesse(k.g)])),
      knoten('h2', { text: 'Größte Dateien' }), tabelle(b.groesste.slice(0, 20).map(x => [x.p, groesse(x.g), x.z])),
      knoten('h2', { text: 'Dateiarten' }), tabelle(b.arten.map(a => [a.e || '(ohne)', groesse(a.g), a.n + ' Dateien']))));
    balken(el, 'werkzeuge.belegung');

    el.append(knoten('h2', { text: 'Geschwindigkeit' }));
    formular(el, [{ name: 'laufwerk', text: 'Laufwerk', art: 'text', wert: 'C:' }, { name: 'mib', text: 'Größe der Testdatei (MB, ab 64)', art: 'zahl', wert: 1024 }],
      'Messen', w => rufen('werkzeuge.benchmark', w), b => tabelle([
        ['Sequenziell schreiben', b.seqSchreiben + ' MB/s'], ['Sequenziell lesen', b.seqLesen + ' MB/s'],
        ['4K zufällig lesen', b.zufallLesen + ' MB/s (' + b.zufallLesenIops + ' IOPS)'], ['4K zufällig schreiben', b.zufallSchreiben + ' MB/s (' + b.zufallSchreibenIops + ' IOPS)']]));
    balken(el, 'werkzeuge.benchmark');

    el.append(knoten('h2', { text: 'Sektoren' }));
    const sektorFelder = [{ name: 'platte', text: 'Platte', art: 'zahl', wert: 0 },
      { name: 'sektor', text: 'Sektorgröße', art: 'auswahl', wert: '512', optionen: [['512', '512'], ['4096', '4096']] }];
    formular(el, [...sektorFelder, { name: 'lba', text: 'LBA', art: 'zahl', wert: 0 }, { name: 'anzahl', text: 'Anzahl (bis 16)', art: 'zahl', wert: 1 }], 'Anzeigen',
      w => rufen('werkzeuge.sektoren', { ...w, sektor: Number(w.sektor) }), s => {
        const b = Uint8Array.from(atob(s.daten), c => c.charCodeAt(0));
        const zeilen = [];
        for (let i = 0; i < b.length; i += 16) {
          const teil = [...b.slice(i, i + 16)];
          zeilen.push((s.lba * s.sektor + i).toString(16).padStart(10, '0') + '  ' + teil.map(x => x.toString(16).padStart(2, '0')).join(' ').padEnd(48)
            + ' ' + teil.map(x => x >= 32 && x < 127 ? String.fromCharCode(x) : '.').join(''));
        }
        return knoten('div', {}, knoten('p', { className: 'leise', text: 'LBA ' + s.lba + ' von ' + s.gesamt }), knoten('pre', { text: zeilen.join('\n') }));
      });

    el.append(knoten('h2', { text: 'Oberflächentest' }));
    const karte = knoten('div');
    const farbe = ['var(--gut)', 'orange', 'var(--schlecht)'];
    const feld = (i, stufe) => { if (karte.children[i]) karte.children[i].style.background = farbe[stufe]; };
    const karteAnlegen = n => { if (karte.children.length !== n) karte.replaceChildren(...Array.from({ length: n }, () => knoten('span', { style: 'display:inline-block;width:8px;height:8px;margin:1px;background:var(--rand)' }))); };
    seiteHoeren('fortschritt', d => {
      if (d.auftrag !== 'werkzeuge.oberflaeche') return;
      karteAnlegen(d.gesamt);
      for (const [i, stufe] of d.extra.neu) feld(i, stufe);
    });
    formular(el, [...sektorFelder, { name: 'von', text: 'Ab Byte', art: 'zahl', wert: 0 }, { name: 'laenge', text: 'Länge (Byte, 0 = bis zum Ende)', art: 'zahl', wert: 0 },
      { name: 'felder', text: 'Felder', art: 'zahl', wert: 1000 }], 'Prüfen', w => { karte.replaceChildren(); return rufen('werkzeuge.oberflaeche', { ...w, sektor: Number(w.sektor) }); }, o => {
        karteAnlegen(o.felder);
        Uint8Array.from(atob(o.stufen), c => c.charCodeAt(0)).forEach((stufe, i) => feld(i, stufe));
        return o.defekt + ' defekte Sektoren, ' + o.langsam + ' langsame Stellen, ' + o.sekunden + ' s (' + o.felder + ' Felder zu ' + groesse(o.block) + ')';
      });
    balken(el, 'werkzeuge.oberflaeche');
    el.append(karte);
  },

  // ---- Notfall-Medium ----
  notfall: function (el) {
    const pruefung = knoten('div', { className: 'karte' });
    el.append(knoten('p', { className: 'leise', text: 'Das Notfall-Medium ist die Windows-Wiederherstellungsumgebung dieses PCs mit TorviVel als Oberfläche: '
      + 'der PC startet davon auch dann, wenn Windows nicht mehr startet. Erstellen braucht nach der Testzeit eine Lizenz.' }), pruefung);
    ergebnis(pruefung, rufen('notfall.pruefen'), i => knoten('p', { className: i.fehler ? 'fehler' : 'gut', text: (i.fehler || 'Windows RE gefunden (' + groesse(i.groesse) + ').')
      + ' Startdateien für BIOS: ' + (i.bios ? 'ja' : 'nein') + ', für UEFI: ' + (i.uefi ? 'ja' : 'nein') + '.' }));
    const fertig = d => 'Fertig: ' + (d.datei || 'Laufwerk ' + d.laufwerk + ':') + ', ' + groesse(d.groesse) + '.' + (d.warnung ? ' ' + d.warnung : '');

    // Das Ziel kommt aus dem Auswahlfenster, nie als bloßer Name in den Arbeitsordner.
    const isoBox = knoten('div');
    el.append(knoten('h2', { text: 'ISO-Datei' }), knoten('button', { className: 'haupt', text: 'ISO erstellen …', onclick: () =>
      rufen('host.dateiWaehlen', { speichern: true, filter: 'ISO-Datei|*.iso', vorschlag: 'TorviVel-Notfall.iso' })
        .then(ziel => ziel && ergebnis(isoBox, rufen('notfall.iso', { ziel }), fertig), f => fehlerZeigen(isoBox, f)) }), isoBox);
    balken(el, 'notfall.iso');

    const sticks = knoten('div');
    el.append(knoten('h2', { text: 'USB-Stick' }), knoten('p', { className: 'leise', text: 'Der Stick wird dabei ganz gelöscht; er braucht mindestens 2 GB.' }), sticks);
    rufen('platten.lesen').then(k => {
      const liste = (k.platten || []).filter(p => ['USB', 'SD', 'MMC'].includes(p.bus));
      if (!liste.length) { sticks.append(knoten('p', { text: 'Kein USB-Stick angesteckt.' })); return; }
      formular(sticks, [{ name: 'platte', text: 'Stick', art: 'auswahl', wert: String(liste[0].nr),
        optionen: liste.map(s => [String(s.nr), 'Platte ' + s.nr + ': ' + (s.name || s.modell) + ', ' + groesse(s.groesse)]) }],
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
      w => rufen('notfall.startEintragErstellen', w).then(d => { eintragZeigen(); return d; }), d => 'Eingerichtet auf Laufwerk ' + d.laufwerk + ':, ' + groesse(d.groesse) + '.');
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
      await farbenSetzen(w.akzent, e.hgFarbe || '#070d16');
      return 'Gespeichert.';
    });
    el.append(knoten('h2', { text: 'Server' }), knoten('p', { className: 'leise', text: e.konsole && e.konsole.adresse
      ? 'Verbunden mit der TorviVel Konsole ' + e.konsole.adresse + '.' : 'Dieser PC ist mit keiner TorviVel Konsole verbunden.' }));
    formular(el, [
      { name: 'adresse', text: 'Adresse der Konsole', art: 'text', wert: e.konsole && e.konsole.adresse || '' },
      { name: 'token', text: 'Geräte-Token', art: 'passwort' },
    ], 'Server verbinden', w => rufen('einstellungen.server', w).then(() => 'Verbunden.'));
    const box = knoten('div');
    el.append(knoten('button', { text: 'Verbindung trennen', onclick: () => ergebnis(box, rufen('einstellungen.serverTrennen'), () => 'Getrennt.') }), box);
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
