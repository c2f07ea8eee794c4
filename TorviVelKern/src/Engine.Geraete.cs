/*
 * Opens Windows device paths as file handles and wraps them in three device classes: a whole disk
 * for reading and writing, a partition that is locked and dismounted while open, and a read-only
 * reader. Each class opens its handle through Oeffnen, reads through LesenVoll so that partial
 * reads throw, and takes its size from Laenge on the opened handle. Writes go straight to
 * RandomAccess at the given byte offset, and Sichern flushes to disk.
 */
using Microsoft.Win32.SafeHandles;

namespace TorviVel.Kern;

public static partial class Engine
{
    // ==================================================================
    // Geräte: Platte, Partition und nur lesender Zugriff. Ohne
    // FILE_FLAG_NO_BUFFERING geöffnet, damit auch nicht ausgerichtete
    // Puffer gelesen und geschrieben werden können; geschrieben wird
    // mit WriteThrough.
    // ==================================================================

    private static SafeFileHandle Oeffnen(string pfad, FileAccess zugriff)
    {
        // Only a missing-rights failure becomes the administrator message; other exceptions pass
        // through unchanged.
        try
        {
            // FileShare.ReadWrite lets other handles to the same device stay open; only non-read
            // access gets WriteThrough.
            return File.OpenHandle(pfad, FileMode.Open, zugriff, FileShare.ReadWrite,
                zugriff == FileAccess.Read ? FileOptions.None : FileOptions.WriteThrough);
        }
        catch (UnauthorizedAccessException) { throw new Exception("Für diesen Vorgang braucht TorviVel Administratorrechte."); }
    }

    /// <summary>
    /// A single Read call is made, and any count below z.Length, including 0 at the end of the
    /// device, throws rather than leaving the rest of the span unfilled.
    /// </summary>
    private static void LesenVoll(SafeFileHandle h, long o, Span<byte> z)
    {
        // Every read must fill the whole span.
        if (RandomAccess.Read(h, z, o) != z.Length) throw new IOException("Kurzer Lesevorgang");
    }

    /// Eine ganze Platte, lesend und schreibend.
    public sealed class PlattenGeraet : IGeraet
    {
        /// <summary>
        /// The handle belongs to the instance and is closed only by Dispose.
        /// </summary>
        private readonly SafeFileHandle h;
        public int Sektor { get; }
        public long Groesse { get; }

        /// <summary>
        /// Sektor is stored as passed in, not queried from the device.
        /// </summary>
        public PlattenGeraet(uint platte, int sektor)
        {
            h = Oeffnen(Werkzeuge.Geraet(platte), FileAccess.ReadWrite);
            Sektor = sektor;
            Groesse = Laenge(h);
        }

        public void Lesen(long o, Span<byte> z) => LesenVoll(h, o, z);
        public void Schreiben(long o, ReadOnlySpan<byte> q) => RandomAccess.Write(h, q, o);
        public void Sichern() => RandomAccess.FlushToDisk(h);
        public void Dispose() => h.Dispose();
    }

    /// Eine Partition, gesperrt und ausgehängt, solange sie offen ist.
    public sealed partial class VolumeGeraet
    {
        private readonly SafeFileHandle h;
        public int Sektor { get; }
        public long Groesse { get; }

        public VolumeGeraet(string pfad, int sektor)
        {
            // Same path rules as VolumeSperre: "C:\" becomes "\\.\C:", "\\?\Volume{...}\" becomes
            // "\\.\Volume{...}".
            string pfad2 = pfad;
            if (OperatingSystem.IsWindows())
            {
                // Trailing backslashes go first, so "C:\" shrinks to two characters and matches
                // the drive-letter case; [4..] drops the "\\?\" prefix.
                pfad2 = pfad.TrimEnd('\\');
                if (pfad2.Length == 2 && pfad2[1] == ':') pfad2 = "\\\\.\\" + pfad2;
                else if (pfad2.StartsWith("\\\\?\\Volume", StringComparison.OrdinalIgnoreCase)) pfad2 = "\\\\.\\" + pfad2[4..];
            }
            // On other hosts the path is opened exactly as given.
            h = Oeffnen(pfad2, FileAccess.ReadWrite);
            Sektor = sektor;
            if (OperatingSystem.IsWindows())
            {
                // Lock (retried like VolumeSperre), dismount, and allow access up to the last sector.
                for (int i = 0; !DeviceIoControl(h, 0x090018, IntPtr.Zero, 0, IntPtr.Zero, 0, out uint _, IntPtr.Zero); i++)
                {
                    // The loop enters its body with i = 20 only after 21 failed tries, so it waits
                    // 20 times 500 ms, about ten seconds, and releases the handle before throwing.
                    if (i >= 20)
                    {
                        h.Dispose();
                        throw new Exception("Die Partition wird gerade benutzt. Bitte alle Programme und Explorer-Fenster schließen, die darauf zugreifen.");
                    }
                    Thread.Sleep(500);
                }
                DeviceIoControl(h, 0x090020, IntPtr.Zero, 0, IntPtr.Zero, 0, out uint _, IntPtr.Zero);
                DeviceIoControl(h, 0x090083, IntPtr.Zero, 0, IntPtr.Zero, 0, out uint _, IntPtr.Zero);
            }
            Groesse = Laenge(h);
        }

        public void Lesen(long o, Span<byte> z) => LesenVoll(h, o, z);
    }

    /// Ein Gerät nur lesend: Platte, Partition oder Schattenkopie.
    public sealed class VolumeLeser : IGeraet
    {
        private readonly SafeFileHandle h;
        public int Sektor { get; }
        public long Groesse { get; }

        public VolumeLeser(string pfad, int sektor)
        {
            // Read access means no WriteThrough option is set.
            h = Oeffnen(pfad, FileAccess.Read);
            Sektor = sektor;
            Groesse = Laenge(h);
        }

        public void Lesen(long o, Span<byte> z) => LesenVoll(h, o, z);
        /// <summary>
        /// Writes are refused, so Sichern has nothing to flush.
        /// </summary>
        public void Schreiben(long o, ReadOnlySpan<byte> q) => throw new InvalidOperationException("Nur lesen");
        public void Sichern() { }
        public void Dispose() => h.Dispose();
    }
}
