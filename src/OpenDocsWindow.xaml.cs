/*
 * Modal dialog for picking two documents from one shared list, one as original and one as
 * modified. Both boxes bind to the same list and start on its first two entries; the compare
 * handler checks the choice, then sets both properties and closes with a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DOCXCompare;

public partial class OpenDocsWindow : Window
{
    /// <summary>The document chosen as the original; null until the dialog closes with OK.</summary>
    public OpenDoc? Original { get; private set; }

    /// <summary>The document chosen as the modified; null until the dialog closes with OK.</summary>
    public OpenDoc? Modified { get; private set; }

    public OpenDocsWindow(IReadOnlyList<OpenDoc> docs)
    {
        InitializeComponent();
        OriginalBox.ItemsSource = docs;
        ModifiedBox.ItemsSource = docs;
        if (docs.Count > 0) OriginalBox.SelectedIndex = 0;
        // With a single document, Modified stays unselected, so pressing Compare shows the prompt.
        if (docs.Count > 1) ModifiedBox.SelectedIndex = 1;
    }

    private void OnCompare(object sender, RoutedEventArgs e)
    {
        if (OriginalBox.SelectedItem is not OpenDoc original
            || ModifiedBox.SelectedItem is not OpenDoc modified)
        {
            BrandedDialog.Show(this,
                "Select both an Original and a Modified document.",
                "Compare open documents",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Paths that differ only in letter case count as the same document.
        if (string.Equals(original.FullName, modified.FullName, System.StringComparison.OrdinalIgnoreCase))
        {
            BrandedDialog.Show(this,
                "Pick two different documents.",
                "Compare open documents",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Original = original;
        Modified = modified;
        // Setting DialogResult closes the window; ShowDialog returns true.
        DialogResult = true;
    }

    /// <summary>
    /// A false result leaves both properties null.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
