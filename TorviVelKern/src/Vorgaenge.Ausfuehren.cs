/*
 * Runs a list of disk operations one after another and reports progress through a callback; each
 * entry goes to the fast-format path, to in-process FAT32 or Linux formatting, to the partition
 * engine, or to a generated PowerShell script run by Ps. The first failure stops the list and
 * returns how many entries were done before it. Engine operations first query the disk through
 * PowerShell, lock the affected volumes, work on the raw device and release the locks. PowerShell
 * then rescans the disk and reassigns drive letters by partition start offset. When Ersatz is set,
 * Ps hands every script to it instead of starting powershell.exe.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace TorviVel.Kern
{
  /// <summary>Startet die erzeugten PowerShell-Skripte und führt Vorgangslisten aus.</summary>
  public static partial class Vorgaenge
  {
    /// <summary>
    /// Führt ein PowerShell-Skript über eine temporäre Datei aus und liefert Code, Ausgabe und Fehlertext.
    /// </summary>
    public static (int Code, string Ausgabe, string Fehler) Ps(string skript, int sekunden = 3600)
    {
      // With Ersatz set, neither a temp file nor a process is created.
      if (Ersatz is not null)
        return Ersatz(skript);
      // Per Datei, nicht per Befehlszeile - die Zeilen hier enthalten mehrfach Anführungszeichen.
      string skriptPfad = Path.Combine(Path.GetTempPath(), "torvivel-" + Guid.NewGuid().ToString("N") + ".ps1");
      // Existing CRLF is first collapsed to LF so it does not turn into CR CR LF, then every line
      // ends in CRLF; the byte order mark makes Windows PowerShell read non-ASCII text such as
      // umlauts as UTF-8 instead of the ANSI code page.
      File.WriteAllText(skriptPfad, skript.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n", new UTF8Encoding(true));
      try
      {
        using Process prozess = Process.Start(new ProcessStartInfo("powershell.exe",
          "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + skriptPfad + "\"")
        {
          UseShellExecute = false, CreateNoWindow = true,
          RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
          StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        })!;
        // Closing stdin gives a script that waits for input end-of-file instead of blocking until
        // the timeout.
        prozess.StandardInput.Close();
        // Both streams are drained asynchronously before waiting; reading them only after exit can
        // deadlock once a full pipe buffer blocks the child.
        Task<string> ausgabe = prozess.StandardOutput.ReadToEndAsync();
        Task<string> fehler = prozess.StandardError.ReadToEndAsync();
        // The timeout is given in milliseconds: the default 3600 s is one hour.
        if (!prozess.WaitForExit(sekunden * 1000))
        {
          try
          {
            // Kills the whole process tree; an exception here, for example because the process has
            // just exited, is ignored.
            prozess.Kill(true);
          }
          catch { }
          // -1 marks a timeout; Ausfuehren turns it into its own message.
          return (-1, "", "Zeitüberschreitung.");
        }
        return (prozess.ExitCode, ausgabe.Result.Trim(), Aufraeumen(fehler.Result));
      }
      finally
      {
        try
        {
          // The temp script is removed on every path, including timeout and exceptions; a failed
          // delete is ignored.
          File.Delete(skriptPfad);
        }
        catch { }
      }
    }

    /// <summary>
    /// Entfernt aus der PowerShell-Fehlerausgabe Zeiger-, Positions- und Kategoriezeilen und fasst den Rest in eine Zeile.
    /// </summary>
    private static string Aufraeumen(string f)
    {
      // Drops blank lines and PowerShell's error decoration: lines starting with "+" (source
      // excerpt and pointer), the German or English location line, CategoryInfo and
      // FullyQualifiedErrorId.
      var zeilen = f.Split('\n')
          .Select(z => z.Trim())
          .Where(z => z != ""
                      && !z.StartsWith("+")
                      && !z.StartsWith("In Zeile:")
                      && !z.StartsWith("At line:")
                      && !z.StartsWith("CategoryInfo")
                      && !z.StartsWith("FullyQualifiedErrorId")
                      && !z.StartsWith("+ "))
          .ToList();
      // Example: "Zugriff verweigert\n+ ~~~\n    + CategoryInfo : ..." becomes "Zugriff
      // verweigert".
      return string.Join(" ", zeilen).Trim();
    }

    /// <summary>
    /// Returns {"ok":true,"erledigt":n} when all entries succeed, otherwise
    /// {"ok":false,"erledigt":i,"fehler":...}, where i is the index of the failing entry and so
    /// also the count done before it; a failure at the third entry gives erledigt 2.
    /// </summary>
    public static async Task<JsonObject> Ausfuehren(List<JsonObject> liste, Action<object> melden)
    {
      int n = liste.Count;
      for (int i = 0; i < n; i++)
      {
        var v = liste[i];
        // The label shown in progress is "text", else "art", else empty.
        var text = (string?)v["text"] ?? (string?)v["art"] ?? "";
        melden(new { i, n, text, zustand = "laeuft" });

        if (SchnellFormat.Passt(v))
        {
          // The progress share is a/b rounded to three decimals, or 0 when b is 0; a=250, b=1000
          // gives 0.25. The phase argument is not used.
          var melderS = new Engine.Melder((ph, a, b) =>
              melden(new { i, n, text, zustand = "laeuft", anteil = b > 0 ? Math.Round((double)a / b, 3) : 0 }));
          JsonObject? schnell = null;
          try
          {
            // Task.Run keeps the blocking work off the caller's thread.
            schnell = await Task.Run(() => SchnellFormat.Ausfuehren(v, melderS));
          }
          catch (Exception ex)
          {
            melden(new { i, n, text, zustand = "fehler", fehler = ex.Message });
            return new JsonObject { ["ok"] = false, ["erledigt"] = i, ["fehler"] = ex.Message };
          }
          // A null result means SchnellFormat did not handle the entry, so it falls through to the
          // checks below.
          if (schnell is not null)
          {
            melden(new { i, n, text, zustand = "ok", warnung = (string?)schnell["warnung"], hinweis = (string?)schnell["hinweis"] });
            continue;
          }
        }

        // Große FAT32- und Linux-Dateisysteme formatiert der Kern selbst.
        if (GrossesFat32(v) || LinuxFs(v))
        {
          var melder = new Engine.Melder((ph, a, b) => melden(new { i, n, text, zustand = "laeuft", anteil = b > 0 ? Math.Round((double)a / b, 3) : 0 }));
          JsonObject? fat = null;
          try
          {
            // LinuxFs is tested first, so an entry matching both tests is formatted as Linux.
            if (LinuxFs(v))
            {
              LinuxPruefen(v);
              fat = await Task.Run(() => LinuxFormat(v, melder));
            }
            else
            {
              // The result of Skript is discarded; an exception it throws reaches the catch below
              // and stops the list before any formatting starts.
              Skript(v);
              fat = await Task.Run(() => Fat32Gross(v, melder));
            }
          }
          catch (Exception ex)
          {
            melden(new { i, n, text, zustand = "fehler", fehler = ex.Message });
            return new JsonObject { ["ok"] = false, ["erledigt"] = i, ["fehler"] = ex.Message };
          }
          melden(new { i, n, text, zustand = "ok", warnung = (string?)fat?["warnung"], hinweis = (string?)fat?["hinweis"] });
          continue;
        }

        // Vorgänge, die die Partition-Engine direkt erledigt.
        bool kern = (string?)v["art"] is string art0
          && (art0 == "verschieben" || art0 == "seriennummer" || art0 == "kopieren" || art0 == "platteKopieren"
              || art0 == "primaerLogisch" || art0 == "wiederherstellen" || art0 == "mbrNeu" || art0 == "fsWechsel" || art0 == "nachBasis");
        // The engine handles the listed arts, anything MitEngine accepts, and umwandeln of a disk
        // whose data must survive and that is not flagged as system.
        if (kern || MitEngine(v) || ((string?)v["art"] == "umwandeln" && (bool?)v["daten"] == true && (bool?)v["system"] != true))
        {
          var melder = new Engine.Melder((ph, a, b) => melden(new { i, n, text, zustand = "laeuft", anteil = b > 0 ? Math.Round((double)a / b, 3) : 0 }));
          JsonObject? kernErgebnis = null;
          try
          {
            // Any art not named in the switch, including verschieben, falls to Verschieben.
            kernErgebnis = await Task.Run<JsonObject?>(() => (string?)v["art"] switch
            {
              "umwandeln" => UmwandelnMitDaten(v),
              "seriennummer" => Seriennummer(v),
              "kopieren" => PartitionKopieren(v, melder),
              "platteKopieren" => PlatteKopieren(v, melder),
              "wiederherstellen" => Wiederherstellen(v),
              "primaerLogisch" => PrimaerLogisch(v),
              "mbrNeu" => MbrNeu(v),
              "fsWechsel" => FsWechsel(v, melder),
              "nachBasis" => NachBasis(v),
              "sicherLoeschen" => SicherLoeschen(v, melder),
              "dynSicherLoeschen" => DynSicherLoeschen(v, melder),
              "sicherLeeren" => PlatteUeberschreiben(v, melder),
              _ => Verschieben(v, melder)
            });
          }
          catch (Exception ex)
          {
            melden(new { i, n, text, zustand = "fehler", fehler = ex.Message });
            return new JsonObject { ["ok"] = false, ["erledigt"] = i, ["fehler"] = ex.Message };
          }
          // Warnung and hinweis from the engine result are passed on; a null result yields nulls.
          melden(new { i, n, text, zustand = "ok", warnung = (string?)kernErgebnis?["warnung"], hinweis = (string?)kernErgebnis?["hinweis"] });
          continue;
        }

        // Alles Weitere noch aus dem Skriptgenerator.
        string skript;
        try
        {
          // Errors from building the script are reported like any other failure of this entry.
          skript = Skript(v);
        }
        catch (Exception ex)
        {
          melden(new { i, n, text, zustand = "fehler", fehler = ex.Message });
          return new JsonObject { ["ok"] = false, ["erledigt"] = i, ["fehler"] = ex.Message };
        }
        // Schnelles Formatieren bricht nach fünf Minuten ab, alles andere nach einer Stunde.
        bool formatiert = (string?)v["art"] is "formatieren" or "erstellen";
        // Quick formatting (formatieren or erstellen without voll) gets 300 s, everything else
        // 3600 s.
        int sekunden = formatiert && (bool?)v["voll"] != true ? 300 : 3600;
        var (code, _, fehlertext) = await Task.Run(() => Ps(skript, sekunden));
        if (code != 0)
        {
          // Any exit code -1 is worded as a timeout, showing 5 or 60 minutes; otherwise the
          // cleaned error text, or the bare code if that is empty.
          string meldung = code == -1
              ? $"Windows hat nach {sekunden / 60} Minuten nicht geantwortet und wurde abgebrochen. " +
                "Bei einem USB-Stick: abziehen, wieder anstecken und noch einmal versuchen. " +
                "Sonst hilft meist ein Neustart."
              : fehlertext != ""
                  ? fehlertext
                  : "Windows hat den Vorgang abgelehnt (Code " + code + ").";
          melden(new { i, n, text, zustand = "fehler", fehler = meldung });
          return new JsonObject { ["ok"] = false, ["erledigt"] = i, ["fehler"] = meldung };
        }
        melden(new { i, n, text, zustand = "ok" });
      }
      return new JsonObject { ["ok"] = true, ["erledigt"] = n };
    }

    /// <summary>
    /// Verschiebt eine Partition mit der Engine des Kerns, während ihr Volume gesperrt ist, und gibt ihr danach den Buchstaben zurück.
    /// </summary>
    public static JsonObject Verschieben(JsonObject o, Engine.Melder melden)
    {
      uint d = Zahl(o, "p");
      ulong offset = Gross(o, "offset"), neuOffset = Gross(o, "neuOffset");
      // Checked before any PowerShell call: 1048576 passes, 1049000 does not.
      if (neuOffset % 4096 != 0)
        throw new Exception("Der neue Start muss auf 4 KB ausgerichtet sein.");
      // EnginePruefen refuses system or boot disks and partitions, using the given text for the
      // disk case.
      var (ss, letter, zugriff) = EnginePruefen(d, offset, "Auf der Windows-Platte verschiebt TorviVel zurzeit nichts. Das kommt mit dem Startmodus vor Windows.");
      // With 4096-byte sectors, offset 1048576 is sector 256; an offset that does not divide
      // evenly is refused.
      if (offset % (ulong)ss != 0 || neuOffset % (ulong)ss != 0)
        throw new Exception("Start passt nicht zur Sektorgröße.");

      JsonObject ergebnis;
      // A using on null is allowed, so without a volume path nothing is locked; the lock stays
      // until the engine returns and is released before the rescan below.
      using (zugriff != "" ? new Engine.VolumeSperre(zugriff) : null)
      using (var geraet = new Engine.PlattenGeraet(d, ss))
      {
        // Byte offsets become sector numbers for the engine.
        ergebnis = Engine.Verschieben(geraet, (long)(offset / (ulong)ss), (long)(neuOffset / (ulong)ss),
            Engine.Kennung(geraet), melden, CancellationToken.None);
      }
      // Windows die Platte neu einlesen lassen und den Buchstaben wieder setzen.
      Ps(Kopf +
         $"Update-Disk -Number {d}; Start-Sleep -Milliseconds 1500; $p = Teil {d} {Inv(neuOffset)}\n" +
         (letter != "" ? "LwSetzen $p '" + letter + "'\n" : ""), 120);
      return ergebnis;
    }

    /// <summary>
    /// Prüft Platte und Partition vor einem Engine-Vorgang und liefert Sektorgröße, Buchstabe und Volume-Pfad.
    /// </summary>
    private static (int Sektor, string Buchstabe, string Zugriff) EnginePruefen(uint d, ulong offset, string windowsText)
    {
      // The script's last line is "sector size|letter|volume paths"; a throw inside the script
      // yields a nonzero code and its message.
      var (code, ausgabe, fehler) = Ps(Kopf +
         $"$k = Get-Disk -Number {d}; if($k.IsSystem -or $k.IsBoot){{ throw '{windowsText}' }}\n" +
         "if($k.IsReadOnly -or $k.IsOffline){ throw 'Die Platte ist schreibgeschützt oder offline.' }\n" +
         $"$p = Teil {d} {Inv(offset)}; if($p.IsSystem -or $p.IsBoot){{ throw 'Diese Partition braucht Windows zum Starten.' }}\n" +
         "\"$($k.LogicalSectorSize)|$($p.DriveLetter)|\" + (($p.AccessPaths | Where-Object { $_ -like '\\\\?\\Volume*' }) -join '|')", 120);
      if (code != 0)
        throw new Exception(fehler != "" ? fehler : "Die Partition ließ sich nicht prüfen.");
      // Only the last output line is parsed; earlier output is ignored.
      string[] t = ausgabe.Split('\n').Last().Trim().Split('|');
      int sektor = int.Parse(t[0], CultureInfo.InvariantCulture);
      // A letter is kept only if the field is exactly one letter, otherwise it is empty.
      string buchstabe = t.Length > 1 && t[1].Length == 1 && char.IsLetter(t[1][0]) ? t[1] : "";
      // Only the first volume path is returned; further paths, also joined with "|", are ignored.
      return (sektor, buchstabe, t.Length > 2 ? t[2] : "");
    }

    /// <summary>
    /// Sperrt alle Volumes einer Platte und merkt sich Start und Buchstaben jeder Partition.
    /// </summary>
    private static (List<Engine.VolumeSperre> Sperren, List<(ulong Start, string Buchstabe)> Teile) AlleSperren(uint d)
    {
      // Each partition becomes one line "P|offset|letter|volume paths".
      var (code, ausgabe, fehler) = Ps(Kopf + $"Get-Partition -DiskNumber {d} -ErrorAction SilentlyContinue | ForEach-Object {{ \"P|$($_.Offset)|$($_.DriveLetter)|\" + (($_.AccessPaths | Where-Object {{ $_ -like '\\\\?\\Volume*' }}) -join '|') }}", 120);
      if (code != 0)
        throw new Exception(fehler != "" ? fehler : "Die Platte ließ sich nicht prüfen.");
      var sperren = new List<Engine.VolumeSperre>();
      var teile = new List<(ulong, string)>();
      try
      {
        // Lines without the "P|" prefix are skipped.
        foreach (var t in ausgabe.Split('\n').Select(z => z.Trim()).Where(z => z.StartsWith("P|")).Select(z => z.Split('|')))
        {
          string buchstabe = t.Length > 2 && t[2].Length == 1 && char.IsLetter(t[2][0]) ? t[2] : "";
          teile.Add((ulong.Parse(t[1], CultureInfo.InvariantCulture), buchstabe));
          // Only the first volume path of each partition is locked.
          if (t.Length > 3 && t[3].StartsWith(@"\\?\"))
            sperren.Add(new Engine.VolumeSperre(t[3]));
        }
      }
      catch
      {
        // If parsing or locking fails, locks already taken are released before rethrowing; on
        // success the caller owns all returned locks and must dispose them.
        foreach (var l in sperren) l.Dispose();
        throw;
      }
      return (sperren, teile);
    }

    /// <summary>
    /// Nach Änderungen am Partitionslayout: die Buchstaben zurück an die Partitionen mit dem jeweiligen Start.
    /// </summary>
    private static void BuchstabenZurueck(uint d, IEnumerable<(ulong Start, string Buchstabe)> teile, int warten = 1500)
    {
      // The pause after Update-Disk, 1500 ms by default, gives Windows time to see the new layout
      // before letters are assigned.
      var skript = new System.Text.StringBuilder(Kopf + $"Update-Disk -Number {d}; Start-Sleep -Milliseconds {warten}\n");
      // Partitions without a letter are skipped; the others are found again by their recorded
      // start offset.
      foreach (var t in teile.Where(t => t.Buchstabe != ""))
        skript.Append($"$p = Get-Partition -DiskNumber {d} -ErrorAction SilentlyContinue | Where-Object {{ $_.Offset -eq {Inv(t.Start)} }}; LwSetzen $p '{t.Buchstabe}'\n");
      Ps(skript.ToString(), 120);
    }

    /// <summary>
    /// Wandelt den Partitionsstil einer Datenplatte um, ohne die Daten anzutasten; die Volumes bleiben dabei gesperrt.
    /// </summary>
    public static JsonObject UmwandelnMitDaten(JsonObject o)
    {
      uint d = Zahl(o, "p");
      // Any stil other than "MBR" means GPT.
      string stil = (string?)o["stil"] == "MBR" ? "MBR" : "GPT";
      var (code, ausgabe, fehler) = Ps(Kopf +
         $"$k = Get-Disk -Number {d}; if($k.IsSystem -or $k.IsBoot){{ throw 'Die Platte mit Windows wandelt TorviVel nur mit mbr2gpt um.' }}\n" +
         "if($k.IsReadOnly -or $k.IsOffline){ throw 'Die Platte ist schreibgeschützt oder offline.' }\n" +
         $"\"S|$($k.LogicalSectorSize)\"; Get-Partition -DiskNumber {d} -ErrorAction SilentlyContinue | ForEach-Object {{ \"P|$($_.Offset)|$($_.DriveLetter)|\" + (($_.AccessPaths | Where-Object {{ $_ -like '\\\\?\\Volume*' }}) -join '|') }}", 120);
      if (code != 0)
        throw new Exception(fehler != "" ? fehler : "Die Platte ließ sich nicht prüfen.");
      // Lines of two characters or fewer are dropped before the prefixes are checked.
      var zeilen = ausgabe.Split('\n').Select(z => z.Trim()).Where(z => z.Length > 2).ToList();
      // First throws if no "S|" line came back.
      string sektorZeile = zeilen.First(z => z.StartsWith("S|"));
      int ss = int.Parse(sektorZeile.Substring(2), CultureInfo.InvariantCulture);
      var teile = zeilen.Where(z => z.StartsWith("P|")).Select(z => z.Split('|')).ToList();
      var sperren = new List<Engine.VolumeSperre>();
      JsonObject ergebnis;
      try
      {
        foreach (var t in teile)
        {
          if (t.Length > 3 && t[3].StartsWith(@"\\?\"))
            sperren.Add(new Engine.VolumeSperre(t[3]));
        }
        // The conversion runs while all volumes are locked; the locks are released in finally even
        // if it throws, and the exception then skips the letter script.
        using (var geraet = new Engine.PlattenGeraet(d, ss))
        {
          ergebnis = stil == "GPT" ? Engine.MbrNachGpt(geraet) : Engine.GptNachMbr(geraet);
        }
      }
      finally
      {
        foreach (var l in sperren) l.Dispose();
      }
      // As in BuchstabenZurueck: rescan, wait 1500 ms, then reassign each letter by start offset.
      var skript = new System.Text.StringBuilder(Kopf + $"Update-Disk -Number {d}; Start-Sleep -Milliseconds 1500\n");
      foreach (var t in teile)
      {
        if (t.Length > 2 && t[2].Length == 1 && char.IsLetter(t[2][0]))
          skript.Append($"$p = Get-Partition -DiskNumber {d} -ErrorAction SilentlyContinue | Where-Object {{ $_.Offset -eq {Inv(ulong.Parse(t[1], CultureInfo.InvariantCulture))} }}; LwSetzen $p '{t[2]}'\n");
      }
      Ps(skript.ToString(), 120);
      return ergebnis;
    }

    /// <summary>
    /// Die Platte mit Sektorgröße, Zustand, Stil und allen Partitionen samt ihren Attributen.
    /// </summary>
    private static PlattenInfo Platte(uint d)
    {
      // The K line holds sector size, system-or-boot and read-only-or-offline as 0/1, and
      // partition style. Each P line has ten fields, with volume paths joined by commas because
      // "|" separates fields.
      var (code, ausgabe, fehler) = Ps(Kopf +
         $"$k = Get-Disk -Number {d}; \"K|$($k.LogicalSectorSize)|$([int]($k.IsSystem -or $k.IsBoot))|$([int]($k.IsReadOnly -or $k.IsOffline))|$($k.PartitionStyle)\"\n" +
         $"Get-Partition -DiskNumber {d} -ErrorAction SilentlyContinue | ForEach-Object {{ $v = $_ | Get-Volume -ErrorAction SilentlyContinue; \"P|$($_.Offset)|$($_.DriveLetter)|\" + (($_.AccessPaths | Where-Object {{ $_ -like '\\\\?\\Volume*' }}) -join ',') + \"|$([int]$_.IsSystem)|$([int]$_.IsBoot)|$($v.FileSystem)|$($_.GptType)|$($_.PartitionNumber)|$([int]$_.IsActive)\" }}", 120);
      if (code != 0)
        throw new Exception(fehler != "" ? fehler : "Die Platte ließ sich nicht prüfen.");
      var zeilen = ausgabe.Split('\n').Select(x => x.Trim()).ToList();
      // The last K line is used; if there is none, this throws.
      string[] k = (zeilen.LastOrDefault(x => x.StartsWith("K|")) ?? throw new Exception("Die Platte ließ sich nicht prüfen.")).Split('|');
      // P lines with fewer than ten fields are dropped. Only the first volume path is kept, and
      // the GPT type loses its braces and is lower-cased, so "{ABC}" becomes "abc".
      var teile = zeilen.Where(x => x.StartsWith("P|")).Select(x => x.Split('|')).Where(t => t.Length >= 10)
          .Select(t => new TeilInfo(ulong.Parse(t[1], CultureInfo.InvariantCulture),
                                    t[2].Length == 1 && char.IsLetter(t[2][0]) ? t[2] : "",
                                    t[3].Split(',')[0], t[4] == "1", t[5] == "1", t[6],
                                    t[7].Trim('{', '}').ToLowerInvariant(),
                                    int.Parse(t[8], CultureInfo.InvariantCulture), t[9] == "1"))
          .ToList();
      // Fields are read in the order the K line was written: sector size, system flag, read-only
      // flag, style.
      return new PlattenInfo(int.Parse(k[1], CultureInfo.InvariantCulture), k[2] == "1", k[3] == "1", k[4], teile);
    }
  }
}
