/*
 * Drives the local inbox (DashboardWindow) and the sent history (HistorySentWindow) headless, and
 * also covers backup export and import and key reset. Each test first sets AppState.Email to a
 * fresh random address, and the tests rely on this so that each user's stores start out empty.
 * ListFilterPreviewOpen and CheckAndDelete run the same script in both windows. They take control
 * names, a store counter and the expected message texts as parameters. Message boxes are answered
 * through Answer, file dialogs through PickedFiles.Next, and opened attachments are read back from
 * Opened().
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Altalix.Core;
using Altalix.Core.Storage;
using Altalix.Desktop;
using Xunit;
using static Altalix.Tests.TestApp;

namespace Altalix.Tests;

/// <summary>
/// The local inbox (DashboardWindow) and the sent history (HistorySentWindow), on stores filled
/// for a new local user.
/// </summary>
public class InboxTests
{
    /// <summary>
    /// The Guid in "n" format is 32 hex digits without hyphens, so each call yields a new address,
    /// and the stores it keys start out empty.
    /// </summary>
    private static string NewLocalUser() => AppState.Email = Guid.NewGuid().ToString("n") + "@example.test";

    private static string NewFile(string name)
    {
        // Each call makes its own temporary subdirectory, so two files with the same name
        // (same.txt in the backup test) get distinct paths and neither overwrites the other.
        var path = Path.Combine(Directory.CreateTempSubdirectory("altalix-file-").FullName, name);
        File.WriteAllText(path, "attached text");
        return path;
    }

    private static async Task<List<CheckBox>> RowChecks(ListBox list, int rows)
    {
        // The test waits until the row templates exist by counting the realised CheckBoxes rather
        // than relying on ItemCount. Only the list's descendants are searched, so
        // SelectAllCheckBox outside the list is not counted.
        await Until(() => list.GetVisualDescendants().OfType<CheckBox>().Count() == rows, rows + " rows");
        return list.GetVisualDescendants().OfType<CheckBox>().ToList();
    }

    /// <summary>
    /// Lists, filters, refreshes and previews, then opens the attachment of the row whose text
    /// holds 'withAttachment'.
    /// </summary>
    private static async Task ListFilterPreviewOpen(Window window, string list, string search, string filter, Action addOne,
        string withAttachment, string[] preview, string attachment)
    {
        var listBox = window.Control<ListBox>(list);
        // Precondition: the store held exactly two items when the window was shown.
        Assert.Equal(2, listBox.ItemCount);
        // The filter is typed in upper case, so going from 2 rows to 1 shows that matching ignores
        // case.
        window.Type(search, filter.ToUpperInvariant());
        await Until(() => listBox.ItemCount == 1, "the filter");
        // This adds a third item to the store behind the window's back, and it matches the filter.
        addOne();
        window.Click("RefreshButton");
        // After Refresh the filter still applies. With "carol" as the filter, the count goes from
        // 1 to 2 (Plans and More), not to 3.
        Assert.Equal(2, listBox.ItemCount);
        window.Type(search, "");
        // Clearing the filter shows all three stored items.
        await Until(() => listBox.ItemCount == 3, "the filter cleared");

        var rows = await RowChecks(listBox, 3);
        // The row view models are read from the checkboxes' DataContext, and the test picks the
        // one whose DisplayLine contains withAttachment.
        dynamic row = rows.Select(c => c.DataContext!).First(v => ((dynamic)v).DisplayLine.Contains(withAttachment));
        listBox.SelectedItem = row;
        Assert.Contains(listBox.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == (string)row.DisplayLine);
        // The preview must show subject, date and body in these three controls. Text is read from
        // a TextBlock or a TextBox, and any other or missing control yields null, which fails the
        // comparison.
        Assert.Equal(preview, new[] { "SubjectValueText", "DateValueText", "MessageBodyBox" }
            .Select(n => window.FindControl<Control>(n) switch { TextBlock t => t.Text, TextBox b => b.Text, _ => null }));

        // The number of lines already in the opened log is recorded first, so the wait below
        // detects a new line and not one left by an earlier test.
        var opened = Opened().Count();
        Assert.Equal("Open Attachment: " + Path.GetFileName(attachment), window.Control<Button>("OpenAttachmentButton").Content);
        window.Click("OpenAttachmentButton");
        await Until(() => Opened().Count() > opened, "the attachment to open");
        // The path opened is the attachment's own path, not a copy.
        Assert.Equal(attachment, Opened().Last());
    }

    /// <summary>
    /// Item checks and Select All follow each other; Delete Selected and Delete All answer in
    /// message boxes.
    /// </summary>
    private static async Task CheckAndDelete(Window window, string list, Func<int> stored, string noneChecked, string deletedOne,
        string deletedAll)
    {
        var listBox = window.Control<ListBox>(list);
        var selectAll = window.Control<CheckBox>("SelectAllCheckBox");
        window.Click("DeleteSelectedButton");
        // With nothing checked, Delete Selected only reports noneChecked and deletes nothing.
        Assert.Equal(noneChecked, await Answer());

        var rows = await RowChecks(listBox, 3);
        rows.ForEach(c => c.IsChecked = true);
        // Checking every row one by one checks Select All, and unchecking one row clears it again.
        Assert.True(selectAll.IsChecked);
        rows[0].IsChecked = false;
        Assert.False(selectAll.IsChecked);

        selectAll.IsChecked = true;
        // Select All pushes its state to every row, but the test waits for this instead of
        // asserting at once.
        await Until(() => listBox.GetVisualDescendants().OfType<CheckBox>().All(c => c.IsChecked == true), "every row checked");
        selectAll.IsChecked = false;
        await Until(() => listBox.GetVisualDescendants().OfType<CheckBox>().All(c => c.IsChecked == false), "every row unchecked");

        (await RowChecks(listBox, 3))[1].IsChecked = true;
        window.Click("DeleteSelectedButton");
        Assert.Equal(deletedOne, await Answer());
        Assert.Equal(2, stored());
        // Both the store and the list drop from 3 to 2.
        Assert.Equal(2, listBox.ItemCount);

        window.Click("DeleteAllButton");
        Assert.Equal(deletedAll, await Answer());
        // Delete All removes the remaining two, leaving the store at 0.
        Assert.Equal(0, stored());
    }

    private static InboxItem Received(string from, string subject) =>
        new() { FromUser = from, FromEmail = from + "@example.test", SubjectHint = subject, Body = subject + " body" };

    private static SentItem Sent(string to, string subject) =>
        new() { ToEmail = to + "@example.test", Subject = subject, Body = subject + " body" };

    [AvaloniaFact]
    public async Task Inbox_lists_filters_previews_and_opens_an_attachment()
    {
        NewLocalUser();
        var attachment = NewFile("plans.txt");
        var withFile = Received("carol", "Plans");
        withFile.AttachmentFilePath = attachment;
        WalletStore.Add(withFile);
        WalletStore.Add(Received("dave", "Lunch"));
        var dashboard = new DashboardWindow();
        dashboard.Show();

        // The filter "carol" keeps one of the carol and dave items. The added "More" item is also
        // from carol, so after Refresh the filter shows 2.
        await ListFilterPreviewOpen(dashboard, "InboxList", "SearchFromBox", "carol", () => WalletStore.Add(Received("carol", "More")),
            "Plans", new[] { "Plans", withFile.ReceivedAt.ToString("g"), "Plans body" }, attachment);
        // The From field shows the sender's email, not the FromUser name.
        Assert.Equal("carol@example.test", dashboard.Control<TextBlock>("FromValueText").Text);
    }

    [AvaloniaFact]
    public async Task Inbox_checks_follow_select_all_and_delete()
    {
        NewLocalUser();
        foreach (var from in new[] { "a", "b", "c" })
            WalletStore.Add(Received(from, "Note"));
        var dashboard = new DashboardWindow();
        dashboard.Show();

        await CheckAndDelete(dashboard, "InboxList", () => WalletStore.Load().Count, "Select one or more emails to delete.",
            "Deleted 1 local email(s).", "All local decrypted emails were deleted.");
        // Once CheckAndDelete has emptied the store, a second Delete All reports that there is
        // nothing to delete.
        dashboard.Click("DeleteAllButton");
        Assert.Equal("There are no local decrypted emails to delete.", await Answer());
    }

    [AvaloniaFact]
    public async Task Backup_exports_inbox_and_sent_and_imports_them_without_duplicates()
    {
        NewLocalUser();
        // This makes two inbox items whose attachments share the name same.txt but hold different
        // text, so the import must keep them apart.
        foreach (var text in new[] { "attached text", "other text" })
        {
            var withFile = Received("erin", "Kept");
            withFile.AttachmentFilePath = NewFile("same.txt");
            File.WriteAllText(withFile.AttachmentFilePath, text);
            WalletStore.Add(withFile);
        }
        SentStore.Add(Sent("frank", "Kept too"));
        var dashboard = new DashboardWindow();
        dashboard.Show();
        var backup = Path.Combine(Directory.CreateTempSubdirectory("altalix-backup-").FullName, "all.altalix.json");

        // The next file dialog, here the export's save dialog, answers with this path.
        PickedFiles.Next = backup;
        dashboard.Click("ExportButton");
        Assert.Equal("Export completed successfully.", await Answer());
        // Both stores are emptied, so the import below has to recreate everything.
        WalletStore.DeleteAll();
        SentStore.DeleteAll();

        PickedFiles.Next = backup;
        dashboard.Click("ImportButton");
        Assert.Equal("Import completed.\nInbox added: 2\nSent added: 1", await Answer());
        Assert.Equal(2, dashboard.Control<ListBox>("InboxList").ItemCount);
        // Each restored attachment keeps its own content. In load order the item added second
        // comes first.
        Assert.Equal(new[] { "other text", "attached text" }, WalletStore.Load().Select(i => File.ReadAllText(i.AttachmentFilePath!)));
        Assert.Equal("Kept too", Assert.Single(SentStore.Load()).Subject);

        PickedFiles.Next = backup;
        dashboard.Click("ExportButton");
        Assert.Equal("Export completed successfully.", await Answer());
        PickedFiles.Next = backup;
        dashboard.Click("ImportButton");
        // Importing the same backup into stores that already hold its items adds nothing.
        Assert.Equal("Import completed.\nInbox added: 0\nSent added: 0", await Answer());
        Assert.Equal(2, WalletStore.Load().Count);
        // After two imports the Imported folder holds only the two attachment files, so the second
        // import wrote no further copies.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(WalletStore.UserAttachmentRoot, "Imported"), "*", SearchOption.AllDirectories).Length);
    }

    [AvaloniaFact]
    public async Task Sent_history_lists_filters_previews_and_opens_an_attachment()
    {
        NewLocalUser();
        var attachment = NewFile("deck.txt");
        var withFile = Sent("gina", "Deck");
        withFile.AttachmentFilePath = attachment;
        SentStore.Add(withFile);
        SentStore.Add(Sent("hank", "Call"));
        var history = new HistorySentWindow();
        history.Show();

        // The filter "gina" keeps one of the gina and hank items, and the added "More" item also
        // matches it.
        await ListFilterPreviewOpen(history, "SentListBox", "SearchToBox", "gina", () => SentStore.Add(Sent("gina", "More")),
            "Deck", new[] { "Deck", withFile.SentAt.ToString("g"), "Deck body" }, attachment);
        Assert.Equal("gina@example.test", history.Control<TextBlock>("ToValueText").Text);
        history.Close();
    }

    [AvaloniaFact]
    public async Task Sent_history_checks_follow_select_all_delete_and_export_and_import()
    {
        NewLocalUser();
        foreach (var to in new[] { "a", "b", "c" })
            SentStore.Add(Sent(to, "Note"));
        var history = new HistorySentWindow();
        history.Show();
        // The three items are exported before CheckAndDelete deletes them, so the import below can
        // bring them back.
        var backup = Path.Combine(Directory.CreateTempSubdirectory("altalix-sent-").FullName, "sent.json");
        PickedFiles.Next = backup;
        history.Click("ExportButton");
        Assert.Equal("Export completed successfully.", await Answer());

        await CheckAndDelete(history, "SentListBox", () => SentStore.Load().Count, "Select one or more sent emails to delete.",
            "Deleted 1 sent email(s).", "All local sent emails were deleted.");

        PickedFiles.Next = backup;
        history.Click("ImportButton");
        // The store is empty after CheckAndDelete, so all three exported items count as imported.
        Assert.Equal("Imported 3 sent email(s).", await Answer());
        Assert.Equal(3, history.Control<ListBox>("SentListBox").ItemCount);
        history.Close();
    }

    [AvaloniaFact]
    public void Inbox_export_bundles_attachments_and_import_restores_them_for_another_account()
    {
        NewLocalUser();
        var attachment = NewFile("photo.txt");
        // The item records AttachmentFileName next to the path, and the export carries the
        // attachment with it.
        WalletStore.Add(new InboxItem { FromUser = "ivy", SubjectHint = "Photo", AttachmentFilePath = attachment, AttachmentFileName = "photo.txt" });
        var export = Path.Combine(Directory.CreateTempSubdirectory("altalix-inbox-").FullName, "inbox.json");
        WalletStore.ExportInboxToFile(export);
        // With the original file gone, the import below can only restore the attachment from the
        // export file itself.
        File.Delete(attachment);

        // Switching to a second user gives empty stores and a different attachment root.
        NewLocalUser();
        Assert.Equal(1, WalletStore.ImportInboxFromFile(export));
        var restored = Assert.Single(WalletStore.Load());
        // The restored copy lives under the new user's attachment root and holds the original
        // text.
        Assert.StartsWith(WalletStore.UserAttachmentRoot, restored.AttachmentFilePath);
        Assert.Equal("attached text", File.ReadAllText(restored.AttachmentFilePath!));
        // Importing the same file again adds nothing for this user.
        Assert.Equal(0, WalletStore.ImportInboxFromFile(export));
    }

    [AvaloniaFact]
    public void Reset_keys_replaces_the_key_pair()
    {
        NewLocalUser();
        var oldPublic = KeyStore.LoadKyberPublicKey();
        KeyStore.ResetKeys();
        var newPublic = KeyStore.LoadKyberPublicKey();
        // ResetKeys stores a new key pair, so the public key changes.
        Assert.NotEqual(oldPublic, newPublic);

        var (ciphertext, secret) = Altalix.Core.Security.Kyber768.Encaps(newPublic);
        // A secret encapsulated to the new public key comes back from the stored secret key, which
        // shows the two stored keys belong together.
        Assert.Equal(secret, Altalix.Core.Security.Kyber768.Decaps(ciphertext, KeyStore.LoadKyberSecretKey()));
    }
}
