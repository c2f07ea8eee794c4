using System.Buffers.Binary;
using System.Text;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

public static partial class Engine
{
  /// <summary>
  /// Clustergröße für NTFS bei der eigenen Formatierung –
  /// so wie es Windows selbst bei vergleichbarer Plattengröße wählt.
  /// </summary>
  public static int NtfsCluster(long bytes)
  {
    // Thresholds are in TiB: up to 16 gives 4 KiB, 20 TiB gives 8 KiB, and above 128 gives 64 KiB.
    return bytes <= 16L << 40 ? 4096
      : bytes <= 32L << 40 ? 8192
      : bytes <= 64L << 40 ? 16384
      : bytes <= 128L << 40 ? 32768
      : 65536;
  }

#region Binary-Format

  /// <summary>Datenlauf-Liste für einen einzelnen Lauf: Länge und Ort als vorzeichenbehaftete Zahlen, abgeschlossen mit 0.</summary>
  private static byte[] Laeufe(long lcn, long anzahl)
  {
    static byte[] Zahl(long v, bool vorzeichen)
    {
      var o = new List<byte>();
      do
      {
        o.Add((byte)v);
        v >>= 8;
        // The signed form stops once the remaining bits only repeat the sign of the last byte, so
        // 200 gives C8 00 and -1 gives FF.
        var zuEnde = vorzeichen ? (v == 0 && (o[^1] & 0x80) == 0) || (v == -1 && (o[^1] & 0x80) != 0) : v == 0;
        if (zuEnde) break;
      } while (true);
      return o.ToArray();
    }

    var b = new List<byte>();
    var zaehl = Zahl(anzahl, true);
    // Negativer Ort: Lauf ohne Cluster auf der Platte (sparse).
    if (lcn < 0)
    {
      // A sparse run has 0 in the high nibble, so only the length bytes follow.
      b.Add((byte)zaehl.Length);
      b.AddRange(zaehl);
    }
    else
    {
      var folge = Zahl(lcn, true);
      // In the header byte, the low nibble is the byte count of the length and the high nibble
      // that of the location, so length 200 at cluster 4 gives 0x12.
      b.Add((byte)(zaehl.Length | (folge.Length << 4)));
      b.AddRange(zaehl);
      b.AddRange(folge);
    }
    b.Add(0);
    return b.ToArray();
  }

  /// <summary>
  /// Trägt die Update-Sequenz ein: die letzten beiden Byte jedes Sektors wandern ins
  /// Sequenzfeld, an ihre Stelle kommt die Folgenummer 1.
  /// </summary>
  private static void NtFixup(Span<byte> r, int sektor = 512)
  {
    var ortOrte = BinaryPrimitives.ReadUInt16LittleEndian(r[4..]);
    var zahl = BinaryPrimitives.ReadUInt16LittleEndian(r[6..]);
    BinaryPrimitives.WriteUInt16LittleEndian(r[ortOrte..], 0x0001);
    // The count includes the sequence number itself, so 9 covers 8 sectors; the span must be at
    // least (count - 1) * 512 bytes long.
    for (var s = 1; s < zahl; s++)
    {
      r.Slice(s * sektor - 2, 2).CopyTo(r[(ortOrte + 2 * s)..]);
      BinaryPrimitives.WriteUInt16LittleEndian(r[(s * sektor - 2)..], 0x0001);
    }
  }

#endregion

#region NTFS-Formatierung

  /// <summary>Ob eine Blockgruppe eine Sicherung trägt: 0, 1 und die Potenzen von 3, 5 und 7.</summary>
  private static bool HatSicherung(long gr)
  {
    // Groups 0 and 1 always qualify; otherwise gr must equal 3, 5 or 7 raised to a power of at
    // least 1, so 25 qualifies and 10 does not.
    if (gr <= 1) return true;
    foreach (var p in new[] { 3L, 5, 7 })
    {
      var m = p;
      while (m < gr) m *= p;
      if (m == gr) return true;
    }
    return false;
  }

