/*
 * Wraps a stored SentItem with a check flag; with no item set, both strings are empty.
 */
using Altalix.Core.Storage;

namespace Altalix.Desktop;

public class SentItemView
{
    public SentItem Item { get; set; } = null!;
    public bool IsChecked { get; set; }

    public string DisplayLine => Item?.DisplayLine ?? "";
    public string Id => Item?.Id ?? "";
}
