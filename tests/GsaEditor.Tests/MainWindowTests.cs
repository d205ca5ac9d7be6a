/*
 * Drives the real main window and its view model on Avalonia's headless platform. Each test opens
 * a sample archive through TestApp.OpenAsync and changes state through commands, bound controls or
 * simulated keys and mouse clicks. It then checks the view model, the editor text or the files
 * written to disk. File pickers take their answers from the queued Picks paths, and AnswerAsync
 * clicks the named button in whatever dialog a command opens. WaitFor handles work started by key
 * presses, which the test can't await, by pumping the UI dispatcher until a condition holds.
 */
using System.IO.Compression;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using GsaEditor.Core.IO;
using GsaEditor.Core.Models;
using GsaEditor.Helpers;
using GsaEditor.ViewModels;
using GsaEditor.Views;
using static GsaEditor.Tests.TestApp;

namespace GsaEditor.Tests;

public class MainWindowTests
{
    private static string Text(GsaEntry entry) => Encoding.UTF8.GetString(entry.GetDecompressedData());

    private static string NewFolder() => Directory.CreateTempSubdirectory("gsa-out-").FullName;

    private static async Task WaitFor(Func<bool> done)
    {
        // This polls at most 200 times at 10 ms, about two seconds. Each pass runs the queued UI
        // jobs so that work posted to the dispatcher moves on, and the final assertion fails if
        // the condition never became true.
        for (var i = 0; i < 200 && !done(); i++)
        {
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.True(done());
    }

    [AvaloniaFact]
    public void Start_gives_the_desktop_lifetime_the_main_window_with_its_view_model()
    {
        // The lifetime is set by hand, and OnFrameworkInitializationCompleted is called directly,
        // to check that startup hands the lifetime a MainWindow.
        var app = new App { ApplicationLifetime = new ClassicDesktopStyleApplicationLifetime() };

        app.OnFrameworkInitializationCompleted();

        var window = Assert.IsType<MainWindow>(((IClassicDesktopStyleApplicationLifetime)app.ApplicationLifetime).MainWindow);
        Assert.IsType<MainWindowViewModel>(window.DataContext);
    }

    [AvaloniaFact]
    public async Task Open_archive_shows_folder_tree_status_and_title()
    {
        var path = MakeArchive();

        var (_, vm) = await OpenAsync(path);

        // Roots come in the order their folders first appear in the sample ("scripts" before
        // "data"), so the tree is not sorted alphabetically.
        Assert.Equal(["scripts", "data", "images", "bin"], vm.TreeRoots.Select(n => n.Name));
        Assert.True(vm.TreeRoots.All(n => n.IsFolder));
        Assert.Equal(["config.xml", "readme.txt"], Node(vm, "data").Children.Select(n => n.Name));
        Assert.Equal("data/readme.txt", Node(vm, "data/readme.txt").Entry!.Alias);
        Assert.Equal((path, "5 entries", "GsaEditor - sample.gsa"), (vm.StatusArchivePath, vm.StatusEntryCount, vm.Title));
        var entries = GsaReader.Read(path).Entries;
        // The expected sizes are summed from the archive as read back from disk, so they match
        // what the status bar computed when loading.
        Assert.Equal($"Total: {entries.Sum(e => e.OriginalLength)} B / Compressed: {entries.Sum(e => e.CompressedLength)} B", vm.StatusSizeInfo);
        Assert.True(vm.HasArchive);
    }

    [AvaloniaFact]
    public async Task Opening_a_file_that_is_no_archive_reports_the_error_and_keeps_nothing()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        var bad = Path.Combine(NewFolder(), "bad.gsa");
        File.WriteAllText(bad, "not an archive");
        // The archive is not dirty, so closing asks nothing and can be awaited directly; the
        // failed load then starts from an empty state.
        await vm.CloseArchiveCommand.ExecuteAsync(null);

        // The load only finishes after its error dialog is dismissed, which is why it runs through
        // AnswerAsync.
        var message = await AnswerAsync(window, LoadAsync(vm, bad), "OK");

        Assert.Contains("Failed to open archive", message);
        Assert.False(vm.HasArchive);
        Assert.False(vm.IsLoading);
    }

    [AvaloniaFact]
    public async Task Preview_shows_text_in_the_editor_images_as_bitmaps_and_other_files_as_hex()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        var tree = window.FindControl<TreeView>("ArchiveTree")!;