  /// <summary>CRC16-Quersumme: Polynom 0x8005, bitweise rückwärts, fortgesetzt ab <paramref name="crc"/>.</summary>
  private static ushort Crc16(ushort crc, ReadOnlySpan<byte> d)
  {
    foreach (var b in d)
    {
      crc ^= b;
      // 0xA001 is 0x8005 with its bit order reversed, as the right shift requires.
      for (var i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
    }
    return crc;
  }

  /// <summary>
  /// Legt auf einer vorhandenen Partition ein frisches NTFS an und vermerkt sie bei MBR
  /// als NTFS-Typ. Achtung: das vorhandene Dateisystem wird ohne Rückfrage überschrieben.
  /// </summary>
  /// <param name="start">Startsektor der Partition – danach wird sie in der Tabelle nachgeschlagen.</param>
  /// <param name="cluster">Clustergröße in Byte, 0 für diejenige, die Windows für diese Plattengröße nimmt.</param>
  /// <param name="name">Datenträgerbezeichnung (wird auf 32 Zeichen gekürzt).</param>
  public static JsonObject NtfsFormatieren(IGeraet g, long start, int cluster, string name, Melder? melden = null,
    CancellationToken ct = default)
  {
    var tab = Lesen(g);
    var s = tab.Sektor;
    var e = tab.Eintraege.FirstOrDefault(x => x.Start == start && !x.Erweitert)
      ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
    Pruefe(s == 512, "Die eigene NTFS-Engine kann nur Platten mit 512-Byte-Sektoren.");
    var laenge = e.Laenge;

    // A value of 0 picks the size from the partition length in bytes.
    if (cluster <= 0) cluster = NtfsCluster(laenge * s);
    Pruefe(cluster is >= 512 and <= 65536 && (cluster & (cluster - 1)) == 0, "Diese Clustergröße geht bei NTFS nicht.");
    long ca = cluster;
    var spc = cluster / s;
    // The last sector holds the boot sector backup and is left out of the cluster count. For 1 GiB
    // with 8 sectors per cluster, letzter is 2097151, giving 262143 clusters.
    var letzter = laenge - 1;
    var clusterZahl = letzter / spc;
    // Cluster numbers must stay below 2^32 - 1.
    Pruefe(clusterZahl < 0xFFFFFFFFL, "Die Partition ist für diese Clustergröße zu groß.");

    // --- Vorlage: die eingebauten Dateien --------------------------------

    var (vorlage, stroeme) = NtVorlage();
    // The MFT holds at least the 27 system records and never less than one cluster of 1024-byte
    // records; a 64 KiB cluster gives 64 records.
    var mftSeg = (int)Math.Max(27L, ca / 1024);
    var mftZhl = mftSeg * 1024L;
    var idxZhl = Math.Max(4096L, Math.Min(ca, mftZhl));
    // The log is about 1% of the partition, rounded down to whole clusters and held between max(2
    // MiB, one cluster) and 64 MiB; 1 GiB gives 10735616 bytes.
    var logBytes = Math.Clamp(laenge * s / 100 / ca * ca, Math.Max(2L << 20, ca), 64L << 20);
    // The bitmap is rounded up to whole 8-byte words, so 262143 clusters give 32768 bytes.
    var bitmapBytes = (clusterZahl + 63) / 64 * 8;

    // --- Layout: welche Struktur in welchen Cluster ----------------------

    var groesse = new Dictionary<int, (long Bytes, long Anzahl)>
    {
      [8] = (8192, Cluster(8192)),                    // Boot-Sektoren
      [9] = (clusterZahl * ca, clusterZahl),          // $BadClus:$Bad, ohne eigene Cluster
      [2] = (8, 1),                                   // Belegung der $MFT-Datensätze
      [1] = (mftZhl, Cluster(mftZhl)),                // $MFT
      [3] = (idxZhl, Cluster(idxZhl)),                // Spiegel der ersten Datensätze
      [6] = (4096, Cluster(4096)),                    // Indexblock des Wurzelordners
      [12] = (stroeme[12].Length, Cluster(stroeme[12].Length)),
      [5] = (stroeme[5].Length, Cluster(stroeme[5].Length)),
      [7] = (bitmapBytes, Cluster(bitmapBytes)),      // Belegungskarte
      [10] = (stroeme[10].Length, Cluster(stroeme[10].Length)),
      [11] = (stroeme[11].Length, Cluster(stroeme[11].Length)),
      [4] = (logBytes, Cluster(logBytes)),            // Logdatei
    };
    var fp = new Dictionary<int, long>();
    long z = 0;
    // Structures lie back to back from cluster 0 in this order; the boot file must stay first,
    // since the boot sector is written at the partition start.
    foreach (var n in new[] { 8, 2, 1, 3, 6, 12, 5, 7, 10, 11, 4 })
    {
      fp[n] = z;
      z += groesse[n].Anzahl;
    }
    // This leaves at least 16 free clusters beyond the layout.
    Pruefe(z + 16 < clusterZahl, "Die Partition ist für NTFS zu klein.");

    // --- Datensätze ergänzen: Zeiten, Größen, Bezeichnung ----------------

    var jetzt = (ulong)DateTime.UtcNow.ToFileTimeUtc();
    var sernum = (ulong)Random.Shared.NextInt64(long.MinValue, long.MaxValue);
    // This is clusters per index block for clusters up to 4096 bytes, so 1024 gives 4.
    var cpsB = ca <= 4096 ? (byte)(4096 / ca) : (byte)8;
    var bz = (name ?? "").Trim();
    if (bz.Length > 32) bz = bz[..32];

    // Die Vorlage ist geteilt – eigene Schicht, in der umgeschrieben wird.
    // So bleibt die Vorlage unberührt für jede weitere Formatierung.
    var recs = vorlage.Select(r => new NtRec
    {
      Seq = r.Seq, Lnk = r.Lnk, Flags = r.Flags, NextId = r.NextId,
      A = r.A.Select(a => new NtAttr
      {
        Typ = a.Typ, Flags = a.Flags, Id = a.Id, Name = a.Name,
        NonRes = a.NonRes, Idx = a.Idx, Code = a.Code, Wert = (byte[])a.Wert.Clone(),
      }).ToList(),
    }).ToList();
    foreach (var r in recs)
      foreach (var a in r.A)
        switch (a.Typ)
        {
          case 0x10:   // StandardInformation: Zeiten
            for (var k = 0; k < 4; k++) BinaryPrimitives.WriteUInt64LittleEndian(a.Wert.AsSpan(k * 8), jetzt);
            break;
          case 0x30:   // Name: gemeinsame Zeiten und Größen
            for (var k = 0; k < 4; k++) BinaryPrimitives.WriteUInt64LittleEndian(a.Wert.AsSpan(8 + k * 8), jetzt);
            // Names whose flags carry 0x10000000 get sizes of 0; all others take their sizes from
            // the layout.
            var keinOrdner = (BinaryPrimitives.ReadUInt32LittleEndian(a.Wert.AsSpan(56)) & 0x10000000) == 0;
            var (reserviert, echt) = keinOrdner ? NtGroessen(r, groesse, ca) : (0L, 0L);
            BinaryPrimitives.WriteInt64LittleEndian(a.Wert.AsSpan(40), reserviert);
            BinaryPrimitives.WriteInt64LittleEndian(a.Wert.AsSpan(48), echt);
            break;
          case 0x60:   // VolumeName
            a.Wert = Encoding.Unicode.GetBytes(bz);
            break;
          case 0x90:   // IndexRoot: Cluster-Größe des Verzeichnisses
            a.Wert[12] = cpsB;
            break;
        }

    // --- Wurzelordner: die Einträge sortiert 'reinlegen -------------------
    //
    // NTFS sucht die Einträge in den Verzeichnissen über einen Suchbaum, der
    // die Reihenfolge als wahr annimmt. Die zwölf Einträge passen in einen
    // Indexblock – Sortierung ist hier der gesamte Aufwand eines Baumes.

    var eintraege = Enumerable.Range(0, 12)
      .Select(k => (k, schluessel: recs[k].A.First(x => x.Typ == 0x30).Wert))
      .OrderBy(x => Encoding.Unicode.GetString(x.schluessel, 0x42, x.schluessel[0x40] * 2).ToUpperInvariant(), StringComparer.Ordinal)
      .ToList();
    var ix = new byte[4096];
    Encoding.ASCII.GetBytes("INDX").CopyTo(ix, 0);
    BinaryPrimitives.WriteUInt16LittleEndian(ix.AsSpan(4), 40);                 // erste USA-Ziffer
    BinaryPrimitives.WriteUInt16LittleEndian(ix.AsSpan(6), 9);                  // 1 + Sektoren
    var off = 0x40;
    foreach (var (k, schluessel) in eintraege)
    {
      // An entry is a 16-byte header plus the name attribute, rounded up to 8; a 74-byte key gives
      // 96.
      var eintragLaenge = (16 + schluessel.Length + 7) & ~7;
      // The file reference holds the record number in the low 48 bits and the sequence number in
      // the high 16.
      BinaryPrimitives.WriteUInt64LittleEndian(ix.AsSpan(off), (ulong)k | ((ulong)recs[k].Seq << 48));
      BinaryPrimitives.WriteUInt16LittleEndian(ix.AsSpan(off + 8), (ushort)eintragLaenge);
      BinaryPrimitives.WriteUInt16LittleEndian(ix.AsSpan(off + 10), (ushort)schluessel.Length);
      schluessel.CopyTo(ix, off + 16);
      off += eintragLaenge;
    }
    // The closing entry is 16 bytes long with flag 2 and no key.
    BinaryPrimitives.WriteUInt16LittleEndian(ix.AsSpan(off + 8), 16);           // Ende-Eintrag
    BinaryPrimitives.WriteUInt32LittleEndian(ix.AsSpan(off + 12), 2);
    off += 16;
    // Offsets in the node header count from byte 24, so 40 puts the first entry at 0x40.
    BinaryPrimitives.WriteUInt32LittleEndian(ix.AsSpan(24), 40);                // Blockkopf folgt ab Ziffernfeld
    BinaryPrimitives.WriteUInt32LittleEndian(ix.AsSpan(28), (uint)(off - 24));
    BinaryPrimitives.WriteUInt32LittleEndian(ix.AsSpan(32), 4096 - 24);
    // This must run after every byte of the block is filled, because it moves the last two bytes
    // of each 512-byte sector into the sequence array.
    NtFixup(ix);

    // --- Datensätze vervielfältigen und in die Karte malen ---------------

    var mft = new byte[groesse[1].Anzahl * ca];
    // Records from 27 upward are empty placeholders that carry only their number as sequence.
    for (var i = 0; i < mftSeg; i++)
      NtDatensatz(i, i >= 27 ? new NtRec { Seq = (ushort)i } : recs[i], groesse, fp, ca).CopyTo(mft, i * 1024);

    var bm = new byte[groesse[7].Anzahl * ca];
    for (long i = 0; i < z; i++) bm[i >> 3] |= (byte)(1 << (int)(i & 7));
    // Bits past the last real cluster are set, so the padding is never handed out.
    for (var i = clusterZahl; i < bitmapBytes * 8; i++) bm[i >> 3] |= (byte)(1 << (int)(i & 7));

    var ob = new byte[ca];
    // Bit i is set for each system record whose flags mark it in use.
    for (var i = 0; i < 27; i++)
      if ((recs[i].Flags & 1) != 0) ob[i >> 3] |= (byte)(1 << (i & 7));

    var bs = new byte[groesse[8].Anzahl * ca];
    bs[0] = 0xEB; bs[1] = 0x52; bs[2] = 0x90;
    Encoding.ASCII.GetBytes("NTFS    ").CopyTo(bs, 3);
    BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(11), (ushort)s);
    bs[13] = (byte)spc;
    bs[21] = 0xF8;
    BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(24), 63);
    BinaryPrimitives.WriteUInt16LittleEndian(bs.AsSpan(26), 255);
    // The hidden-sectors field is 32 bits, so larger starts are clamped.
    BinaryPrimitives.WriteUInt32LittleEndian(bs.AsSpan(28), (uint)Math.Min(start, uint.MaxValue));
    bs[36] = 0x80; bs[38] = 0x80;
    BinaryPrimitives.WriteInt64LittleEndian(bs.AsSpan(40), letzter);
    BinaryPrimitives.WriteInt64LittleEndian(bs.AsSpan(48), fp[1]);
    BinaryPrimitives.WriteInt64LittleEndian(bs.AsSpan(56), fp[3]);
    // A positive value is clusters per 1024-byte record; for larger clusters, 246 is the signed
    // -10, meaning 2^10 bytes.
    bs[64] = ca <= 1024 ? (byte)(1024 / ca) : (byte)(256 - 10);
    // This follows the same rule for 4096-byte index blocks, with 256 - 12 meaning 2^12 bytes.
    bs[68] = ca <= 4096 ? (byte)(4096 / ca) : (byte)(256 - 12);
    BinaryPrimitives.WriteUInt64LittleEndian(bs.AsSpan(72), sernum);
    bs[84] = 0xFA; bs[85] = 0xF4; bs[86] = 0xEB; bs[87] = 0xFD;
    bs[510] = 0x55; bs[511] = 0xAA;

