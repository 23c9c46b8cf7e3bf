/*
 * Lists the sent emails kept locally by SentStore, filtered by recipient. It previews the selected
 * message and lets the user check rows to delete them, delete everything, open an attachment, and
 * export or import a JSON backup. RefreshSentList is the central reload: the search box, Refresh,
 * delete and import all go through it, so every reload rebuilds the row wrappers, clears the
 * preview and resets all checks. The _isUpdatingChecks flag stops the check-box handlers from
 * reacting while code sets check states itself. Results and errors appear in a small modal dialog
 * built in code.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Altalix.Core.Storage;

namespace Altalix.Desktop;

public partial class HistorySentWindow : Window
{
    /// <summary>
    /// Re-entrancy guard. It is true while code writes check states, so the CheckBox events raised
    /// by those writes return early instead of recomputing Select All or cascading.
    /// </summary>
    private bool _isUpdatingChecks;
    /// <summary>
    /// Holds the attachment path of the previewed message only when that file existed at preview
    /// time, otherwise null. It is cleared together with the button's Tag.
    /// </summary>
    private string? _currentAttachmentPath;
    /// <summary>
    /// Wraps each shown store entry with its check state. Delete Selected and Select All read these
    /// wrappers, and every refresh replaces them.
    /// </summary>
    private List<SentItemView> _viewItems = new();

    public HistorySentWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent because RefreshSentList looks up named controls that must
        // already exist.
        RefreshSentList();
    }

    /// <summary>
    /// Callers that use the result without a null check throw NullReferenceException if no control
    /// with that name exists in the markup.
    /// </summary>
    private T FindControl<T>(string name) where T : Control => ControlExtensions.FindControl<T>(this, name)!;

    private void RefreshSentList()
    {
        _isUpdatingChecks = true;

        var items = SentStore.Load();

        var filter = FindControl<TextBox>("SearchToBox")?.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(filter))
        {
            items = items
                .Where(x => !string.IsNullOrWhiteSpace(x.ToEmail) &&
                            x.ToEmail.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        // New wrappers start unchecked, so any checks are lost on every refresh, including each
        // keystroke in the search box.
        _viewItems = items.Select(x => new SentItemView
        {
            Item = x,
            IsChecked = false
        }).ToList();

        var list = FindControl<ListBox>("SentListBox");
        if (list != null)
            list.ItemsSource = _viewItems;

        // Rebinding the list drops the old selection, so the preview is emptied to match.
        ClearPreview();

        var selectAll = FindControl<CheckBox>("SelectAllCheckBox");
        if (selectAll != null)
            selectAll.IsChecked = false;

        _isUpdatingChecks = false;

        // Shows the filtered count, not the number of stored entries.
        FindControl<TextBlock>("StatusText").Text = $"{items.Count} sent message(s)";
    }

    private void ClearPreview()
    {
        FindControl<TextBlock>("ToValueText").Text = "";
        FindControl<TextBlock>("SubjectValueText").Text = "";
        FindControl<TextBlock>("DateValueText").Text = "";
        FindControl<TextBox>("MessageBodyBox").Text = "";

        var attachBtn = FindControl<Button>("OpenAttachmentButton");
        if (attachBtn != null)
        {
            attachBtn.IsVisible = false;
            attachBtn.Tag = null;
        }

        _currentAttachmentPath = null;
    }

    /// <summary>
    /// Fires on each text change, so the store is reloaded once per keystroke.
    /// </summary>
    private void OnSearchToChanged(object? sender, TextChangedEventArgs e)
    {
        RefreshSentList();
    }

    private void OnRefreshClick(object? sender, RoutedEventArgs e)
    {
        RefreshSentList();
    }

    private void OnSentSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var list = FindControl<ListBox>("SentListBox");
        var selected = list?.SelectedItem as SentItemView;
        // The selection becomes null after a rebind. Returning early leaves the preview as
        // ClearPreview set it.
        if (selected == null || selected.Item == null)
            return;

        var item = selected.Item;

        FindControl<TextBlock>("ToValueText").Text = item.ToEmail;
        FindControl<TextBlock>("SubjectValueText").Text = item.Subject;
        // "g" is the general short date and time pattern of the current culture.
        FindControl<TextBlock>("DateValueText").Text = item.SentAt.ToString("g");
        FindControl<TextBox>("MessageBodyBox").Text = item.Body;

        // The button is hidden first so an earlier message's attachment never stays visible when
        // this one has none or its file is gone.
        var attachBtn = FindControl<Button>("OpenAttachmentButton");
        if (attachBtn != null)
        {
            attachBtn.IsVisible = false;
            attachBtn.Tag = null;
        }

        _currentAttachmentPath = null;

        var filePath = item.AttachmentFilePath;
        // The file is checked here to decide whether to show the button. OnOpenAttachmentClick
        // checks again because the file can be removed after the preview.
        if (!string.IsNullOrWhiteSpace(filePath) && System.IO.File.Exists(filePath))
        {
            _currentAttachmentPath = filePath;

            if (attachBtn != null)
            {
                // Falls back to the file name from the path only when the stored display name is
                // null.
                attachBtn.Content = "Open Attachment: " + (item.AttachmentFileName ?? System.IO.Path.GetFileName(filePath));
                attachBtn.Tag = filePath;
                attachBtn.IsVisible = true;
            }
        }

        FindControl<TextBlock>("StatusText").Text = "Sent message loaded";
    }

    private void OnItemCheckChanged(object? sender, RoutedEventArgs e)
    {
        if (_isUpdatingChecks) return;

        // The row's binding writes IsChecked back only after this event, so the item takes the new
        // value here before Select All is worked out.
        if (sender is CheckBox { DataContext: SentItemView view } box)
            view.IsChecked = box.IsChecked == true;

        _isUpdatingChecks = true;

        // The Count check makes an empty list give false, because All on an empty sequence returns
        // true.
        var allChecked = _viewItems.Count > 0 && _viewItems.All(x => x.IsChecked);
        var selectAll = FindControl<CheckBox>("SelectAllCheckBox");
        if (selectAll != null)
            selectAll.IsChecked = allChecked;

        _isUpdatingChecks = false;
    }

    private void OnSelectAllChanged(object? sender, RoutedEventArgs e)
    {
        if (_isUpdatingChecks) return;

        var value = FindControl<CheckBox>("SelectAllCheckBox")?.IsChecked == true;

        _isUpdatingChecks = true;

        foreach (var item in _viewItems)
            item.IsChecked = value;

        _isUpdatingChecks = false;

        var list = FindControl<ListBox>("SentListBox");
        if (list != null)
        {
            // Setting ItemsSource to null and back makes the list rebuild its rows, so the row
            // check boxes show the values just written to the wrappers.
            list.ItemsSource = null;
            list.ItemsSource = _viewItems;
        }

        FindControl<TextBlock>("StatusText").Text =
            value ? "All sent emails selected" : "Selection cleared";
    }

    private async void OnDeleteSelectedClick(object? sender, RoutedEventArgs e)
    {
        // Only wrappers in the current filtered view are considered, so rows hidden by the search
        // filter are never deleted here. Entries with a blank Id are skipped.
        var ids = _viewItems
            .Where(x => x.IsChecked && x.Item != null && !string.IsNullOrWhiteSpace(x.Item.Id))
            .Select(x => x.Item!.Id!)
            .ToList();

        if (ids.Count == 0)
        {
            await ShowMessage("Select one or more sent emails to delete.");
            return;
        }

        var deleted = SentStore.DeleteByIds(ids);
        // Reloads before the message so the list already reflects the deletion while the dialog is
        // open.
        RefreshSentList();

        await ShowMessage($"Deleted {deleted} sent email(s).");
        FindControl<TextBlock>("StatusText").Text = $"{deleted} sent message(s) deleted";
    }

    private async void OnDeleteAllClick(object? sender, RoutedEventArgs e)
    {
        // The guard counts the stored entries, not the filtered rows. DeleteAll removes every
        // stored entry, including rows the filter hides.
        if (SentStore.Load().Count == 0)
        {
            await ShowMessage("There are no local sent emails to delete.");
            return;
        }

        SentStore.DeleteAll();
        RefreshSentList();

        await ShowMessage("All local sent emails were deleted.");
        FindControl<TextBlock>("StatusText").Text = "All local sent emails deleted";
    }

    private async void OnOpenAttachmentClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Reads the path from the button's Tag, which OnSentSelectionChanged sets.
            var path = FindControl<Button>("OpenAttachmentButton")?.Tag as string;
            if (string.IsNullOrWhiteSpace(path))
            {
                await ShowMessage("Attachment path is missing.");
                return;
            }

            if (!System.IO.File.Exists(path))
            {
                await ShowMessage("Attachment file not found:\n" + path);
                return;
            }

            // UseShellExecute lets the operating system open the file with the default application
            // for its type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });

            FindControl<TextBlock>("StatusText").Text = "Attachment opened";
        }
        catch (Exception ex)
        {
            await ShowMessage("Open Attachment Error: " + ex.Message);
        }
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The suggested file name carries the current date in yyyy-MM-dd form.
            var dialog = new SaveFileDialog
            {
                Title = "Export Sent Backup",
                DefaultExtension = "json",
                InitialFileName = $"altalix-sent-backup-{DateTime.Now:yyyy-MM-dd}.json"
            };

            var file = await dialog.ShowAsync(this);
            // A cancelled dialog gives null or empty, and nothing is exported.
            if (string.IsNullOrWhiteSpace(file))
                return;

            SentStore.ExportSentToFile(file);

            await ShowMessage("Export completed successfully.");
            FindControl<TextBlock>("StatusText").Text = "Sent backup exported";
        }
        catch (Exception ex)
        {
            await ShowMessage("Export Error: " + ex.Message);
        }
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import Sent Backup",
                AllowMultiple = false
            };

            var files = await dialog.ShowAsync(this);
            // Only the first file is used, and cancelling returns without importing.
            var file = files?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(file))
                return;

            var added = SentStore.ImportSentFromFile(file, true);
            RefreshSentList();

            // Reports the count that ImportSentFromFile returned.
            await ShowMessage($"Imported {added} sent email(s).");
            FindControl<TextBlock>("StatusText").Text = $"{added} sent message(s) imported";
        }
        catch (Exception ex)
        {
            await ShowMessage("Import Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a new modal window on each call. The returned task completes only when the user
    /// closes it with OK or the window frame, so callers wait for the dialog to close before
    /// continuing.
    /// </summary>
    private async System.Threading.Tasks.Task ShowMessage(string message)
    {
        // The using declaration disposes the icon stream when this method ends, after the dialog
        // has closed.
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

        var ok = new Button
        {
            Content = "OK",
            Width = 90,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = Brush.Parse("#0E7C66"),
            Foreground = Brushes.White
        };
        ok.Click += (_, __) => dialog.Close();

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush.Parse("#333333")
                },
                ok
            }
        };

        // The window is modal to this window, so the user cannot act on the list until the message
        // is dismissed.
        await dialog.ShowDialog(this);
    }
}
