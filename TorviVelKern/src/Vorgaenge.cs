/*
 * Builds and checks the text of PowerShell scripts that change disks and partitions. Kopf is a
 * preamble of helper functions that the scripts call. Schluss is an epilogue that reads $Error,
 * which the preamble clears at its start, so it belongs after the script's commands. The C#
 * helpers read values from a JSON order: whole numbers, drive letters, file systems, volume paths,
 * cluster sizes, wipe methods and names. They check each value before it is written into script
 * text, and FormatBefehl uses them to build one Fmt call.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviVel.Kern;

public static partial class Vorgaenge
{
    /// <summary>
    /// Teil finds a partition by disk number and start offset rather than by number. Neu re-reads
    /// the partition, because cmdlet objects go stale after each change. LwSetzen does nothing if
    /// the wanted letter is held by another partition or the path already exists. LwPruefen tries
    /// harder at each step: give a letter, dismount, take a non-system, non-boot disk offline and
    /// back online, then move to the first free letter from D to Z. It prints "D|" lines as it goes
    /// and returns '' if every step fails. Fmt pipes the old label into format.com, which asks for
    /// it, and then removes the $Error entries it added.
    /// </summary>
    internal const string Kopf = """
        $ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; $Error.Clear()
        function Teil($d,[UInt64]$o){ $p = Get-Partition -DiskNumber $d -ErrorAction Stop | Where-Object { $_.Offset -eq $o }; if(-not $p){ throw "Die Partition wurde nicht gefunden (Platte $d, Start $o). Bitte neu einlesen." }; $p }
        function Neu($p){ Get-Partition -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber -ErrorAction Stop }
        function LwSetzen($p,[string]$l){ if(-not $p -or -not $l){ return }; $p = Neu $p; if([string]$p.DriveLetter -eq $l){ return }
         if((Get-Partition -ErrorAction SilentlyContinue | Where-Object { [string]$_.DriveLetter -eq $l }) -or (Test-Path "$($l):\")){ return }
         if($p.DriveLetter -and $p.DriveLetter -ne [char]0){ Remove-PartitionAccessPath -InputObject $p -AccessPath "$($p.DriveLetter):\" -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 500 }
         try { Set-Partition -InputObject (Neu $p) -NewDriveLetter $l -ErrorAction Stop } catch { mountvol.exe "$($l):" /D 2>$null | Out-Null; Start-Sleep -Milliseconds 500; Set-Partition -InputObject (Neu $p) -NewDriveLetter $l -ErrorAction SilentlyContinue }
         $p = Neu $p; if(-not $p.DriveLetter -or $p.DriveLetter -eq [char]0){ Add-PartitionAccessPath -InputObject $p -AssignDriveLetter -ErrorAction SilentlyContinue } }
        function Bst($p){ if($p.DriveLetter -and $p.DriveLetter -ne [char]0){ [string]$p.DriveLetter } else { '' } }
        function Erreichbar($l){ if(-not $l){ return $false }; for($i = 0; $i -lt 12; $i++){ if(Test-Path "$($l):\"){ return $true }; Start-Sleep -Milliseconds 500 }; $false }
        function LwDiag($p,$s){ try { $p = Neu $p; $v = Get-Volume -Partition $p -ErrorAction SilentlyContinue; [Console]::Out.WriteLine("D|$s lw=$(Bst $p) typ=$($p.MbrType)$($p.GptType) versteckt=$($p.IsHidden) offline=$($p.IsOffline) fs=$($v.FileSystem) zustand=$($v.OperationalStatus) gesund=$($v.HealthStatus) pfade=$(@($p.AccessPaths) -join ',')") } catch { [Console]::Out.WriteLine("D|$s " + $_.Exception.Message) } }
        function LwPruefen($p){ $p = Neu $p
         if(-not (Bst $p)){ Add-PartitionAccessPath -InputObject $p -AssignDriveLetter -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 1500; $p = Neu $p }
         $l = Bst $p
         if(Erreichbar $l){ return $l }
         LwDiag $p 'vorher'
         if($l){ fsutil.exe volume dismount "$($l):" 2>&1 | Out-Null; Start-Sleep -Milliseconds 1000; if(Erreichbar $l){ [Console]::Out.WriteLine('D|abmelden half'); return $l } }
         $k = Get-Disk -Number $p.DiskNumber -ErrorAction SilentlyContinue
         if($k -and -not $k.IsSystem -and -not $k.IsBoot){
          Set-Disk -Number $p.DiskNumber -IsOffline $true -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 1500
          Set-Disk -Number $p.DiskNumber -IsOffline $false -ErrorAction SilentlyContinue; Start-Sleep -Milliseconds 3000; $p = Neu $p
          if(-not (Bst $p)){ if($l -and -not (Test-Path "$($l):\")){ Set-Partition -InputObject $p -NewDriveLetter $l -ErrorAction SilentlyContinue } else { Add-PartitionAccessPath -InputObject $p -AssignDriveLetter -ErrorAction SilentlyContinue }; Start-Sleep -Milliseconds 1500; $p = Neu $p }
          $l2 = Bst $p; if(Erreichbar $l2){ [Console]::Out.WriteLine('D|offline und online half'); return $l2 } }
         $l = Bst $p
         if($l){ Remove-PartitionAccessPath -InputObject $p -AccessPath "$($l):\" -ErrorAction SilentlyContinue; mountvol.exe "$($l):" /D 2>$null | Out-Null; Start-Sleep -Milliseconds 500 }
         $belegt = @(Get-Partition -ErrorAction SilentlyContinue | ForEach-Object { Bst $_ })
         $n = [char[]](68..90) | ForEach-Object { [string]$_ } | Where-Object { $_ -ne $l -and $belegt -notcontains $_ -and -not (Test-Path "$($_):\") } | Select-Object -First 1
         if($n){ Set-Partition -InputObject (Neu $p) -NewDriveLetter $n -ErrorAction SilentlyContinue; if(Erreichbar $n){ [Console]::Out.WriteLine('D|anderer Buchstabe half'); return $n }; Remove-PartitionAccessPath -InputObject (Neu $p) -AccessPath "$($n):\" -ErrorAction SilentlyContinue }
         LwDiag $p 'nachher'; return '' }
        function Dp($t){ $f = [IO.Path]::GetTempFileName(); [IO.File]::WriteAllText($f, $t); $r = diskpart.exe /s $f 2>&1; $c = $LASTEXITCODE; Remove-Item $f; if($c -ne 0){ throw ('diskpart: ' + (($r | Where-Object { $_ -match '\S' } | Select-Object -Last 3) -join ' ')) }; $global:LASTEXITCODE = 0 }
        function VolL($v){ $x = Get-Volume -Path $v -ErrorAction Stop; if($x.DriveLetter){ return [string]$x.DriveLetter }; $l = [char[]](68..90) | Where-Object { -not (Test-Path "$($_):\") } | Select-Object -First 1; if(-not $l){ throw 'Es ist kein Laufwerksbuchstabe frei.' }; mountvol.exe "$($l):" $v | Out-Null; Start-Sleep -Milliseconds 800; [string]$l }
        function Fmt($p,$fs,$name,[UInt32]$c,$voll){ $e0 = $Error.Count; $p = Neu $p; $tmp = $null
         if(-not $p.DriveLetter -or $p.DriveLetter -eq [char]0){ Add-PartitionAccessPath -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber -AssignDriveLetter -ErrorAction Stop; Start-Sleep -Milliseconds 1500; $p = Neu $p; if(-not $p.DriveLetter -or $p.DriveLetter -eq [char]0){ throw 'Für das Formatieren ist kein Laufwerksbuchstabe frei.' }; $tmp = $p.DriveLetter }
         $a = @{ DriveLetter = $p.DriveLetter; FileSystem = $fs; NewFileSystemLabel = $name; Force = $true; Confirm = $false; ErrorAction = 'Stop' }
         if($c -gt 0){ $a.AllocationUnitSize = $c }
         try { if($voll){ $alt = (Get-Volume -DriveLetter $p.DriveLetter -ErrorAction SilentlyContinue).FileSystemLabel; $z = @("$($p.DriveLetter):", "/FS:$fs", '/P:0', '/Y', '/X'); if($name){ $z += "/V:$name" } else { $z += '/V:' }; if($c -gt 0){ $z += "/A:$c" }; $r = "$alt`r`n" | & format.com @z 2>&1; if($LASTEXITCODE -ne 0){ throw ('format: ' + (($r | Select-Object -Last 3) -join ' ')) } } else { Format-Volume @a | Out-Null } } finally { $v = Get-Volume -DriveLetter $p.DriveLetter -ErrorAction SilentlyContinue; if($tmp){ Remove-PartitionAccessPath -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber -AccessPath "$($tmp):\" -ErrorAction SilentlyContinue } }
         if(-not $v -or $v.FileSystem -ne $fs){ throw ('Windows hat die Partition nicht als ' + $fs + ' formatiert.') }; while($Error.Count -gt $e0){ $Error.RemoveAt(0) } }

        """;

    /// <summary>
    /// $Error[0] is the most recent error, so only that one is reported. The script then exits with
    /// 1; a script with an empty $Error list ends normally.
    /// </summary>
    private const string Schluss = "if($Error.Count -gt 0){ [Console]::Error.WriteLine($Error[0].ToString()); exit 1 }\n";

    /// <summary>
    /// Holds a delegate in the shape of a script run: it takes script text and gives back an exit
    /// code plus output and error text.
    /// </summary>
    public static Func<string, (int Code, string Ausgabe, string Fehler)> Ersatz;

    /// <summary>Findet das Volume hinter einem Laufwerksbuchstaben.</summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern int QueryDosDeviceW(string name, [System.Runtime.InteropServices.Out] char[] ziel, int laenge);

    /// <summary>Macht aus allem, was als Zahl kommen kann, eine ganze Zahl. Prüft, ob die
    /// Zahl rund ist, und meldet einen überlaufenden Wert: "double.PositiveInfinity" wird
    /// nicht zu einer großen Zahl.</summary>
    private static ulong Ganz(JsonNode n)
    {
        var v = n.AsValue();
        // The unsigned types are tried first, so a large positive value is never lost through a
        // signed read.
        if (v.TryGetValue<ulong>(out var a)) return a;
        // Signed reads count only when the value is not negative; -1 passes no check and ends in
        // the exception.
        if (v.TryGetValue<long>(out var b) && b >= 0) return (ulong)b;
        if (v.TryGetValue<int>(out var i) && i >= 0) return (ulong)i;
        if (v.TryGetValue<uint>(out var u)) return u;
        // A double is taken only if it is whole, not negative and below 1.8e19, which lies under
        // ulong.MaxValue, so the cast cannot overflow. For example, 3.0 gives 3, while 2.5 and
        // infinity fall through.
        if (v.TryGetValue<double>(out var d) && d >= 0 && d == Math.Floor(d) && d < 1.8e+19) return (ulong)d;
        // The last attempt reads the raw JsonElement and accepts it only if it parses as UInt64.
        if (v.TryGetValue<JsonElement>(out var e) && e.TryGetUInt64(out var g)) return g;
        throw new Exception("Ungültige Zahl: " + n.ToJsonString());
    }

    internal static uint Zahl(JsonObject o, string k)
    {
        // A missing key and a JSON null both give null here, so both end in "Angabe fehlt".
        var g = Ganz(o[k] ?? throw new Exception("Angabe fehlt: " + k));
        // For example, 4294967296 is one more than uint.MaxValue and is rejected instead of
        // wrapping to 0.
        if (g > uint.MaxValue) throw new Exception("Zahl zu groß: " + k);
        return (uint)g;
    }

    /// <summary>
    /// Same checks as Zahl, but with the full ulong range, as needed for byte sizes.
    /// </summary>
    internal static ulong Gross(JsonObject o, string k) => Ganz(o[k] ?? throw new Exception("Angabe fehlt: " + k));

    internal static string Buchstabe(JsonObject o, string k)
    {
        // For example, " d: " becomes "D".
        string b = ((string)o[k] ?? "").Trim().TrimEnd(':').ToUpperInvariant();
        // An empty or missing value means no letter is wanted and yields null, not an error.
        if (b == "") return null;
        // Only one letter from C to Z is allowed, so A, B and "CD" are rejected.
        if (b.Length != 1 || b[0] < 'C' || b[0] > 'Z') throw new Exception("Ungültiger Laufwerksbuchstabe.");
        return b;
    }

    private static string Fs(JsonObject o)
    {
        string f = (string)o["fs"] ?? "";
        // Returns the spelling from the Dateisysteme list, matched without case, so "ntfs" turns
        // into that list's entry. FormatBefehl then compares it exactly with "FAT".
        return Dateisysteme.FirstOrDefault(x => x.Equals(f, StringComparison.OrdinalIgnoreCase))
               ?? throw new Exception("Unbekanntes Dateisystem: " + f);
    }

    /// <summary>Wandelt einen Namen wörtlich in einen PowerShell- oder diskpart-Ausdruck:
    /// ohne Steuerzeichen, " und `, auf höchstens 32 Zeichen gekürzt, mit '' statt ' im
    /// Inhalt und bei typografischen Anführungszeichen als Abwehr. So landet nie
    /// unbeabsichtigt ein Befehl im Formatbefehl.</summary>
    public static string Name(string s)
    {
        // Control characters, " and ` are dropped before trimming, so no edge left by removed
        // characters survives.
        string t = new((s ?? "").Where(c => !char.IsControl(c) && c != '"' && c != '`').ToArray());
        t = t.Trim();
        // The cut to 32 characters comes before quotes are doubled, so the returned text can be
        // longer than 34 characters.
        if (t.Length > 32) t = t[..32];
        // PowerShell also treats ‘ and ’ as single quotes, so they are doubled like '. For
        // example, O'Neil becomes 'O''Neil'.
        return "'" + t.Replace("'", "''").Replace("‘", "''").Replace("’", "''") + "'";
    }

    /// <summary>Das Löschverfahren, das der Auftrag verlangt, oder eine Meldung.</summary>
    private static string Verfahren(JsonObject o)
    {
        // An order without "verfahren" uses "nullen".
        string v = (string)o["verfahren"] ?? "nullen";
        if (!Engine.Loeschverfahren.Contains(v)) throw new Exception("Unbekanntes Löschverfahren.");
        return v;
    }

    /// <summary>Ob der Auftrag die Löscheingabe braucht - wegen des gewählten Verfahrens.</summary>
    private static bool MitEngine(JsonObject o) =>
        (string)o["art"] is "sicherLoeschen" or "dynSicherLoeschen" ||
        ((string)o["art"] == "sicherLeeren" && Verfahren(o) != "nullen");

    /// <summary>Das Volume, das der Auftrag verlangt - nur ein Muster mit der
    /// GUID, nie eine beliebige Angabe.</summary>
    private static string VolPfad(JsonObject o)
    {
        string v = (string)o["volPfad"] ?? "";
        // The pattern matches \\?\Volume{…}\ with exactly 36 hex digits or hyphens and the
        // trailing backslash, because this text goes into a script.
        if (!System.Text.RegularExpressions.Regex.IsMatch(v, @"^\\\\\?\\Volume\{[0-9a-fA-F-]{36}\}\\$"))
            throw new Exception("Ungültiges Volume.");
        return v;
    }

    /// <summary>Die vom Auftraggeber gewählte Clustergröße, nur aus der Reihe.</summary>
    private static uint Clu(JsonObject o)
    {
        var n = o["cluster"];
        // A missing "cluster" counts as 0, and 0 must still be in the Cluster list to pass. In
        // Fmt, 0 means no cluster size is given.
        long z = n != null ? (long)Ganz(n) : 0;
        // Math.Min clamps the value before the uint cast, so an oversized value cannot wrap into a
        // valid list entry; the check below rejects it.
        uint c = (uint)Math.Min((ulong)z, uint.MaxValue);
        if ((ulong)z > uint.MaxValue || !Cluster.Contains(c))
            throw new Exception("Ungültige Clustergröße.");
        return c;
    }

    /// <summary>
    /// Invariant culture gives plain digits with no group separators, which the script can read as
    /// a number.
    /// </summary>
    private static string Inv(ulong z) => z.ToString(CultureInfo.InvariantCulture);

    /// <summary>Der Fmt-Befehl aus Dateisystem, Name und Clustergröße. Bei FAT werden 4 GB geprüft.
    /// "quelle" wird unverändert als Partition eingesetzt. "voll" macht eine Vollformatierung
    /// daraus - sonst bestimmt die Angabe "voll" im Auftrag.</summary>
    private static string FormatBefehl(string quelle, JsonObject o, bool voll = false)
    {
        string fs = Fs(o);
        if (fs == "FAT")
        {
            var gr = o["groesse"];
            // The limit is 4294967296 bytes, which is 2^32. A size of exactly that passes, and an
            // order without "groesse" skips the check.
            if (gr != null && Ganz(gr) > 4294967296UL)
                throw new Exception("FAT16 geht höchstens bis 4 GB. Bitte FAT32 oder exFAT nehmen.");
        }
        // Clu runs for every file system, so a cluster size not in the list fails even for NTFS.
        uint c = Clu(o);
        // The voll argument overrides the order's setting. A missing "voll" means a quick format,
        // and a value that is not a bool makes GetValue throw.
        bool v = voll || (o["voll"] ?? false).GetValue<bool>();
        // Only quelle goes in unchanged, so the caller must pass a PowerShell expression for a
        // partition, for instance a Teil call. For example, NTFS, "Daten", 4096 and not voll give
        // Fmt <quelle> 'NTFS' 'Daten' 4096 $false.
        return $"Fmt {quelle} '{fs}' {Name((string)o["name"])} {c} ${(v ? "true" : "false")}";
    }
}
