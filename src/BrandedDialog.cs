using System.Windows;

namespace DOCXCompare;

/// <summary>The app's message box: owned by the calling window so it stays in front of it.</summary>
public static class BrandedDialog
{
    public static MessageBoxResult Show(Window? owner, string text, string caption,
        MessageBoxButton buttons, MessageBoxImage image) =>
        owner is null
            ? MessageBox.Show(text, caption, buttons, image)
            : MessageBox.Show(owner, text, caption, buttons, image);
}
