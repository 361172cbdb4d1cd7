/*
 * Sorts ListView rows by the text of one column, comparing case-insensitively by ordinal and
 * negating the result for descending order. It implements the non-generic IComparer that
 * ListView.ListViewItemSorter takes.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Pelvazo.ZPreview.SQLitePreview;

internal sealed class ListViewColumnComparer(int column, bool ascending) : IComparer
{
    private readonly int _column = column;
    private readonly bool _ascending = ascending;

    public int Compare(object? x, object? y)
    {
        if (x is not ListViewItem left || y is not ListViewItem right)
        {
            return 0;
        }

        // A row with too few subitems compares as empty text, so it sorts first when ascending.
        string leftText = _column < left.SubItems.Count ? left.SubItems[_column].Text : string.Empty;
        string rightText = _column < right.SubItems.Count ? right.SubItems[_column].Text : string.Empty;
        int comparison = string.Compare(leftText, rightText, StringComparison.OrdinalIgnoreCase);

        return _ascending ? comparison : -comparison;
    }
}
