/*
 * Formats a byte range of a device as Ext2, Ext3 or Ext4 with 4096-byte blocks and 32768 blocks
 * per group, and returns a JSON summary of its blocks, groups, inodes, journal length and UUID.
 * Ext first sizes the groups, inode tables and journal. It then lets an ExtAufbau object reserve
 * blocks and build inodes, and derives each group's free count from that object's reservation
 * plan. Next it writes superblock and descriptor copies, bitmaps, zeroed inode tables, the root
 * and lost+found inodes and their directory blocks. With a journal it also writes the zeroed
 * journal blocks, the pointer blocks and the journal superblock, reporting progress to the Melder
 * callback.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Runtime.InteropServices;
using Renci.SshNet;
namespace TorviVel.Kern;

public static partial class Engine
{
    // ------------------ Ext2/3/4 einbauen ------------------
    private static JsonObject Ext(IGeraet g, long basis, long bytes, string art, string name,
        Melder melden, CancellationToken ct)
    {
        // Ext2 is the only variant without a journal; Ext4 adds extents and descriptor checksums.
        bool ext4 = art == "Ext4", journal = art != "Ext2";
        long bl = bytes / 4096;
        // The block count must fit the 32-bit superblock fields; 4096 blocks of 4 KiB are the 16
        // MB floor.
        Pruefe(bl >= 4096, "Für Ext ist die Partition zu klein (mindestens 16 MB).");
        Pruefe(bl <= 0xFFFFFFFFL, "Ext geht hier höchstens bis 16 TB.");
        // Both the block size and the start offset must be whole sectors of the device.
        Pruefe(4096 % g.Sektor == 0 && basis % g.Sektor == 0, "Die Sektorgröße passt nicht.");
        // The group count is rounded up, so the last group may be short.
        long ngr = (bl + 32768 - 1) / 32768;
        long inProGr = 0, itb = 0, gdtB = 0, d = 0;
        // A second pass runs only after the last group was dropped, so sizes are recomputed for
        // one group fewer.
        for (int probe = 0; probe < 2; probe++)
        {
            // One inode per 16 KiB is spread over the groups, rounded up to a multiple of 16 and
            // at least 16; 128 MiB in one group gives 8192 inodes, so itb is 512 blocks of
            // 256-byte inodes.
            inProGr = Math.Max(16, ((bytes / 16384 + ngr - 1) / ngr + 15) / 16 * 16);
            inProGr = Math.Min(inProGr, 32768);
            itb = inProGr * 256 / 4096;
            gdtB = (ngr * 32 + 4095) / 4096;
            // A short last group is cut off, shrinking bl to whole groups, when it can't hold its
            // optional backup header, both bitmaps, its inode table and 50 data blocks; bl = 32868
            // leaves rest 100 beside an inode table of 257 blocks, so bl becomes 32768 in one
            // group.
            long rest = bl - (ngr - 1) * 32768;
            long brauch = (HatSicherung(ngr - 1) ? 1 + gdtB : 0) + 2 + itb;
            if (ngr <= 1 || rest >= brauch + 50) break;
            bl = (ngr - 1) * 32768;
            ngr--;
        }
        // The journal length steps up with the filesystem size, from 1024 blocks below one full
        // group to 32768 blocks from 4194304 blocks on; Ext2 gets none.
        d = !journal ? 0 : bl < 32768 ? 1024 : bl < 262144 ? 4096 : bl < 524288 ? 8192 :
            bl < 4194304 ? 16384 : 32768;
        // Die Hilfen unten arbeiten auf k; diese Namen stehen für dessen Felder.
        var k = new ExtAufbau { g = g, basis = basis, ext4 = ext4, ngr = ngr, bl = bl, gdtB = gdtB, itb = itb };
        // The ref locals alias k's fields, so the helpers see every assignment made here.
        ref var plan = ref k.plan; ref var gruppe = ref k.gruppe; ref var pos = ref k.pos; ref var wurzelB = ref k.wurzelB;
        ref var lfB = ref k.lfB; ref var jMeta = ref k.jMeta; ref var jDaten = ref k.jDaten; ref var jBloecke = ref k.jBloecke;
        ref var jetzt = ref k.jetzt; ref var zeiger = ref k.zeiger; ref var letzterBlock = ref k.letzterBlock;
        // Allocation starts at the first free block of group 0; the root and lost+found
        // directories get one block each.
        plan = new List<(long, long)>(); gruppe = 0; pos = ErsterFreier(0);
        wurzelB = Belege(1)[0].Item1; lfB = Belege(1)[0].Item1;
        jMeta = new List<long>(); jDaten = new List<(long, long)>();
        if (journal)
        {
            // Ext3 maps the journal through indirect blocks reserved here. Past 12 direct blocks
            // one single-indirect block is needed; past 12 + 1024, one double-indirect block plus
            // one single-indirect block per further 1024 blocks. So d = 4096 needs 1 + 1 + 3 = 5.
            if (!ext4)
            {
                long nb = d > 12 ? 1 : 0;
                if (d > 12 + 1024) nb += 1 + (d - 12 - 1024 + 1023) / 1024;
                foreach (var (a, z) in Belege(nb)) for (long i = 0; i < z; i++) jMeta.Add(a + i);
            }
            jDaten = Belege(d);
            // Ext4 holds the journal as extents in the inode, at most four, so Belege must return
            // at most four runs.
            Pruefe(!ext4 || jDaten.Count <= 4, "Das Journal passt nicht in vier Stücke.");
        }
        jBloecke = jDaten.SelectMany(x => Enumerable.Range(0, (int)x.Item2)
            .Select(i => x.Item1 + i)).ToList();
        jetzt = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Both GUIDs are taken in big-endian byte order; the first is the filesystem UUID, the
        // second goes into the hash seed field.
        byte[] uuid = Guid.NewGuid().ToByteArray(true), huuid = Guid.NewGuid().ToByteArray(true);
        // A group's used blocks are its header blocks, two bitmaps, its inode table and the parts
        // of planned runs inside it.
        long belegteBloecke = 0; long[] freieB = new long[ngr];
        for (long gr = 0; gr < ngr; gr++)
        {
            long belegt = KopfBloecke(gr) + 2 + itb;
            foreach (var (a, z) in plan)
            {
                long von = Math.Max(a, GruppenAnfang(gr)), bis = Math.Min(a + z, GruppenAnfang(gr) + GruppenGroesse(gr));
                if (bis > von) belegt += bis - von;
            }
            freieB[gr] = GruppenGroesse(gr) - belegt; belegteBloecke += belegt;
        }
        // Fields follow the standard ext superblock layout: 5% reserved blocks, free inodes
        // excluding the first 11, log block size 2 for 4096 bytes, magic 0xEF53, first usable
        // inode 11 and 256-byte inodes.
        var sb = new byte[1024];
        Setz32(sb, 0, inProGr * ngr); Setz32(sb, 4, bl); Setz32(sb, 8, bl * 5 / 100);
        Setz32(sb, 12, bl - belegteBloecke); Setz32(sb, 16, inProGr * ngr - 11);
        Setz32(sb, 20, 0); Setz32(sb, 24, 2); Setz32(sb, 28, 2); Setz32(sb, 32, 32768);
        Setz32(sb, 36, 32768); Setz32(sb, 40, inProGr); Setz32(sb, 48, jetzt);
        Setz16(sb, 52, 0); Setz16(sb, 54, 65535); Setz16(sb, 56, 0xEF53); Setz16(sb, 58, 1);
        Setz16(sb, 60, 1); Setz32(sb, 64, jetzt); Setz32(sb, 76, 1); Setz32(sb, 84, 11);
        // Compat sets extended attributes and directory index, plus has_journal. Incompat sets
        // filetype, plus extents on Ext4. Ro_compat sets sparse_super and large_file, plus
        // huge_file, gdt_csum, dir_nlink and extra_isize on Ext4.
        Setz16(sb, 88, 256); Setz32(sb, 92, 0x28 | (journal ? 4 : 0));
        Setz32(sb, 96, 2 | (ext4 ? 0x40 : 0)); Setz32(sb, 100, 0x3 | (ext4 ? 0x78 : 0));
        uuid.CopyTo(sb, 104); Etikett(name, 16).CopyTo(sb, 120);
        if (journal) Setz32(sb, 224, 8);
        huuid.CopyTo(sb, 236); sb[252] = 1; sb[253] = (byte)(journal ? 1 : 0);
        Setz32(sb, 256, 12); Setz32(sb, 264, jetzt);
        if (ext4) { Setz16(sb, 348, 32); Setz16(sb, 350, 32); }
        Setz32(sb, 352, 1);
        zeiger = new Dictionary<long, byte[]>();
        // The root (inode 2) has three links: its "." and "..", and the ".." of lost+found; each
        // directory's single block counts as eight 512-byte sectors.
        var wurzelInode = Inode(0x41ED, 4096, 3, 8, WurzelZeiger);
        var lostFoundInode = Inode(0x41C0, 4096, 2, 8, LostFoundZeiger);
        byte[]? journalInode = null;
        if (journal)
        {
            // The journal inode's 60-byte block map is mirrored into the superblock, followed by
            // the high and low halves of its byte size.
            journalInode = Inode(0x8180, d * 4096, 1, (d + jMeta.Count) * 8, JournalZeiger);
            Array.Copy(journalInode, 40, sb, 268, 60);
            Setz32(sb, 328, (d * 4096) >> 32); Setz32(sb, 332, d * 4096);   // Größe 64 Bit
        }
        var gdt = new byte[gdtB * 4096];
        for (long gr = 0; gr < ngr; gr++)
        {
            // Each descriptor is 32 bytes; block bitmap, inode bitmap and inode table lie
            // consecutively from BitmapBlock.
            int o = (int)(gr * 32);
            Setz32(gdt, o, BitmapBlock(gr)); Setz32(gdt, o + 4, BitmapBlock(gr) + 1); Setz32(gdt, o + 8, BitmapBlock(gr) + 2);
            Setz16(gdt, o + 12, freieB[gr]); Setz16(gdt, o + 14, gr == 0 ? inProGr - 11 : inProGr);
            Setz16(gdt, o + 16, gr == 0 ? 2 : 0);
            if (ext4)
            {
                // On Ext4, group 0 is flagged as having a zeroed inode table and every other group
                // as uninitialised, so only group 0's table is written below. The checksum is
                // CRC16 over the UUID, the little-endian group number and the first 30 descriptor
                // bytes.
                Setz16(gdt, o + 18, gr == 0 ? 4 : 1);
                Setz16(gdt, o + 28, gr == 0 ? inProGr - 11 : inProGr);
                ushort c = Crc16(0xFFFF, uuid);
                var b4 = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b4, (uint)gr);
                c = Crc16(c, b4); c = Crc16(c, gdt.AsSpan(o, 30));
                Setz16(gdt, o + 30, c);
            }
        }
        // Inode tables are zeroed from this buffer in chunks of at most 256 blocks (1 MiB).
        var tabellenNullen = new byte[Math.Min(itb, 256) * 4096];
        // There is one progress unit per group plus one per 256-block journal chunk.
        long meldMax = ngr + (journal ? d / 256 + 1 : 0), schon = 0;
        for (long gr = 0; gr < ngr; gr++)
        {
            ct.ThrowIfCancellationRequested();
            if (HatSicherung(gr))
            {
                var c1 = new byte[4096];
                var kopie = (byte[])sb.Clone();
                Setz16(kopie, 90, gr);                         // Block-Gruppennummer in der Kopie
                // In group 0 the superblock sits at byte 1024 of the block; in backup groups it
                // starts the block.
                kopie.CopyTo(c1, gr == 0 ? 1024 : 0);
                SchreibBlock(GruppenAnfang(gr), c1); SchreibBlock(GruppenAnfang(gr) + 1, gdt);
            }
            var bb = new byte[4096];
            // Bit i marks block i, counted from the group start.
            void setz(long von, long z) { for (long i = von; i < von + z; i++) bb[i >> 3] |= (byte)(1 << (int)(i & 7)); }
            setz(0, KopfBloecke(gr) + 2 + itb);
            foreach (var (a, z) in plan)
            {
                long von = Math.Max(a, GruppenAnfang(gr)), bis = Math.Min(a + z, GruppenAnfang(gr) + GruppenGroesse(gr));
                if (bis > von) setz(von - GruppenAnfang(gr), bis - von);
            }
            // Bits past the end of a short last group are set so those blocks are never allocated.
            if (GruppenGroesse(gr) < 32768) setz(GruppenGroesse(gr), 32768 - GruppenGroesse(gr));
            SchreibBlock(BitmapBlock(gr), bb);
            var ib = new byte[4096];
            if (gr == 0) { ib[0] = 0xFF; ib[1] = 7; }   // erste elf Inodes belegt: bis Bit 10
            // Bits from inProGr to the end of the 32768-bit map stand for no inode and are marked
            // used.
            for (long i = inProGr; i < 32768; i++) ib[i >> 3] |= (byte)(1 << (int)(i & 7));
            SchreibBlock(BitmapBlock(gr) + 1, ib);
            if (!ext4 || gr == 0) for (long i = 0; i < itb; i += tabellenNullen.Length / 4096)
                SchreibBlock(BitmapBlock(gr) + 2 + i, tabellenNullen.AsSpan(0, (int)(Math.Min(tabellenNullen.Length / 4096, itb - i) * 4096)));
            melden("Ext", ++schon, meldMax);
        }
        var w = new byte[4096];
        SchreibBlock(BitmapBlock(0) + 2, w);
        // Inode n sits at (n - 1) * 256: root 2 at 256, journal 8 at 1792, lost+found 11 at 2560.
        Array.Copy(wurzelInode, 0, w, 256, 256);
        if (journalInode != null) Array.Copy(journalInode, 0, w, 1792, 256);
        Array.Copy(lostFoundInode, 0, w, 2560, 256);
        SchreibBlock(BitmapBlock(0) + 2, w);
        // Record lengths fill the block: 12 + 12 + 4072 and 12 + 4084 both make 4096.
        SchreibBlock(wurzelB, Verzeichnis((2, ".", 12), (2, "..", 12), (11, "lost+found", 4072)));
        SchreibBlock(lfB, Verzeichnis((11, ".", 12), (2, "..", 4084)));
        if (journal)
        {
            // Journal blocks are zeroed in 1 MiB chunks, one progress step each, before the
            // pointer blocks collected in zeiger are written.
            var nullen = new byte[1024 * 1024];
            foreach (var (a, z) in jDaten)
                for (long i = 0; i < z; i += 256)
                {
                    SchreibBlock(a + i, nullen.AsSpan(0, (int)(Math.Min(256, z - i) * 4096)));
                    melden("Ext", ++schon, meldMax);
                }
            foreach (var (bl2, b) in zeiger) SchreibBlock(bl2, b);
            var b2 = new byte[4096];
            // The journal superblock is big-endian: magic, type 4, block size, length d, first log
            // block 1, sequence 1, start 0 for an empty log, the UUID and one user.
            void BE(int o, long v) { BinaryPrimitives.WriteUInt32BigEndian(b2.AsSpan(o), (uint)v); }
            BE(0, 0xC03B3998); BE(4, 4); BE(8, 0); BE(12, 4096); BE(16, d);
            BE(20, 1); BE(24, 1); BE(28, 0); uuid.CopyTo(b2, 48); BE(64, 1);
            SchreibBlock(jDaten[0].Item1, b2);
        }
        // The partition's last 4 KiB block, counted from the untruncated size, is zeroed when it
        // lies past bl or no planned run covers it.
        letzterBlock = bytes / 4096 - 1;
        if (letzterBlock >= bl || !plan.Any(DecktLetztenBlock))
            Schreib(g, basis + letzterBlock * 4096, new byte[4096]);
        melden("Ext", meldMax, meldMax);
        return new JsonObject { ["bloecke"] = bl, ["gruppen"] = ngr, ["inodes"] = inProGr * ngr,
            ["journal"] = d, ["uuid"] = new Guid(uuid, true).ToString() };
        // These local functions forward to k.
        long GruppenGroesse(long gr) => k.GruppenGroesse(gr);
        long KopfBloecke(long gr) => k.KopfBloecke(gr);
        long BitmapBlock(long gr) => k.BitmapBlock(gr);
        long ErsterFreier(long gr) => k.ErsterFreier(gr);
        List<(long Pos, long Dauer)> Belege(long n) => k.Belege(n);
        byte[] Inode(int modus, long groesse, int links, long bloecke512, Action<byte[]> blockfeld)
            => k.Inode(modus, groesse, links, bloecke512, blockfeld);
        void WurzelZeiger(byte[] i) => k.WurzelZeiger(i);
        void LostFoundZeiger(byte[] i) => k.LostFoundZeiger(i);
        void JournalZeiger(byte[] i) => k.JournalZeiger(i);
        void SchreibBlock(long block, ReadOnlySpan<byte> d) => k.SchreibBlock(block, d);
        bool DecktLetztenBlock((long Pos, long Dauer) p) => k.DecktLetztenBlock(p);
    }

    /// <summary>Erster Block der Gruppe: 32768 Blöcke je Gruppe, der erste Datenblock ist 0.</summary>
    private static long GruppenAnfang(long gr) => gr * 32768L;
    /// <summary>
    /// Values are truncated to their low 32 or 16 bits, little-endian, so (d * 4096) &gt;&gt; 32
    /// stores the high word.
    /// </summary>
    private static void Setz32(byte[] b, int o, long v) => BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(o), (uint)v);
    private static void Setz16(byte[] b, int o, long v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o), (ushort)v);

    /// <summary>Ein Verzeichnisblock; die Satzlängen der Einträge füllen zusammen die 4096 Byte.</summary>
    private static byte[] Verzeichnis(params (int inode, string name, int satz)[] e)
    {
        var b = new byte[4096];
        int o = 0;
        foreach (var (inode, name, satz) in e)
        {
            // Typ 2 = Verzeichnis; das filetype-Merkmal ist gesetzt.
            Setz32(b, o, inode); Setz16(b, o + 4, satz); b[o + 6] = (byte)name.Length; b[o + 7] = 2;
            System.Text.Encoding.ASCII.GetBytes(name).CopyTo(b, o + 8);
            // Each entry starts where the previous record length ends, so the last length must
            // reach the block's end.
            o += satz;
        }
        return b;
    }
}
