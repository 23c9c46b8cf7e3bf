/*
 * Runs the main dashboard window. It reads the locally stored messages from WalletStore and can
 * narrow them with a sender text filter. Each message is wrapped in an InboxItemView with a check
 * flag, and that list is bound to the inbox ListBox. Selecting a row fills the preview pane and,
 * when the attachment file exists on disk, shows a button whose Tag holds that path. Row check
 * boxes and the Select All header keep each other in step through the shared _isUpdatingChecks
 * guard, and the delete action reads those flags. Each action that changes the store then calls
 * LoadInbox, which rebuilds the rows and clears the preview and all checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Altalix.Core.Storage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Altalix.Desktop
{
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Set while this code changes check boxes itself, so the check-changed handlers ignore the
        /// events those changes raise instead of feeding back into each other.
        /// </summary>
        private bool _isUpdatingChecks = false;
        /// <summary>
        /// Message shown in the preview pane; set on selection and reset to null by ClearPreview.
        /// </summary>
        private InboxItem? _selectedItem = null;

        /// <summary>
        /// Rows now bound to the inbox list; each LoadInbox replaces the whole list, so check flags
        /// do not survive a reload or a filter change.
        /// </summary>
        private List<InboxItemView> _viewItems = new List<InboxItemView>();

        public DashboardWindow()
        {
            // LoadInbox looks up named controls, so it must run after InitializeComponent.
            InitializeComponent();
            LoadInbox();
            // Closing the dashboard ends the whole process, including any send, token or history
            // windows still open.
            Closed += DashboardWindow_Closed;

            // A token or secure link given to the program as its first argument opens once the
            // dashboard is up.
            var startupToken = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args?.FirstOrDefault();
            // Waiting for Opened lets the token window appear over a dashboard that is already
            // shown; it is given LoadInbox as a callback.
            if (!string.IsNullOrWhiteSpace(startupToken))
                Opened += (_, __) => new OpenTokenWindow(LoadInbox, startupToken).Show();
        }

        private void DashboardWindow_Closed(object? sender, EventArgs e)
        {
            // Exits with code 0 however the window was closed.
            Environment.Exit(0);
        }

        /// <summary>
        /// Rebuilds the rows from the store on each call. With the filter "ANN", a message is kept
        /// when its FromEmail or FromUser contains "ann" in any letter case; a blank filter keeps
        /// every message.
        /// </summary>
        private void LoadInbox()
        {
            var all = WalletStore.Load();
            // A missing search box or null text gives an empty filter, which keeps every message.
            string filter = this.FindControl<TextBox>("SearchFromBox")?.Text?.Trim() ?? "";

            if (!string.IsNullOrWhiteSpace(filter))
            {
                all = all.FindAll(it =>
                    (!string.IsNullOrWhiteSpace(it.FromEmail) && it.FromEmail.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrWhiteSpace(it.FromUser) && it.FromUser.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // Every row starts unchecked.
            _viewItems = all.Select(x => new InboxItemView { Item = x, IsChecked = false }).ToList();

            var listBox = this.FindControl<ListBox>("InboxList");
            if (listBox != null)
            {
                listBox.ItemsSource = _viewItems;
            }

            // The old selection may have left the list, so the preview and Select All are reset to
            // match.
            ClearPreview();

            var status = this.FindControl<TextBlock>("StatusText");
            if (status != null)
            {
                // Counts the filtered list, not the whole store.
                status.Text = $"{all.Count} local message(s)";
            }
        }

        /// <summary>
        /// Empties the preview pane, hides the attachment button and unchecks Select All, leaving
        /// the row flags alone.
        /// </summary>
        private void ClearPreview()
        {
            _selectedItem = null;
            this.FindControl<TextBlock>("FromValueText").Text = "";
            this.FindControl<TextBlock>("SubjectValueText").Text = "";
            this.FindControl<TextBlock>("DateValueText").Text = "";
            this.FindControl<TextBox>("MessageBodyBox").Text = "";

            var attachBtn = this.FindControl<Button>("OpenAttachmentButton");
            if (attachBtn != null)
            {
                attachBtn.IsVisible = false;
                attachBtn.Tag = null;
            }

            // The guard stops this uncheck from running OnSelectAllChanged, which would rewrite
            // every row and rebind the list.
            _isUpdatingChecks = true;
            var selectAll = this.FindControl<CheckBox>("SelectAllCheckBox");
            if (selectAll != null)
            {
                selectAll.IsChecked = false;
            }
            _isUpdatingChecks = false;
        }

        private void OnRefreshClick(object? sender, RoutedEventArgs e)
        {
            LoadInbox();
        }

        private void OnSearchFromChanged(object? sender, TextChangedEventArgs e)
        {
            LoadInbox();
        }

        private void OnInboxSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var selected = this.FindControl<ListBox>("InboxList")?.SelectedItem as InboxItemView;
            // A null selection returns early and leaves the preview as it was.
            if (selected is null || selected.Item is null) return;

            var item = selected.Item;
            _selectedItem = item;

            // Shows the sender's email when it has one, otherwise the user name.
            this.FindControl<TextBlock>("FromValueText").Text = !string.IsNullOrWhiteSpace(item.FromEmail) ? item.FromEmail : item.FromUser;
            this.FindControl<TextBlock>("SubjectValueText").Text = item.SubjectHint;
            // "g" is the current culture's general short date and time pattern.
            this.FindControl<TextBlock>("DateValueText").Text = item.ReceivedAt.ToString("g");
            this.FindControl<TextBox>("MessageBodyBox").Text = item.Body;

            var attachBtn = this.FindControl<Button>("OpenAttachmentButton");
            if (attachBtn != null)
            {
                // Hidden first, so a message without a usable file never keeps the previous
                // message's button.
                attachBtn.IsVisible = false;
                attachBtn.Tag = null;

                string filePath = item.AttachmentFilePath;
                // The button appears only when a path is set and the file exists at selection
                // time; the click handler checks again.
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    // The label uses the stored file name and falls back to the last part of the
                    // path.
                    attachBtn.Content = "Open Attachment: " + (item.AttachmentFileName ?? Path.GetFileName(filePath));
                    attachBtn.Tag = filePath;
                    attachBtn.IsVisible = true;
                }
            }

            var status = this.FindControl<TextBlock>("StatusText");
            if (status != null)
            {
                status.Text = "Message loaded";
            }
        }

        private void OnItemCheckChanged(object? sender, RoutedEventArgs e)
        {
            // Ignores events raised while Select All or ClearPreview is setting check states.
            if (_isUpdatingChecks) return;

            // The row's binding writes IsChecked back only after this event, so the item takes
            // the new value here before Select All is worked out.
            if (sender is CheckBox { DataContext: InboxItemView view } box)
                view.IsChecked = box.IsChecked == true;

            // Sync Select All header state
            _isUpdatingChecks = true;
            // An empty list does not count as all checked, so Select All stays clear when there
            // are no rows.
            bool allChecked = _viewItems.Count > 0 && _viewItems.All(x => x.IsChecked);
            var selectAllCb = this.FindControl<CheckBox>("SelectAllCheckBox");
            if (selectAllCb != null)
            {
                selectAllCb.IsChecked = allChecked;
            }
            _isUpdatingChecks = false;
        }

        private void OnSelectAllChanged(object? sender, RoutedEventArgs e)
        {
            if (_isUpdatingChecks) return;

            // An indeterminate or missing header counts as unchecked, so every row gets cleared.
            bool isChecked = this.FindControl<CheckBox>("SelectAllCheckBox")?.IsChecked ?? false;

            // Raised while rows are rewritten, so row check events from this loop do not recompute
            // the header.
            _isUpdatingChecks = true;
            foreach (var item in _viewItems)
            {
                item.IsChecked = isChecked;
            }
            _isUpdatingChecks = false;

            // Force ListBox visual refresh
            var listBox = this.FindControl<ListBox>("InboxList");
            if (listBox != null)
            {
                // Reassigning through null makes the list build fresh rows that read the flags
                // just written.
                listBox.ItemsSource = null;
                listBox.ItemsSource = _viewItems;
            }

            var status = this.FindControl<TextBlock>("StatusText");
            if (status != null)
            {
                status.Text = isChecked ? "All messages selected" : "Selection cleared";
            }
        }

        private async void OnDeleteSelectedClick(object? sender, RoutedEventArgs e)
        {
            // Only checked rows whose message has a non-blank Id are picked; the ids are gathered
            // before LoadInbox replaces _viewItems.
            var selectedIds = _viewItems
                .Where(x => x.IsChecked && x.Item != null && !string.IsNullOrWhiteSpace(x.Item.Id))
                .Select(x => x.Item!.Id)
                .ToList();

            if (selectedIds.Count == 0)
            {
                await ShowMessage("Select one or more emails to delete.");
                return;
            }

            // The count returned by the store is what both the dialog and the status line report.
            int deleted = WalletStore.DeleteByIds(selectedIds);
            LoadInbox();

            // The status line changes only after this modal dialog is dismissed, because
            // ShowMessage awaits it.
            await ShowMessage($"Deleted {deleted} local email(s).");
            var status = this.FindControl<TextBlock>("StatusText");
            if (status != null)
            {
                status.Text = $"{deleted} message(s) deleted";
            }
        }

        private async void OnDeleteAllClick(object? sender, RoutedEventArgs e)
        {
            // This checks the store, not the filtered view, so messages the sender filter hides
            // still count.
            if (WalletStore.Load().Count == 0)
            {
                await ShowMessage("There are no local decrypted emails to delete.");
                return;
            }

            // Clears the whole store, including messages the sender filter hides.
            WalletStore.DeleteAll();
            LoadInbox();

            await ShowMessage("All local decrypted emails were deleted.");
            var status = this.FindControl<TextBlock>("StatusText");
            if (status != null)
            {
                status.Text = "All local messages deleted";
            }
        }

        private async void OnOpenAttachmentClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                var btn = this.FindControl<Button>("OpenAttachmentButton");
                // The path comes from the Tag set when the message was selected; it is null after
                // ClearPreview.
                var filePath = btn?.Tag as string;

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    await ShowMessage("Attachment path is missing.");
                    return;
                }

                // Checked again because the file may have been removed since selection.
                if (!File.Exists(filePath))
                {
                    await ShowMessage("Attachment file not found:\n" + filePath);
                    return;
                }

                // Shell execute hands the file to the operating system, which opens it with
                // whatever is set up for that file type.
                Process.Start(new ProcessStartInfo
                {
                    FileName = filePath,
                    UseShellExecute = true
                });

                var status = this.FindControl<TextBlock>("StatusText");
                if (status != null)
                {
                    status.Text = "Attachment opened";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or Process.Start appears in a dialog rather than
                // escaping this async void handler.
                await ShowMessage("Open Attachment Error: " + ex.Message);
            }
        }

        private async void OnExportInboxClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested name carries the current date in year-month-day form.
                var dialog = new SaveFileDialog
                {
                    Title = "Export Altalix Backup",
                    DefaultExtension = "json",
                    InitialFileName = $"altalix-backup-{DateTime.Now:yyyy-MM-dd}.altalix.json"
                };

                var file = await dialog.ShowAsync(this);
                // A cancelled dialog gives null or empty, and the export ends without a message.
                if (string.IsNullOrWhiteSpace(file))
                {
                    return;
                }

                BackupStore.ExportAllToFile(file);
                await ShowMessage("Export completed successfully.");

                var status = this.FindControl<TextBlock>("StatusText");
                if (status != null)
                {
                    status.Text = "Backup exported";
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Export Error: " + ex.Message);
            }
        }

        private async void OnImportInboxClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Import Altalix Backup",
                    AllowMultiple = false
                };

                var result = await dialog.ShowAsync(this);
                // Only the first chosen path is used; a cancelled dialog returns null, which
                // yields null here.
                var file = result?.FirstOrDefault();

                if (string.IsNullOrWhiteSpace(file))
                {
                    return;
                }

                // The result's inboxAdded and sentAdded counts feed both the dialog and the status
                // line.
                var importResult = BackupStore.ImportAllFromFile(file);
                LoadInbox();

                await ShowMessage($"Import completed.\nInbox added: {importResult.inboxAdded}\nSent added: {importResult.sentAdded}");
                var status = this.FindControl<TextBlock>("StatusText");
                if (status != null)
                {
                    status.Text = $"Imported Inbox {importResult.inboxAdded}, Sent {importResult.sentAdded}";
                }
            }
            catch (Exception ex)
            {
                await ShowMessage("Import Error: " + ex.Message);
            }
        }

        private void OnSendClick(object? sender, RoutedEventArgs e)
        {
            // Each click opens a new, independent send window; several can be open at once.
            new SendWindow().Show();
        }

        private void OnOpenTokenClick(object? sender, RoutedEventArgs e)
        {
            // Passes LoadInbox as the callback, as at startup, but without a token.
            new OpenTokenWindow(LoadInbox).Show();
        }

        private void OnHistoryClick(object? sender, RoutedEventArgs e)
        {
            new HistorySentWindow().Show();
        }

        /// <summary>
        /// Builds a small modal dialog with one OK button and awaits it, so callers continue only
        /// after it closes.
        /// </summary>
        private async Task ShowMessage(string message)
        {
            // The icon stream is disposed when this method returns, which is after the dialog has
            // closed.
            using var icon = Avalonia.Platform.AssetLoader.Open(new Uri("avares://Altalix.Desktop/Assets/Altalix-ICO.ico"));
            var dialog = new Window
            {
                Width = 360,
                Height = 180,
                Title = "Altalix",
                Icon = new WindowIcon(icon),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brush.Parse("#F8FCF5")
            };

            var okBtn = new Button
            {
                Content = "OK",
                Width = 90,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = Brush.Parse("#0E7C66"),
                Foreground = Brushes.White
            };
            // OK only closes the dialog, and that completes the awaited ShowDialog.
            okBtn.Click += (_, __) => dialog.Close();

            dialog.Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 14,
                Children =
                {
                    new TextBlock
                    {
                        Text = message,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Brush.Parse("#333333")
                    },
                    okBtn
                }
            };

            // Passing this as owner makes the dialog modal to the dashboard and lets CenterOwner
            // place it over the dashboard.
            await dialog.ShowDialog(this);
        }
    }
}
