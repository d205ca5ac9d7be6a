/*
 * Builds small modal dialogs in code and awaits them. Each method creates a fixed-size window
 * centred on its owner and fills a StackPanel with a message, an optional text box and buttons. It
 * then awaits ShowDialog. Confirm and input dialogs report their answer through a
 * TaskCompletionSource that the buttons complete. Closing the window any other way completes it
 * with false or null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace GsaEditor.Helpers;

public static class Dialogs
{
    public static async Task<bool> ConfirmAsync(Window parent, string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 360,
            Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var tcs = new TaskCompletionSource<bool>();
        // This handler covers closing through the title bar, where TrySetResult(false) completes
        // the task. After a button click, which has already called SetResult before Close, it has
        // no effect.
        dialog.Closed += (_, _) => tcs.TrySetResult(false);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };

        var cancelBtn = new Button { Content = "取消", Width = 80 };
        // Buttons set the result before closing, so the Closed handler finds the task already
        // done. The OK button is added first, so it sits left of Cancel.
        cancelBtn.Click += (_, _) => { tcs.SetResult(false); dialog.Close(); };

        var okBtn = new Button { Content = "确定", Width = 80 };
        okBtn.Click += (_, _) => { tcs.SetResult(true); dialog.Close(); };

        buttons.Children.Add(okBtn);
        buttons.Children.Add(cancelBtn);

        panel.Children.Add(buttons);
        dialog.Content = panel;

        // ShowDialog returns once the window has closed, and by then a result has been set, so
        // awaiting tcs.Task finishes at once.
        await dialog.ShowDialog(parent);
        return await tcs.Task;
    }

    public static async Task ShowMessageAsync(Window parent, string title, string message)
    {
        var dialog = new Window
        {
            Title = title,
            Width = 360,
            Height = 150,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        var okBtn = new Button
        {
            Content = "确定",
            Width = 80,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Nothing is returned, so closing the window by any means simply completes the ShowDialog
        // task.
        okBtn.Click += (_, _) => dialog.Close();

        panel.Children.Add(okBtn);
        dialog.Content = panel;

        await dialog.ShowDialog(parent);
    }

    /// <summary>
    /// 简单的输入对话框，返回用户输入的值，取消返回 null。
    /// </summary>
    public static async Task<string?> InputAsync(Window parent, string title, string prompt, string defaultValue = "")
    {
        var dialog = new Window
        {
            Title = title,
            Width = 360,
            Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false
        };

        var tcs = new TaskCompletionSource<string?>();
        dialog.Closed += (_, _) => tcs.TrySetResult(null);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };

        panel.Children.Add(new TextBlock { Text = prompt });

        var textBox = new TextBox { Text = defaultValue, Width = 320 };
        panel.Children.Add(textBox);

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
        };

        var cancelBtn = new Button { Content = "取消", Width = 80 };
        cancelBtn.Click += (_, _) => { tcs.SetResult(null); dialog.Close(); };

        var okBtn = new Button { Content = "确定", Width = 80 };
        okBtn.Click += (_, _) =>
        {
            string? raw = textBox.Text;
            // Empty or null text is reported as null, the same as Cancel. Whitespace-only text is
            // returned as typed.
            tcs.SetResult(string.IsNullOrEmpty(raw) ? null : raw);
            dialog.Close();
        };

        buttons.Children.Add(okBtn);
        buttons.Children.Add(cancelBtn);

        panel.Children.Add(buttons);
        dialog.Content = panel;

        await dialog.ShowDialog(parent);
        return await tcs.Task;
    }
}
