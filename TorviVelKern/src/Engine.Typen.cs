/*
 * Holds the data types that Engine's partition work passes around. VolumeGeraet writes to an open
 * volume handle, and VolumeSperre opens a volume, retries a control call until it succeeds and
 * then issues a second one. Eintrag and Tabelle describe MBR or GPT partition tables and keep the
 * raw bytes needed to write them back. NtAttr and NtRec hold NTFS record contents. Protokoll saves
 * a running move as JSON, writing a temporary file and renaming it so a crash leaves either the
 * old or the new log.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;
namespace TorviVel.Kern
{
    public static partial class Engine
    {
        // ==================================================================
        // Windows-Volume-Zugriff: Partition direkt lesen/sperren/aushängen.
        // ==================================================================

        public sealed partial class VolumeGeraet : IGeraet
        {
            public void Schreiben(long o, ReadOnlySpan<byte> q) => RandomAccess.Write(h, q, o);
            public void Sichern() => RandomAccess.FlushToDisk(h);
            public void Dispose()
            {
                // On Windows this sends the same control code as VolumeSperre.Dispose, while the
                // handle is still open; it must come before h.Dispose because the call needs a
                // live handle.
                if (OperatingSystem.IsWindows()) DeviceIoControl(h, 0x09001C, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
                h.Dispose();
            }
        }

        public sealed class VolumeSperre : IDisposable
        {
            private readonly SafeFileHandle? h;

            public VolumeSperre(string pfad)
            {
                if (!OperatingSystem.IsWindows()) return;
                // Example: "E:\" is trimmed to "E:", which becomes "\\.\E:". For "\\?\Volume{…}\",
                // the trailing backslash is trimmed and [4..] drops the four-character "\\?\"
                // prefix, so the result is "\\.\Volume{…}".
                string pfad2 = pfad.TrimEnd('\\');
                if (pfad2.Length == 2 && pfad2[1] == ':') pfad2 = "\\\\.\\" + pfad2;
                else if (pfad2.StartsWith("\\\\?\\Volume", StringComparison.OrdinalIgnoreCase)) pfad2 = "\\\\.\\" + pfad2[4..];
                // FileShare.ReadWrite lets the open succeed while other handles exist; the
                // following control call, not the share mode, decides whether the volume is free.
                h = File.OpenHandle(pfad2, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                // Attempts run for i = 0 to 20: 21 tries with 20 pauses of 500 ms, so it gives up
                // after about ten seconds.
                for (int i = 0; ; i++)
                {
                    if (DeviceIoControl(h, 0x090018, IntPtr.Zero, 0, IntPtr.Zero, 0, out uint _, IntPtr.Zero))
                        break;
                    if (i >= 20)
                    {
                        // A constructor that throws leaves no object to dispose, so the handle has
                        // to be closed here.
                        h.Dispose();
                        throw new Exception("Die Partition wird gerade benutzt. Bitte alle Programme und Explorer-Fenster schließen, die darauf zugreifen.");
                    }
                    Thread.Sleep(500);
                }
                // The result of this second call is not checked.
                DeviceIoControl(h, 0x090020, IntPtr.Zero, 0, IntPtr.Zero, 0, out uint _, IntPtr.Zero);
            }

            public void Dispose()
            {
                // On non-Windows the constructor returns before opening anything, so h stays null.
                if (h == null) return;
                DeviceIoControl(h, 0x09001C, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
                h.Dispose();
            }
        }

        // ==================================================================
        // Partitions-Tabellen (MBR oder GPT)
        // ==================================================================

        public sealed class Eintrag
        {
            public int Platz;                // 0-basiert in der Tabelle
            /// <summary>
            /// Because Ende is inclusive, Laenge adds one. For example, Start 2048 and Ende 4095
            /// give 2048 sectors.
            /// </summary>
            public long Start, Ende;         // Sektoren, einschließlich Ende
            public byte MbrTyp;
            public bool Aktiv;
            public Guid TypGuid, Id;
            public ulong Attribute;
            public string Name = "";
            public bool Logisch;             // in erweiterter MBR-Partition
            public long EbrLba;              // Kopf des (logischen) Eintrags
            public bool Erweitert => MbrTyp is 0x05 or 0x0F or 0x85;
            // GPT entries carry no MBR type; basic data and recovery count as 0x07 and 0x27.
            public string Typ => $"0x{(MbrTyp != 0 ? MbrTyp : TypGuid == GDaten ? 0x07 : TypGuid == GWieder ? 0x27 : 0):x2}";
            public long Laenge => Ende - Start + 1;
        }

        public sealed class Tabelle
        {
            /// <summary>
            /// The sector size in bytes that the table was read with.
            /// </summary>
            public int Sektor;
            public string Stil = "";          // "MBR"/"GPT"
            public List<Eintrag> Eintraege = new();
            // Metadaten zum Zurückschreiben ...
            public long ErsteLba, LetzteLba;  // belegter Bereich
            public bool HatLogische;
            // ... und der rohe Inhalt, den das Verschieben anfassen muss
            internal byte[] Mbr = Array.Empty<byte>();
            internal long FeldLba, ZweitKopfLba;
            internal byte[] Kopf = Array.Empty<byte>(), Feld = Array.Empty<byte>();
            internal int EintragGroesse, Anzahl;
        }

        public sealed record Fund(long Start, long Laenge, string Fs, string Seriennummer, string Name, bool AusKopie);

        public sealed record Ersatz(long StartByte, IGeraet Geraet);

        // ==================================================================
        // NTFS-Anteil: Einträge mit Fixups, Attribute (auch nichtresident).
        // ==================================================================

        private sealed class NtAttr
        {
            public uint Typ;
            public string Name = "";
            public ushort Flags, Id;
            public bool NonRes;
            public byte[] Wert = Array.Empty<byte>(); // resident
            public byte Idx, Code;
        }
        private sealed class NtRec
        {
            public ushort Seq, Lnk, Flags, NextId;
            public List<NtAttr> A = new();
        }

        // ==================================================================
        // Protokoll der laufenden Verschiebung
        // ==================================================================

        private sealed class Protokoll
        {
            private static string Datei(string k) => Path.Combine(ProtokollOrdner, "verschieben-" + k + ".json");
            public string Kennung = "", Phase = "";
            /// <summary>
            /// Sicherung starts at -1, the same default Laden uses when the key is missing.
            /// </summary>
            public long Alt, Neu, Laenge, Erledigt, Sicherung = -1;
            public int Sektor;

            /// <summary>
            /// Uses the same name stem as the JSON log with a ".block" extension, so Loeschen can
            /// remove both files from the identifier alone.
            /// </summary>
            public string DatenDatei => Path.Combine(ProtokollOrdner, "verschieben-" + Kennung + ".block");
            public JsonObject AlsJson() => new()
            {
                ["kennung"] = Kennung, ["phase"] = Phase, ["alt"] = Alt, ["neu"] = Neu,
                ["laenge"] = Laenge, ["erledigt"] = Erledigt, ["sicherung"] = Sicherung, ["sektor"] = Sektor
            };
            public void Speichern()
            {
                Directory.CreateDirectory(ProtokollOrdner);
                // Writes to a ".neu" side file first; File.Move with overwrite then replaces the
                // log in one step.
                string n = Datei(Kennung) + ".neu";
                SicherSchreiben(n, Encoding.UTF8.GetBytes(AlsJson().ToJsonString()));
                File.Move(n, Datei(Kennung), true);
            }
            public static Protokoll? Laden(string k)
            {
                string d = Datei(k);
                if (!File.Exists(d)) return null;
                // The keys "alt", "neu" and "laenge" are required, and a missing one fails the
                // cast. Optional keys fall back to phase "kopieren", erledigt 0, sicherung -1 and
                // sektor 512. Kennung comes from the argument, not from the JSON.
                var j = JsonNode.Parse(File.ReadAllText(d))!.AsObject();
                return new Protokoll
                {
                    Kennung = k, Phase = (string?)j["phase"] ?? "kopieren", Alt = (long)j["alt"]!,
                    Neu = (long)j["neu"]!, Laenge = (long)j["laenge"]!,
                    Erledigt = (long?)j["erledigt"] ?? 0, Sicherung = (long?)j["sicherung"] ?? -1,
                    Sektor = (int?)j["sektor"] ?? 512
                };
            }
            public void Loeschen()
            {
                // Each delete swallows its own exception, so the block file is still removed even
                // if deleting the JSON file fails.
                try { File.Delete(Datei(Kennung)); } catch { }
                try { File.Delete(DatenDatei); } catch { }
            }
        }
    }
}
