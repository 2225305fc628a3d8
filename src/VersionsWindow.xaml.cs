/*
 * A WPF dialog collects one original document path and two to five modified version paths for a
 * one-to-many comparison. The constructor turns the caller's paths into rows. AddRow builds each
 * row's label, text box and browse button in code and records the box in _versionBoxes, which
 * OnCompare reads in order. OnCompare checks the original, drops blank rows, then checks that
 * files exist, that at least two remain and that none is the original; only then does it set
 * Original and Modified and close with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using Microsoft.Win32;

namespace DOCXCompare
{
    public partial class VersionsWindow : Window
    {
        /// <summary>
        /// Caps both the initial paths taken and the rows AddRow will create; seven initial paths
        /// keep only the first five.
        /// </summary>
        private const int MaxVersions = 5;

        // Populated only when the user confirms.
        public string Original { get; private set; } = "";
        public IReadOnlyList<string> Modified { get; private set; } = new List<string>();

        /// <summary>
        /// Rows are kept in display order; a row's path counts in OnCompare only if its box is
        /// added here.
        /// </summary>
        private readonly List<TextBox> _versionBoxes = new List<TextBox>();

        public VersionsWindow(string original, IEnumerable<string> initialModified = null)
        {
            InitializeComponent();
            OriginalBox.Text = original ?? "";

            // Blank entries are dropped before Take, so [" ", a, b] yields the two rows a and b.
            var initial = initialModified?.Where(p => !string.IsNullOrWhiteSpace(p)).Take(MaxVersions).ToList()
                          ?? new List<string>();

            // Always offer at least two comparison slots so the dialog is obviously
            // for comparing more than one version; pre-filled paths fill the slots.
            int rows = Math.Max(2, initial.Count);
            // With no initial paths, rows is 2 and two empty slots appear; with three paths, three
            // filled rows appear.
            for (int i = 0; i < rows; i++)
                AddRow(i < initial.Count ? initial[i] : "");
        }

        private void AddRow(string text)
        {
            // The cap is checked here as well as on the button, so no caller can add a sixth row.
            if (_versionBoxes.Count >= MaxVersions) return;

            // Labels are 1-based from the current count, so they run Version 1 to Version n in
            // insertion order.
            int number = _versionBoxes.Count + 1;

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new TextBlock
            {
                Text = $"Version {number}",
                VerticalAlignment = VerticalAlignment.Center,
                Width = 84
            };
            // The style is looked up by resource key at run time rather than set directly.
            label.SetResourceReference(StyleProperty, "FieldLabel");
            Grid.SetColumn(label, 0);

            var box = new TextBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Text = text };
            AutomationProperties.SetName(box, $"Version {number} document path");
            Grid.SetColumn(box, 1);

            var browse = new Button
            {
                Content = "Browse…",
                Margin = new Thickness(8, 0, 0, 0)
            };
            browse.SetResourceReference(StyleProperty, "Flat");
            AutomationProperties.SetName(browse, $"Browse for version {number}");
            // Each handler captures its own row's box, so a browse button fills only that row;
            // unlike the original's picker, no starting folder is passed.
            browse.Click += (_, _) =>
            {
                string path = PickDocx();
                if (path != null) box.Text = path;
            };
            Grid.SetColumn(browse, 2);

            grid.Children.Add(label);
            grid.Children.Add(box);
            grid.Children.Add(browse);
            VersionsPanel.Children.Add(grid);
            _versionBoxes.Add(box);

            // Once the fifth row exists, the add button is disabled.
            AddVersionButton.IsEnabled = _versionBoxes.Count < MaxVersions;
        }

        private void OnAddVersion(object sender, RoutedEventArgs e) => AddRow("");

        private void OnBrowseOriginal(object sender, RoutedEventArgs e)
        {
            string path = PickDocx(DirOf(OriginalBox.Text));
            if (path != null) OriginalBox.Text = path;
        }

        private static string DirOf(string path)
        {
            // GetDirectoryName can throw on a malformed path; any failure gives null, so the
            // picker opens in its default folder.
            try { return string.IsNullOrWhiteSpace(path) ? null : System.IO.Path.GetDirectoryName(path); }
            catch { return null; }
        }

        private static string PickDocx(string initialDir = null)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select a document",
                Filter = "Documents (*.docx;*.doc;*.pdf)|*.docx;*.doc;*.pdf|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (!string.IsNullOrWhiteSpace(initialDir) && System.IO.Directory.Exists(initialDir))
                dlg.InitialDirectory = initialDir;
            // ShowDialog returns a nullable bool, so cancel and null both count as no selection.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        private void OnCompare(object sender, RoutedEventArgs e)
        {
            // The trimmed text is what gets stored, so surrounding spaces never reach the caller.
            string original = OriginalBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(original) || !System.IO.File.Exists(original))
            {
                Warn("Choose a valid Original document.");
                return;
            }

            var modified = _versionBoxes.Select(b => b.Text.Trim())
                                        .Where(p => !string.IsNullOrWhiteSpace(p))
                                        .ToList();

            // Every missing path is gathered so the user sees them all in one warning.
            var missing = modified.Where(p => !System.IO.File.Exists(p)).ToList();
            if (missing.Count > 0)
            {
                Warn("These files were not found:\n" + string.Join("\n", missing));
                return;
            }

            // Counted after blanks are dropped, so two filled rows out of five pass.
            if (modified.Count < 2)
            {
                Warn("Choose at least two modified versions for a one-to-many comparison.\n" +
                     "(For a single version, use the normal Compare.)");
                return;
            }

            // Comparing full paths without regard to case catches a relative path or different
            // letter case that names the original file.
            if (modified.Any(m => string.Equals(System.IO.Path.GetFullPath(m),
                                                System.IO.Path.GetFullPath(original),
                                                StringComparison.OrdinalIgnoreCase)))
            {
                Warn("A modified version is the same file as the original — pick different documents.");
                return;
            }

            // Original and Modified are assigned only on this success path; setting DialogResult
            // closes the window.
            Original = original;
            Modified = modified;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

        private void Warn(string message) =>
            BrandedDialog.Show(this, message, "Compare versions", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
