/*
 * Clones chosen partitions from one device to another with the same sector size, and can move and
 * enlarge them to fill a larger target. It also adds or clears single partition-table entries and
 * overwrites a byte range in one or more pattern passes. PlatteKopieren reads the source table and
 * plans a target start and size for each partition. It then clears the target's table areas,
 * copies the data, and writes the new MBR or GPT tables last. EintragAnlegen and EintragLeeren
 * re-read the table on each call, change the in-memory copy and write it back. Durchgaenge
 * supplies the pass list that Ueberschreiben works through.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TorviVel.Kern;

public static partial class Engine
{
    /// <summary>
    /// nur holds source start sectors to copy, and null means every entry. When anpassen is set,
    /// partitions may be shifted and enlarged. The result reports the layout, the planned sizes and
    /// the number of bytes copied.
    /// </summary>
    public static JsonObject PlatteKopieren(IGeraet q, IGeraet z, HashSet<long>? nur, bool kennungenBehalten, IReadOnlyList<Ersatz>? ersatz, Melder melden, CancellationToken abbruch, bool anpassen = false)
    {
        var tq = Lesen(q);
        var s = q.Sektor;
        Pruefe(z.Sektor == s, "Quelle und Ziel haben verschiedene Sektorgrößen. Das Kopieren geht nur bei gleicher Sektorgröße.");
        var zSektoren = z.Groesse / s;

        // Selection is sorted by start so that the last element marks the highest sector in use,
        // and the plan can place partitions in order.
        var auswahl = tq.Eintraege.Where(e => nur == null || nur.Contains(e.Start)).OrderBy(e => e.Start).ToList();
        Pruefe(auswahl.Count > 0, "Es ist keine Partition zum Kopieren ausgewählt.");

        // Sicherungsfläche am Ende der Zielplatte (GPT: Eintragsfeld + Kopfblock) freilassen
        long zFrei;
        long zFeldSektoren = 0;
        if (tq.Stil == "GPT")
        {
            // Sectors needed by the entry array, rounded up. For example, 128 entries of 128 bytes
            // at 512-byte sectors gives (16384+511)/512 = 32.
            zFeldSektoren = (((long)tq.Anzahl * tq.EintragGroesse) + s - 1) / s;
            // The last usable sector leaves room for the backup header (last sector) and the
            // backup array just before it. With 32 array sectors this is zSektoren - 34.
            zFrei = zSektoren - 1 - 1 - zFeldSektoren;
        }
        else
        {
            // MBR fields hold 32-bit LBAs, so the last usable sector is capped at uint.MaxValue.
            zFrei = Math.Min(zSektoren - 1, uint.MaxValue);
        }

        // belegtBis is only used for the size hint in the message below, which is rounded up to
        // whole MB.
        long belegtBis = auswahl[auswahl.Count - 1].Ende + (tq.Stil == "GPT" ? (2 + zFeldSektoren) : 1);
        Pruefe(auswahl[auswahl.Count - 1].Ende <= zFrei, $"Die Zielplatte ist zu klein. Sie braucht mindestens {(belegtBis * s + 1048575) / 1048576} MB. Bitte vorher die letzte Partition der Quelle verkleinern.");

        // Zielplan: von = erster Zielsektor, haben = Sektoren, die kopiert werden,
        // soll = Zielsektoren, die am Ende zur Partition gehören (anpassen). Anpassen bewegt die
        // einzelnen Partitionen weiter nach hinten, damit wachsende Partitionen Platz haben.
        var plan = auswahl.ToDictionary(e => e.Start, e => (von: e.Start, haben: e.Laenge, soll: e.Laenge));
        if (anpassen)
        {
            // Growable partitions are those with one of the listed MBR type codes, or whose name
            // contains NTFS. Every other selected partition keeps its length.
            var wachsen = auswahl.Where(e => e.Typ is "0x0b" or "0x0c" or "0x0e" or "0x1b" or "0x1c" or "0x1e" or "0x07" or "0x27" || e.Name.ToUpperInvariant().Contains("NTFS")).ToList();
            const int ausrichtung = 1048576;
            // r is one 1 MiB alignment unit in sectors, for example 2048 at 512-byte sectors.
            int r = Math.Max(1, ausrichtung / s);
            // Free target space from the first start to zFrei, minus one alignment unit per
            // partition as slack for the rounding of start sectors.
            long frei = zFrei - auswahl[0].Start + 1 - (long)auswahl.Count * r;
            long festSumme = auswahl.Where(e => !wachsen.Contains(e)).Sum(e => e.Laenge);
            long wachsenSumme = wachsen.Sum(e => e.Laenge);
            // Growth only happens when the space left after the fixed partitions is larger than
            // the growable partitions already need.
            if (wachsenSumme > 0 && frei - festSumme > wachsenSumme)
            {
                // Scale factor for the growable partitions. For example, frei 10000, festSumme
                // 2000 and wachsenSumme 4000 give f = 2.
                double f = (double)(frei - festSumme) / wachsenSumme;
                long vor = auswahl[0].Start;
                foreach (var e in auswahl)
                {
                    // The first partition stays at its source start. Each later one starts at the
                    // previous planned end rounded up to a multiple of r.
                    long von = (e == auswahl[0]) ? e.Start : (vor + r - 1) / r * r;
                    // Grown size is rounded down to a multiple of r but never drops below the
                    // source length, so copied data always fits.
                    long soll = wachsen.Contains(e) ? Math.Max(e.Laenge, (long)(e.Laenge * f) / r * r) : e.Laenge;
                    plan[e.Start] = (von, e.Laenge, soll);
                    vor = von + soll;
                }
                var letzte = wachsen[wachsen.Count - 1];
                // If the last growable partition is also the last one placed, it takes everything
                // up to zFrei, rounded down to whole units.
                if (letzte == auswahl[auswahl.Count - 1])
                {
                    var (von, _, _) = plan[letzte.Start];
                    plan[letzte.Start] = (von, plan[letzte.Start].haben, ((zFrei + 1 - von) / r) * r);
                }
                // Shrink the last still-enlarged partition one alignment unit at a time until
                // every planned last sector fits. Math.Max stops it at its source length.
                while (plan.Values.Max(y => y.von + y.soll - 1) > zFrei)
                {
                    var letzte2 = wachsen.Last(ww => plan[ww.Start].soll > plan[ww.Start].haben);
                    var y = plan[letzte2.Start];
                    plan[letzte2.Start] = (y.von, y.haben, Math.Max(y.haben, y.soll - r));
                }
                // After growing, an MBR layout must still end within 32-bit LBAs.
                Pruefe(tq.Stil == "GPT" || plan.Values.All(y => y.von + y.soll - 1 <= uint.MaxValue), "Bei MBR geht das nur bis 2 TB.");
            }
        }

        // Zielplatte: Tabellenbereiche am Anfang und am Ende leeren
        var nullen = new byte[34 * s];
        // The first and last 34 sectors are zeroed so that stale MBR or GPT structures on the
        // target cannot be read before the new tables are written.
        Schreib(z, 0, nullen);
        Schreib(z, (zSektoren - 34) * s, nullen);
        z.Sichern();

        long groesse = auswahl.Sum(e => e.Laenge) * s;
        long erledigt = 0;
        // For MBR, spur is the lowest start sector among the selected and all source entries. The
        // sectors between the MBR and that start are copied as well.
        long spur = tq.Stil == "MBR" ? Math.Min(auswahl[0].Start, tq.Eintraege.Min(e => e.Start)) : 0;
        if (tq.Stil == "MBR" && spur > 1)
        {
            groesse += (spur - 1) * s;
            // Copies sectors 1 to spur-1 to the same place, skipping sector 0, which is written
            // last with the adjusted table.
            Bereich(q, null, s, z, s, (spur - 1) * s, melden, abbruch, ref erledigt, groesse);
        }

        foreach (var e in auswahl)
        {
            // Each partition's source data goes to its planned start. Only haben (the source
            // length) is copied, and any growth is left to the tables and the result.
            Bereich(q, ersatz, e.Start * s, z, plan[e.Start].von * s, e.Laenge * s, melden, abbruch, ref erledigt, groesse);
        }
        z.Sichern();

        // Only partitions whose start sector changed are passed to StartsektorAnpassen, with the
        // new start, length and sector size.
        foreach (var e in auswahl.Where(e => plan[e.Start].von != e.Start))
        {
            StartsektorAnpassen(z, plan[e.Start].von, e.Laenge, s);
        }

        var mbr = tq.Mbr.ToArray();
        if (!kennungenBehalten)
        {
            // Offset 440 holds the 32-bit MBR disk signature. A new random value is drawn until it
            // differs from the old one.
            var alte = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440));
            uint neu;
            do { neu = (uint)Random.Shared.Next(1, int.MaxValue); } while (neu == alte);
            BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(440), neu);
        }

        string kennung;
        if (tq.Stil == "MBR")
        {
            for (int i = 0; i < 4; i++)
            {
                var platz = mbr.AsSpan(446 + i * 16, 16);
                uint beginn = BinaryPrimitives.ReadUInt32LittleEndian(platz[8..]);
                // Byte 4 is the entry type and bytes 8–11 the start LBA. Used slots whose
                // partition was not selected are cleared.
                if (mbr[446 + i * 16 + 4] != 0 && !auswahl.Any(e => e.Start == beginn))
                {
                    platz.Clear();
                }
                else if (mbr[446 + i * 16 + 4] != 0 && plan[beginn].von != beginn)
                {
                    var (von, haben, _) = plan[beginn];
                    BinaryPrimitives.WriteUInt32LittleEndian(platz[8..], (uint)von);
                    Chs(platz.Slice(1, 3), von, s);
                    Chs(platz.Slice(5, 3), von + haben - 1, s);
                }
            }
            Schreib(z, 0, mbr);
            kennung = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(440)).ToString("X8");
        }
        else
        {
            int groesseFeld = tq.Anzahl * tq.EintragGroesse;
            // The array is rebuilt from zero, so unselected entries vanish while selected ones
            // keep their slot index e.Platz.
            var feldNeu = new byte[zFeldSektoren * s];
            foreach (var e in auswahl)
            {
                var eintrag = feldNeu.AsSpan(e.Platz * tq.EintragGroesse, tq.EintragGroesse);
                tq.Feld.AsSpan(e.Platz * tq.EintragGroesse, tq.EintragGroesse).CopyTo(eintrag);
                if (!kennungenBehalten)
                {
                    // Offset 16 is the unique partition GUID, and offsets 32 and 40 are the
                    // inclusive first and last LBA.
                    Guid.NewGuid().TryWriteBytes(eintrag.Slice(16, 16));
                }
                long v = plan[e.Start].von;
                BinaryPrimitives.WriteUInt64LittleEndian(eintrag[32..], (ulong)v);
                BinaryPrimitives.WriteUInt64LittleEndian(eintrag[40..], (ulong)(v + e.Laenge - 1));
            }
            // The CRC covers only Anzahl × EintragGroesse bytes, not the padding up to full
            // sectors.
            uint crc = Crc32(feldNeu.AsSpan(0, groesseFeld));
            // Offset 56 of the source header is the disk GUID.
            var neueKennung = kennungenBehalten ? new Guid(tq.Kopf.AsSpan(56, 16)) : Guid.NewGuid();
            // Backup array and backup header are written first. The primary array at LBA 2 and
            // primary header at LBA 1 follow, each header pointing to the other.
            Schreib(z, (zSektoren - 1 - zFeldSektoren) * s, feldNeu);
            Schreib(z, (zSektoren - 1) * s, GptKopf(s, zSektoren - 1, 1, tq.ErsteLba, zFrei, neueKennung, zSektoren - 1 - zFeldSektoren, tq.Anzahl, tq.EintragGroesse, crc));
            Schreib(z, 2 * s, feldNeu);
            Schreib(z, 1 * s, GptKopf(s, 1, zSektoren - 1, tq.ErsteLba, zFrei, neueKennung, 2, tq.Anzahl, tq.EintragGroesse, crc));
            z.Sichern();
            // The boot code and signature from the source MBR are kept. The partition table is
            // replaced by one protective entry.
            mbr.AsSpan(446, 64).Clear();
            var platz = mbr.AsSpan(446, 16);
            platz[1] = 0; platz[2] = 2; platz[3] = 0;
            // Type 0xEE starting at LBA 1. The CHS bytes are set to 0/2/0 at the start and FF FF
            // FF at the end.
            platz[4] = 0xEE; platz[5] = platz[6] = platz[7] = 0xFF;
            BinaryPrimitives.WriteUInt32LittleEndian(platz[8..], 1);
            // The protective entry covers the whole disk after sector 0, capped at the largest
            // 32-bit size.
            BinaryPrimitives.WriteUInt32LittleEndian(platz[12..], (uint)Math.Min(zSektoren - 1, uint.MaxValue));
            Schreib(z, 0, mbr);
            kennung = neueKennung.ToString();
        }
        z.Sichern();

        var wachsend = new JsonArray(auswahl.Where(e => plan[e.Start].soll != plan[e.Start].haben)
            .Select(e => (JsonNode)new JsonObject { ["partition"] = e.Platz, ["von"] = plan[e.Start].von, ["sektoren"] = plan[e.Start].soll }).ToArray());
        var lage = new JsonArray(auswahl.Select(e => (JsonNode)new JsonObject { ["partition"] = e.Platz, ["von"] = plan[e.Start].von, ["sektoren"] = e.Laenge }).ToArray());
        // frei is the number of bytes left between the last partition's planned end and the last
        // usable sector.
        return new JsonObject { ["partitionen"] = auswahl.Count, ["kopiert"] = erledigt, ["stil"] = tq.Stil, ["kennung"] = kennung, ["frei"] = (zFrei + 1 - plan[auswahl[auswahl.Count - 1].Start].von - plan[auswahl[auswahl.Count - 1].Start].soll) * s, ["wachsen"] = wachsend, ["lage"] = lage };
    }

    /// <summary>
    /// Returns the first empty table slot. For MBR a slot is empty when its type byte is 0, and for
    /// GPT when its type GUID is all zero. ende and laenge are only checked for MBR.
    /// </summary>
    static int FreierPlatz(Tabelle t, long ende, long laenge)
    {
        int platz;
        if (t.Stil == "MBR")
        {
            Pruefe(ende <= uint.MaxValue && laenge <= uint.MaxValue, "Bei MBR geht das nur bis 2 TB.");
            platz = Enumerable.Range(0, 4).FirstOrDefault(i => t.Mbr[446 + i * 16 + 4] == 0, -1);
            Pruefe(platz >= 0, "Die Zielplatte hat schon 4 primäre Partitionen.");
        }
        else
        {
            platz = Enumerable.Range(0, t.Anzahl).FirstOrDefault(i => new Guid(t.Feld.AsSpan(i * t.EintragGroesse, 16)) == Guid.Empty, -1);
            Pruefe(platz >= 0, "Das GPT-Eintragsfeld der Zielplatte ist voll.");
        }
        return platz;
    }

    /// <summary>
    /// ende is inclusive. For MBR the size field is ende - start + 1, and the status byte stays 0
    /// after Clear.
    /// </summary>
    static void EintragSchreiben(IGeraet z, Tabelle t, int platz, long start, long ende, byte mbrTyp, Guid typ, ulong attr, string name)
    {
        int s = t.Sektor;
        if (t.Stil == "MBR")
        {
            var e = t.Mbr.AsSpan(446 + platz * 16, 16);
            e.Clear();
            e[4] = mbrTyp;
            BinaryPrimitives.WriteUInt32LittleEndian(e[8..], (uint)start);
            BinaryPrimitives.WriteUInt32LittleEndian(e[12..], (uint)(ende - start + 1));
            Chs(e.Slice(1, 3), start, s);
            Chs(e.Slice(5, 3), ende, s);
            Schreib(z, 0, t.Mbr);
        }
        else
        {
            var e = t.Feld.AsSpan(platz * t.EintragGroesse, t.EintragGroesse);
            e.Clear();
            typ.TryWriteBytes(e.Slice(0, 16));
            Guid.NewGuid().TryWriteBytes(e.Slice(16, 16));
            BinaryPrimitives.WriteUInt64LittleEndian(e[32..], (ulong)start);
            BinaryPrimitives.WriteUInt64LittleEndian(e[40..], (ulong)ende);
            BinaryPrimitives.WriteUInt64LittleEndian(e[48..], attr);
            // The name is stored as UTF-16LE and cut to 36 characters, which is 72 bytes from
            // offset 56.
            Encoding.Unicode.GetBytes(name.Length > 36 ? name[..36] : name).CopyTo(e[56..]);
            GptFeldSchreiben(z, t);
        }
    }

    /// <summary>Für SchnellFormat: eine Partition ab start eintragen (GPT als Basisdaten).</summary>
    internal static void EintragAnlegen(IGeraet g, long start, long laenge, byte mbrTyp)
    {
        Tabelle t = Lesen(g);
        long ende = start + laenge - 1;
        // The new range must lie within the usable area and must not overlap any existing entry.
        // Both ends of each range are inclusive.
        Pruefe(start >= t.ErsteLba && ende <= t.LetzteLba && t.Eintraege.All(z => z.Start > ende || start > z.Ende),
            "Dort ist kein freier Platz für die Partition.");
        EintragSchreiben(g, t, FreierPlatz(t, ende, laenge), start, ende, mbrTyp, GDaten, 0, "Basic data partition");
        g.Sichern();
    }

    /// <summary>Für SchnellFormat: den Eintrag ab start leeren; false bei logischen und erweiterten Partitionen.</summary>
    internal static bool EintragLeeren(IGeraet g, long start)
    {
        Tabelle t = Lesen(g);
        var e = t.Eintraege.FirstOrDefault(x => x.Start == start)
            ?? throw new Exception("Die Partition steht nicht mehr an dieser Stelle. Bitte neu einlesen.");
        // Logical and extended partitions are left untouched, and the caller gets false.
        if (e.Logisch || e.Erweitert) return false;
        if (t.Stil == "MBR")
        {
            t.Mbr.AsSpan(446 + e.Platz * 16, 16).Clear();
            Schreib(g, 0, t.Mbr);
        }
        else
        {
            t.Feld.AsSpan(e.Platz * t.EintragGroesse, t.EintragGroesse).Clear();
            GptFeldSchreiben(g, t);
        }
        g.Sichern();
        return true;
    }

    /// <summary>
    /// Returns one byte pattern per pass, where null means the pass uses fresh random data.
    /// </summary>
    public static List<byte[]> Durchgaenge(string verfahren)
    {
        byte[] B(params int[] x) => x.Select(v => (byte)v).ToArray();
        switch (verfahren)
        {
            case "nullen": return new() { B(0) };
            case "einsen": return new() { B(255) };
            case "zufall": return new() { null! };
            case "dod": return new() { B(0), B(255), null! };
            case "gutmann":
            {
                // 35 passes: 4 random, 0x55, 0xAA, three 3-byte patterns, 16 single bytes 0x00,
                // 0x11 … 0xFF (i*17), six 3-byte patterns, and 4 random.
                var liste = new List<byte[]> { null!, null!, null!, null! };
                liste.Add(B(0x55));
                liste.Add(B(0xAA));
                liste.Add(B(0x92, 0x49, 0x24));
                liste.Add(B(0x49, 0x24, 0x92));
                liste.Add(B(0x24, 0x92, 0x49));
                for (int i = 0; i < 16; i++) liste.Add(B(i * 17));
                liste.AddRange(new[] { B(0x92, 0x49, 0x24), B(0x49, 0x24, 0x92), B(0x24, 0x92, 0x49), B(0x6D, 0xB6, 0xDB), B(0xB6, 0xDB, 0x6D), B(0xDB, 0x6D, 0xB6) });
                // new byte[4][] adds four null entries, so these are random passes.
                liste.AddRange(new byte[4][]);
                return liste;
            }
            default: throw new Exception("Unbekanntes Löschverfahren.");
        }
    }

    public static JsonObject Ueberschreiben(IGeraet g, long start, long laenge, string verfahren, Melder melden, CancellationToken ct)
    {
        int s = g.Sektor;
        // Start and length must be whole sectors inside the device.
        Pruefe(start >= 0 && laenge > 0 && start % s == 0 && laenge % s == 0 && start + laenge <= g.Groesse, "Der Bereich passt nicht zur Platte.");
        var durchgaenge = Durchgaenge(verfahren);
        using var musterPuffer = new Werkzeuge.Ausgerichtet(3 * 1024 * 1024);
        using var pruef = new Werkzeuge.Ausgerichtet(3 * 1024 * 1024);
        var muster = musterPuffer.Memory;
        var lesen = pruef.Memory;
        // Read-back verification happens only for dod, and only on its final, random pass.
        bool pruefen = verfahren == "dod";
        // Progress total counts every byte of every pass, for example a 1 GB range with 3 passes
        // reports up to 3 GB.
        long alle = laenge * durchgaenge.Count;
        long fertig = 0;
        for (int d = 0; d < durchgaenge.Count; d++)
        {
            var bits = durchgaenge[d];
            if (bits != null)
            {
                var span = muster.Span;
                // The buffer is filled once per pass. 3 MiB is a multiple of 3, so a 3-byte
                // pattern continues seamlessly from one chunk to the next.
                for (int i = 0; i < span.Length; i++) span[i] = bits[i % bits.Length];
            }
            string text = $"Durchgang {d + 1} von {durchgaenge.Count}";
            for (long ab = 0; ab < laenge; ab += 3 * 1024 * 1024)
            {
                ct.ThrowIfCancellationRequested();
                // The last chunk may be shorter, but it stays a whole number of sectors because
                // laenge is sector-aligned.
                int n = (int)Math.Min(3 * 1024 * 1024, laenge - ab);
                // Random passes refill only the part being written, so each chunk gets new data.
                if (bits == null) System.Security.Cryptography.RandomNumberGenerator.Fill(muster.Span[..n]);
                g.Schreiben(start + ab, muster.Span[..n]);
                if (pruefen && d == durchgaenge.Count - 1)
                {
                    g.Lesen(start + ab, lesen.Span[..n]);
                    Pruefe(lesen.Span[..n].SequenceEqual(muster.Span[..n]), $"Prüfung fehlgeschlagen bei Byte {start + ab}: Die Platte hat nicht gespeichert, was geschrieben wurde.");
                }
                fertig += n;
                melden(text, fertig, alle);
            }
            // Each pass is flushed before the next one starts.
            g.Sichern();
        }
        return new JsonObject { ["durchgaenge"] = durchgaenge.Count, ["bytes"] = laenge, ["geprueft"] = pruefen };
    }

    /// Ein GPT-Kopf mit allen Werten von außen.
    static byte[] GptKopf(int s, long meineLba, long andereLba, long ersteNutzbare, long letzteNutzbare,
        Guid platte, long feldLba, int anzahl, int eintragGroesse, uint feldCrc)
    {
        // Builds a header sector with signature, revision 0x00010000 and header size 92. The
        // header CRC field at offset 16 stays zero until KopfCrc runs last, once every field is
        // set.
        var k = new byte[s];
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(k, 0);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(8), 0x00010000);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(12), 92);
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(24), (ulong)meineLba);
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(32), (ulong)andereLba);
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(40), (ulong)ersteNutzbare);
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(48), (ulong)letzteNutzbare);
        platte.TryWriteBytes(k.AsSpan(56, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(k.AsSpan(72), (ulong)feldLba);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(80), (uint)anzahl);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(84), (uint)eintragGroesse);
        BinaryPrimitives.WriteUInt32LittleEndian(k.AsSpan(88), feldCrc);
        KopfCrc(k);
        return k;
    }
}
