/*
 * Tests the MBR and FAT32 boot code the Engine writes, first by comparing disk bytes with nasm
 * builds of the boot sources and then by booting the image in qemu and reading its serial output.
 * Abbild builds a 40 MiB raw image with a partition table, foreign boot code and the Marke boot
 * sector in partition B. The tests then run Engine operations on it through a PlattenGeraet.
 * Sektor and Nasm supply the bytes to compare, and Starten returns what qemu printed.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// MBR-Startcode und FAT32-Startcode: was die Engine schreibt, und ob es in qemu startet.
public class StartcodeTests
{
    // Partition A (FAT32) ab Sektor 2048, Partition B ab 73728 mit der Marke im ersten Sektor.
    const long A = 2048, B = 73728;

    // Die Marke meldet sich über die serielle Schnittstelle, wenn DL das erste Laufwerk nennt.
    const string Marke = """
        bits 16
        org 0x7C00
                cmp dl, 0x80
                jne h
                mov si, t
        n:      lodsb
                test al, al
                jz h
                mov dx, 0x3F8
                out dx, al
                jmp n
        h:      hlt
                jmp h
        t:      db "MARKE-OK", 13, 10, 0
                times 510-($-$$) db 0
                dw 0xAA55
        """;

    [Fact]
    public void MbrNeuAufbauenSchreibtDenStartcodeUndBehaeltTabelle()
    {
        var (ordner, nr) = Abbild();
        try
        {
            byte[] vorher = Sektor(ordner, 0);
            using (var g = new Engine.PlattenGeraet(nr, 512))
            {
                Engine.MbrNeuAufbauen(g);
                Engine.Fat32Formatieren(g, A, 512, "Daten");
            }
            byte[] mbr = Sektor(ordner, 0), boot = Sektor(ordner, A);
            // The assembled code is zero-padded to 440 bytes, so CopyTo throws if the nasm output
            // is longer than that.
            byte[] code = new byte[440];
            Nasm(ordner, "Startcode.asm").CopyTo(code, 0);
            Assert.Equal(code, mbr[..440]);
            // Bytes 440 to 511 hold the disk signature, the four partition entries and 0x55AA, and
            // the rebuilt MBR must leave them unchanged.
            Assert.Equal(vorher[440..], mbr[440..]);
            byte[] fat = Nasm(ordner, "Fat32Startcode.asm");
            // In a FAT32 boot sector, bytes 0 to 89 are the jump and the BPB, so the boot code is
            // expected to start at offset 90.
            Assert.Equal(fat, boot[90..(90 + fat.Length)]);
        }
        finally { File.Delete(Werkzeuge.Geraet(nr)); Directory.Delete(ordner, true); }
    }

    [Theory]
    [InlineData(1, "MARKE-OK")]
    [InlineData(0, "Weiter mit einer Taste.")]
    [InlineData(-1, "Keine aktive Partition.")]
    public void StartetDieAktivePartition(int aktiv, string erwartet)
    {
        var (ordner, nr) = Abbild();
        try
        {
            using (var g = new Engine.PlattenGeraet(nr, 512))
            {
                Engine.Fat32Formatieren(g, A, 512, "Daten");
                var mbr = new byte[512];
                g.Lesen(0, mbr);
                // Abbild marks entry 1 (B) active, so that flag is cleared first and each case
                // then sets at most one active entry: 1 gives B with the marker, 0 gives A, and -1
                // gives none.
                mbr[446 + 16] = 0;
                if (aktiv >= 0) mbr[446 + aktiv * 16] = 0x80;
                g.Schreiben(0, mbr);
                // The new MBR code is written after the table change, so it reads the edited
                // flags.
                Engine.MbrNeuAufbauen(g);
            }
            // Starten can return without the expected text after its timeout, and in that case
            // this assertion fails.
            Assert.Contains(erwartet, Starten(Path.Combine(ordner, "platte.img"), erwartet));
        }
        finally { File.Delete(Werkzeuge.Geraet(nr)); Directory.Delete(ordner, true); }
    }

    /// Abbild mit Signatur, A und B (B aktiv), fremdem Startcode und der Marke in B; steht unter
    /// Werkzeuge.Geraet(nr) im Arbeitsordner bereit.
    static (string Ordner, uint Nr) Abbild()
    {
        // 40 << 20 bytes is 81920 sectors, which holds A (2048 + 70000 = 72048) and B (73728 +
        // 2048 = 75776) without overlap.
        var (nr, abbild) = Hilfe.Platte(40 << 20);
        string ordner = Path.GetDirectoryName(abbild)!;
        var mbr = new byte[512];
        // 0xCC fills the code area, so the first test can tell rebuilt code from what was there
        // before.
        mbr.AsSpan(0, 440).Fill(0xCC);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(440), 0x12345678);
        foreach (var (platz, start, laenge) in new[] { (0, A, 70000L), (1, B, 2048L) })
        {
            var e = mbr.AsSpan(446 + platz * 16, 16);
            e[0] = (byte)(platz == 1 ? 0x80 : 0);
            e[4] = 0x0C;
            BinaryPrimitives.WriteUInt32LittleEndian(e[8..], (uint)start);
            BinaryPrimitives.WriteUInt32LittleEndian(e[12..], (uint)laenge);
        }
        mbr[510] = 0x55; mbr[511] = 0xAA;
        File.WriteAllText(Path.Combine(ordner, "marke.asm"), Marke);
        using (var f = new FileStream(abbild, FileMode.Open))
        {
            f.Write(mbr);
            f.Position = B * 512;
            // The marker goes in the first sector of B, where the MBR code loads it when B is
            // active.
            f.Write(Nasm(ordner, "marke.asm"));
        }
        return (ordner, nr);
    }

    static byte[] Sektor(string ordner, long nr)
    {
        using var f = File.OpenRead(Path.Combine(ordner, "platte.img"));
        var b = new byte[512];
        f.Position = nr * 512;
        f.ReadExactly(b);
        return b;
    }

    /// Übersetzt eine Quelle aus dem Ordner oder aus TorviVelKern/src mit nasm.
    static byte[] Nasm(string ordner, string name)
    {
        string quelle = Path.Combine(ordner, name);
        // The folder is checked first, and then each parent of the base directory in turn. If
        // nothing is found, nasm gets the last path tried, and the assertion shows its error.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); !File.Exists(quelle) && d != null; d = d.Parent)
            quelle = Path.Combine(d.FullName, "TorviVelKern", "src", name);
        string ziel = Path.Combine(ordner, name + ".bin");
        var (code, ausgabe) = Hilfe.Aufruf("nasm", $"-f bin \"{quelle}\" -o \"{ziel}\"");
        Assert.True(code == 0, ausgabe);
        return File.ReadAllBytes(ziel);
    }

    /// Startet das Abbild in qemu (SeaBIOS gibt mit -nographic auch INT 10h seriell aus) und
    /// liefert die serielle Ausgabe, sobald sie den erwarteten Text enthält, spätestens nach 90 s.
    static string Starten(string abbild, string erwartet)
    {
        var psi = new ProcessStartInfo("qemu-system-i386",
            $"-drive file=\"{abbild}\",format=raw -nographic -serial stdio -monitor none -nic none")
        { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        var aus = new StringBuilder();
        // Output is read one character at a time on a separate task, and the lock is needed
        // because the polling loop copies the buffer at the same time.
        var leser = Task.Run(() => { int c; while ((c = p.StandardOutput.Read()) >= 0) lock (aus) aus.Append((char)c); });
        var uhr = Stopwatch.StartNew();
        string text = "";
        while (!text.Contains(erwartet) && uhr.ElapsedMilliseconds < 90000)
        {
            Thread.Sleep(100);
            lock (aus) text = aus.ToString();
        }
        // qemu keeps running after the guest halts, so the process is always killed here, whether
        // or not the text arrived.
        p.Kill();
        p.WaitForExit();
        return text;
    }
}