        tree.SelectedItem = Node(vm, "data/config.xml");
        Assert.True(vm.IsTextPreview);
        Assert.Equal("<config>\n  <speed>10</speed>\n</config>\n", window.GetEditorText());

        tree.SelectedItem = Node(vm, "images/icon.png");
        Assert.True(vm.IsImagePreview);
        Assert.Equal(2, vm.PreviewImage!.PixelSize.Width);
        // Switching to an image clears the editor, so no text from the previous entry is left
        // behind.
        Assert.Equal("", window.GetEditorText());

        tree.SelectedItem = Node(vm, "bin/blob.dat");
        Assert.True(vm.IsHexPreview);
        // Each dump line has an 8-digit hex offset and two spaces, then the bytes; the ASCII
        // column shows 0, 1, 2, FF and FE as dots and 65, 66, 67 as "ABC".
        Assert.StartsWith("00000000  00 01 02 FF FE 41 42 43 ", vm.HexDumpText);
        Assert.EndsWith("  .....ABC" + Environment.NewLine, vm.HexDumpText);
    }

    [AvaloniaFact]
    public async Task Preview_falls_back_to_a_notice_or_a_short_hex_dump()
    {
        // The three extras exercise the fallbacks: bytes that aren't a readable image, an
        // extension the preview doesn't handle, and a file longer than the dump limit.
        var (_, vm) = await OpenAsync(MakeArchive(
            ("images/broken.png", [1, 2, 3], false),
            ("images/sky.tga", [0, 0, 2], false),
            ("bin/big.bin", new byte[600], true)));

        Select(vm, "images/broken.png");
        Assert.Equal((true, "Preview not available for this image."), (vm.IsHexPreview, vm.HexDumpText));
        Select(vm, "images/sky.tga");
        Assert.Equal((true, "Preview not available for .TGA files."), (vm.IsHexPreview, vm.HexDumpText));
        Select(vm, "bin/big.bin");
        var lines = vm.HexDumpText!.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        // The 600 bytes at 16 per line give 32 full lines covering offsets 0 to 511, the last
        // starting at 0x1F0 (496). A trailer line then reports 600 - 512 = 88 bytes left, for 33
        // lines in all.
        Assert.Equal((33, "000001F0  00"), (lines.Length, lines[31][..12]));
        Assert.Equal("... (88 more bytes)", lines[^1]);
    }

    [AvaloniaFact]
    public async Task Inline_alias_and_compression_change_the_entry_and_mark_the_archive_dirty()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        var entry = Select(vm, "data/config.xml");
        var text = Text(entry);
        var controls = window.GetVisualDescendants().ToList();
        var compressed = controls.OfType<CheckBox>().Single(c => (string?)c.Content == "Compressed");
        // The layout is updated before each click so the checkbox's position is current; pressing
        // at (5, 5) inside it goes through real pointer input and the binding, not the view model.
        void Click()
        {
            window.UpdateLayout();
            var at = compressed.TranslatePoint(new Point(5, 5), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
        }

        // Setting the bound TextBox writes through to the entry at once, which also marks the
        // archive dirty and adds " *" to the title.
        controls.OfType<TextBox>().Single(t => t.PlaceholderText == "File path in archive").Text = "data/settings.xml";
        Assert.Equal("data/settings.xml", entry.Alias);
        Assert.True(vm.IsDirty);
        Assert.Equal("GsaEditor - sample.gsa *", vm.Title);

        Click();
        Assert.True(entry.IsCompressed);
        // After compressing, the raw data starts with the first byte of a zlib header.
        Assert.Equal(0x78, entry.RawData[0]);
        Assert.Equal(text, Text(entry));
        Assert.Equal(entry.CompressedLength, vm.SelectedEntry!.CompressedSize);

        Click();
        // Once uncompressed, CompressedLength is just the raw data length.
        Assert.Equal((false, (uint)entry.RawData.Length), (entry.IsCompressed, entry.CompressedLength));
        Assert.Equal(text, Text(entry));
    }

    [AvaloniaFact]
    public async Task Edit_saves_the_editor_text_into_the_entry_and_cancel_puts_the_entry_text_back()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        var entry = Select(vm, "data/readme.txt");
        var editor = window.FindControl<TextEditor>("TextEditor")!;

        vm.StartEditCommand.Execute(null);
        Assert.True(vm.IsEditingText);
        editor.Text = "typed, then cancelled";
        // Cancel copies the entry's text back into the editor and leaves IsDirty unset.
        vm.CancelEditCommand.Execute(null);
        Assert.Equal("Hello world\nsecond line\n", editor.Text);
        Assert.False(vm.IsDirty);

        vm.StartEditCommand.Execute(null);
        editor.Text = "changed";
        vm.SaveEditCommand.Execute(null);
        Assert.Equal(("changed", true), (Text(entry), entry.IsCompressed));
        // OriginalSize 7 is the length of "changed", and the saved text stays compressed.
        Assert.Equal((false, true, 7u), (vm.IsEditingText, vm.IsDirty, vm.SelectedEntry!.OriginalSize));
    }

    [AvaloniaFact]
    public async Task A_binary_entry_opens_as_text_only_after_the_warning_is_accepted()
    {
        var (window, vm) = await OpenAsync(MakeArchive(("bin/ascii.dat", "plain"u8.ToArray(), false)));

        Select(vm, "bin/blob.dat");
        // blob.dat holds 0xFF and 0xFE, which aren't valid UTF-8, so a warning appears; answering
        // No keeps the hex view.
        var warning = await AnswerAsync(window, vm.OpenAsTextCommand.ExecuteAsync(null), "No");
        Assert.Contains("not valid UTF-8", warning);
        Assert.True(vm.IsHexPreview);

        await AnswerAsync(window, vm.OpenAsTextCommand.ExecuteAsync(null), "Yes");
        Assert.True(vm.IsTextPreview);
        Assert.EndsWith("ABC", vm.PreviewText);

        Select(vm, "bin/ascii.dat");
        // "plain" is valid UTF-8, so no warning opens and the command can be awaited directly.
        await vm.OpenAsTextCommand.ExecuteAsync(null);
        Assert.Equal((true, "plain"), (vm.IsTextPreview, window.GetEditorText()));
    }

    [AvaloniaFact]
    public async Task Save_writes_the_archive_and_its_index_and_save_as_moves_to_the_new_file()
    {
        var path = MakeArchive();
        var (_, vm) = await OpenAsync(path);
        Select(vm, "data/config.xml");
        vm.SelectedEntry!.Alias = "data/settings.xml";

        await vm.SaveCommand.ExecuteAsync(null);

        Assert.False(vm.IsDirty);
        Assert.Contains("data/settings.xml", GsaReader.Read(path).Entries.Select(e => e.Alias));
        // The index is written next to the archive with an .idx extension, one row for each of the
        // five entries.
        Assert.Equal(5, GsaIndexReader.Read(Path.ChangeExtension(path, ".idx")).Count);

        var copy = Path.Combine(NewFolder(), "copy.gsa");
        Picks.Enqueue(copy);
        // The archive is marked dirty again so the test can see that Save As clears the flag.
        vm.IsDirty = true;
        await vm.SaveAsCommand.ExecuteAsync(null);

        Assert.Equal((copy, false, "GsaEditor - copy.gsa"), (vm.ArchivePath, vm.IsDirty, vm.Title));
        Assert.Equal(GsaReader.Read(path).Entries.Select(e => e.Alias), GsaReader.Read(copy).Entries.Select(e => e.Alias));
        // Row 1 is the entry renamed before the first save, so the index was rewritten for the
        // copy.
        Assert.Equal("data/settings.xml", GsaIndexReader.Read(Path.ChangeExtension(copy, ".idx"))[1].Id);
    }

    [AvaloniaFact]
    public async Task File_menu_keys_open_save_and_save_as()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        var other = MakeArchive(("extra.txt", [65], false));

        Picks.Enqueue(other);
        vm.IsDirty = true;
        window.KeyPressQwerty(PhysicalKey.O, RawInputModifiers.Control);
        // The key press starts the command without returning a task, so a completed task is passed
        // and only the unsaved-changes prompt is answered.
        await AnswerAsync(window, Task.CompletedTask, "No");
        await WaitFor(() => !vm.OpenArchiveCommand.IsRunning);
        Assert.NotEqual(other, vm.ArchivePath);
        vm.IsDirty = false;
        // Declining left the queued path unused; with the archive clean, the second Ctrl+O opens
        // no prompt and the picker takes that path.
        window.KeyPressQwerty(PhysicalKey.O, RawInputModifiers.Control);
        await WaitFor(() => vm.ArchivePath == other);
        // Six entries are the five sample entries plus extra.txt.
        Assert.Equal("6 entries", vm.StatusEntryCount);

        Select(vm, "extra.txt");
        vm.SelectedEntry!.Alias = "renamed.txt";
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await WaitFor(() => !vm.IsDirty);
        Assert.Equal("renamed.txt", GsaReader.Read(other).Entries[^1].Alias);

        var copy = Path.Combine(NewFolder(), "copy.gsa");
        Picks.Enqueue(copy);
        // Ctrl+Shift+S is Save As; its picker takes the queued copy path and also writes the .idx
        // beside it.
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        await WaitFor(() => vm.ArchivePath == copy);
        Assert.True(File.Exists(Path.ChangeExtension(copy, ".idx")));
    }

    [AvaloniaFact]
    public async Task Close_and_exit_ask_before_dropping_unsaved_changes()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        vm.IsDirty = true;

        await AnswerAsync(window, vm.CloseArchiveCommand.ExecuteAsync(null), "No");
        Assert.True(vm.HasArchive);

        var question = await AnswerAsync(window, vm.CloseArchiveCommand.ExecuteAsync(null), "Yes");
        Assert.Contains("Close without saving?", question);
        // After closing, the tree, title and status bar return to their empty-state values.
        Assert.Equal((false, 0, "GsaEditor", "No archive loaded"), (vm.HasArchive, vm.TreeRoots.Count, vm.Title, vm.StatusArchivePath));

        var closed = false;
        window.Closed += (_, _) => closed = true;
        vm.IsDirty = true;
        vm.ExitCommand.Execute(null);
        await AnswerAsync(window, Task.CompletedTask, "No");
        // A short wait with the dispatcher pumped gives a wrongly allowed close time to happen
        // before it is ruled out.
        await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();
        Assert.False(closed);
        vm.ExitCommand.Execute(null);
        await AnswerAsync(window, Task.CompletedTask, "Yes");
        await WaitFor(() => closed);
    }

    [AvaloniaFact]
    public async Task Add_files_puts_them_into_the_selected_folder_compressed()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        var folder = NewFolder();
        var notes = Path.Combine(folder, "notes.txt");
        var top = Path.Combine(folder, "top.bin");
        File.WriteAllText(notes, "new notes");
        File.WriteAllBytes(top, [9, 9]);

        // With a folder selected, the added file lands inside it.
        vm.SelectedNode = Node(vm, "data");
        Picks.Enqueue(notes);
        await vm.AddFilesCommand.ExecuteAsync(null);
        // With a file selected, "top.bin" is added at the top level rather than next to that file.
        Select(vm, "scripts/main.nut");
        Picks.Enqueue(top);
        await vm.AddFilesCommand.ExecuteAsync(null);

        var added = Node(vm, "data/notes.txt").Entry!;
        Assert.Equal(("new notes", true), (Text(added), added.IsCompressed));
        Assert.Equal([9, 9], Node(vm, "top.bin").Entry!.GetDecompressedData());
        // Seven entries are the five sample entries plus the two added files.
        Assert.Equal(("7 entries", true), (vm.StatusEntryCount, vm.IsDirty));

        Picks.Enqueue(Path.Combine(folder, "gone.txt"));
        // A path to a file that doesn't exist makes adding fail, and the count stays at 7.
        var error = await AnswerAsync(window, vm.AddFilesCommand.ExecuteAsync(null), "OK");
        Assert.Contains("Failed to add files", error);
        Assert.Equal("7 entries", vm.StatusEntryCount);
    }

    [AvaloniaFact]
    public async Task Extract_writes_all_entries_one_entry_or_one_folder_decompressed()
    {
        var (window, vm) = await OpenAsync(MakeArchive());

        var all = NewFolder();
        Picks.Enqueue(all);
        var report = await AnswerAsync(window, vm.ExtractAllCommand.ExecuteAsync(null), "OK");
        Assert.Contains("extracted 5 files", report);
        Assert.Equal("Hello world\nsecond line\n", File.ReadAllText(Path.Combine(all, "data", "readme.txt")));
        // 8 bytes is the decompressed size of the sample blob.
        Assert.Equal(8, new FileInfo(Path.Combine(all, "bin", "blob.dat")).Length);

        Select(vm, "scripts/main.nut");
        var one = Path.Combine(NewFolder(), "main.nut");
        Picks.Enqueue(one);
        await vm.ExtractEntryCommand.ExecuteAsync(null);
        Assert.StartsWith("function main()", File.ReadAllText(one));

        vm.SelectedNode = Node(vm, "data");
        var folder = NewFolder();
        Picks.Enqueue(folder);
        await AnswerAsync(window, vm.ExtractFolderCommand.ExecuteAsync(null), "OK");
        // Folder extraction writes the folder's files directly into the chosen folder, without a
        // "data" level.
        Assert.Equal(["config.xml", "readme.txt"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Order());
        Assert.Equal("Hello world\nsecond line\n", File.ReadAllText(Path.Combine(folder, "readme.txt")));
    }

    [AvaloniaFact]
    public async Task Extract_all_and_extract_folder_write_nothing_outside_the_chosen_folder()
    {
        var (window, vm) = await OpenAsync(MakeArchive(("data/../../escaped.txt", "out"u8.ToArray(), false)));
        var outer = NewFolder();
        // inner is two levels below outer, so "data/../../escaped.txt" resolved from inner would
        // land at outer/a/escaped.txt. That is still under outer, where the final check looks.
        var inner = Directory.CreateDirectory(Path.Combine(outer, "a", "inner")).FullName;

        Picks.Enqueue(inner);
        var report = await AnswerAsync(window, vm.ExtractAllCommand.ExecuteAsync(null), "OK");
        Assert.Contains("outside the extraction folder", report);
        vm.SelectedNode = Node(vm, "data");
        Picks.Enqueue(inner);
        report = await AnswerAsync(window, vm.ExtractFolderCommand.ExecuteAsync(null), "OK");
        Assert.Contains("outside the extraction folder", report);

        // Every file found anywhere under outer must lie under inner.
        Assert.All(Directory.GetFiles(outer, "*", SearchOption.AllDirectories), f => Assert.StartsWith(inner, f));
    }

    [AvaloniaFact]
    public async Task Dialogs_without_an_owner_show_on_their_own_and_return_the_answer()
    {
        var opened = new List<Window>();
        // A class handler records every window that opens, since dialogs without an owner can't be
        // found through OwnedWindows; using removes it afterwards.
        using var handler = Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => opened.Add(w));
        void Click(string button)
        {
            // Running jobs first lets the newest dialog finish opening before its button is
            // clicked.
            Dispatcher.UIThread.RunJobs();
            opened[^1].GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == button)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        var confirm = Dialogs.ConfirmAsync(null, "Confirm", "Go on?");
        Click("Yes");
        Assert.True(await confirm);
        var message = Dialogs.ShowMessageAsync(null, "Note", "Done.");
        Click("OK");
        await message;
        var input = Dialogs.InputAsync(null, "Name", "New name:", "typed");
        Click("OK");
        Assert.Equal("typed", await input);
        // Each of the three calls opened exactly one window.
        Assert.Equal(3, opened.Count);
    }

    [AvaloniaFact]
    public async Task Replace_delete_and_rename_change_the_selected_entry()
    {
        var (window, vm) = await OpenAsync(MakeArchive());
        var file = Path.Combine(NewFolder(), "new.txt");
        File.WriteAllText(file, "replacement");

        var readme = Select(vm, "data/readme.txt");
        Picks.Enqueue(file);
        await vm.ReplaceEntryCommand.ExecuteAsync(null);
        Assert.Equal(("replacement", true, "replacement"), (Text(readme), readme.IsCompressed, vm.PreviewText));
        // 11 is the length of "replacement".
        Assert.Equal(11u, vm.SelectedEntry!.OriginalSize);
        Picks.Enqueue(file + ".gone");
        var error = await AnswerAsync(window, vm.ReplaceEntryCommand.ExecuteAsync(null), "OK");
        Assert.Contains("Failed to replace entry", error);
        Assert.Equal("replacement", Text(readme));

        Select(vm, "data/config.xml");
        // Clearing the flag first shows that deleting sets it again.
        vm.IsDirty = false;
        vm.DeleteEntryCommand.Execute(null);
        Assert.Equal(["readme.txt"], Node(vm, "data").Children.Select(n => n.Name));
        Assert.Equal(("4 entries", false, true), (vm.StatusEntryCount, vm.HasSelectedEntry, vm.IsDirty));

        var main = Select(vm, "scripts/main.nut");
        // Cancel discards the typed name, so the alias stays as it was.
        await AnswerAsync(window, vm.RenameEntryCommand.ExecuteAsync(null), "Cancel", "scripts/ignored.nut");
        Assert.Equal("scripts/main.nut", main.Alias);
        Select(vm, "scripts/main.nut");
        vm.IsDirty = false;
        await AnswerAsync(window, vm.RenameEntryCommand.ExecuteAsync(null), "OK", "boot/start.nut");
        Assert.Equal(("boot/start.nut", true), (main.Alias, vm.IsDirty));
        // The same entry object moves to the new folder, and the emptied "scripts" folder
        // disappears from the tree.
        Assert.Same(main, Node(vm, "boot/start.nut").Entry);
        Assert.DoesNotContain(vm.TreeRoots, n => n.Name == "scripts");
    }

    [AvaloniaFact]
    public async Task Repack_recompresses_every_compressed_entry()
    {
        var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("repeat ", 200)));
        var stored = new MemoryStream();
        // The data is stored in a zlib stream with no compression, so the entry is flagged
        // compressed yet barely smaller than its text.
        using (var z = new ZLibStream(stored, CompressionLevel.NoCompression, leaveOpen: true)) z.Write(data);
        var archive = new GsaArchive();
        archive.Entries.Add(new GsaEntry
        {
            Alias = "loose.txt", IsCompressed = true, OriginalLength = (uint)data.Length,
            RawData = stored.ToArray(), CompressedLength = (uint)stored.Length,
        });
        var path = Path.Combine(NewFolder(), "loose.gsa");
        GsaWriter.Write(archive, path);
        var (_, vm) = await OpenAsync(path);
        var entry = Select(vm, "loose.txt");

        await vm.RepackCommand.ExecuteAsync(null);

        // Real recompression of the repeated text must shrink it below a tenth of its length.
        Assert.True(entry.CompressedLength < data.Length / 10);
        Assert.Equal(data, entry.GetDecompressedData());
        Assert.Equal((true, entry.CompressedLength), (vm.IsDirty, vm.SelectedEntry!.CompressedSize));
    }

    [AvaloniaFact]
    public async Task Search_finds_names_as_typed_and_contents_by_regex_and_selects_a_result()
    {
        var (window, vm) = await OpenAsync(MakeArchive());

        vm.SearchQuery = "DATA/";
        // Name search matches "DATA/" against lower-case aliases, so it ignores case.
        Assert.Equal(["data/config.xml", "data/readme.txt"], vm.SearchResults.Select(r => r.Alias));
        Assert.Equal(("2 file(s)", false), (vm.SearchStatus, vm.SearchResults[0].HasDetail));

        vm.SearchInContents = true;
        vm.SearchQuery = "h.llo";
        // In contents mode, changing the query clears the results, and searching waits for the
        // command.
        Assert.Empty(vm.SearchResults);
        await vm.SearchCommand.ExecuteAsync(null);
        var hit = Assert.Single(vm.SearchResults);
        // "h.llo" hits "hello" in main.nut but not "Hello" in readme.txt, so contents are matched
        // with case.
        Assert.Equal(("scripts/main.nut", "line 2: print(\"hello\");", "1 match(es)"), (hit.Alias, hit.Detail, vm.SearchStatus));

        vm.SelectedSearchResult = hit;
        // Picking a result selects its tree node, expands its folder and shows its text in the
        // editor.
        Assert.Equal("scripts/main.nut", vm.SelectedNode!.Entry!.Alias);
        Assert.True(Node(vm, "scripts").IsExpanded);
        Assert.Equal("function main() {\n  print(\"hello\");\n}\n", window.GetEditorText());

        vm.SearchQuery = "(";
        // A lone "(" is not a valid regular expression, so an error dialog appears instead of
        // results.
        var error = await AnswerAsync(window, vm.SearchCommand.ExecuteAsync(null), "OK");
        Assert.Contains("Invalid regular expression", error);
    }

    [AvaloniaFact]
    public async Task About_shows_the_version_in_a_dialog_whose_button_is_inside_it()
    {
        var (window, vm) = await OpenAsync(MakeArchive());

        // AnswerAsync also fails the test if any dialog button reaches below the dialog's client
        // area.
        var about = await AnswerAsync(window, vm.ShowAboutCommand.ExecuteAsync(null), "OK");

        Assert.Contains("GsaEditor v", about);
        Assert.Contains("Built with Avalonia UI v12.", about);
    }
}
