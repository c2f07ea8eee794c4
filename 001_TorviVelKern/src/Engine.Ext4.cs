using System;
using System.Collections.Generic;
using System.Linq;

namespace TorviVel.Kern;

public static partial class Engine
{
    private sealed partial class ek
    {
        /// <summary>
        /// Every group spans 32768 blocks except the last, which takes the remainder; with bl =
        /// 100000 and four groups, group 3 gets 100000 - 98304 = 1696.
        /// </summary>
        internal long aeu(long gi)
            => gi == ngr - 1 ? bl - gi * 32768L : 32768L;
        internal long aev(long gi)
            => HatSicherung(gi) ? 1 + gdtB : 0;
        internal long aew(long gi)
            => nt(gi) + aev(gi);
        /// <summary>
        /// First block past the group's metadata; aey resumes placement here after switching
        /// groups.
        /// </summary>
        internal long aex(long gi)
            => aew(gi) + 2 + itb;
        /// <summary>
        /// Splits n blocks into runs that never cross a group end, recording each run in plan too;
        /// throws once groups run out.
        /// </summary>
        internal List<(long Pos, long Dauer)> aey(long n)
        {
            var p = new List<(long Pos, long Dauer)>();
            while (n > 0)
            {
                Pruefe(gruppe < ngr, "Für das Journal ist die Partition zu klein.");
                long e = nt(gruppe) + aeu(gruppe);
                if (pos >= e) { gruppe++; if (gruppe < ngr) pos = aex(gruppe); }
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
        internal byte[] aez(int modus, long groesse, int links, long bloecke512, Action<byte[]> blockfeld)
        {
            var i = new byte[256];
            nv(i, 0, modus);
            nu(i, 4, groesse & 0xFFFFFFFFL);
            nu(i, 8, jetzt); nu(i, 12, jetzt); nu(i, 16, jetzt);
            nv(i, 26, links);
            nu(i, 28, bloecke512);
            nu(i, 108, groesse >> 32);
            nv(i, 128, 32);
            blockfeld(i);
            return i;
        }
        /// <summary>
        /// Uses 12 direct pointers, one single indirect block, then a double indirect block with
        /// one child per 1024 entries; meta is consumed in order. For 2000 blocks: 12 direct, 1024
        /// single, 964 in one child, so meta needs 3 entries.
        /// </summary>
        internal void afa(byte[] i, IReadOnlyList<long> bloecke, IReadOnlyList<long> meta)
        {
            for (int x = 0; x < Math.Min(12, bloecke.Count); x++)
                nu(i, 40 + x * 4, bloecke[x]);
            var rest = bloecke.Skip(12).ToList();
            int z = 0;
            if (rest.Count == 0) return;
            long u = meta[z++];
            nu(i, 88, u);
            var arr = new byte[4096];
            for (int x = 0; x < Math.Min(1024, rest.Count); x++)
                nu(arr, x * 4, rest[x]);
            zeiger[u] = arr;
            rest = rest.Skip(1024).ToList();
            if (rest.Count == 0) return;
            long t = meta[z++];
            nu(i, 92, t);
            var bloecke2 = new byte[4096];
            zeiger[t] = bloecke2;
            int y = 0;
            while (rest.Count > 0)
            {
                long v = meta[z++];
                nu(bloecke2, y * 4, v);
                var baum = new byte[4096];
                for (int x = 0; x < Math.Min(1024, rest.Count); x++)
                    nu(baum, x * 4, rest[x]);
                zeiger[v] = baum;
                rest = rest.Skip(1024).ToList();
                y++;
            }
        }
        internal void afb(byte[] i)
        {
            if (ext4) nw(i, new (long, long)[] { (wurzelB, 1) });
            else nu(i, 40, wurzelB);
        }
        internal void afc(byte[] i)
        {
            if (ext4) nw(i, new (long, long)[] { (lfB, 1) });
            else nu(i, 40, lfB);
        }
        internal void afd(byte[] i)
        {
            if (ext4) nw(i, jDaten);
            else afa(i, jBloecke, jMeta);
        }
        internal void afe(long block, ReadOnlySpan<byte> d) => Schreib(g, basis + block * 4096L, d);
        /// <summary>
        /// The run covers Pos up to but excluding Pos + Dauer.
        /// </summary>
        internal bool aff((long Pos, long Dauer) p) => letzterBlock >= p.Pos && letzterBlock < p.Pos + p.Dauer;
    }
}
