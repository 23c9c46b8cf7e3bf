/*
 * Bundles the current user's inbox and sent history into one indented JSON file, and restores such
 * a file by merging its lists back into WalletStore and SentStore. Import never replaces stored
 * items: each list goes to that store's own import with merge on, which skips Ids already present.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Altalix.Core.Storage
{
    public class AltalixBackup
    {
        public string App { get; set; } = "AltalixWin";
        public int Version { get; set; } = 1;
        public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;

        public List<InboxItem> InboxItems { get; set; } = new();
        public List<SentItem> SentItems { get; set; } = new();
    }

    public static class BackupStore
    {
        public static void ExportAllToFile(string exportPath)
        {
            if (string.IsNullOrWhiteSpace(exportPath))
                throw new ArgumentException("Export path is empty.");

            // Reads both stores as they are now. Attachment paths are written exactly as stored,
            // and no attachment files are copied alongside.
            var all = new AltalixBackup
            {
                App = "AltalixWin",
                Version = 1,
                ExportedAtUtc = DateTime.UtcNow,
                InboxItems = WalletStore.Load(),
                SentItems = SentStore.Load()
            };

            string json = JsonConvert.SerializeObject(all, Formatting.Indented);
            File.WriteAllText(exportPath, json, System.Text.Encoding.UTF8);
        }

        public static (int inboxAdded, int sentAdded) ImportAllFromFile(string importPath)
        {
            if (string.IsNullOrWhiteSpace(importPath))
                throw new ArgumentException("Import path is empty.");

            if (!File.Exists(importPath))
                throw new FileNotFoundException("Backup file not found.", importPath);

            string json = File.ReadAllText(importPath, System.Text.Encoding.UTF8);
            // A file holding just the JSON literal null gives a null result and is rejected below,
            // while malformed JSON throws from the deserializer itself.
            var backup = JsonConvert.DeserializeObject<AltalixBackup>(json);

            if (backup == null)
                throw new Exception("Backup file format is invalid.");

            int inboxAdded = 0;
            int sentAdded = 0;

            if (backup.InboxItems != null && backup.InboxItems.Count > 0)
            {
                // The store imports only read from a path, so each list is written as a bare JSON
                // array to a temporary file, which their fallback parsing accepts. An empty or
                // absent list leaves its count at zero.
                string tempInbox = Path.GetTempFileName();
                File.WriteAllText(tempInbox, JsonConvert.SerializeObject(backup.InboxItems, Formatting.Indented), System.Text.Encoding.UTF8);
                inboxAdded = WalletStore.ImportInboxFromFile(tempInbox, merge: true);
                File.Delete(tempInbox);
            }

            if (backup.SentItems != null && backup.SentItems.Count > 0)
            {
                string tempSent = Path.GetTempFileName();
                File.WriteAllText(tempSent, JsonConvert.SerializeObject(backup.SentItems, Formatting.Indented), System.Text.Encoding.UTF8);
                sentAdded = SentStore.ImportSentFromFile(tempSent, merge: true);
                File.Delete(tempSent);
            }

            return (inboxAdded, sentAdded);
        }
    }
}
