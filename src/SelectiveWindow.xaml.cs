using System.Windows;
using System.Windows.Controls;

namespace DOCXCompare;

/// <summary>
/// Two free-form text areas for ad-hoc comparison. Each area is set apart and clearly
/// labelled, and <b>Compare</b> accepts whatever is typed as the two snippets of a
/// selective compare, leaving the source documents untouched.
/// </summary>
public partial class SelectiveWindow : Window
{
    /// <summary>
    /// These stay empty until Compare is accepted, so read them only after the dialog returns true.
    /// </summary>
    public string OriginalSnippet { get; private set; } = "";
    public string ModifiedSnippet { get; private set; } = "";

    public SelectiveWindow(string? original = null, string? modified = null)
    {
        InitializeComponent();
        OriginalText.Text = original ?? "";
        ModifiedText.Text = modified ?? "";
        Loaded += (_, _) => OriginalText.Focus();
    }

    private void OnSwap(object sender, RoutedEventArgs e)
    {
        (OriginalText.Text, ModifiedText.Text) = (ModifiedText.Text, OriginalText.Text);
    }

    private void OnCompare(object sender, RoutedEventArgs e)
    {
        var a = OriginalText.Text;
        var b = ModifiedText.Text;
        // Whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            BrandedDialog.Show(this, "Enter text in both the Original and Modified areas.",
                "Selective Compare", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The comparison is exact, so snippets that differ only in case or spacing still go on to
        // compare.
        if (string.Equals(a, b))
        {
            BrandedDialog.Show(this, "The two snippets are identical — there's nothing to compare.",
                "Selective Compare", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        OriginalSnippet = a;
        ModifiedSnippet = b;
        // Setting DialogResult closes the dialog, so the snippets are stored first.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
