/*
 * Wraps a stored inbox item with a checkbox state for list display.
 */
using Altalix.Core.Storage;

namespace Altalix.Desktop;

public class InboxItemView
{
    public InboxItem Item { get; set; } = null!;
    public bool IsChecked { get; set; }

    public string DisplayLine => Item?.DisplayLine ?? "";
    public string Id => Item?.Id ?? "";
}
