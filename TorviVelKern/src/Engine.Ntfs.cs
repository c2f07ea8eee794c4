/*
 * Builds the system files of a fresh NTFS 3.1 volume in memory and lays out a record as a
 * 1024-byte FILE record. NtVorlage creates the template once and keeps it in ntVorlage. The
 * template holds the records 0 to 26 and the streams that are written unchanged, keyed by the same
 * numbers that nonresident attributes carry in Code. NtDatensatz receives each key's byte and
 * cluster counts and its cluster position, and writes the attributes with one run each. NtGroessen
 * derives the sizes a $FILE_NAME reports from the same count table.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace TorviVel.Kern;

public static partial class Engine
{
#region NTFS-Vorlage

  /// <summary>
  /// Die Systemdateien eines frischen NTFS 3.1: Datensätze 0 bis 26 und die Ströme, die
  /// NtfsFormatieren unverändert schreibt, unter denselben Schlüsseln wie dessen Aufteilung.
  /// Einmal gebaut und danach geteilt.
  /// </summary>
  private static (List<NtRec> recs, Dictionary<int, byte[]> blobs) NtVorlage()
  {
    // Every later call returns the same lists and arrays, so any change to them would show up in
    // all volumes built afterwards.
    if (ntVorlage is { } v) return v;

    // Sicherheitsbeschreibungen: 0x100 für die Systemdateien (nur lesen), 0x101 für den Wurzelordner.
    var sy = Sid(5, 18);
    var ba = Sid(5, 32, 544);
    // $SDS is built in a 256 KiB buffer, and p is the write position advanced past each entry.
    var sds = new byte[0x40000];
    var sii = new List<byte[]>();
    var sdh = new List<(uint hash, uint id, byte[] e)>();
    var p = 0;
    foreach (var (id, sd) in new[]
    {
      (0x100u, Sd(0, (0x120089u, sy), (0x120089u, ba))),
      (0x101u, Sd(3, (0x1F01FFu, sy), (0x1F01FFu, ba), (0x1301BFu, Sid(5, 11)))),
    })
    {
      // Kopf im $SDS: Prüfsumme, Nummer, eigener Ort, Länge samt Kopf.
      uint hash = 0;
      // The descriptor is read as little-endian 4-byte words; the running value is rotated left by
      // 3 before each word is added. Sd only builds lengths that are multiples of 4, so the last
      // read never runs past the end.
      for (var i = 0; i < sd.Length; i += 4) hash = BitOperations.RotateLeft(hash, 3) + BinaryPrimitives.ReadUInt32LittleEndian(sd.AsSpan(i));
      var kopf = new byte[20];
      BinaryPrimitives.WriteUInt32LittleEndian(kopf, hash);
      BinaryPrimitives.WriteUInt32LittleEndian(kopf.AsSpan(4), id);
      // The entry's own offset inside $SDS, 0 for the first.
      BinaryPrimitives.WriteInt64LittleEndian(kopf.AsSpan(8), p);
      BinaryPrimitives.WriteInt32LittleEndian(kopf.AsSpan(16), 20 + sd.Length);
      kopf.CopyTo(sds, p);
      sd.CopyTo(sds, p + 20);
      // The next entry starts on a 16-byte boundary. The first entry is 20+104=124 bytes, so p
      // becomes 128; the second is 144, so p ends at 272.
      p = (p + 20 + sd.Length + 15) & ~15;
      // $SII is keyed by id and $SDH by hash and id; the data of each index entry is the 20-byte
      // header that points into $SDS.
      sii.Add(IndexEintrag(0, BitConverter.GetBytes(id), kopf));
      sdh.Add((hash, id, IndexEintrag(0, [.. BitConverter.GetBytes(hash), .. BitConverter.GetBytes(id)], kopf)));
    }
    // Auf jeden 256-KiB-Abschnitt des $SDS folgt seine Kopie.
    var sdsStrom = new byte[(0x40000 + p + 511) & ~511];
    // The stream is the full 256 KiB section followed by a mirror of its used bytes, rounded up to
    // 512: 0x40000+272 becomes 0x40200.
    sds.CopyTo(sdsStrom, 0);
    sds.AsSpan(0, p).CopyTo(sdsStrom.AsSpan(0x40000));

    // Kontingente: nur der Eintrag 1 mit den Vorgaben (keine Grenzen).
    var quote = new byte[48];
    BinaryPrimitives.WriteUInt32LittleEndian(quote, 2);
    BinaryPrimitives.WriteUInt32LittleEndian(quote.AsSpan(4), 1);
    BinaryPrimitives.WriteInt64LittleEndian(quote.AsSpan(24), -1);
    BinaryPrimitives.WriteInt64LittleEndian(quote.AsSpan(32), -1);

    var volInfo = new byte[12];
    volInfo[8] = 3; volInfo[9] = 1;                                            // Version 3.1
    byte[] bit0 = [1, 0, 0, 0, 0, 0, 0, 0];
    // Ordner and Sicht go through Datei into both the $STANDARD_INFORMATION and the $FILE_NAME of
    // the records that get them.
    const uint Ordner = 0x10000006, Sicht = 0x20000006;

    // Each record's index in recs must equal its number, since $Extend's children are looked up as
    // recs[k]; nonresident attributes name their stream or size by Code.
    var recs = new List<NtRec>
    {
      Datei(0, "$MFT", 1, 0x06, Nicht(0x80, 1), Nicht(0xB0, 2)),
      Datei(1, "$MFTMirr", 1, 0x06, Nicht(0x80, 3)),
      Datei(2, "$LogFile", 1, 0x06, Nicht(0x80, 4)),
      Datei(3, "$Volume", 1, 0x06, Res(0x60, []), Res(0x70, volInfo), Res(0x80, [])),
      Datei(4, "$AttrDef", 1, 0x06, Nicht(0x80, 5)),
      Datei(5, ".", 3, Ordner, Res(0x90, Wurzel(0x30, 1, [], true), "$I30"), Nicht(0xA0, 6, "$I30"), Res(0xB0, bit0, "$I30")),
      Datei(6, "$Bitmap", 1, 0x06, Nicht(0x80, 7)),
      Datei(7, "$Boot", 1, 0x06, Nicht(0x80, 8)),
      // $Bad ist ein Lauf ohne Cluster über das ganze Volume (Schlüssel 9 ohne Ort).
      Datei(8, "$BadClus", 1, 0x06, Res(0x80, []), Nicht(0x80, 9, "$Bad")),
      Datei(9, "$Secure", 9, Sicht, Nicht(0x80, 10, "$SDS"),
        Res(0x90, Wurzel(0, 0x12, sdh.OrderBy(x => x.hash).ThenBy(x => x.id).Select(x => x.e).ToList(), false), "$SDH"),
        Res(0x90, Wurzel(0, 0x10, sii, false), "$SII")),
      Datei(10, "$UpCase", 1, 0x06, Nicht(0x80, 11)),
      Datei(11, "$Extend", 3, Ordner, Res(0x90, Wurzel(0x30, 1, [], true), "$I30"), Nicht(0xA0, 12, "$I30"), Res(0xB0, bit0, "$I30")),
    };
    // 12 bis 15 sind belegt, aber leer; 16 bis 23 bleiben frei.
    for (var i = 12; i < 24; i++) recs.Add(i < 16 ? Datei(i, null, 1, 0x06, Res(0x80, [])) : new NtRec { Seq = (ushort)i });
    // Records 24 to 26 get parent 11 from Datei, which makes them children of $Extend.
    recs.Add(Datei(24, "$Quota", 0x0D, Sicht, Res(0x90, Wurzel(0, 0x11, [], false), "$O"),
      Res(0x90, Wurzel(0, 0x10, [IndexEintrag(0, BitConverter.GetBytes(1), quote)], false), "$Q")));
    recs.Add(Datei(25, "$ObjId", 0x0D, Sicht, Res(0x90, Wurzel(0, 0x13, [], false), "$O")));
    recs.Add(Datei(26, "$Reparse", 0x0D, Sicht, Res(0x90, Wurzel(0, 0x13, [], false), "$R")));

    // Indexblock von $Extend mit seinen drei Kindern, nach großgeschriebenem Namen sortiert.
    var kinder = new[] { 25, 24, 26 }
      .Select(k => IndexEintrag((uint)k | 1UL << 48, recs[k].A.First(x => x.Typ == 0x30).Wert, null)).ToList();
    // The order 25, 24, 26 is $ObjId, $Quota, $Reparse, their upper-case name order. Each entry's
    // reference puts sequence 1 in the top 16 bits and uses the record's $FILE_NAME value as key.
    var knoten = Knoten(kinder, false);
    // One 4096-byte INDX block. The update-sequence array sits at 40 with 9 entries (8 sectors of
    // 512 plus one). The node header at 24 places the entries at 0x40, and the allocated size is
    // 4096 minus that header's offset.
    var ext = new byte[4096];
    Encoding.ASCII.GetBytes("INDX").CopyTo(ext, 0);
    BinaryPrimitives.WriteUInt16LittleEndian(ext.AsSpan(4), 40);
    BinaryPrimitives.WriteUInt16LittleEndian(ext.AsSpan(6), 9);
    BinaryPrimitives.WriteUInt32LittleEndian(ext.AsSpan(24), 40);
    BinaryPrimitives.WriteInt32LittleEndian(ext.AsSpan(28), 40 + knoten.Length);
    BinaryPrimitives.WriteUInt32LittleEndian(ext.AsSpan(32), 4096 - 24);
    knoten.CopyTo(ext, 0x40);
    NtFixup(ext);

    // $AttrDef: Name, Typ, Sortierung, Merkmale, kleinste und größte Länge; 0x40 resident,
    // 0x80 nichtresident protokolliert, 0x02 indizierbar.
    var def = new byte[16 * 160];
    var z = 0;
    foreach (var (name, typ, sort, merk, min, max) in new (string, uint, uint, uint, long, long)[]
    {
      ("$STANDARD_INFORMATION", 0x10, 0, 0x40, 48, 72), ("$ATTRIBUTE_LIST", 0x20, 0, 0x80, 0, -1),
      ("$FILE_NAME", 0x30, 1, 0x42, 68, 578), ("$OBJECT_ID", 0x40, 0, 0x40, 0, 256),
      ("$SECURITY_DESCRIPTOR", 0x50, 0, 0x80, 0, -1), ("$VOLUME_NAME", 0x60, 0, 0x40, 2, 256),
      ("$VOLUME_INFORMATION", 0x70, 0, 0x40, 12, 12), ("$DATA", 0x80, 0, 0, 0, -1),
      ("$INDEX_ROOT", 0x90, 0, 0x40, 0, -1), ("$INDEX_ALLOCATION", 0xA0, 0, 0x80, 0, -1),
      ("$BITMAP", 0xB0, 0, 0x80, 0, -1), ("$REPARSE_POINT", 0xC0, 0, 0x80, 0, 16384),
      ("$EA_INFORMATION", 0xD0, 0, 0x40, 8, 8), ("$EA", 0xE0, 0, 0, 0, 65536),
      ("$LOGGED_UTILITY_STREAM", 0x100, 0, 0x80, 0, 65536),
    })
    {
      // Each name fits in front of the type at offset 128; the longest, $LOGGED_UTILITY_STREAM,
      // needs 44 bytes.
      var e = def.AsSpan(z++ * 160);
      Encoding.Unicode.GetBytes(name).CopyTo(e);
      BinaryPrimitives.WriteUInt32LittleEndian(e[128..], typ);
      BinaryPrimitives.WriteUInt32LittleEndian(e[136..], sort);
      BinaryPrimitives.WriteUInt32LittleEndian(e[140..], merk);
      BinaryPrimitives.WriteInt64LittleEndian(e[144..], min);
      BinaryPrimitives.WriteInt64LittleEndian(e[152..], max);
    }

    var gross = new byte[0x20000];
    // $UpCase maps each of the 65536 UTF-16 code units to ToUpperInvariant, 2 bytes each, which
    // gives 128 KiB.
    for (var c = 0; c < 0x10000; c++) BinaryPrimitives.WriteUInt16LittleEndian(gross.AsSpan(2 * c), char.ToUpperInvariant((char)c));

    // Stream keys must match the Code values used above: 5 $AttrDef, 10 $SDS, 11 $UpCase, 12 the
    // $Extend index block.
    ntVorlage = (recs, new() { [5] = def, [10] = sdsStrom, [11] = gross, [12] = ext });
    return ntVorlage.Value;

    // Systemdatei mit $STANDARD_INFORMATION und $FILE_NAME vor den übrigen Attributen; ohne Namen
    // ein belegter, leerer Datensatz.
    static NtRec Datei(int nr, string? name, ushort flags, uint nameFlags, params NtAttr[] rest)
    {
      // File attributes go at 32 and the security id at 52, where 0x101 is used only for the root
      // folder, matching the two $SDS entries.
      var si = new byte[72];
      BinaryPrimitives.WriteUInt32LittleEndian(si.AsSpan(32), nameFlags);
      BinaryPrimitives.WriteUInt32LittleEndian(si.AsSpan(52), nr == 5 ? 0x101u : 0x100u);
      var a = new List<NtAttr> { Res(0x10, si) };
      if (name != null)
      {
        // 66 fixed bytes plus the UTF-16 name.
        var fn = new byte[66 + 2 * name.Length];
        // Eltern: der Wurzelordner, für die Kinder von $Extend dieser.
        var eltern = nr < 24 ? 5UL : 11UL;
        // Record number in the low 48 bits, sequence in the top 16. They are equal here because
        // Seq gives record 5 sequence 5 and record 11 sequence 11.
        BinaryPrimitives.WriteUInt64LittleEndian(fn, eltern | eltern << 48);
        BinaryPrimitives.WriteUInt32LittleEndian(fn.AsSpan(56), nameFlags);
        fn[64] = (byte)name.Length;
        fn[65] = 3;                                                             // Win32 und DOS
        Encoding.Unicode.GetBytes(name).CopyTo(fn, 66);
        // idx 1 marks the resident name as indexed, as the $I30 indexes of the folders require.
        a.Add(Res(0x30, fn, idx: 1));
      }
      a.AddRange(rest);
      // Ids follow list order, and NextId is one past the last.
      for (var i = 0; i < a.Count; i++) a[i].Id = (ushort)i;
      // Folgenummer wie die Nummer des Datensatzes, bei $MFT und in $Extend 1.
      return new NtRec
      {
        Seq = (ushort)(nr is > 0 and < 24 ? nr : 1), Lnk = (ushort)(name != null ? 1 : 0), Flags = flags,
        NextId = (ushort)a.Count, A = a,
      };
    }

    static NtAttr Res(uint typ, byte[] wert, string name = "", byte idx = 0) => new() { Typ = typ, Wert = wert, Name = name, Idx = idx };

    // Only the stream key is stored; size and placement come from the tables that NtDatensatz
    // receives.
    static NtAttr Nicht(uint typ, byte code, string name = "") => new() { Typ = typ, NonRes = true, Code = code, Name = name };

    // Indexeintrag: Dateiverweis für Ordner, sonst Ort und Länge der Daten hinter dem Schlüssel.
    static byte[] IndexEintrag(ulong verweis, byte[] schluessel, byte[]? daten)
    {
      // Length is 16 header bytes plus key plus data, rounded up to 8. An 8-byte $SDH key with the
      // 20-byte header gives 44, stored as 48.
      var e = new byte[(16 + schluessel.Length + (daten?.Length ?? 0) + 7) & ~7];
      BinaryPrimitives.WriteUInt64LittleEndian(e, verweis);
      if (daten != null)
      {
        // With data, the first 4 bytes hold the data offset and length instead of a reference;
        // every caller passing data passes verweis 0.
        BinaryPrimitives.WriteUInt16LittleEndian(e, (ushort)(16 + schluessel.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(2), (ushort)daten.Length);
        daten.CopyTo(e, 16 + schluessel.Length);
      }
      BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(8), (ushort)e.Length);
      BinaryPrimitives.WriteUInt16LittleEndian(e.AsSpan(10), (ushort)schluessel.Length);
      schluessel.CopyTo(e, 16);
      return e;
    }

    // Die Einträge und der Schlusseintrag, der bei großem Index auf den Block mit VCN 0 zeigt.
    static byte[] Knoten(List<byte[]> eintraege, bool gross)
    {
      // The end entry is 16 bytes, or 24 with room for the child VCN, which stays 0; flag 2 marks
      // the last entry, and 3 adds the subnode flag.
      var ende = new byte[gross ? 24 : 16];
      BinaryPrimitives.WriteUInt16LittleEndian(ende.AsSpan(8), (ushort)ende.Length);
      ende[12] = (byte)(gross ? 3 : 2);
      return [.. eintraege.SelectMany(x => x), .. ende];
    }

    // $INDEX_ROOT: Attributtyp, Sortierung, 4096-Byte-Blöcke, dann der Knotenkopf und die Einträge.
    static byte[] Wurzel(uint typ, uint sortierung, List<byte[]> eintraege, bool gross)
    {
      var knoten = Knoten(eintraege, gross);
      var w = new byte[32 + knoten.Length];
      BinaryPrimitives.WriteUInt32LittleEndian(w, typ);
      BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(4), sortierung);
      // The node header follows at 16. Entries start 16 bytes into it, used and allocated size are
      // both 16 plus the entries, and flag 1 is set only for a large index.
      BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(8), 4096);
      BinaryPrimitives.WriteUInt32LittleEndian(w.AsSpan(16), 16);
      BinaryPrimitives.WriteInt32LittleEndian(w.AsSpan(20), 16 + knoten.Length);
      BinaryPrimitives.WriteInt32LittleEndian(w.AsSpan(24), 16 + knoten.Length);
      w[28] = (byte)(gross ? 1 : 0);
      knoten.CopyTo(w, 32);
      return w;
    }

    // Revision 1, the sub-authority count, and a 6-byte big-endian authority with only its last
    // byte set, then the little-endian sub-authorities; Sid(5, 32, 544) is 16 bytes.
    static byte[] Sid(byte autoritaet, params uint[] teile)
    {
      var b = new byte[8 + 4 * teile.Length];
      b[0] = 1; b[1] = (byte)teile.Length; b[7] = autoritaet;
      for (var i = 0; i < teile.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(8 + 4 * i), teile[i]);
      return b;
    }

    // Selbstbezogene Beschreibung: Kopf, DACL mit erlaubenden Einträgen, Besitzer und Gruppe Administratoren.
    byte[] Sd(byte vererben, params (uint maske, byte[] sid)[] erlaubt)
    {
      // A local function, not static, because it reads ba. Layout: 20-byte header, ACL at 20, then
      // owner and group, both ba. Each ACE is 8 bytes plus its SID, with type 0 and vererben in
      // its flags.
      var acl = 8 + erlaubt.Sum(x => 8 + x.sid.Length);
      var d = new byte[20 + acl + 2 * ba.Length];
      d[0] = 1;
      BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(2), 0x8004);           // selbstbezogen, DACL da
      BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(4), 20 + acl);
      BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(8), 20 + acl + ba.Length);
      BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(16), 20);
      d[20] = 2;
      BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(22), (ushort)acl);
      BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(24), (ushort)erlaubt.Length);
      var o = 28;
      foreach (var (maske, sid) in erlaubt)
      {
        d[o + 1] = vererben;
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(o + 2), (ushort)(8 + sid.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(o + 4), maske);
        sid.CopyTo(d, o + 8);
        o += 8 + sid.Length;
      }
      ba.CopyTo(d, o);
      ba.CopyTo(d, o + ba.Length);
      return d;
    }
  }

  /// <summary>
  /// Reservierte und echte Größe für den $FILE_NAME eines Datensatzes, aus seinem unbenannten $DATA.
  /// </summary>
  private static (long reserviert, long echt) NtGroessen(NtRec r, Dictionary<int, (long Bytes, long Anzahl)> groesse, long ca)
  {
    // Only the unnamed $DATA counts; a record without one reports 0 for both sizes.
    var d = r.A.FirstOrDefault(a => a.Typ == 0x80 && a.Name == "");
    if (d == null) return (0, 0);
    // Resident values are rounded up to 8 for the reserved size, e.g. 12 bytes reserve 16.
    if (!d.NonRes) return ((d.Wert.Length + 7) & ~7, d.Wert.Length);
    // Nonresident values reserve whole clusters of ca bytes, while echt is the byte count; a Code
    // missing from groesse throws.
    return (groesse[d.Code].Anzahl * ca, groesse[d.Code].Bytes);
  }

  /// <summary>
  /// Ein ganzer FILE-Datensatz von 1024 Byte. Nichtresidente Attribute liegen mit einem Lauf an
  /// ihrem Ort aus der Aufteilung; ohne Ort als Lauf ohne Cluster.
  /// </summary>
  private static byte[] NtDatensatz(int nr, NtRec r, Dictionary<int, (long Bytes, long Anzahl)> groesse, Dictionary<int, long> fp, long ca)
  {
    // The update-sequence array sits at 0x30 with 3 entries (two 512-byte sectors plus one), the
    // first attribute at 0x38, and the record number at 44.
    var d = new byte[1024];
    Encoding.ASCII.GetBytes("FILE").CopyTo(d, 0);
    BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(4), 0x30);
    BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(6), 3);
    BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(16), r.Seq);
    BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(18), r.Lnk);
    BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(20), 0x38);
    BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(22), r.Flags);
    BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(28), 1024);
    BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(40), r.NextId);
    BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(44), (uint)nr);
    var o = 0x38;
    foreach (var a in r.A)
    {
      var name = Encoding.Unicode.GetBytes(a.Name);
      // Headers are 24 bytes for resident and 64 for nonresident attributes. $I30 (8 bytes) after
      // a 24-byte header puts the value at 32.
      var kopf = a.NonRes ? 64 : 24;
      // Der Wert bzw. die Läufe folgen dem Namen, auf 8 Byte ausgerichtet.
      var wo = (kopf + name.Length + 7) & ~7;
      byte[] inhalt;
      if (a.NonRes)
      {
        var (bytes, anzahl) = groesse[a.Code];
        // One run at the cluster fp gives for this Code, or -1 when fp has no place, which Laeufe
        // receives unchanged; the last VCN is anzahl-1.
        inhalt = Laeufe(fp.GetValueOrDefault(a.Code, -1), anzahl);
        BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(o + 24), anzahl - 1);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(o + 32), (ushort)wo);
        // The allocated size is whole clusters; the real and the initialized size are both the
        // byte count.
        BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(o + 40), anzahl * ca);
        BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(o + 48), bytes);
        BinaryPrimitives.WriteInt64LittleEndian(d.AsSpan(o + 56), bytes);
      }
      else
      {
        inhalt = a.Wert;
        BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(o + 16), inhalt.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(o + 20), (ushort)wo);
        d[o + 22] = a.Idx;
      }
      // Rounding to 8 keeps the next attribute header aligned.
      var laenge = (wo + inhalt.Length + 7) & ~7;
      BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(o), a.Typ);
      BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(o + 4), laenge);
      d[o + 8] = (byte)(a.NonRes ? 1 : 0);
      d[o + 9] = (byte)a.Name.Length;
      BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(o + 10), (ushort)kopf);
      BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(o + 12), a.Flags);
      BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(o + 14), a.Id);
      name.CopyTo(d, o + kopf);
      inhalt.CopyTo(d, o + wo);
      o += laenge;
    }
    // Endmarke und vier Byte Rest gehören zur belegten Länge.
    BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(o), 0xFFFFFFFF);
    BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(24), o + 8);
    NtFixup(d);
    return d;
  }

#endregion
}
