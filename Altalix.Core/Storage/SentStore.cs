/*
 * Keeps the sent history as one JSON array per account under a shared SentHistory folder, unlike
 * the per-user folder the other stores use. Every operation loads the whole list, changes it in
 * memory and writes it all back, newest first. Export wraps the list with the account email.
 * Import accepts that wrapper or a bare array, and either replaces the list or merges it by Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Altalix.Core.Storage
{
    public static class SentStore
    {
        private static string RootDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AltalixWin");

        private static string SentDir =>
            Path.Combine(RootDir, "SentHistory");

        private static string SentFile
        {
            get
            {
                return Path.Combine(SentDir, GetCurrentUserSentFileName());
            }
        }

        /// <summary>
        /// Uses only Email, trimmed and lowercased, so a user known just by Username shares the
        /// default file. A null Email counts as blank.
        /// </summary>
        private static string GetCurrentUserSentFileName()
        {
            string email = (AppState.Email ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(email))
                email = "default";

            // ensure filesystem-safe file name
            string safe = MakeSafeFilePart(email);

            return "sent_" + safe + ".json";
        }

        private static string MakeSafeFilePart(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "default";

            char[] invalidChars = Path.GetInvalidFileNameChars();
            string clean = new string(value.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());

            // optional nicer readable replacements
            clean = clean.Replace("@", "_at_").Replace(".", "_");

            return string.IsNullOrWhiteSpace(clean) ? "default" : clean;
        }

        /// <summary>
        /// Creates the folder so Save can always write. A missing file reads as an empty list, and
        /// so does a file holding the JSON literal null.
        /// </summary>
        public static List<SentItem> Load()
        {
            Directory.CreateDirectory(SentDir);

            if (!File.Exists(SentFile))
                return new List<SentItem>();

            var json = File.ReadAllText(SentFile, System.Text.Encoding.UTF8);
            return JsonConvert.DeserializeObject<List<SentItem>>(json) ?? new List<SentItem>();
        }

        public static void Save(List<SentItem> items)
        {
            Directory.CreateDirectory(SentDir);

            var json = JsonConvert.SerializeObject(items, Formatting.Indented);
            File.WriteAllText(SentFile, json, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Fills a blank Id or unset SentAt, then puts the item at the front so the file stays
        /// newest first.
        /// </summary>
        public static void Add(SentItem item)
        {
            var items = Load();

            if (string.IsNullOrWhiteSpace(item.Id))
                item.Id = Guid.NewGuid().ToString("n");

            if (item.SentAt == default)
                item.SentAt = DateTime.Now;

            items.Insert(0, item);
            Save(items);
        }

        public static int DeleteByIds(IEnumerable<string> ids)
        {
            // A null or empty id list returns 0 without writing; otherwise the file is rewritten
            // even if nothing matched. Ids match ignoring case, and a null Id compares as empty.
            // Example: ids {"A1"} against items A1, a1, B2 removes two and returns 2.
            var idSet = new HashSet<string>(ids ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (idSet.Count == 0) return 0;

            var items = Load();
            int before = items.Count;

            items = items.Where(x => !idSet.Contains(x.Id ?? "")).ToList();
            Save(items);

            return before - items.Count;
        }

        public static void DeleteAll()
        {
            Save(new List<SentItem>());
        }

        /// <summary>
        /// Wrapper written by ExportSentToFile; Version is written but not checked on import.
        /// </summary>
        private class SentBackup
        {
            public string App { get; set; } = "AltalixWin";
            public int Version { get; set; } = 1;
            public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
            public string AccountEmail { get; set; } = "";
            public List<SentItem> Items { get; set; } = new();
        }

        /// <summary>
        /// تصدير بريد الراسل (المرسل) إلى ملف Json.
        /// </summary>
        public static void ExportSentToFile(string exportPath)
        {
            if (string.IsNullOrWhiteSpace(exportPath))
                throw new ArgumentException("Export path is empty.");

            var items = Load();

            var backup = new SentBackup
            {
                App = "AltalixWin",
                Version = 1,
                ExportedAtUtc = DateTime.UtcNow,
                AccountEmail = (AppState.Email ?? "").Trim(),
                Items = items
            };

            string json = JsonConvert.SerializeObject(backup, Formatting.Indented);
            File.WriteAllText(exportPath, json, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// استيراد بريد الراسل (المرسل) من ملف Json، مع دمج اختياري بالموجود.
        /// </summary>
        public static int ImportSentFromFile(string importPath, bool merge = true)
        {
            if (string.IsNullOrWhiteSpace(importPath))
                throw new ArgumentException("Import path is empty.");

            if (!File.Exists(importPath))
                throw new FileNotFoundException("Backup file not found.", importPath);

            string json = File.ReadAllText(importPath, System.Text.Encoding.UTF8);

            // يدعم صيغ ملفات متعددة:
            // 1) صيغة Backup الموحدة Json
            // 2) مصفوفة SentItems مباشرة
            SentBackup? backup = null;
            try
            {
                // A bare JSON array cannot be read into this object type, so the deserializer
                // throws and the catch falls through to the array parse below.
                backup = JsonConvert.DeserializeObject<SentBackup>(json);
            }
            catch { }

            List<SentItem> incoming;
            // An object without an Items property keeps its default empty list, so it imports
            // nothing instead of falling back.
            if (backup != null && backup.Items != null)
            {
                incoming = backup.Items;
            }
            else
            {
                incoming = JsonConvert.DeserializeObject<List<SentItem>>(json) ?? new List<SentItem>();
            }

            // تنظيف بسيط + توحيد SentAt
            incoming = incoming
                .Where(x => x != null)
                .Select(x =>
                {
                    // Items are changed in place, then ordered newest first so a replace writes
                    // them in display order.
                    if (string.IsNullOrWhiteSpace(x.Id)) x.Id = Guid.NewGuid().ToString("n");
                    if (x.SentAt == default) x.SentAt = DateTime.Now;
                    return x;
                })
                .OrderByDescending(x => x.SentAt)
                .ToList();

            // Replace mode discards everything stored and reports every incoming item as added.
            if (!merge)
            {
                Save(incoming);
                return incoming.Count;
            }

            var current = Load();

            // دمج بدون تكرار حسب Id
            var existingIds = new HashSet<string>(current.Select(x => x.Id ?? ""), StringComparer.OrdinalIgnoreCase);
            int added = 0;

            foreach (var item in incoming)
            {
                if (string.IsNullOrWhiteSpace(item.Id))
                    item.Id = Guid.NewGuid().ToString("n");

                // HashSet.Add is false for an Id already stored or already taken from this file,
                // ignoring case. Example: stored A, incoming a, B, B adds only the first B and
                // returns 1.
                if (existingIds.Add(item.Id))
                {
                    current.Add(item);
                    added++;
                }
            }

            // Merged items are appended, so the whole list is re-sorted newest first before
            // saving.
            current = current.OrderByDescending(x => x.SentAt).ToList();
            Save(current);

            return added;
        }

    }
}
