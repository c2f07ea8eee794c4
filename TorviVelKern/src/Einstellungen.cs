/*
 * Keeps settings as a JSON object in einstellungen.json inside the given folder, reloading it
 * whenever the file's last write time differs from the one last seen. Each public method locks,
 * reloads first, then reads or writes; writes go to a temporary file that is then moved over the
 * original.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorviVel.Kern {
    public sealed class Einstellungen {
        private readonly string datei;
        private JsonObject daten;
        /// <summary>
        /// Last write time seen; DateTime.MinValue stands for a missing file, so a missing file at
        /// construction keeps the empty object.
        /// </summary>
        private DateTime stand;
        private readonly object sperre = new();
        public Einstellungen(string ordner) {
            datei = Path.Combine(ordner, "einstellungen.json");
            daten = new JsonObject();
            Frisch();
        }
        private void Frisch() {
            try {
                DateTime neu = File.Exists(datei) ? File.GetLastWriteTimeUtc(datei) : DateTime.MinValue;
                if (neu == stand)
                    return;
                // If parsing throws, stand keeps its old value, so later calls retry and Setzen
                // copies the file aside; a non-object root keeps the previous data.
                daten = neu == DateTime.MinValue ? new JsonObject() : JsonNode.Parse(File.ReadAllText(datei)) as JsonObject ?? daten;
                stand = neu;
            } catch {
            }
        }
        public JsonObject Alle() {
            lock (sperre) {
                Frisch();
                // Deep clone so callers cannot change the cached data outside the lock.
                return (JsonObject) daten.DeepClone();
            }
        }
        public string Text(string s, string vorgabe) {
            lock (sperre) {
                Frisch();
                return daten[s] is JsonValue v && v.TryGetValue<string>(out string wert) ? wert : vorgabe;
            }
        }
        public void Setzen(string s, JsonNode wert) {
            lock (sperre) {
                Frisch();
                // Eine Datei, die sich nicht lesen ließ, bleibt daneben erhalten, statt ersetzt zu werden.
                if (File.Exists(datei) && File.GetLastWriteTimeUtc(datei) != stand) File.Copy(datei, datei + ".defekt", true);
                daten[s] = wert?.DeepClone();
                string neueDatei = datei + ".neu";
                File.WriteAllText(neueDatei, daten.ToJsonString(new JsonSerializerOptions {
                    WriteIndented = true
                }));
                File.Move(neueDatei, datei, true);
                try {
                    stand = File.GetLastWriteTimeUtc(datei);
                } catch { }
            }
        }
    }
}
