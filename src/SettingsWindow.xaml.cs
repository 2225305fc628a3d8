/*
 * Loads an AppSettings into check boxes and five markup combo boxes, shows a documents-analyzed
 * counter, and asks the licensing backend for this installation's subscription so it can show its
 * status and the matching Subscribe, Cancel and test-reset buttons. The cancel, test-reset and
 * redeem handlers each call LicenseClient, then rerun LoadSubscriptionAsync to redraw the status,
 * and set LicenseMayHaveChanged when the licence could have changed. OnSave builds a fresh
 * AppSettings from the controls and sets DialogResult to true, while OnCancel sets it to false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DOCXCompare;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Holds the settings passed to the constructor until OnSave replaces it, so a cancelled or
    /// closed dialog hands back the original object.
    /// </summary>
    public AppSettings Result { get; private set; }
    /// <summary>
    /// Set to true after a successful cancel, after any test reset, and after a successful redeem,
    /// so the caller can tell that the licence state should be checked again.
    /// </summary>
    public bool LicenseMayHaveChanged { get; private set; }

    public SettingsWindow(AppSettings current, string installId)
    {
        InitializeComponent();
        // Never taller than the user's screen — the buttons stay reachable no
        // matter how many options the panel grows to.
        MaxHeight = SystemParameters.WorkArea.Height;
        // Prefers 820 but leaves a 40-unit margin on short screens: with a 700-high work area the
        // window opens at 660.
        Height = Math.Min(820, SystemParameters.WorkArea.Height - 40);
        _installId = installId;
        Result = current;
        DetectFormatting.IsChecked = current.DetectFormatting;
        ShowMoves.IsChecked = current.ShowMoves;
        IgnoreCapitalization.IsChecked = current.IgnoreCapitalization;
        ShowSpaceChanges.IsChecked = current.ShowSpaceChanges;
        CharacterLevel.IsChecked = current.CharacterLevel;
        CompareComments.IsChecked = current.CompareComments;
        CompareTables.IsChecked = current.CompareTables;
        CompareHeadersFooters.IsChecked = current.CompareHeadersFooters;
        CompareFootnotes.IsChecked = current.CompareFootnotes;
        CompareTextboxes.IsChecked = current.CompareTextboxes;
        CompareFields.IsChecked = current.CompareFields;
        KeepCommentsInRedline.IsChecked = current.KeepCommentsInRedline;
        AutoCompareOnTwoFiles.IsChecked = current.AutoCompareOnTwoFiles;
        RevealAfterSave.IsChecked = current.RevealAfterSave;
        CheckForUpdatesOnLaunch.IsChecked = current.CheckForUpdatesOnLaunch;
        InitMarkupUi(current.Markup);
        // Reads the saved counter once when the window opens. OnResetStats is the only code here
        // that updates it later.
        StatsText.Text = StatsLine(StatsStore.Load().DocumentsAnalyzed);
        // Started without being awaited, so the constructor returns while the backend calls are
        // still pending and the panel fills in once they finish.
        LoadSubscriptionAsync();
    }

    /// <summary>
    /// N0 adds digit grouping and no decimals, so 12345 shows as "12,345" in an en-US culture. The
    /// separator follows the current culture.
    /// </summary>
    static string StatsLine(int n) => $"Documents analyzed: {n:N0}";

    // ----- Output markup -----

    static readonly (string Label, int Value)[] Colors =
    {
        ("By author", -1), ("Blue", 2), ("Red", 6), ("Green", 11),
        ("Dark red", 13), ("Dark blue", 9), ("Violet", 12), ("Teal", 10),
        ("Black", 1),
    };
    /// <summary>
    /// In each table the label is what the combo box shows and the integer is the value stored in
    /// MarkupStyle, kept in each item's Tag. The order of the entries is the order of the list.
    /// </summary>
    static readonly (string Label, int Value)[] InsertMarks =
    {
        ("Underline", 3), ("Double underline", 4), ("Bold", 1), ("Italic", 2),
        ("Colour only", 5),
    };
    static readonly (string Label, int Value)[] DeleteMarks =
    {
        ("Strikethrough", 1), ("Double strikethrough", 10), ("Bold", 5),
        ("Hidden", 0),
    };
    static readonly (string Label, int Value)[] ChangeBars =
    {
        ("None", 0), ("Left margin", 1), ("Right margin", 2),
        ("Outside margin", 3),
    };

    /// <summary>
    /// Each combo box is rebuilt from its table and set to the entry whose value matches the stored
    /// one. Both colour boxes share the Colors table.
    /// </summary>
    void InitMarkupUi(MarkupStyle m)
    {
        MarkupCustomize.IsChecked = m.Customize;
        Fill(InsertColorBox, Colors, m.InsertColor);
        Fill(InsertMarkBox, InsertMarks, m.InsertMark);
        Fill(DeleteColorBox, Colors, m.DeleteColor);
        Fill(DeleteMarkBox, DeleteMarks, m.DeleteMark);
        Fill(ChangeBarsBox, ChangeBars, m.ChangeBars);
    }

    static void Fill(ComboBox box, (string Label, int Value)[] items, int selected)
    {
        // Clearing first stops a second call from adding the entries twice.
        box.Items.Clear();
        int pick = 0;
        for (int i = 0; i < items.Length; i++)
        {
            box.Items.Add(new ComboBoxItem { Content = items[i].Label, Tag = items[i].Value });
            // pick starts at 0, so a stored value not in the table selects the first entry. For
            // example, InsertMark 6 shows "Underline". If values repeated, the last match would
            // win.
            if (items[i].Value == selected) pick = i;
        }
        box.SelectedIndex = pick;
    }

    /// <summary>
    /// Returns the selected item's Tag value, or the fallback when nothing is selected or the Tag
    /// isn't an int.
    /// </summary>
    static int Read(ComboBox box, int fallback)
        => box.SelectedItem is ComboBoxItem cbi && cbi.Tag is int v ? v : fallback;

    /// <summary>
    /// Because Fill always selects an entry, the fallbacks here only apply if a box has no selected
    /// item.
    /// </summary>
    MarkupStyle ReadMarkup() => new()
    {
        Customize = MarkupCustomize.IsChecked == true,
        InsertColor = Read(InsertColorBox, 2),
        InsertMark = Read(InsertMarkBox, 4),
        DeleteColor = Read(DeleteColorBox, 6),
        DeleteMark = Read(DeleteMarkBox, 1),
        ChangeBars = Read(ChangeBarsBox, 3),
    };

    // ----- SIDETRACK Pro / subscription -----

    static string PlanName(string? planId) => planId switch
    {
        "PAYPAL_MONTHLY_PLAN_ID_1" or "PAYPAL_MONTHLY_PLAN_ID_2" => "SIDETRACK Pro (Monthly)",
        "PAYPAL_YEARLY_PLAN_ID_1" or "PAYPAL_YEARLY_PLAN_ID_2" => "SIDETRACK Pro (Yearly)",
        _ => "SIDETRACK Pro",
    };

    /// <summary>
    /// The installation identifier given to the constructor and passed with every licensing call.
    /// </summary>
    private readonly string _installId;

    async Task LoadSubscriptionAsync()
    {
        // Both buttons start hidden so that each branch below shows only the one it needs, and an
        // error leaves neither visible.
        SubscribeBtn.Visibility = CancelSubBtn.Visibility = Visibility.Collapsed;

        // Show the test tools whenever the licensing backend reports an
        // environment other than live. Hidden when live or unreachable.
        string? env = await LicenseClient.GetEnvAsync();
        // A null environment means the backend couldn't be reached, so the test tools stay hidden
        // in that case too.
        TestResetBtn.Visibility = env != null && !env.Equals("live", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;

        var sub = await LicenseClient.GetSubscriptionAsync(_installId);
        // Re-enables the buttons a busy handler disabled. It leaves the status text alone, but
        // every branch below overwrites it.
        SetSubBusy(false);

        if (sub == null)
        {
            SubStatusText.Text =
                "Couldn't reach the licensing service. Check your connection and reopen Settings.";
            return;
        }

        if (!sub.HasSubscription)
        {
            SubStatusText.Text =
                "No subscription on this installation. Your 14-day free trial produces clean output; " +
                "after it ends, subscribe or redeem a code to stay watermark-free.";
            SubscribeBtn.Content = "Subscribe";
            SubscribeBtn.Visibility = Visibility.Visible;
            return;
        }

        string plan = PlanName(sub.PlanId);
        // Converts the UTC billing date to local time, for example "March 5, 2025", and uses a
        // dash when the backend sends no date.
        string next = sub.NextBillingUtc?.ToLocalTime().ToString("MMMM d, yyyy") ?? "—";
        // The email line brings its own leading newline, so the status text has no blank line when
        // there is no email.
        string email = string.IsNullOrWhiteSpace(sub.Email) ? "" : "\nBilling email: " + sub.Email;

        // The status checks are exact, case-sensitive string matches.
        if (sub.Status == "ACTIVE")
        {
            SubStatusText.Text = $"{plan} — active.\nAuto-renews on {next}.{email}";
            CancelSubBtn.Visibility = Visibility.Visible;
        }
        else if (sub.Status == "CANCELLED" && sub.Active)
        {
            // Cancelled but the paid period hasn't elapsed — access continues.
            SubStatusText.Text =
                $"{plan} — cancelled. Auto-renew is off; access continues until {next}.{email}";
            SubscribeBtn.Content = "Resubscribe";
            SubscribeBtn.Visibility = Visibility.Visible;
        }
        else
        {
            // Covers every other status, including CANCELLED once access has ended. For example
            // "SUSPENDED" shows as "suspended", and a null status shows as "inactive".
            SubStatusText.Text = $"{plan} — {(sub.Status ?? "inactive").ToLowerInvariant()}.{email}";
            SubscribeBtn.Content = "Resubscribe";
            SubscribeBtn.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Disables the three subscription buttons together. "Working…" appears only while busy, and
    /// the status text is left as it is when busy ends.
    /// </summary>
    void SetSubBusy(bool busy)
    {
        SubscribeBtn.IsEnabled = CancelSubBtn.IsEnabled = TestResetBtn.IsEnabled = !busy;
        if (busy) SubStatusText.Text = "Working…";
    }

    private async void OnResubscribe(object sender, RoutedEventArgs e)
    {
        // Checkout URL from the licensing backend; falls back to the
        // configured URL if none comes back.
        string url = await LicenseClient.StartCheckoutAsync(_installId)
                     ?? LicensingConfig.SubscribeUrl(_installId);
        // UseShellExecute lets the operating system open the URL in the default browser. Any
        // failure to launch is swallowed, so the click does nothing visible.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* no default browser */ }
    }

    private async void OnCancelSubscription(object sender, RoutedEventArgs e)
    {
        var confirm = BrandedDialog.Show(this,
            "Cancel your SIDETRACK subscription?\n\n" +
            "It will not renew, but you keep full access until the end of the current paid period.",
            "Cancel subscription",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        SetSubBusy(true);
        // On success the buttons stay disabled until LoadSubscriptionAsync re-enables them.
        bool ok = await LicenseClient.CancelSubscriptionAsync(_installId);
        if (ok)
        {
            LicenseMayHaveChanged = true;
            await LoadSubscriptionAsync();
        }
        else
        {
            // Reloads before showing the error so the status behind the dialog reflects the
            // backend's current state.
            SetSubBusy(false);
            await LoadSubscriptionAsync();
            BrandedDialog.Show(this,
                "Could not cancel right now. Please try again, or cancel from your PayPal account.",
                "Cancel subscription",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnTestReset(object sender, RoutedEventArgs e)
    {
        var confirm = BrandedDialog.Show(this,
            "Sandbox test reset: cancel and remove this installation's subscription " +
            "so you can re-test the subscribe flow from scratch?",
            "Test reset", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        SetSubBusy(true);
        // Whatever this call returns, the local licence file is still removed and the flag is set.
        await LicenseClient.TestClearAsync(_installId);
        // Also drop the local license copy.
        try { if (File.Exists(AppPaths.LicenseFile)) File.Delete(AppPaths.LicenseFile); }
        catch { /* leave the file */ }
        LicenseMayHaveChanged = true;
        await LoadSubscriptionAsync();
    }

    private async void OnRedeemCode(object sender, RoutedEventArgs e)
    {
        // The null-conditional Trim copes with a null Text, and the check below then treats null,
        // empty and blank alike.
        string code = RedeemCodeBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            BrandedDialog.Show(this, "Enter a license or comp code to redeem.",
                "Redeem code", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The redeem button is disabled separately because SetSubBusy doesn't cover it.
        RedeemBtn.IsEnabled = false;
        SetSubBusy(true);

        bool ok = await LicenseClient.RedeemCodeAsync(_installId, code);

        RedeemBtn.IsEnabled = true;
        if (ok)
        {
            // The box is cleared only on success, so a rejected code stays in place to be
            // corrected.
            RedeemCodeBox.Clear();
            LicenseMayHaveChanged = true;
            await LoadSubscriptionAsync();
            // The confirmation appears after the reload, so the new status is already on screen
            // behind it.
            BrandedDialog.Show(this, "Code redeemed. Your SIDETRACK license is now active.",
                "Redeem code", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            SetSubBusy(false);
            await LoadSubscriptionAsync();
            BrandedDialog.Show(this,
                "That code could not be redeemed. Check the code and your connection, then try again.",
                "Redeem code", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnResetStats(object sender, RoutedEventArgs e)
    {
        // Overwrites the stored stats with a new AppStats and shows 0 directly instead of reading
        // the store again.
        StatsStore.Save(new AppStats());
        StatsText.Text = StatsLine(0);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A box that is unchecked or in the indeterminate state is saved as false.
        Result = new AppSettings
        {
            DetectFormatting = DetectFormatting.IsChecked == true,
            ShowMoves = ShowMoves.IsChecked == true,
            IgnoreCapitalization = IgnoreCapitalization.IsChecked == true,
            ShowSpaceChanges = ShowSpaceChanges.IsChecked == true,
            CharacterLevel = CharacterLevel.IsChecked == true,
            CompareComments = CompareComments.IsChecked == true,
            CompareTables = CompareTables.IsChecked == true,
            CompareHeadersFooters = CompareHeadersFooters.IsChecked == true,
            CompareFootnotes = CompareFootnotes.IsChecked == true,
            CompareTextboxes = CompareTextboxes.IsChecked == true,
            CompareFields = CompareFields.IsChecked == true,
            KeepCommentsInRedline = KeepCommentsInRedline.IsChecked == true,
            AutoCompareOnTwoFiles = AutoCompareOnTwoFiles.IsChecked == true,
            RevealAfterSave = RevealAfterSave.IsChecked == true,
            CheckForUpdatesOnLaunch = CheckForUpdatesOnLaunch.IsChecked == true,
            Markup = ReadMarkup(),
        };
        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller, which then reads Result.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
