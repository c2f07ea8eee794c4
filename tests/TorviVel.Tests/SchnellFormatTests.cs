/*
 * Checks the USB fast path of Vorgaenge.Ausfuehren: creating, formatting and deleting a partition
 * change the disk image itself, which sfdisk, the filesystem checkers and Engine.Lesen then
 * verify. The Ausfuehren helper installs a hook for the Windows scripts that answers 512-byte
 * sectors and a volume letter X:. It runs one job and removes the hook in every case. A second
 * theory shows that jobs outside the fast path become exactly one Windows script.
 */
using System.Text.Json.Nodes;
using TorviVel.Kern;
using Xunit;

namespace TorviVel.Tests;

/// Schnell anlegen, formatieren und löschen auf USB über Vorgaenge.Ausfuehren; Windows antwortet über Vorgaenge.Ersatz.
[Collection("Vorgaenge.Ersatz")]
public class SchnellFormatTests
{
    const long MiB = 1 << 20;

    static async Task<List<string>> Ausfuehren(JsonObject auftrag)
    {
        var skripte = new List<string>();
        // Windows: 512-Byte-Sektoren, die Partition ohne Buchstaben; danach hat das neue Volume X:.
        Vorgaenge.Ersatz = s => { skripte.Add(s); return (0, s.Contains("Win32_DiskDrive") ? "512|" : "L|X:", ""); };
        try
        {
            // One job per call; the progress callback is ignored.
            var r = await Vorgaenge.Ausfuehren([auftrag], _ => { });
            Assert.True((bool)r["ok"]!, (string?)r["fehler"]);
        }
        finally { Vorgaenge.Ersatz = null!; }
        return skripte;
    }

    [Theory]
    [InlineData("dos", "c")]
    [InlineData("gpt", "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7")]
    public async Task Anlegen_Formatieren_Loeschen(string stil, string typ)
    {
        var (n, pfad) = Hilfe.Platte(64 * MiB);
        // An empty table with the requested label, dos or gpt.
        Assert.Equal(0, Hilfe.Aufruf("sh", $"-c \"echo 'label: {stil}' | sfdisk -q '{pfad}'\"").Code);
        string teil = Path.Combine(Hilfe.NeuerOrdner(), "teil.img");
        JsonNode Tabelle()
        {
            var r = Hilfe.Aufruf("sfdisk", $"--json \"{pfad}\"");
            // Fails if sfdisk reports the table as corrupt.
            Assert.DoesNotContain("corrupt", r.Ausgabe);
            return JsonNode.Parse(r.Ausgabe)!["partitiontable"]!;
        }
        string Pruefen(string pruefer)
        {
            // Copies sectors 2048 to 83968, the 40 MiB partition, into its own file for the
            // checker.
            Hilfe.Aufruf("dd", $"if=\"{pfad}\" of=\"{teil}\" bs=512 skip=2048 count=81920");
            var r = Hilfe.Aufruf(pruefer, $"-n \"{teil}\"");
            Assert.True(r.Code == 0, r.Ausgabe);
            return Hilfe.Aufruf("blkid", $"-o value -s UUID \"{teil}\"").Ausgabe.Trim();
        }

        // A size of 40 MiB + 4096 bytes, FAT32 with 512-byte clusters, and a lowercase letter.
        var skripte = await Ausfuehren(new JsonObject { ["art"] = "erstellen", ["p"] = n, ["offset"] = MiB, ["groesse"] = 40 * MiB + 4096, ["fs"] = "FAT32", ["cluster"] = 512, ["name"] = "Neu", ["buchstabe"] = "x", ["usb"] = true });
        var t = Tabelle()["partitions"]![0]!;
        // The extra 4096 bytes are dropped: 81920 sectors are exactly 40 MiB.
        Assert.Equal((2048, 81920, typ), ((int)t["start"]!, (int)t["size"]!, (string)t["type"]!));
        string serie = Pruefen("fsck.vfat");
        // The serial blkid prints is hex with a dash; the script passes it as decimal, for example
        // "1234-ABCD" becomes 305441741.
        Assert.Contains($"SerialNumber={Convert.ToUInt32(serie.Replace("-", ""), 16)}'", skripte[^1]);
        Assert.Contains("mountvol.exe X: $v.DeviceID", skripte[^1]);

        foreach (var (fs, pruefer) in new[] { ("exFAT", "fsck.exfat"), ("NTFS", "ntfsfix") })
        {
            await Ausfuehren(new JsonObject { ["art"] = "formatieren", ["p"] = n, ["offset"] = MiB, ["fs"] = fs, ["name"] = "Neu", ["usb"] = true });
            Pruefen(pruefer);
            using var g = new Engine.PlattenGeraet(n, 512);
            // Under MBR, exFAT and NTFS both get type 7; GPT entries have no MBR type, so 0.
            Assert.Equal(stil == "dos" ? 7 : 0, Engine.Lesen(g).Eintraege[0].MbrTyp);
        }

        await Ausfuehren(new JsonObject { ["art"] = "loeschen", ["p"] = n, ["offset"] = MiB, ["usb"] = true });
        // With no partitions left, sfdisk's JSON has no partitions array.
        Assert.Null(Tabelle()["partitions"]);
        using (var g = new Engine.PlattenGeraet(n, 512)) Assert.Empty(Engine.Lesen(g).Eintraege);
    }

    [Theory]
    [InlineData("""{"art":"formatieren","p":0,"offset":1048576,"fs":"FAT32","name":"A","usb":true,"voll":true}""", "Fmt $p 'FAT32'")]
    [InlineData("""{"art":"erstellen","p":0,"offset":1048576,"groesse":1048576,"fs":"exFAT","name":"A","usb":true,"logisch":true}""", "create partition logical")]
    public async Task Fremde_Auftraege_gehen_an_Windows(string auftrag, string erwartet)
    {
        var skripte = new List<string>();
        Vorgaenge.Ersatz = s => { skripte.Add(s); return (0, "", ""); };
        // Jobs outside the fast path (a full format, a logical partition) are passed on as one
        // Windows script.
        try { await Vorgaenge.Ausfuehren([JsonNode.Parse(auftrag)!.AsObject()], _ => { }); }
        finally { Vorgaenge.Ersatz = null!; }
        // Exactly one script must reach the hook.
        Assert.Contains(erwartet, Assert.Single(skripte));
    }
}
