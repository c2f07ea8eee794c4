/*
 * Holds the program's release notes as a single German text constant inside a static class, with
 * no logic of its own. The text opens with two header lines, one giving a version and one giving a
 * date, followed by a blank line. After that come blocks headed "NEU IN" or "BEHOBEN IN" plus a
 * version number, with the newest block first. Each item in a block is a line starting with "- ",
 * and blocks are separated by one empty line. Every line ends with "\r\n" except the final item,
 * which has no line break after it.
 */
namespace TorviVel.Kern;

/// <summary>
/// Static container for fixed texts: it holds no state and only constant members, so it never needs
/// an instance and has no initialization order to respect.
/// </summary>
public static class Texte
{
    /// <summary>
    /// Every piece is a string literal joined with +, so the whole expression is a compile-time
    /// constant, which is why the field can be declared const. Other assemblies that read this
    /// field get its value copied in when they are built, so they must be rebuilt before an edited
    /// text shows up there. New entries belong right after the header's blank line. Keep the CRLF
    /// line endings, the "- " prefix on items and exactly one blank line between blocks. Quotes
    /// inside an item are written as \", and a network path shown as two backslashes needs four in
    /// the source.
    /// </summary>
    public const string WasIstNeu =
        "Version: 1.3.1\r\n" +
        "Datum: 09.12.2026\r\n" +
        "\r\n" +
        "NEU IN 1.3.1\r\n" +
        "- Vollbackup deutlich schneller: Mehrere große Dateien werden jetzt gleichzeitig gelesen und gepackt, kleine Dateien auf bis zu 64 Fäden. Geschrieben wird in großen Stücken mit mehreren Schreibvorgängen gleichzeitig, das hilft besonders bei Netzlaufwerken (NAS). Im Test mit 432.000 Dateien: 49 statt 34 MB/s, bei normalen Ordnern bis zu 149 MB/s.\r\n" +
        "- Backup prüfen deutlich schneller: Die Sicherung wird in einem Rutsch von vorne nach hinten gelesen und auf allen Kernen entpackt. Übers NAS im Test 84 statt 55 MB/s, eine Sicherung mit 144 GB braucht damit rund 31 statt 46 Minuten.\r\n" +
        "- Reinschauen fast sofort: Das Inhaltsverzeichnis wird viel schneller gelesen. Eine Sicherung mit 550.000 Dateien öffnet sich im Backup-Explorer in gut 3 statt 9 Sekunden, und der Wechsel in einen Ordner geht ohne Wartezeit.\r\n" +
        "- Zeitplan direkt an jeder Backup-Karte: Ein Klick auf die Zeitplan-Zeile oder auf den neuen Uhr-Knopf öffnet ein kleines Fenster nur für den Zeitplan. Der ganze Bearbeiten-Dialog ist dafür nicht mehr nötig.\r\n" +
        "- \"Im Hintergrund\" schickt jetzt auch das Hauptfenster in den Infobereich neben der Uhr, nicht nur das Fortschrittsfenster. Ein Klick auf das Symbol holt alles zurück. Ist der Vorgang fertig, meldet sich TorviVel kurz am Symbol.\r\n" +
        "\r\n" +
        "BEHOBEN IN 1.3.1\r\n" +
        "- Beim Vorbereiten eines Backups stand \"Dateien werden gezählt\". Jetzt heißt es \"Dateien und Ordner werden gesammelt\".\r\n" +
        "\r\n" +
        "NEU IN 1.3.0\r\n" +
        "- LANVEDOR Backup ist jetzt ein eigenes Programmfenster: Ein Klick auf LANVEDOR Backup öffnet die Backup-Konsole mit allen Sicherungen als ganze Seite, mit eigenem Symbol und unabhängig von TorviVel. Ist LANVEDOR Backup schon offen, kommt das Fenster einfach nach vorn.\r\n" +
        "- Sicherungen mehr als doppelt so schnell: Der Virenschutz von Windows prüft jedes Programm, jede DLL und jedes Archiv beim Öffnen. Bisher geschah das eine Datei nach der anderen, jetzt werden bis zu 16 Dateien gleichzeitig vorbereitet. Lesen, Packen und Schreiben laufen jetzt gleichzeitig, auch auf ein NAS. Im Test: Programmordner mit 874 MB in 14 statt 31 Sekunden.\r\n" +
        "- Startbild: TorviVel und LANVEDOR Backup erscheinen in einem Zug, sobald alles geladen ist, statt sich Stück für Stück aufzubauen. Bis dahin zeigt ein kleines Startbild mit Ladebalken den echten Fortschritt.\r\n" +
        "\r\n" +
        "BEHOBEN IN 1.3.0\r\n" +
        "- Große Sicherungen mit sehr vielen Dateien (zum Beispiel 550.000) ließen sich nicht öffnen, prüfen oder wiederherstellen. Es kam \"Ein Datenblock der Sicherung ist beschädigt\", obwohl die Sicherung heil war. Schuld war eine zu kleine Grenze beim Lesen des Inhaltsverzeichnisses. Solche Sicherungen öffnen sich jetzt wieder ganz normal, es geht nichts verloren.\r\n" +
        "- Zeitplan: \"Die Aufgabenplanung von Windows hat den Zeitplan abgelehnt (Code 1)\" kam, wenn TorviVel ohne Administratorrechte lief, zum Beispiel nach dem Windows-Start im Infobereich. Jetzt holt sich nur dieser Schritt die Rechte über eine Windows-Abfrage. Das Programm muss dafür nicht geschlossen werden, und die Abfrage kommt nur, wenn sich am Zeitplan wirklich etwas ändert.\r\n" +
        "- Meldet die Aufgabenplanung doch einmal einen Fehler, steht dort jetzt der Grund von Windows statt nur eines Codes.\r\n" +
        "- Einstellungen aus mehreren Fenstern (LANVEDOR Backup, Infobereich, Sicherung aus der Aufgabenplanung) überschreiben sich nicht mehr gegenseitig. Das letzte Ergebnis einer geplanten Sicherung bleibt dadurch sicher stehen.\r\n" +
        "\r\n" +
        "NEU IN 1.2.9\r\n" +
        "- Lizenzprüfung robuster: Ist der Lizenzserver gerade ausgelastet oder nicht erreichbar, bleibt deine Lizenz gültig. TorviVel zeigt dann nie \"abgelaufen\" oder \"ungültig\" und prüft nach 30 Minuten still noch einmal. Gesperrt wird nur, wenn der Server den Token ausdrücklich ablehnt.\r\n" +
        "- Beim Eintragen des Tokens erscheint bei einer Störung des Lizenzservers ein klarer Hinweis statt \"Der Token ist nicht gültig\".\r\n" +
        "\r\n" +
        "NEU IN 1.2.8\r\n" +
        "- Beim Windows-Start springt kein Fenster mehr auf: Neue Einstellung \"Hauptfenster beim Windows-Start anzeigen\" (Standard aus). Dann läuft nur der Hintergrund mit den automatischen Sicherungen.\r\n" +
        "- Die Oberfläche wird nach dem Windows-Start still vorgeladen, darum ist das Fenster beim Klick auf die Verknüpfung sofort da.\r\n" +
        "- Autostart repariert: Der Schalter \"Mit Windows starten\" legt keinen zweiten Start mehr an. Eine alte, ins Leere zeigende Aufgabe in der Aufgabenplanung wird entfernt. Ein doppelter Start holt das Fenster nicht mehr nach vorn.\r\n" +
        "\r\n" +
        "NEU IN 1.2.7\r\n" +
        "- Neu: LANVEDOR Backup. Eine eigene \"LANVEDOR Backup.exe\" neben TorviVel öffnet direkt die Backup-Übersicht. Läuft TorviVel schon im Infobereich, kommt einfach die Übersicht nach vorn.\r\n" +
        "- Backup-Übersicht: alle Sicherungen auf einen Blick mit Quelle, Ziel, Art, Zeitplan, nächstem Lauf und letztem Ergebnis. Knöpfe für Jetzt sichern, Wiederherstellen, Prüfen, Ansehen und Bearbeiten. Je Sicherung lassen sich die vorhandenen Sicherungsdateien aufklappen und per Klick öffnen.\r\n" +
        "- Läuft gerade ein Backup, steht es oben in der Übersicht mit Fortschritt und Restzeit, ein Klick zeigt das Fortschrittsfenster.\r\n" +
        "- Fehler aus 1.2.5 behoben: Das Fortschrittsfenster und die Backup-Menüs funktionierten nicht.\r\n" +
        "- Aufrufe aus dem Explorer oder von LANVEDOR Backup gehen nach einem Start im Infobereich nicht mehr verloren.\r\n" +
        "\r\n" +
        "NEU IN 1.2.6\r\n" +
        "- Autostart repariert: Startet TorviVel mit Windows, blieb das Fenster beim ersten Öffnen manchmal schwarz. Jetzt wartet das Programm unsichtbar im Infobereich und baut das Fenster erst beim Öffnen auf.\r\n" +
        "- Klappt der Start der Oberfläche trotzdem einmal nicht, versucht das Programm es bis zu dreimal selbst und zeigt sonst einen verständlichen Hinweis statt eines schwarzen Fensters.\r\n" +
        "- \"Backup läuft – anzeigen\" im Infobereich öffnet die richtige Seite auch dann, wenn das Fenster vorher noch nie offen war.\r\n" +
        "\r\n" +
        "NEU IN 1.2.5\r\n" +
        "- Restzeit stimmt jetzt: Sie wird aus dem Durchschnitt seit Beginn gerechnet und springt nicht mehr auf Fantasiewerte, wenn gerade viele kleine Dateien kommen. Ab einer Stunde steht dort \"x Std. y Min.\", ab zwei Tagen \"x Tage y Std.\".\r\n" +
        "- Das Tempo zeigt den Wert der letzten 30 Sekunden und daneben den Durchschnitt.\r\n" +
        "- Viele kleine Dateien (zum Beispiel Programmordner mit tausenden DLLs) werden deutlich schneller gesichert: Sie werden auf mehreren Kernen gleichzeitig gelesen, geprüft und gepackt.\r\n" +
        "- Backup braucht viel weniger Arbeitsspeicher, weil nicht mehr für jede Datei ein großer Puffer angelegt wird.\r\n" +
        "\r\n" +
        "NEU IN 1.2.4\r\n" +
        "- Backup läuft im Hintergrund weiter: Das Fortschrittsfenster schließt sich nicht mehr durch einen Klick daneben oder Esc. Mit \"Im Hintergrund\" verschwindet es, unten in der Statusleiste steht dann der Fortschritt, ein Klick holt das Fenster zurück. Ist das Backup fertig, erscheint das Ergebnis von selbst.\r\n" +
        "- Symbol im Infobereich: Der Tooltip zeigt den Fortschritt, das Rechtsklickmenü hat oben \"Backup läuft – anzeigen\".\r\n" +
        "- Beenden während eines Backups fragt jetzt nach, statt das Backup still abzubrechen. Das X schickt ein laufendes Backup immer in den Infobereich.\r\n" +
        "- Halbe Backup-Dateien (.teil) von abgebrochenen Läufen werden beim nächsten Backup ins selbe Ziel weggeräumt.\r\n" +
        "\r\n" +
        "NEU IN 1.2.3\r\n" +
        "- Notfall-Fenster: Fenster \"Neue Partition\" und die anderen Abfragen sind so hoch wie ihr Inhalt, alle Felder und Knöpfe sind zu sehen.\r\n" +
        "- Partitionen: Die Knöpfe verteilen sich bei schmalem Fenster sauber auf mehrere Reihen, die Plattenkarte behält ihren Platz.\r\n" +
        "- Die Versionszeile oben zeigt kein leeres Datum mehr.\r\n" +
        "- Im Notfallsystem läuft das Fenster als Vollbild ohne helle Windows-Titelleiste, unter Windows ist die Titelleiste in LANVEDOR Neon dunkel.\r\n" +
        "- Backup deutlich schneller: Komprimieren und Verschlüsseln laufen auf allen Prozessorkernen gleichzeitig, während schon gelesen und geschrieben wird. Schon gepackte Dateien (Fotos, Videos, Zip, Installer) werden nicht mehr sinnlos noch einmal gepackt. Das Sicherungsformat bleibt gleich, alte Sicherungen lassen sich weiter zurückholen.\r\n" +
        "- Bildschirmfotos des Notfall-Fensters (für die Hilfe) zeigen nur noch das Fenster selbst, auch wenn etwas anderes davor liegt.\r\n" +
        "\r\n" +
        "NEU IN 1.2.2\r\n" +
        "- Notfall-Fenster passt sich jetzt der Bildschirmskalierung an (zum Beispiel 150 % oder 175 %). Kopfzeile, Knöpfe, Listen, Plattenkarte und Fenster wachsen mit, nichts wird mehr abgeschnitten.\r\n" +
        "- Die Knöpfe unten in den Bereichen Sicherungen und Daten retten haben eine eigene Zeile, die Statuszeile steht darüber.\r\n" +
        "- Bei den Partitionen brechen die Knöpfe in eine zweite Reihe um, wenn das Fenster schmal ist.\r\n" +
        "- Fenster \"Neue Partition\" und die anderen Abfragen zeigen den ganzen Text, Beschriftungen brechen nicht mehr mitten im Wort um.\r\n" +
        "\r\n" +
        "NEU IN 1.2.1\r\n" +
        "- Notfall-Fenster komplett neu und heißt jetzt TorviVel Backup Notfall. Es startet in LANVEDOR Neon und sieht aus wie TorviVel, mit eigenen Knöpfen, Leuchten und Fortschrittsbalken. Oben rechts schaltest du auf Hell und zurück. Titel und Versionszeile überlappen nicht mehr.\r\n" +
        "- Vier Bereiche oben als Reiter: Sicherungen, Partitionen, Daten retten und Dateien.\r\n" +
        "- Partitionen: Alle Platten als Karte mit farbigen Partitionen und freien Bereichen, wie im großen Programm. Anklicken und dann Neue Partition, Formatieren, Laufwerksbuchstabe, Bezeichnung, Größe ändern oder Löschen. Die Partition mit dem Notfallsystem ist geschützt.\r\n" +
        "- Daten retten: Gelöschte Dateien auf NTFS, FAT32 und exFAT suchen, mit Suchfeld filtern, anhaken und auf ein anderes Laufwerk retten.\r\n" +
        "- Dateien: Zwei Fenster nebeneinander mit der schnellen Kopier-Engine aus dem LANVEDOR Explorer. Kopieren (F5), Verschieben (F6), Neuer Ordner (F7), Umbenennen (F2) und Löschen (Entf), mit Fortschritt und Abbrechen. Gibt es Dateien schon, fragt das Programm: Überspringen, Nur neuere oder Überschreiben.\r\n" +
        "- Der Eintrag im Rechtsklickmenü des Windows-Explorers zeigt immer auf das installierte Programm. Eine Kopie, die du woanders startest, ändert ihn nicht mehr.\r\n" +
        "- Hauptfenster: Die Knöpfe Minimieren, Maximieren und Schließen bleiben bei jeder Fenstergröße sichtbar. Ist das Fenster schmal, wird die Werkzeugleiste enger und zeigt zuletzt nur Symbole, statt abgeschnitten zu werden.\r\n" +
        "\r\n" +
        "NEU IN 1.2.0\r\n" +
        "- LANVEDOR Explorer: ein eigener Dateimanager im Look von TorviVel, in allen 12 Designs. Du schaltest oben zwischen \"Ein Fenster\" und \"Geteilte Ansicht\" um. In der geteilten Ansicht hast du links die Quelle und rechts das Ziel, wie beim Total Commander. Öffnen mit dem Knopf \"Explorer\", über Werkzeuge oder mit Strg+E.\r\n" +
        "- Alle Datei-Funktionen: Öffnen, Kopieren (F5), Verschieben (F6), Neuer Ordner (F7), Umbenennen (F2), Löschen in den Papierkorb (Entf), endgültig löschen (Umschalt+Entf), Größe berechnen und Eigenschaften. Dazu Ziehen und Ablegen und \"Weitere Windows-Optionen\" mit dem Rechtsklickmenü von Windows, also auch Senden an und Öffnen mit.\r\n" +
        "- Eigene Kopier-Engine: Sie kopiert viele Dateien gleichzeitig, lokal 8 und übers Netz 16, und große Dateien ohne den Windows-Zwischenspeicher. Bei vielen kleinen Dateien, auf USB-Platten und im Netzwerk ist sie deutlich schneller als der Windows-Explorer. Mit Fortschritt, Tempo, Restzeit, Pause und Abbrechen, auf Wunsch mit Prüfung jeder Kopie.\r\n" +
        "- Gibt es im Ziel schon Dateien, fragt TorviVel: Überschreiben, Nur neuere, Überspringen oder Umbenennen. Verschieben auf demselben Laufwerk geht sofort, sonst werden die Originale erst gelöscht, wenn alle Kopien fertig sind.\r\n" +
        "- Netzwerk: Netzlaufwerke stehen in der Laufwerksleiste. Andere Rechner erreichst du mit \\\\Server, dann siehst du die Freigaben, oder direkt mit \\\\Server\\Freigabe.\r\n" +
        "- Backup-Fenster: Vor dem ersten Prozent siehst du jetzt jeden Schritt, also Verbindung zum Server, Schattenkopie und Zählen mit laufender Anzahl und Größe. Dazu kommen ein drehender Ring und die Laufzeit. Kommt über eine Minute keine Rückmeldung, steht im Fenster, worauf es wartet. Eine hängende Schattenkopie bricht nach 3 Minuten ab, dann wird direkt vom Laufwerk gesichert.\r\n" +
        "- Höhe der Partitions-Boxen: Unter Einstellungen > Hintergrund und Windows stellst du ein, wie hoch die einzelnen Boxen unten in der Plattenkarte sind. Oder direkt: Maus über die Karte, Strg festhalten und am Mausrad drehen.\r\n" +
        "\r\n" +
        "NEU IN 1.1.9\r\n" +
        "- Einstellungen > Server ist neu aufgeteilt und kompakter: Oben gibt es Reiter für Automatisch, Proxmox, Linux-Server, Windows-Server und Webserver. Jeder Reiter hat seine eigene Seite mit eigenen gespeicherten Daten und zeigt nur die Felder, die er braucht.\r\n" +
        "- Alles, was du einträgst, wird jetzt sofort gespeichert, auch ohne Installation. Dazu gibt es den Knopf \"Einstellungen speichern\". Passwörter werden verschlüsselt in deinem Windows-Konto gespeichert. Die Angaben bleiben auch nach Updates erhalten.\r\n" +
        "- Server abfragen: Neben Speicher, Platte und RAM sitzt ein kleiner Knopf \"Abrufen\", bei Linux, Windows und Webserver neben der Beschreibung oben. Er fragt den Server ab, ohne etwas zu ändern, und schreibt direkt in den Feldtitel, wie viel noch frei ist. Sind Server und Benutzer schon eingetragen, fragt TorviVel beim Öffnen der Seite von selbst einmal ab.\r\n" +
        "- Bei Proxmox stehen alle Speicher mit freiem Platz zur Auswahl. Ist die Plattengröße oder der Arbeitsspeicher zu groß, steht es rot dabei. Der Container bekommt immer genau die eingestellten Werte, nie den ganzen Rest.\r\n" +
        "- Bei Linux- und Windows-Servern steht oben neben der Beschreibung, wie viel Arbeitsspeicher und Platz frei ist.\r\n" +
        "- Konsole aktualisieren auf Proxmox: Der vorhandene Konsolen-Container wird aktualisiert, statt einen zweiten anzulegen.\r\n" +
        "\r\n" +
        "NEU IN 1.1.8\r\n" +
        "- Eigene NTFS-Engine: USB-Sticks und USB-Platten formatiert TorviVel jetzt auch als NTFS selbst, ohne Windows. Ein 60-GB-Stick ist in wenigen Sekunden fertig.\r\n" +
        "- Partitionen auf USB-Sticks und USB-Platten anlegen und löschen geht jetzt direkt über die Partitionstabelle, ohne die Speicherverwaltung von Windows, die bei dir minutenlang hing.\r\n" +
        "- Laufwerksbuchstaben: Es werden alle freien Buchstaben angeboten. Belegte stehen ausgegraut in der Liste, mit dem Grund dahinter, zum Beispiel ein Netzlaufwerk.\r\n" +
        "- Konsole installieren: TorviVel richtet den Server jetzt selbst ein. Bei Proxmox legt es einen eigenen kleinen Debian-Container mit Apache und PHP an (IP, Gateway, Bridge, Speicher, Größe, Arbeitsspeicher, Nummer und Name kannst du einstellen). Auf Linux-Servern installiert es Apache und PHP mit SQLite, auf Windows-Servern richtet es PHP ein, das mit Windows startet. \"Automatisch\" erkennt selbst, was für ein Server das ist.\r\n" +
        "- Der Datenordner der Konsole ist jetzt auch auf frisch eingerichteten Apache-Servern vor dem Browser geschützt.\r\n" +
        "\r\n" +
        "NEU IN 1.1.7\r\n" +
        "- Behoben: NTFS-Formatieren auf USB-Sticks blieb hängen und wurde nie fertig. TorviVel ruft die Formatierung von Windows jetzt direkt auf, ohne Umweg über format.com, mit Prozentanzeige und klarer Fehlermeldung.\r\n" +
        "- Hängt Windows beim Einlesen der Platten, wartet TorviVel nicht mehr ewig: Nach 45 Sekunden zeigt es den letzten Stand und sagt dir, was du tun kannst.\r\n" +
        "\r\n" +
        "NEU IN 1.1.6\r\n" +
        "- Neue Effekte wie bei LANVEDOR Mail: Die Knöpfe haben eine Lichtkante, die der Maus folgt, heben sich beim Darüberfahren leicht an und leuchten. Der Knopf \"Einstellungen übernehmen\" hat einen umlaufenden Lichtring, die Symbole bewegen sich passend.\r\n" +
        "- Auch die Plattenkarte und die Seitenleiste reagieren lebendiger auf die Maus.\r\n" +
        "- Notfallmedium und Rettung beim PC-Start gehen ab dem zweiten Mal viel schneller: Das fertige Abbild wird aufgehoben und wiederverwendet (etwa 1,7 GB unter ProgramData > TorviVel). Erst nach einem Windows- oder TorviVel-Update wird es neu gebaut.\r\n" +
        "- Der Einrichtungs-Assistent zeigt jetzt mit grünem Haken und Datum, was schon erledigt ist. Du findest ihn jederzeit unter Allgemein > Einrichtungs-Assistent.\r\n" +
        "\r\n" +
        "NEU IN 1.1.5\r\n" +
        "- USB-Sticks formatieren jetzt in Sekunden: TorviVel schreibt FAT32, exFAT und NTFS direkt auf den Stick, ohne auf die Speicherverwaltung von Windows zu warten. Dort hing es bei manchen Sticks minutenlang.\r\n" +
        "- Neu: exFAT mit der eigenen Engine.\r\n" +
        "- Wächter: Antwortet Windows beim Formatieren nicht, bricht TorviVel nach 5 Minuten ab und sagt dir, was zu tun ist, statt ewig zu warten.\r\n" +
        "- Steckst du einen Stick oder eine Platte an oder ab, erkennt TorviVel das jetzt von selbst.\r\n" +
        "- Neu unter Einstellungen > Allgemein: die Höhe der Plattenkarte in Prozent der Fensterhöhe.\r\n" +
        "\r\n" +
        "NEU IN 1.1.4\r\n" +
        "- Behoben: Das Notfallmedium auf dem USB-Stick meldete \"Fertig\", der Stick war danach aber leer. Das passierte bei Sticks, auf denen vorher GPT war. Jetzt bleibt alles drauf.\r\n" +
        "- Am Ende prüft TorviVel, ob die Dateien wirklich auf dem Stick stehen. Erst dann kommt \"Fertig\".\r\n" +
        "- \"MBR neu aufbauen\" entfernt alte GPT-Reste auf MBR-Platten.\r\n" +
        "- Konsole installieren: \"Verbindung testen\" prüft jetzt auch, ob auf dem Server ein Webserver mit PHP und SQLite läuft, und sagt dir, was fehlt. Bei einem Proxmox-Host kommt der Tipp, einen eigenen Container zu nehmen.\r\n" +
        "- Die Adresse im Browser füllt sich aus Server und Ordner von selbst aus.\r\n" +
        "- Beim Installieren der Konsole siehst du jetzt jeden Schritt mit Ladesymbol und Laufzeit. Antwortet unter der Adresse kein Webserver, wird gar nicht erst hochgeladen.\r\n" +
        "\r\n" +
        "NEU IN 1.1.3\r\n" +
        "- Notfallmedium und Rettung beim PC-Start: Das Fenster zeigt jetzt immer, dass gearbeitet wird. Ein Ladesymbol dreht sich, der Balken läuft, dazu Schritt x von y und die Zeit seit dem Start.\r\n" +
        "- Beim Öffnen und Speichern des Abbilds stehen jetzt echte Prozente da.\r\n" +
        "- Behoben: Die Anzeige hing manchmal einen Schritt hinterher.\r\n" +
        "- Beim USB-Stick steht dabei, dass der Stick erst zum Schluss beschrieben wird.\r\n" +
        "\r\n" +
        "NEU IN 1.1.2\r\n" +
        "- Die Plattenkarte unten ist viel kompakter: flachere Boxen, die Platten stehen nebeneinander. So siehst du mehr Platten ohne Scrollen.\r\n" +
        "- Ein Klick auf eine Platte oder Partition zeigt daneben ein kleines Info-Fenster mit den wichtigsten Angaben und Knöpfen für Eigenschaften, Gesundheit und Explorer. Ein zweiter Klick oder Esc schließt es.\r\n" +
        "\r\n" +
        "NEU IN 1.1.1\r\n" +
        "- Neu: Nach den 14 Tagen Testzeit bleiben die Partitionsfunktionen frei nutzbar: erstellen, löschen, formatieren, Größe ändern, verschieben, umwandeln und die Werkzeuge.\r\n" +
        "- Backup, Ordner abgleichen, Kopieren, Windows umziehen, Retten und das Notfallmedium gehören zur Vollversion. Wiederherstellen aus deinen Sicherungen geht immer.\r\n" +
        "- Unten zeigt ein Hinweis, dass es die Testversion ist. Nach dem Kauf ist alles frei und der Hinweis verschwindet.\r\n" +
        "- \"Jetzt kaufen\" führt zur neuen Shopseite TorviVel und Backup.\r\n" +
        "\r\n" +
        "NEU IN 1.1.0\r\n" +
        "- Neu: Einrichtungs-Assistent beim ersten Start. Häkchen setzen für: alle Platten auf Fehler prüfen (nur lesend), Rettung beim PC-Start, Notfallmedium auf USB-Stick oder als ISO-Datei und Backup-Konsole auf dem eigenen Server. Die Schritte laufen nacheinander.\r\n" +
        "- Neu: Unter Einstellungen > Backup lässt sich die Rettung beim PC-Start jederzeit einrichten oder wieder entfernen, dazu ein Knopf für das Notfallmedium.\r\n" +
        "- Neu: SSH-Anmeldung auch mit Schlüssel, für die Konsole und für Backups per SFTP. Es gehen OpenSSH-Schlüssel (Datei ohne Endung) und .ppk-Dateien von PuTTY.\r\n" +
        "- Neu: Knopf \"Schlüssel erzeugen und auf den Server legen\". TorviVel legt den öffentlichen Schlüssel auf dem Server ab und behält den privaten verschlüsselt. Danach geht es ohne Passwort.\r\n" +
        "- Neu: Konsole 0.1.1 mit \"Passwort vergessen?\" per E-Mail-Link. Ohne E-Mail erzeugt TorviVel unter Einstellungen > Server einen Notfall-Link.\r\n" +
        "- Nach der Installation der Konsole steht die Adresse da, unter der Sie beim ersten Aufruf Ihr Konto mit Passwort anlegen.\r\n" +
        "- Klarer benannt: Der Eintrag heißt jetzt \"Eintrag in der Startauswahl beim Einschalten\", damit er nicht mit dem Startmenü von Windows verwechselt wird.\r\n" +
        "\r\n" +
        "NEU IN 1.0.9\r\n" +
        "- Behoben: Nach dem Kopieren einer Partition oder Platte war die Kopie manchmal nicht erreichbar. TorviVel meldet sie jetzt ab und schaltet die Zielplatte kurz offline und wieder online, nie die Windows-Platte.\r\n" +
        "- Das Notfall-Fenster zeigt den Hinweis unten jetzt vollständig.\r\n" +
        "\r\n" +
        "NEU IN 1.0.8\r\n" +
        "- Behoben: Das Notfallmedium startete auf PCs mit UEFI und Secure Boot nicht (Fehler 0xc000000f). Es bekommt jetzt die Sicherheitsdateien, die der Windows-Start-Manager mit Secure Boot braucht.\r\n" +
        "- Behoben: Nach dem Kopieren einer Partition oder Platte war die Kopie manchmal nicht erreichbar. TorviVel schaltet die Kopie jetzt gezielt online.\r\n" +
        "- Das Notfall-Fenster zeigt den Knopf \"Neu suchen\" auch bei kleinen Bildschirmen.\r\n" +
        "\r\n" +
        "NEU IN 1.0.7\r\n" +
        "- Behoben: Das Notfallmedium als ISO-Datei startete auf PCs mit UEFI nicht (Fehler 0xc000000f). Das ISO bekommt jetzt zusätzlich das Dateisystem UDF, wie die Windows-Medien von Microsoft.\r\n" +
        "- Das Notfall-Fenster zeigt bei kleinen Bildschirmen (1024 x 768) alle Knöpfe ganz.\r\n" +
        "- Sicherer: Ist eine Kopie nicht gleich erreichbar, schaltet TorviVel die Platte nicht mehr kurz offline.\r\n" +
        "\r\n" +
        "NEU IN 1.0.6\r\n" +
        "- Behoben: Nach dem Kopieren einer Partition, dem Wiederherstellen einer gelöschten Partition und dem Kopieren einer ganzen Platte war die Kopie manchmal unter ihrem Laufwerksbuchstaben nicht erreichbar. TorviVel passt den Startsektor jetzt an, bevor Windows die Kopie einbindet, und bindet ein nicht erreichbares Laufwerk neu ein.\r\n" +
        "\r\n" +
        "NEU IN 1.0.5\r\n" +
        "- Neu: eigene Backup-Konsole auf Ihrem Server. Unter Einstellungen > Server installiert TorviVel sie per SSH/SFTP (der Server braucht PHP 8.1 und SQLite). Im Browser: Konten, PCs, Sicherungen, Online-Explorer mit Suche und Download, Sicherungen und Wiederherstellungen auf den PCs starten. 12 Designs, Deutsch und Englisch, Hilfe eingebaut. Die Konsole sucht selbst nach Updates und bietet sie an.\r\n" +
        "- Neu: Backup-Ziel \"TorviVel Konsole (eigener Server)\". Große Sicherungen gehen in Teilen hoch und laufen nach einem Abbruch weiter.\r\n" +
        "- Neu: Eintrag \"TorviVel Rettung\" im Startmenü von Windows. Das Rettungssystem lädt ganz in den Arbeitsspeicher, ohne USB-Stick. Werkzeuge > Notfallmedium erstellen, Ziel \"Eintrag im Windows-Startmenü\". Mit \"Entfernen\" ist er wieder weg.\r\n" +
        "- Behoben: Nach dem Kopieren und Wiederherstellen von Partitionen und Platten zeigte der Laufwerksbuchstabe manchmal ins Leere. TorviVel prüft ihn jetzt und vergibt bei Bedarf einen freien.\r\n" +
        "- Behoben: Primär und logisch umwandeln brach mit \"Zugriff verweigert\" ab.\r\n" +
        "- Behoben: Platte kopieren mit FAT32 brach beim Vergrößern der letzten Partition ab. Vergrößert wird nur noch NTFS und ReFS.\r\n" +
        "\r\n" +
        "NEU IN 1.0.4\r\n" +
        "- Behoben: Nach dem Verschieben, Umwandeln und dem Wechsel zwischen primär und logisch behält die Partition sicher ihren Laufwerksbuchstaben. Windows hatte manchmal einen neuen vergeben.\r\n" +
        "- Behoben: Backups ganzer Partitionen mit Schattenkopie sichern wieder alle Dateien. Klappt die Schattenkopie nicht, sichert TorviVel direkt und sagt es.\r\n" +
        "- Behoben: Formatieren als Ext2, Ext3, Ext4 und Linux-Swap brach mit \"Unbekanntes Dateisystem\" ab.\r\n" +
        "- Primär und logisch umwandeln und MBR neu aufbauen sperren jetzt alle Laufwerke der Platte, damit Windows das Schreiben zulässt.\r\n" +
        "- Windows Home: \"In dynamische Platte umwandeln\" ist ausgegraut, mit Hinweis. Das kann erst Windows Pro. Zurück in eine Basisplatte geht weiter.\r\n" +
        "\r\n" +
        "NEU IN 1.0.3\r\n" +
        "- Notfallmedium jetzt auch direkt auf einen USB-Stick: Als Ziel den Stick wählen, TorviVel richtet ihn startfähig ein (FAT32, UEFI und BIOS). Nur USB-Sticks und USB-Platten stehen zur Wahl, nie die Windows-Platte.\r\n" +
        "\r\n" +
        "NEU IN 1.0.2\r\n" +
        "- Notfallmedium: TorviVel baut aus der Windows-Wiederherstellung dieses PCs eine startfähige ISO-Datei (UEFI und BIOS). Davon startet der PC ohne Windows, TorviVel läuft im Notfallmodus, zeigt die Platten, findet Sicherungen und stellt sie wieder her. Menü Werkzeuge, Notfallmedium erstellen.\r\n" +
        "\r\n" +
        "NEU IN 1.0.1\r\n" +
        "- Partition erweitern mit Platz von der Nachbarpartition davor oder dahinter. TorviVel verkleinert den Nachbarn, schiebt die Partitionen zurecht und vergrößert dann die gewählte. Die Daten beider Partitionen bleiben erhalten.\r\n" +
        "\r\n" +
        "NEU IN 1.0.0\r\n" +
        "- Dateien retten jetzt auch auf FAT12, FAT16, FAT32 und exFAT, also auf USB-Sticks und Speicherkarten. TorviVel durchsucht alle Ordner, auch gelöschte, und holt auch zerstückelte Dateien zurück.\r\n" +
        "\r\n" +
        "NEU IN 0.9.9\r\n" +
        "- Formatieren und Erstellen auch als FAT16, Ext2, Ext3, Ext4 und Linux-Swap. Die Linux-Dateisysteme legt TorviVel mit der eigenen Engine an und setzt den Partitionstyp.\r\n" +
        "- TorviVel erkennt Ext2/3/4 und Linux-Swap und zeigt Dateisystem und Bezeichnung, auch wenn Windows sie nicht öffnen kann.\r\n" +
        "\r\n" +
        "NEU IN 0.9.8\r\n" +
        "- Sicher löschen mit Verfahren: Nullen, Einsen, Zufallsdaten, DoD 5220.22-M (3 Durchgänge, geprüft) oder Gutmann (35 Durchgänge), für Partitionen, ganze Platten und Volumes auf dynamischen Platten.\r\n" +
        "- Der Dialog zeigt, wie viel geschrieben wird.\r\n" +
        "\r\n" +
        "NEU IN 0.9.7\r\n" +
        "- Dynamische Datenträger: TorviVel zeigt die Volumes, so wie sie auf der Platte liegen. Volumes erstellen, löschen, formatieren, Größe, Buchstabe und Bezeichnung ändern.\r\n" +
        "- \"In Basisplatte umwandeln\" ohne Datenverlust: jedes einfache Volume wird eine Partition an derselben Stelle. Windows selbst löscht dafür alle Volumes.\r\n" +
        "- \"In dynamische Platte umwandeln\" bei Platten, die nicht die Windows-Platte sind.\r\n" +
        "\r\n" +
        "NEU IN 0.9.6\r\n" +
        "- Platte kopieren auf eine größere Platte: \"An Zielplatte anpassen\" lässt die NTFS-Datenpartitionen im gleichen Verhältnis mitwachsen, die übrigen rücken nach.\r\n" +
        "- Dazu \"Letzte vergrößern\" und \"Größen wie Quelle\" zur Wahl.\r\n" +
        "\r\n" +
        "NEU IN 0.9.5\r\n" +
        "- Dateisystem oder Cluster ändern, ohne dass Dateien verloren gehen: NTFS, FAT32 und exFAT untereinander, dazu eine neue Clustergröße.\r\n" +
        "- Die Dateien kommen dafür kurz in einen Ordner auf einem anderen Laufwerk, werden vorher und nachher nachgezählt.\r\n" +
        "- Lange Menüs rücken auf kleinen Bildschirmen enger zusammen.\r\n" +
        "\r\n" +
        "NEU IN 0.9.4\r\n" +
        "- FAT32 auch über 32 GB formatieren (bis 2 TB), mit der eigenen Engine. Windows kann das nicht.\r\n" +
        "- Gut für Autoradios, Fernseher, Kameras und andere Geräte, die nur FAT32 lesen.\r\n" +
        "\r\n" +
        "NEU IN 0.9.3\r\n" +
        "- MBR neu aufbauen: eigener Startcode, wenn der PC nicht mehr von der Platte startet oder ein Virus den ersten Sektor verändert hat. Partitionstabelle und Daten bleiben.\r\n" +
        "- Bei GPT-Platten wird der Schutz-MBR neu geschrieben.\r\n" +
        "\r\n" +
        "NEU IN 0.9.2\r\n" +
        "- MBR: logische Laufwerke in primäre Partitionen umwandeln und primäre Partitionen in logische Laufwerke, die Daten bleiben.\r\n" +
        "- Die erweiterte Partition wird dabei automatisch angelegt, angepasst oder entfernt.\r\n" +
        "\r\n" +
        "NEU IN 0.9.1\r\n" +
        "- Dateien retten: gelöschte Dateien auf NTFS-Partitionen finden (mit Ordner, Größe, Datum und Zustand) und in einen Ordner auf einem anderen Laufwerk kopieren.\r\n" +
        "- Suche in der Liste, Filter \"Nur gut erhaltene\", Blättern statt Scrollbalken.\r\n" +
        "- Partitionen wiederherstellen auch im Menü Werkzeuge.\r\n" +
        "\r\n" +
        "NEU IN 0.9.0\r\n" +
        "- Partitionen wiederherstellen: TorviVel sucht im freien Bereich nach gelöschten oder verlorenen Partitionen (NTFS, FAT32, FAT, exFAT) und trägt sie wieder ein.\r\n" +
        "- Schnelle und gründliche Suche. Die gründliche findet NTFS auch, wenn der Startsektor zerstört ist.\r\n" +
        "- Alle Partitionen einer Platte auf einmal ausrichten.\r\n" +
        "\r\n" +
        "NEU IN 0.8.0\r\n" +
        "- Partition kopieren: in freien Platz derselben oder einer anderen Platte, auf Wunsch mit neuer Seriennummer.\r\n" +
        "- Platte kopieren: alle Partitionen auf eine andere Platte, die letzte Partition kann gleich auf die ganze Platte wachsen.\r\n" +
        "- Windows auf eine andere Platte oder SSD umziehen, wahlweise nur Windows oder die ganze Platte. Windows läuft dabei weiter (Schattenkopie).\r\n" +
        "- Mit neuen Kennungen richtet TorviVel den Windows-Start der Kopie selbst ein.\r\n" +
        "- Die Seitenleiste rückt bei vielen Funktionen enger zusammen statt zu rollen.\r\n" +
        "\r\n" +
        "NEU IN 0.7.0\r\n" +
        "- Datenplatten mit allen Partitionen von MBR nach GPT umwandeln, auch mit logischen Laufwerken. Die Daten bleiben, wo sie sind.\r\n" +
        "- GPT nach MBR mit Daten (bis 4 Partitionen und 2 TB), die reservierte Microsoft-Partition fällt weg.\r\n" +
        "- Laufwerksbuchstaben bleiben beim Umwandeln und Verschieben erhalten.\r\n" +
        "- Die eigene Engine liest jetzt auch logische Laufwerke (EBR-Kette).\r\n" +
        "- Hilfe kompakter, alle Themen ohne Scrollbalken.\r\n" +
        "\r\n" +
        "NEU IN 0.6.0\r\n" +
        "- Partition teilen: aus einer werden zwei, die Daten bleiben in der ersten.\r\n" +
        "- Partitionen zusammenführen: die Dateien der rechten kommen in einen Ordner der linken, danach wächst sie in den Platz.\r\n" +
        "- Typ-ID ändern (GPT-GUID oder MBR-Typ), mit Liste der üblichen Typen.\r\n" +
        "- Seriennummer ändern bei NTFS, FAT32 und exFAT, mit der eigenen Engine.\r\n" +
        "- Neue Hilfeseite: Teilen, zusammenführen, Typ-ID und Seriennummer.\r\n" +
        "\r\n" +
        "NEU IN 0.5.0\r\n" +
        "- Eigene Engine, Teil 1: Partitionen verschieben, in freien Platz davor oder dahinter. Die Daten bleiben erhalten.\r\n" +
        "- Partition ausrichten auf MB-Grenzen (schneller bei SSDs und neuen Festplatten).\r\n" +
        "- TorviVel schreibt MBR und GPT selbst, mit Prüfsummen vorn und hinten, und passt den Startsektor von NTFS, FAT32 und exFAT an.\r\n" +
        "- Schutz bei Stromausfall: jeder Schritt wird mitgeschrieben, beim nächsten Start geht es mit \"Jetzt fortsetzen\" weiter.\r\n" +
        "- Fortschritt in Prozent im Fenster \"Vorgänge werden ausgeführt\". Neue Hilfeseite: Partitionen verschieben und ausrichten.\r\n" +
        "\r\n" +
        "NEU IN 0.4.0\r\n" +
        "- Speicherplatz-Analyse: Ordnerbaum nach Größe, größte Dateien, Dateiarten, Löschen in den Papierkorb.\r\n" +
        "- Laufwerk messen (Benchmark): Lesen und Schreiben am Stück und kreuz und quer (4 KB).\r\n" +
        "- Oberflächentest: liest die ganze Platte oder Partition und zeigt defekte und langsame Stellen in einem Raster.\r\n" +
        "- Sektor-Ansicht: Inhalt einzelner Sektoren als Hex und Text, mit Sprüngen zu MBR, GPT und Partitionen.\r\n" +
        "- Neue Hilfeseite: Speicherplatz, Benchmark, Oberfläche und Sektoren.\r\n" +
        "\r\n" +
        "NEU IN 0.3.1\r\n" +
        "- Backups auf einen Server: SFTP, FTPS, FTP, WebDAV und Nextcloud, mit \"Verbindung testen\".\r\n" +
        "- Auf dem PC bleibt nur ein kleines Inhaltsverzeichnis, inkrementelle Sicherungen funktionieren trotzdem.\r\n" +
        "- Sicherungen auf dem Server anzeigen, ansehen und wiederherstellen, TorviVel holt die nötigen Teile selbst.\r\n" +
        "- Ordner abgleichen: einseitig (auf Wunsch spiegeln) oder beidseitig, mit Zeitplan.\r\n" +
        "- Beim beidseitigen Abgleich gewinnt die neuere Datei, die ältere bleibt als Konflikt-Kopie. Gelöschtes kommt in den Papierkorb.\r\n" +
        "- Neue Hilfeseite: Auf einen Server sichern und Ordner abgleichen.\r\n" +
        "\r\n" +
        "NEU IN 0.3.0\r\n" +
        "- Neues Menü \"Backup\" und Knopf \"Backup\" in der Werkzeugleiste.\r\n" +
        "- Backups von Ordnern, ganzen Partitionen und dem Windows-System, mit Schattenkopie auch für geöffnete Dateien.\r\n" +
        "- Vollsicherung, inkrementell oder differentiell, alles in einer Datei mit der Endung .lanvedor_backup.\r\n" +
        "- Verschlüsselung mit AES-256 per Passwort, Komprimieren, Aufbewahren der letzten Vollsicherungen.\r\n" +
        "- Zeitplan: täglich, wöchentlich, monatlich, bei der Anmeldung und bei der Abmeldung. Läuft über die Aufgabenplanung auch, wenn TorviVel geschlossen ist.\r\n" +
        "- Ziel auf anderer Platte, USB-Platte oder Netzlaufwerk.\r\n" +
        "- Backups verwalten: alle Sicherungen als Karten mit letztem Ergebnis, jetzt sichern, bearbeiten, entfernen.\r\n" +
        "- Fortschrittsfenster mit Ring, Tempo und Restzeit, Abbrechen jederzeit.\r\n" +
        "- Backup-Explorer: Ordner durchblättern, suchen, einzelne Dateien und Ordner herauskopieren.\r\n" +
        "- Wiederherstellen an den ursprünglichen Ort oder in einen anderen Ordner, mit Überschreiben, nur wenn neuer oder Überspringen.\r\n" +
        "- Backup prüfen: jede Datei wird mit ihrer Prüfsumme verglichen.\r\n" +
        "- Doppelklick auf eine .lanvedor_backup-Datei öffnet ein Fenster mit \"Backup wiederherstellen\" und \"Backup-Explorer\".\r\n" +
        "- Rechtsklickmenü im Explorer und Infobereich: Backup jetzt erstellen, Backup öffnen, Backups verwalten.\r\n" +
        "- Knöpfe und Fenster mit Effekten und dezenten Animationen.\r\n" +
        "- Neue Hilfeseiten: Backups anlegen und planen, Backup-Explorer und Wiederherstellen.\r\n" +
        "- Behoben: Formatieren ohne Laufwerksbuchstabe, vollständiges Formatieren, Fehler am Ende eines Vorgangs werden jetzt gemeldet.\r\n" +
        "\r\n" +
        "NEU IN 0.2.0\r\n" +
        "- Partition erstellen: Größe, Lage, Dateisystem (NTFS, FAT32, exFAT, ReFS), Bezeichnung, Laufwerksbuchstabe, Clustergröße, primär oder logisch.\r\n" +
        "- Partition löschen und sicher löschen (mit Nullen überschreiben).\r\n" +
        "- Partition formatieren, schnell oder vollständig.\r\n" +
        "- Größe ändern: verkleinern und in freien Platz dahinter vergrößern, mit Regler und den Grenzen von Windows.\r\n" +
        "- Laufwerksbuchstabe ändern oder entfernen, Bezeichnung ändern.\r\n" +
        "- Partition aktiv setzen (MBR), verstecken und einblenden, FAT nach NTFS umwandeln ohne Datenverlust.\r\n" +
        "- Platte initialisieren (MBR oder GPT), alle Partitionen löschen, Platte sicher löschen.\r\n" +
        "- Leere Platten in GPT oder MBR umwandeln, Windows-Platte von MBR nach GPT mit mbr2gpt.\r\n" +
        "- Platte offline und online schalten, Schreibschutz setzen und aufheben.\r\n" +
        "- Dateisystem prüfen und reparieren, Laufwerk optimieren (Defragmentieren oder TRIM).\r\n" +
        "- Virtuelle Platten (VHD/VHDX) erstellen, anhängen und trennen.\r\n" +
        "- Alle Änderungen werden vorgemerkt, die Karte zeigt sie sofort, einzelne Vorgänge lassen sich wieder entfernen.\r\n" +
        "- Ausführen mit Fortschrittsfenster, auf Wunsch PC danach herunterfahren.\r\n" +
        "- Neues Menü Werkzeuge, Seitenleiste zeigt die passenden Funktionen zur Auswahl.\r\n" +
        "- Neue Hilfeseiten: Partitionen bearbeiten, Platten bearbeiten, Werkzeuge und virtuelle Platten.\r\n" +
        "\r\n" +
        "NEU IN 0.1.1\r\n" +
        "- TorviVel startet jetzt immer maximiert, wie ein richtiges Programm.\r\n" +
        "- Minimieren, Maximieren und Schließen oben rechts sind deutlich sichtbar.\r\n" +
        "- Nach Minimieren oder aus dem Infobereich kommt das Fenster wieder maximiert zurück.\r\n" +
        "\r\n" +
        "NEU IN 0.1.0\r\n" +
        "- Erste Version von TorviVel.\r\n" +
        "- Plattenkarte: alle Platten als Balken mit ihren Partitionen und dem freien Platz, Farbe je Dateisystem.\r\n" +
        "- Partitionsliste mit Laufwerksbuchstabe, Name, Dateisystem, Größe, belegt, frei, Typ und Status.\r\n" +
        "- Eigenschaften für jede Platte und jede Partition.\r\n" +
        "- Gesundheit (SMART): Temperatur, Betriebsstunden, Verschleiß, Lese- und Schreibfehler.\r\n" +
        "- Im Explorer öffnen.\r\n" +
        "- Leiste mit \"Einstellungen übernehmen\", \"Rückgängig\" und \"Verwerfen\". Die Vorgänge selbst kommen ab Version 0.2.0.\r\n" +
        "- 14 Tage Testversion. Danach ist \"Einstellungen übernehmen\" ausgegraut, Anzeigen bleibt möglich.\r\n" +
        "- Lizenz mit LANVEDOR-Token, Update-Prüfung über updates.example.\r\n" +
        "- 12 Designs, Deutsch und Englisch, Hilfe im Programm.\r\n" +
        "- Symbol im Infobereich mit Schnellfunktionen, auf Wunsch Weiterlaufen im Hintergrund und Start mit Windows.\r\n" +
        "- Eintrag \"TorviVel\" im Rechtsklickmenü von Laufwerken im Explorer.";
}
