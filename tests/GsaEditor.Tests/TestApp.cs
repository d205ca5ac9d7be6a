global using Xunit;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GsaEditor.Core.IO;
using GsaEditor.Core.Models;
using GsaEditor.ViewModels;
using GsaEditor.Views;

[assembly: AvaloniaTestApplication(typeof(GsaEditor.Tests.TestApp))]

namespace GsaEditor.Tests;

/// <summary>
/// Starts the app's own App (its themes and styles) on Avalonia's headless platform, and answers
/// the app's file and folder pickers with the paths a test queued in <see cref="Picks"/>.
/// </summary>
public static class TestApp
{
    public static readonly Queue<string> Picks = new();

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Writes a small archive of five entries, some compressed, into a new folder.</summary>
    public static string MakeArchive(params (string Alias, byte[] Data, bool Compress)[] extra)
    {
        var dir = Directory.CreateTempSubdirectory("gsa-tests-").FullName;
        var archive = new GsaArchive();
        foreach (var (alias, data, compress) in Sample.Concat(extra))
        {
            var entry = new GsaEntry { Alias = alias };
            entry.SetData(data, compress);
            archive.Entries.Add(entry);
        }
        var path = Path.Combine(dir, "sample.gsa");
        GsaWriter.Write(archive, path);
        return path;
    }

    public static readonly (string, byte[], bool)[] Sample =
    [
        ("scripts/main.nut", Encoding.UTF8.GetBytes("function main() {\n  print(\"hello\");\n}\n"), true),
        ("data/config.xml", Encoding.UTF8.GetBytes("<config>\n  <speed>10</speed>\n</config>\n"), false),
        ("data/readme.txt", Encoding.UTF8.GetBytes("Hello world\nsecond line\n"), true),
        ("images/icon.png", Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFUlEQVR4nGP4z8DwPwWIGVL+p6QAACYuBY0571XSAAAAAElFTkSuQmCC"), false),
        ("bin/blob.dat", [0, 1, 2, 0xFF, 0xFE, 65, 66, 67], true),
    ];

    /// <summary>Opens the app's main window as App does, and loads the archive through the code behind the Open picker.</summary>
    public static async Task<(MainWindow Window, MainWindowViewModel Vm)> OpenAsync(string path)
    {
        var vm = new MainWindowViewModel();
        var window = new MainWindow { DataContext = vm };
        // Headless windows have no file pickers: the window's storage provider (a private field
        // of Avalonia 12's TopLevel) is set to one that answers from Picks.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, PickerAnswer.Make<IStorageProvider>(null));
        window.Show();
        Dispatcher.UIThread.RunJobs();
        await LoadAsync(vm, path);
        return (window, vm);
    }

    public static Task LoadAsync(MainWindowViewModel vm, string path) => (Task)typeof(MainWindowViewModel)
        .GetMethod("LoadArchiveAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, [path])!;

    public static EntryTreeNodeViewModel Node(MainWindowViewModel vm, string fullPath)
    {
        var nodes = vm.TreeRoots;
        EntryTreeNodeViewModel? found = null;
        foreach (var part in fullPath.Split('/'))
        {
            found = nodes.First(n => n.Name == part);
            nodes = found.Children;
        }
        return found!;
    }

    public static GsaEntry Select(MainWindowViewModel vm, string alias)
    {
        vm.SelectedNode = Node(vm, alias);
        return vm.SelectedNode.Entry!;
    }

    /// <summary>Runs a job that opens one of the app's dialogs, answers it with the named button, and waits for the job.</summary>
    public static async Task<string> AnswerAsync(Window owner, Task job, string button, string? input = null)
    {
        Window? dialog = null;
        for (var i = 0; i < 100 && dialog == null; i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
            dialog = owner.OwnedWindows.LastOrDefault();
        }
        Assert.NotNull(dialog);
        var buttons = dialog.GetVisualDescendants().OfType<Button>().ToList();
        Assert.All(buttons, b => Assert.True(
            b.TranslatePoint(new Point(0, b.Bounds.Height), dialog)!.Value.Y <= dialog.ClientSize.Height, "button cut off"));
        var text = string.Join("\n", dialog.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        if (input != null) dialog.GetVisualDescendants().OfType<TextBox>().Single().Text = input;
        buttons.Single(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await job;
        return text;
    }
}

/// <summary>
/// The test's storage provider: each picker takes the next queued path; an empty queue is a
/// cancelled picker. Its files and folders carry only their path, which is all the app reads.
/// </summary>
public class PickerAnswer : DispatchProxy
{
    private Uri? _path;

    public static T Make<T>(string? path) where T : class
    {
        var proxy = Create<T, PickerAnswer>();
        ((PickerAnswer)(object)proxy)._path = path == null ? null : new Uri(path);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
            TestApp.Picks.TryDequeue(out var p) ? [Make<IStorageFile>(p)] : []),
        "SaveFilePickerAsync" => Task.FromResult(TestApp.Picks.TryDequeue(out var p) ? Make<IStorageFile>(p) : null),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(
            TestApp.Picks.TryDequeue(out var p) ? [Make<IStorageFolder>(p)] : []),
        "get_Path" => _path,
        _ => throw new NotSupportedException(method.Name),
    };
}
