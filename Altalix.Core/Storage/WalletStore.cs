/*
 * Stores the current user's inbox as one JSON array in the per-user folder from AppState,
 * rewriting the whole file on each change with the newest item first. Export writes a wrapper file
 * plus a sibling "<name>_files/attachments" folder holding attachment copies, with item paths made
 * relative to that folder. Import reads the same layout back, copies attachment files into the
 * user's Attachments/Imported folder, and either replaces the list or merges it by Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Altalix.Core.Storage
{
    public static class WalletStore
    {
        private static string Dir => AppState.CurrentUserRootDir;
        private static string InboxFile => Path.Combine(Dir, "inbox.json");

        
        public static string UserAttachmentRoot => Path.Combine(Dir, "Attachments");

        public static List<InboxItem> Load()
        {
            Directory.CreateDirectory(Dir);
            if (!File.Exists(InboxFile)) return new List<InboxItem>();
            // A missing file is an empty list, as is a file holding the JSON literal null.
            return JsonConvert.DeserializeObject<List<InboxItem>>(File.ReadAllText(InboxFile)) ?? new List<InboxItem>();
        }

        public static void Save(List<InboxItem> items)
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(InboxFile, JsonConvert.SerializeObject(items, Formatting.Indented),
                System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Unlike SentStore.Add, the item is stored as given: no Id or ReceivedAt is filled in.
        /// </summary>
        public static void Add(InboxItem item)
        {
            var items = Load();
            items.Insert(0, item);
            Save(items);
        }
        public static int DeleteByIds(IEnumerable<string> ids)
        {
            // Same rules as SentStore.DeleteByIds: empty input returns 0 without writing, Ids
            // match ignoring case, and the file is rewritten even when nothing matched.
            var idSet = new HashSet<string>(ids ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (idSet.Count == 0) return 0;

            var items = Load();

            int before = items.Count;
            items = items.Where(x => !idSet.Contains(x.Id ?? "")).ToList();

            Save(items);

            return before - items.Count; // عدد العناصر المحذوفة
        }

        public static void DeleteAll()
        {
            Save(new List<InboxItem>());
        }

        /// <summary>
        /// Wrapper written by ExportInboxToFile; the Version value is not checked on import.
        /// </summary>
        private class InboxBackup
        {
            public string App { get; set; } = "AltalixWin";
            public int Version { get; set; } = 2;
            public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
            public List<InboxItem> Items { get; set; } = new();
        }

        /// <summary>
        /// تصدير بريد المتسلم (الوافد) إلى ملف Json.
        /// </summary>
        public static void ExportInboxToFile(string exportPath)
        {
            if (string.IsNullOrWhiteSpace(exportPath))
                throw new ArgumentException("Export path is empty.");

            var items = Load();

            var exportDir = Path.GetDirectoryName(exportPath) ?? "";
            var exportName = Path.GetFileNameWithoutExtension(exportPath);
            // Example: exporting to C:\b\inbox.json puts copies in C:\b\inbox_files\attachments.
            // The folders are created even when no item has an attachment.
            var bundleDir = Path.Combine(exportDir, exportName + "_files");
            Directory.CreateDirectory(bundleDir);

            var bundledAttachmentsDir = Path.Combine(bundleDir, "attachments");
            Directory.CreateDirectory(bundledAttachmentsDir);

            var exportedItems = new List<InboxItem>();

            foreach (var it in items)
            {
                // Items are copied so that rewriting AttachmentFilePath for the export never
                // changes the stored list.
                var clone = new InboxItem
                {
                    Id = it.Id,
                    FromUser = it.FromUser,
                    FromEmail = it.FromEmail,
                    SubjectHint = it.SubjectHint,
                    Body = it.Body,
                    ReceivedAt = it.ReceivedAt,
                    AttachmentFileName = it.AttachmentFileName,
                    AttachmentFilePath = it.AttachmentFilePath
                };

                // package local attachment into export bundle (relative path)
                if (!string.IsNullOrWhiteSpace(it.AttachmentFilePath) && File.Exists(it.AttachmentFilePath))
                {
                    var fileName = Path.GetFileName(it.AttachmentFilePath);
                    // Prefixing the item Id keeps two attachments with the same file name apart,
                    // and overwrite lets a repeat export to the same place succeed. Example: item
                    // X with report.pdf becomes X_report.pdf.
                    var uniqueName = it.Id + "_" + fileName;
                    var dest = Path.Combine(bundledAttachmentsDir, uniqueName);
                    File.Copy(it.AttachmentFilePath, dest, overwrite: true);

                    // The path becomes relative to the bundle folder. An attachment whose file is
                    // missing keeps its original path instead.
                    clone.AttachmentFilePath = Path.Combine("attachments", uniqueName);
                }

                exportedItems.Add(clone);
            }

            var backup = new InboxBackup
            {
                App = "AltalixWin",
                Version = 2,
                ExportedAtUtc = DateTime.UtcNow,
                Items = exportedItems
            };

            string json = JsonConvert.SerializeObject(backup, Formatting.Indented);
            File.WriteAllText(exportPath, json, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// استيراد بريد المتسلم (الوافد) من ملف Json، مع دمج اختياري بالموجود.
        /// </summary>
        public static int ImportInboxFromFile(string importPath, bool merge = true)
        {
            if (string.IsNullOrWhiteSpace(importPath))
                throw new ArgumentException("Import path is empty.");

            if (!File.Exists(importPath))
                throw new FileNotFoundException("Backup file not found.", importPath);

            string json = File.ReadAllText(importPath, System.Text.Encoding.UTF8);

            // يدعم صيغ ملفات متعددة:
            // 1) صيغة Backup الموحدة Json
            // 2) مصفوفة InboxItems مباشرة
            InboxBackup? backup = null;
            try
            {
                // Same fallback as SentStore: a bare array makes this throw, and the catch moves
                // on to the array parse.
                backup = JsonConvert.DeserializeObject<InboxBackup>(json);
            }
            catch { }

            List<InboxItem> incoming;
            if (backup != null && backup.Items != null)
            {
                incoming = backup.Items;
            }
            else
            {
                incoming = JsonConvert.DeserializeObject<List<InboxItem>>(json) ?? new List<InboxItem>();
            }

            var sourceMetaDir = Path.GetDirectoryName(importPath) ?? "";
            var importedMetaName = Path.GetFileNameWithoutExtension(importPath);
            // Derived exactly as in export, so the JSON file and its _files folder must still
            // share a base name when imported.
            var sourceBundleDir = Path.Combine(sourceMetaDir, importedMetaName + "_files");

            var importedAttachmentsDir = Path.Combine(UserAttachmentRoot, "Imported");
            Directory.CreateDirectory(importedAttachmentsDir);
            // Items already stored are skipped by the merge below, so their files are not copied again.
            var current = merge ? Load() : new List<InboxItem>();
            var existingIds = new HashSet<string>(current.Select(x => x.Id ?? ""), StringComparer.OrdinalIgnoreCase);

            foreach (var it in incoming)
            {
                if (string.IsNullOrWhiteSpace(it.Id)) it.Id = Guid.NewGuid().ToString("n");
                if (it.ReceivedAt == default) it.ReceivedAt = DateTime.Now;

                // restore packaged attachment from export bundle
                if (!string.IsNullOrWhiteSpace(it.AttachmentFilePath))
                {
                    // Path.Combine returns the second argument unchanged when it is rooted, so
                    // absolute paths, such as those in files from BackupStore, are used as they
                    // are, while relative ones resolve inside the bundle.
                    var sourcePath = Path.Combine(sourceBundleDir, it.AttachmentFilePath);

                    // A file that cannot be found leaves the item's path as it was in the import
                    // file.
                    if (File.Exists(sourcePath) && !existingIds.Contains(it.Id))
                    {
                        // Each attachment gets its own folder, so items whose files share a name
                        // never overwrite each other.
                        var folder = Path.Combine(importedAttachmentsDir, Guid.NewGuid().ToString("n"));
                        Directory.CreateDirectory(folder);
                        var fileName = Path.GetFileName(sourcePath);
                        var dest = Path.Combine(folder, fileName);
                        File.Copy(sourcePath, dest, overwrite: true);
                        it.AttachmentFilePath = dest;
                    }
                }
            }

            // In replace mode existingIds is empty, so every attachment found was copied; all
            // incoming items are saved and counted.
            if (!merge)
            {
                // استبدال كامل
                Save(incoming.OrderByDescending(x => x.ReceivedAt).ToList());
                return incoming.Count;
            }

            // دمج: نتجنب التكرار بالـ Id
            int added = 0;

            foreach (var it in incoming)
            {
                if (string.IsNullOrWhiteSpace(it.Id)) it.Id = Guid.NewGuid().ToString("n");
                // Duplicate Ids, whether already stored or repeated within the file, are dropped
                // ignoring case, as in SentStore.
                if (existingIds.Add(it.Id))
                {
                    current.Add(it);
                    added++;
                }
            }

            // Appended items are mixed in by ReceivedAt so the file stays newest first.
            current = current.OrderByDescending(x => x.ReceivedAt).ToList();
            Save(current);
            return added;
        }

    }
}