    // --- Hinein damit ----------------------------------------------------

    var basis = start * s;
    // The total is one more than the bytes reported in the loop, so progress only reaches it in
    // the final call.
    var gesamt = groesse[4].Anzahl * ca + 1;
    // The log file is filled with 0xFF in chunks of at most 1 MiB, checking for cancellation
    // before each one.
    var fill = new byte[Math.Min(1L << 20, groesse[4].Anzahl * ca)];
    Array.Fill(fill, (byte)0xFF);
    for (long k = 0; k < groesse[4].Anzahl * ca; k += fill.Length)
    {
      ct.ThrowIfCancellationRequested();
      var c = (int)Math.Min(fill.Length, groesse[4].Anzahl * ca - k);
      g.Schreiben(Ort(4) + k, fill.AsSpan(0, c));
      melden?.Invoke("ntfs", k + c, gesamt);
    }
    Schreib(g, Ort(7), bm);
    Ablegen(11, stroeme[11]);
    Ablegen(10, stroeme[10]);
    Ablegen(5, stroeme[5]);
    Ablegen(12, stroeme[12]);
    Ablegen(6, ix);
    var kopf = new byte[groesse[3].Anzahl * ca];
    // The mirror copies the first idxZhl bytes of the MFT, zero-padded to whole clusters.
    Array.Copy(mft, kopf, Math.Min(idxZhl, mft.Length));
    Schreib(g, Ort(3), kopf);
    Schreib(g, Ort(1), mft);
    Schreib(g, Ort(2), ob);
    // Sicherung des Bootsektors im letzten Sektor der Partition.
    Schreib(g, basis + letzter * s, bs.AsSpan(0, s));
    g.Sichern();
    Schreib(g, Ort(8), bs);
    g.Sichern();
    melden?.Invoke("ntfs", gesamt, gesamt);

