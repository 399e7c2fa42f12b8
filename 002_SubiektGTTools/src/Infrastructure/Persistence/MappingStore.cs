/*
 * Keeps one saved column mapping per import type, in memory and in a JSON file in the profile's
 * AppData directory. The constructor creates that directory and loads the file once. Later reads
 * come only from the in-memory cache. Each write updates the cache and then rewrites the whole
 * file, with the enum keys stored as their names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using SubiektGTTools.Domain.Models;

namespace SubiektGTTools.Infrastructure.Persistence
{
    public class SavedMapping
    {
        public Dictionary<string, int> KolumnaDoPolaId { get; set; } = new();
        public KluczImportu? Klucz { get; set; }
    }

    public class MappingStore : IMappingStore
    {
        private readonly string _path;
        private Dictionary<TypImportu, SavedMapping> _cache = new();

        public MappingStore(SubiektGTTools.Platforma.ProfilAplikacji profil)
        {
            // AppData, nie katalog programu (Program Files bywa tylko do odczytu).
            var dir = profil.KatalogAppData;
            System.IO.Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "mappings.json");
            Load();
        }

        private void Load()
        {
            // The cache is replaced only after the file has been read and parsed. If reading or
            // parsing fails, the cache is reset to empty.
            try
            {
                if (!File.Exists(_path)) return;
                var json = File.ReadAllText(_path);
                var dto = JsonSerializer.Deserialize<Dictionary<string, SavedMapping>>(json);
                if (dto == null) return;
                _cache = new Dictionary<TypImportu, SavedMapping>();
                foreach (var kv in dto)
                {
                    // Keys that do not parse as a TypImportu name are skipped, so their saved
                    // mappings are dropped.
                    if (Enum.TryParse<TypImportu>(kv.Key, out var typ)) _cache[typ] = kv.Value;
                }
            }
            catch { _cache = new(); }
        }

        private void Save()
        {
            try
            {
                var dto = _cache.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value);
                var json = JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
                // Write errors are swallowed, so the cache can hold mappings that never reached
                // the file.
                File.WriteAllText(_path, json);
            }
            catch { /* best-effort */ }
        }

        public SavedMapping? Wczytaj(TypImportu typ)
            => _cache.TryGetValue(typ, out var m) ? m : null;

        public void Zapisz(TypImportu typ, SavedMapping mapping)
        {
            _cache[typ] = mapping;
            Save();
        }
    }
}
