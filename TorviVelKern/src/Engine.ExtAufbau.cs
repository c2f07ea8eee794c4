/*
 * Builds the metadata for a fresh ext2 or ext4 file system on an IGeraet device with 4096-byte
 * blocks and 32768-block groups. Belege hands out journal block runs group by group and records
 * each run in plan. Inode builds 256-byte inode records, and a callback fills the block map. That
 * callback is either classic direct and indirect pointers (BlockZeiger) or an inline extent tree
 * (ExtentZeiger), chosen by ext4. Indirect pointer blocks built along the way are kept in zeiger,
 * keyed by their block number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviVel.Kern;

public static partial class Engine
{
    private sealed partial class ExtAufbau
    {
        internal IGeraet g; internal bool ext4; internal uint jetzt;
        internal long basis, ngr, bl, gdtB, itb, gruppe, pos, wurzelB, lfB, letzterBlock;
        internal List<(long, long)> plan, jDaten; internal List<long> jBloecke, jMeta;
        internal Dictionary<long, byte[]> zeiger;
        /// <summary>
        /// Only the last group is shorter. For example, with bl = 70000 and ngr = 3, group 2 holds
        /// 70000 - 65536 = 4464 blocks.
        /// </summary>
        internal long GruppenGroesse(long gi)
            => gi == ngr - 1 ? bl - gi * 32768L : 32768L;
        internal long KopfBloecke(long gi)
            => HatSicherung(gi) ? 1 + gdtB : 0;
        internal long BitmapBlock(long gi)
            => GruppenAnfang(gi) + KopfBloecke(gi);
        /// <summary>
        /// First block past the group's metadata; Belege resumes placement here after switching
        /// groups.
        /// </summary>
        internal long ErsterFreier(long gi)
            => BitmapBlock(gi) + 2 + itb;
        internal List<(long Pos, long Dauer)> Belege(long n)
        {
            var p = new List<(long Pos, long Dauer)>();
            // Fills the request from pos up to the current group's end, then moves to the next
            // group's ErsterFreier. For example, 10 blocks left in the group and n = 25 gives runs
            // of 10 and 15.
            while (n > 0)
            {
                // Running out of groups before n reaches zero means the journal does not fit.
                Pruefe(gruppe < ngr, "Für das Journal ist die Partition zu klein.");
                long e = GruppenAnfang(gruppe) + GruppenGroesse(gruppe);
                if (pos >= e) { gruppe++; if (gruppe < ngr) pos = ErsterFreier(gruppe); }
                else
                {
                    long a = Math.Min(n, e - pos);
                    p.Add((pos, a));
                    plan.Add((pos, a));
                    pos += a;
                    n -= a;
                }
            }
            return p;
        }
        internal byte[] Inode(int modus, long groesse, int links, long bloecke512, Action<byte[]> blockfeld)
        {
            var i = new byte[256];
            Setz16(i, 0, modus);
            // The byte size is split into its low 32 bits here and its high 32 bits at offset 108.
            Setz32(i, 4, groesse & 0xFFFFFFFFL);
            Setz32(i, 8, jetzt); Setz32(i, 12, jetzt); Setz32(i, 16, jetzt);
            Setz16(i, 26, links);
            Setz32(i, 28, bloecke512);
            Setz32(i, 108, groesse >> 32);
            // Offset 128 holds the extra inode size, here 32 bytes.
            Setz16(i, 128, 32);
            blockfeld(i);
            return i;
        }
        internal void BlockZeiger(byte[] i, IReadOnlyList<long> bloecke, IReadOnlyList<long> meta)
        {
            // The first 12 blocks go directly into i_block. The next 1024 go through the single
            // indirect block meta[0]. Anything further goes through the double indirect block
            // meta[1], which points to leaves meta[2], meta[3] and so on.
            for (int x = 0; x < Math.Min(12, bloecke.Count); x++)
                Setz32(i, 40 + x * 4, bloecke[x]);
            var rest = bloecke.Skip(12).ToList();
            int z = 0;
            if (rest.Count == 0) return;
            long u = meta[z++];
            Setz32(i, 88, u);
            var arr = new byte[4096];
            for (int x = 0; x < Math.Min(1024, rest.Count); x++)
                Setz32(arr, x * 4, rest[x]);
            zeiger[u] = arr;
            rest = rest.Skip(1024).ToList();
            if (rest.Count == 0) return;
            long t = meta[z++];
            Setz32(i, 92, t);
            var bloecke2 = new byte[4096];
            zeiger[t] = bloecke2;
            int y = 0;
            while (rest.Count > 0)
            {
                // Each leaf takes up to 1024 block numbers. For example, 2000 blocks leave 964
                // here and use one leaf, meta[2].
                long v = meta[z++];
                Setz32(bloecke2, y * 4, v);
                var baum = new byte[4096];
                for (int x = 0; x < Math.Min(1024, rest.Count); x++)
                    Setz32(baum, x * 4, rest[x]);
                zeiger[v] = baum;
                rest = rest.Skip(1024).ToList();
                y++;
            }
        }
        /// <summary>
        /// Extent-Baum der Tiefe 0 in i_block, ein Blatt je Lauf, und das Extents-Kennzeichen.
        /// </summary>
        internal void ExtentZeiger(byte[] i, IReadOnlyList<(long Pos, long Dauer)> laeufe)
        {
            Setz32(i, 32, 0x80000);
            // Extent header with magic 0xF30A, entry count, a maximum of 4 entries and depth 0.
            // Four 12-byte leaves fill the rest of the 60-byte i_block.
            Setz16(i, 40, 0xF30A); Setz16(i, 42, laeufe.Count); Setz16(i, 44, 4);
            long logisch = 0;
            for (int x = 0; x < laeufe.Count; x++)
            {
                int o = 52 + x * 12;
                // Each leaf maps its run after the previous ones. For example, runs (1000,10) and
                // (5000,5) start at logical blocks 0 and 10.
                Setz32(i, o, logisch); Setz16(i, o + 4, laeufe[x].Dauer);
                Setz16(i, o + 6, laeufe[x].Pos >> 32); Setz32(i, o + 8, laeufe[x].Pos);
                logisch += laeufe[x].Dauer;
            }
        }
        internal void WurzelZeiger(byte[] i)
        {
            if (ext4) ExtentZeiger(i, new (long, long)[] { (wurzelB, 1) });
            else Setz32(i, 40, wurzelB);
        }
        internal void LostFoundZeiger(byte[] i)
        {
            if (ext4) ExtentZeiger(i, new (long, long)[] { (lfB, 1) });
            else Setz32(i, 40, lfB);
        }
        internal void JournalZeiger(byte[] i)
        {
            if (ext4) ExtentZeiger(i, jDaten);
            else BlockZeiger(i, jBloecke, jMeta);
        }
        /// <summary>
        /// The byte offset is the partition base plus block × 4096.
        /// </summary>
        internal void SchreibBlock(long block, ReadOnlySpan<byte> d) => Schreib(g, basis + block * 4096L, d);
        /// <summary>
        /// The test is half-open. Pos 100 with Dauer 5 covers blocks 100 through 104.
        /// </summary>
        internal bool DecktLetztenBlock((long Pos, long Dauer) p) => letzterBlock >= p.Pos && letzterBlock < p.Pos + p.Dauer;
    }
}