    // --- An der Tabelle als Microsoft-Typ vermerken ----------------------

    if (tab.Stil == "MBR" && e.MbrTyp != 7)
    {
      // For a logical partition, the type byte sits at 450 of its EBR, which is the first entry at
      // 446 plus 4.
      if (e.Logisch)
      {
        var ebr = Lies(g, e.EbrLba * s, s);
        ebr[450] = 0x07;
        Schreib(g, e.EbrLba * s, ebr);
      }
      else
      {
        tab.Mbr[446 + e.Platz * 16 + 4] = 0x07;
        Schreib(g, 0, tab.Mbr);
      }
      g.Sichern();
    }

    return new()
    {
      ["cluster"] = cluster,
      ["cluster_anzahl"] = clusterZahl,
      ["seriennummer"] = sernum.ToString("X16"),
    };

    // This rounds up: 8192 bytes at 4096 per cluster gives 2, and 1 byte gives 1.
    long Cluster(long bytes) => (bytes + ca - 1) / ca;

    long Ort(int nr) => basis + fp[nr] * ca;

    void Ablegen(int nr, byte[] daten) => Schreib(g, Ort(nr), daten);
  }
#endregion

#region Formatieren

  /// <summary>Die Dateisysteme, die <see cref="LinuxFormatieren"/> selbst anlegt.</summary>
  public static readonly string[] LinuxDateisysteme = { "Ext2", "Ext3", "Ext4", "Linux-Swap" };

  /// <summary>
  /// Legt in einer vorhandenen Partition ein frisches Linux-Dateisystem an oder richtet
  /// ein Auslagerungsband ein (mkswap) und vermerkt den passenden Typ in der Tabelle.
  /// Mit <paramref name="start"/> wird die Partition in der Tabelle nachgeschlagen.
  /// </summary>
  public static JsonObject LinuxFormatieren(IGeraet g, long start, string fs, string name, Melder? melden = null, CancellationToken ct = default)
  {
    Pruefe(LinuxDateisysteme.Contains(fs), "Unbekanntes Dateisystem.");
    var tab = Lesen(g);
    var s = tab.Sektor;
    var e = tab.Eintraege.FirstOrDefault(x => x.Start == start && !x.Erweitert)
      ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");

    var basis = e.Start * s;
    var groesse = e.Laenge * s;
    // A no-op reporter lets the ext writer call it without null checks.
    melden ??= (_, _, _) => { };
    var o = fs == "Linux-Swap"
      ? Swap(g, basis, groesse, name)
      : Ext(g, basis, groesse, fs, name, melden, ct);
    g.Sichern();

    // Den Typ an der Tabelle vermerken: Linux bzw. Linux-Swap
    var swap = fs == "Linux-Swap";
    if (tab.Stil == "MBR")
    {
      var mt = swap ? (byte)0x82 : (byte)0x83;
      if (e.Logisch)
      {
        var ebr = Lies(g, e.EbrLba * s, s);
        ebr[450] = mt;
        Schreib(g, e.EbrLba * s, ebr);
      }
      else
      {
        tab.Mbr[446 + e.Platz * 16 + 4] = mt;
        Schreib(g, 0, tab.Mbr);
      }
    }
    else if (tab.Stil == "GPT")
    {
      (swap ? GSwap : GLinux).TryWriteBytes(tab.Feld.AsSpan(e.Platz * tab.EintragGroesse, 16));
      // Only the type GUID, the first 16 bytes of the entry, changes before the GPT is written
      // back.
      GptFeldSchreiben(g, tab);
    }
    g.Sichern();
    return o;
  }

  #endregion

  #region Dateisystem erkennen

  /// <summary>
  /// Stellt anhand des Kopfbereiches fest, ob eine Partition ein Ext-Dateisystem
  /// oder ein Auslagerungsband enthält, und gibt zugleich dessen Bezeichnung zurück.
  /// </summary>
  public static (string Fs, string Bezeichnung)? LinuxKennung(ReadOnlySpan<byte> b)
  {
    // Both checks read within the first 8192 bytes, so shorter input yields null.
    if (b.Length < 8192) return null;
    // Ext2/3/4: Magie 0xEF53 an Byte 1080 des Superblocks (beginnt bei Byte 1024)
    if (BinaryPrimitives.ReadUInt16LittleEndian(b[1080..]) == 0xEF53)
    {
      var compat = BinaryPrimitives.ReadUInt32LittleEndian(b[(1024 + 92)..]);
      var incompat = BinaryPrimitives.ReadUInt32LittleEndian(b[(1024 + 96)..]);
      var ro = BinaryPrimitives.ReadUInt32LittleEndian(b[(1024 + 100)..]);
      // Any incompat bit of 0x0340 or ro_compat bit of 0x0388 means Ext4; otherwise the compat
      // journal bit 0x0004 means Ext3.
      var fs = (incompat & 0x0340) != 0 || (ro & 0x0388) != 0 ? "Ext4"
             : (compat & 0x0004) != 0              ? "Ext3"
             : "Ext2";
      return (fs, Bezeichnung(b.Slice(1024 + 120, 16)));
    }
    // Swap: Kennzeichnung am Ende der ersten 4096-Byte-Seite
    if (Encoding.ASCII.GetString(b.Slice(4096 - 10, 10)) == "SWAPSPACE2")
      return ("Linux-Swap", Bezeichnung(b.Slice(1024 + 28, 16)));
    return null;

    // Die Bezeichnung steht als UTF-8, mit Nullen aufgefüllt.
    static string Bezeichnung(ReadOnlySpan<byte> b) => Encoding.UTF8.GetString(b).TrimEnd('\0');
  }

  /// <summary>
  /// Wie <see cref="LinuxKennung(ReadOnlySpan{byte})"/>, aber unmittelbar von der physischen
  /// Platte gelesen. Der Versatz muss auf 4096 Byte ausgerichtet sein; ohne Windows, ohne
  /// Rechte oder bei zu kurzem Lesen liefert sie nichts.
  /// </summary>
  public static (string Fs, string Bezeichnung)? LinuxKennung(uint platte, ulong offset)
  {
    try
    {
      // Unaligned offsets and non-Windows hosts return null before the disk is opened.
      if (!OperatingSystem.IsWindows() || offset % 4096 != 0) return null;
      using var h = File.OpenHandle($@"\\.\PhysicalDrive{platte}", FileMode.Open, FileAccess.Read,
        FileShare.ReadWrite, FileOptions.WriteThrough | (FileOptions)0x20000000);
      using var puffer = new Werkzeuge.Ausgerichtet(8192);
      // A short read yields null, and any exception below also yields null.
      return RandomAccess.Read(h, puffer.Memory.Span, (long)offset) == 8192
        ? LinuxKennung(puffer.Memory.Span) : null;
    }
    catch { return null; }
  }

  /// <summary>Richtet ein Linux-Auslagerungsband ein, wie es mkswap tut.</summary>
  private static JsonObject Swap(IGeraet g, long basis, long bytes, string name)
  {
    var seiten = bytes / 4096;
    Pruefe(seiten >= 10, "Für Linux-Swap ist die Partition zu klein.");

    // Kopf wie mkswap: Format-Version 1, höchste Seitenzahl, UUID, Bezeichnung,
    // und am Ende des ersten 4096-Bytes-Blocks die Kennzeichnung „SWAPSPACE2".
    var k = new byte[4096];
    BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(1024), 1);
    // This is the highest page index: 1 GiB is 262144 pages, so 262143.
    BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(1028), (uint)Math.Min(seiten - 1, uint.MaxValue));
    var uuid = Guid.NewGuid();
    // Big-endian bytes keep the UUID in its textual order.
    uuid.ToByteArray(bigEndian: true).CopyTo(k, 1036);
    Etikett(name, 16).CopyTo(k, 1052);
    Encoding.ASCII.GetBytes("SWAPSPACE2").CopyTo(k, 4086);
    Schreib(g, basis, k);
    // Die letzte Seite des Bandes wird genullt.
    var letzte = (bytes / 4096 - 1) * 4096;
    if (letzte > 0) Schreib(g, basis + letzte, new byte[4096]);
    return new()
    {
      ["seiten"] = seiten,
      ["uuid"] = uuid.ToString(),
    };
  }

  /// <summary>Bezeichnung als UTF-8, auf <paramref name="n"/> Byte gekürzt und mit Nullen aufgefüllt.</summary>
  private static byte[] Etikett(string name, int n)
  {
    // A null name gives n zero bytes, and shorter names are padded with zeros.
    var o = new byte[n];
    var b = Encoding.UTF8.GetBytes(name ?? "");
    Array.Copy(b, o, Math.Min(n, b.Length));
    return o;
  }

  #endregion
}
