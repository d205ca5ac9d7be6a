/*
 * Builds three modal dialogs in code: a message, a yes/no confirmation and a text input. Each is a
 * 400-wide, border-only window that grows to fit its content. Button handlers store the answer in
 * a local variable and close the window, and ShowAsync awaits the close before the answer is
 * returned. Closing the window any other way leaves the default answer: false for a confirmation
 * and null for input.
 */
using Avalonia.Controls;
using System.Threading.Tasks;

namespace GsaEditor.Helpers;

public static class Dialogs
{
    /// <summary>
    /// Returns true only if Yes was clicked; No or any other close returns false.
    /// </summary>
    public static async Task<bool> ConfirmAsync(Window? parent, string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = parent != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            WindowDecorations = WindowDecorations.BorderOnly,
        };
        var stack = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        stack.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var btnPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        var yesBtn = new Button { Content = "Yes", Width = 80 };
        var noBtn = new Button { Content = "No", Width = 80 };
        var result = false;
        yesBtn.Click += (_, _) => { result = true; dialog.Close(); };
        noBtn.Click += (_, _) => dialog.Close();
        btnPanel.Children.Add(yesBtn);
        btnPanel.Children.Add(noBtn);
        stack.Children.Add(btnPanel);
        dialog.Content = stack;
        await ShowAsync(dialog, parent);
        return result;
    }

    /// <summary>
    /// Completes once the window closes, whether through OK or otherwise.
    /// </summary>
    public static async Task ShowMessageAsync(Window? parent, string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = parent != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            WindowDecorations = WindowDecorations.BorderOnly,
        };
        var stack = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        stack.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var btnPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        var okBtn = new Button { Content = "OK", Width = 80 };
        okBtn.Click += (_, _) => dialog.Close();
        btnPanel.Children.Add(okBtn);
        stack.Children.Add(btnPanel);
        dialog.Content = stack;
        await ShowAsync(dialog, parent);
    }

    /// <summary>
    /// Returns the box's text on OK, which may be empty, and null on Cancel or any other close.
    /// </summary>
    public static async Task<string?> InputAsync(Window? parent, string title, string prompt, string defaultValue = "")
    {
        var dialog = new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = parent != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            WindowDecorations = WindowDecorations.BorderOnly,
        };
        var stack = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = prompt });
        var textBox = new TextBox { Text = defaultValue };
        stack.Children.Add(textBox);
        var btnPanel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
        var okBtn = new Button { Content = "OK", Width = 80 };
        var cancelBtn = new Button { Content = "Cancel", Width = 80 };
        string? result = null;
        // The text is read at click time, so it includes the user's edits to defaultValue.
        okBtn.Click += (_, _) => { result = textBox.Text; dialog.Close(); };
        cancelBtn.Click += (_, _) => dialog.Close();
        btnPanel.Children.Add(okBtn);
        btnPanel.Children.Add(cancelBtn);
        stack.Children.Add(btnPanel);
        dialog.Content = stack;
        await ShowAsync(dialog, parent);
        return result;
    }

    /// <summary>
    /// ShowDialog needs an owner, so without a parent the dialog is shown as a plain window,
    /// centred on screen, and awaited until it closes.
    /// </summary>
    private static Task ShowAsync(Window dialog, Window? parent)
    {
        if (parent != null) return dialog.ShowDialog(parent);
        var closed = new TaskCompletionSource();
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        return closed.Task;
    }
}
