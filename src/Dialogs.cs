using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TimeFactorWorkbench;

/// <summary>
/// The small modal windows the Workbench asks and tells through: a message, a question with its
/// own OK label, and a name prompt. Each is shown with ShowDialog, so its owner waits for it.
/// </summary>
public static class Dialogs
{
    public static Task Message(Window owner, string text) =>
        Show(owner, owner.Title, text, null, "OK", cancel: false);

    /// <summary>True only when the button labelled okLabel is clicked; Cancel and closing give false.</summary>
    public static async Task<bool> Confirm(Window owner, string text, string okLabel) =>
        await Show(owner, owner.Title, text, null, okLabel, cancel: true) != null;

    /// <summary>The text typed, or null on Cancel or on closing.</summary>
    public static Task<string?> AskText(Window owner, string title, string prompt, string initial) =>
        Show(owner, title, prompt, new TextBox { Text = initial }, "OK", cancel: true);

    /// <summary>
    /// Null unless OK was clicked; then the text box's text, or "" where there is none.
    /// </summary>
    private static async Task<string?> Show(Window owner, string? title, string text, TextBox? input,
        string okLabel, bool cancel)
    {
        string? result = null;
        var window = new Window
        {
            Title = title,
            Icon = owner.Icon,
            FontFamily = owner.FontFamily,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 340,
            MaxWidth = 560,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var ok = new Button { Content = okLabel, MinWidth = 90, IsDefault = true };
        ok.Click += (_, _) => { result = input?.Text ?? ""; window.Close(); };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok }
        };
        if (cancel)
        {
            var no = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true };
            no.Click += (_, _) => window.Close();
            buttons.Children.Add(no);
        }
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 14 };
        panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        if (input != null)
        {
            panel.Children.Add(input);
            // The name is selected, so typing replaces it.
            window.Opened += (_, _) => { input.Focus(); input.SelectAll(); };
        }
        panel.Children.Add(buttons);
        window.Content = panel;
        await window.ShowDialog(owner);
        return result;
    }
}
