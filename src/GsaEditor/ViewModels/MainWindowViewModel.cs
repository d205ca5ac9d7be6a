/*
 * Loads a GSA archive on a worker thread, shows its entries as a folder tree built from their
 * slash-separated aliases, and previews the selected entry as text, image or hex dump according to
 * its alias extension. Commands that change entries (add, replace, delete, rename, edit, repack)
 * mutate the archive's Entries list in place, set IsDirty, rebuild the tree when paths can change,
 * and call NotifyStatusChanged so the status bar totals refresh. Saving writes the archive and
 * then an .idx file beside it. SetWindow has to be called first, because the commands that open
 * pickers return early while no window is set. Search either matches aliases case-insensitively as
 * the query changes, or scans decoded entry contents with a regex when the Search command runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GsaEditor.Core.IO;
using GsaEditor.Core.Models;
using GsaEditor.Helpers;
using GsaEditor.Views;

namespace GsaEditor.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Aliases with one of these extensions are decoded as UTF-8 into the text preview; the set
    /// ignores case, so ".TXT" matches as well.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".nml", ".xml", ".json", ".csv", ".ini", ".cfg", ".log", ".nut"
    };

    /// <summary>
    /// Extensions decoded with Avalonia's Bitmap; if decoding fails, a message is shown in the hex
    /// view instead of the image.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp"
    };

    // Known but not rendered by the built-in Bitmap decoder; a notice is shown in the hex view instead
    private static readonly HashSet<string> UnsupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".tga", ".dds"
    };

    /// <summary>
    /// Serves as the open filter and as the only save choice; the open dialog also lists
    /// AllFilesType so files without a .gsa extension can be picked.
    /// </summary>
    private static readonly FilePickerFileType GsaFileType = new("GSA Archives")
    {
        Patterns = ["*.gsa"]
    };

    private static readonly FilePickerFileType AllFilesType = new("All Files")
    {
        Patterns = ["*"]
    };

    /// <summary>
    /// Assigned by SetWindow; supplies the StorageProvider and the owner for dialogs, and SaveEdit
    /// casts it to MainWindow to read the editor text.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// Null while no archive is open. Commands edit its Entries list directly, and BuildTree
    /// rebuilds the tree from it each time instead of patching nodes.
    /// </summary>
    private GsaArchive? _archive;

    /// <summary>
    /// Setting this also raises HasArchive, which reads _archive, so _archive has to be assigned
    /// before ArchivePath for the notification to carry the new value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    [NotifyPropertyChangedFor(nameof(StatusArchivePath))]
    [NotifyPropertyChangedFor(nameof(HasArchive))]
    private string? _archivePath;

    /// <summary>
    /// Drives the " *" suffix in Title.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title))]
    private bool _isDirty;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Changes are handled in OnSelectedNodeChanged, which creates the entry view model and
    /// refreshes the preview.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedFile))]
    [NotifyPropertyChangedFor(nameof(HasSelectedFolder))]
    [NotifyPropertyChangedFor(nameof(HasSelectedEntry))]
    private EntryTreeNodeViewModel? _selectedNode;

    /// <summary>
    /// A new EntryViewModel is assigned whenever the entry's data or alias changes, so its details
    /// refresh; each one gets an OnModified callback that marks the archive dirty.
    /// </summary>
    [ObservableProperty]
    private EntryViewModel? _selectedEntry;

    /// <summary>
    /// The four preview flags below are derived from this value; a failed image decode uses HexDump
    /// mode to show its message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTextPreview))]
    [NotifyPropertyChangedFor(nameof(IsImagePreview))]
    [NotifyPropertyChangedFor(nameof(IsHexPreview))]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private PreviewMode _previewMode = PreviewMode.None;

    [ObservableProperty]
    private string? _previewText;

    [ObservableProperty]
    private Bitmap? _previewImage;

    [ObservableProperty]
    private string? _hexDumpText;

    /// <summary>
    /// Set back to false on a selection change, SaveEdit and CancelEdit.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingText;

    [ObservableProperty]
    private string? _searchQuery;

    /// <summary>
    /// False runs the alias search on every query change; true waits for the Search command to run
    /// a regex over the contents.
    /// </summary>
    [ObservableProperty]
    private bool _searchInContents;

    [ObservableProperty]
    private string? _searchStatus;

    [ObservableProperty]
    private SearchResultViewModel? _selectedSearchResult;

    public ObservableCollection<EntryTreeNodeViewModel> TreeRoots { get; } = [];
    public ObservableCollection<SearchResultViewModel> SearchResults { get; } = [];
    /// <summary>
    /// The collection does not raise a change for this computed flag, so each method that changes
    /// SearchResults raises it explicitly.
    /// </summary>
    public bool HasSearchResults => SearchResults.Count > 0;

    /// <summary>
    /// For example, ArchivePath "/data/game.gsa" with IsDirty true gives "GsaEditor - game.gsa *".
    /// </summary>
    public string Title => ArchivePath != null
        ? $"GsaEditor - {Path.GetFileName(ArchivePath)}{(IsDirty ? " *" : "")}"
        : "GsaEditor";

    /// <summary>
    /// Reads _archive, which has no change notification of its own, so NotifyStatusChanged raises
    /// this property by hand.
    /// </summary>
    public bool HasArchive => _archive != null;
    public bool HasSelectedEntry => SelectedNode?.Entry != null;
    public bool HasSelectedFile => SelectedNode is { IsFolder: false };
    public bool HasSelectedFolder => SelectedNode is { IsFolder: true };
    public bool IsTextPreview => PreviewMode == PreviewMode.Text;
    public bool IsImagePreview => PreviewMode == PreviewMode.Image;
    public bool IsHexPreview => PreviewMode == PreviewMode.HexDump;
    public bool HasPreview => PreviewMode != PreviewMode.None;

    public string StatusArchivePath => ArchivePath ?? "No archive loaded";
    public string StatusEntryCount => _archive != null ? $"{_archive.Entries.Count} entries" : "";
    /// <summary>
    /// Both sums are recomputed over all entries on each read. For example, originals of 2,048 and
    /// 1,024 bytes total 3,072, shown as "3.0 KB".
    /// </summary>
    public string StatusSizeInfo
    {
        get
        {
            if (_archive == null) return "";
            long totalOriginal = _archive.Entries.Sum(e => e.OriginalLength);
            long totalCompressed = _archive.Entries.Sum(e => e.CompressedLength);
            return $"Total: {FormatSize(totalOriginal)} / Compressed: {FormatSize(totalCompressed)}";
        }
    }

    public void SetWindow(Window window)
    {
        _window = window;
    }

    /// <summary>
    /// Chooses the preview by the lowercased alias extension; an alias with no extension gives ""
    /// and falls through to the hex dump. Each branch clears the other outputs and disposes the
    /// previous bitmap before dropping it.
    /// </summary>
    private void UpdatePreview(GsaEntry entry)
    {
        var ext = Path.GetExtension(entry.Alias).ToLowerInvariant();

        if (TextExtensions.Contains(ext))
        {
            PreviewMode = PreviewMode.Text;
            var data = entry.GetDecompressedData();
            PreviewText = Encoding.UTF8.GetString(data);
            PreviewImage?.Dispose();
            PreviewImage = null;
            HexDumpText = null;
        }
        else if (ImageExtensions.Contains(ext))
        {
            try
            {
                var data = entry.GetDecompressedData();
                // The stream is disposed at the end of the try block, after the Bitmap constructor
                // has read from it.
                using var ms = new MemoryStream(data);
                // The old bitmap is disposed before the new one is built, so if the constructor
                // throws, the catch sets the property to null rather than leaving a disposed image
                // in place.
                PreviewImage?.Dispose();
                PreviewImage = new Bitmap(ms);
                PreviewMode = PreviewMode.Image;
            }
            catch
            {
                // Any failure here, including decompression, becomes a notice in the hex view
                // instead of an error dialog.
                PreviewImage = null;
                PreviewMode = PreviewMode.HexDump;
                HexDumpText = "Preview not available for this image.";
            }
            PreviewText = null;
        }
        else if (UnsupportedImageExtensions.Contains(ext))
        {
            // Known image format but not decoded by the built-in Bitmap codec
            PreviewMode = PreviewMode.HexDump;
            HexDumpText = $"Preview not available for {ext.ToUpperInvariant()} files.";
            PreviewText = null;
            PreviewImage?.Dispose();
            PreviewImage = null;
        }
        else
        {
            PreviewMode = PreviewMode.HexDump;
            var data = entry.GetDecompressedData();
            HexDumpText = HexDumper.Dump(data, 512);
            PreviewText = null;
            PreviewImage?.Dispose();
            PreviewImage = null;
        }
    }

    /// <summary>
    /// Switching to None hides every preview pane through HasPreview; the bitmap is disposed before
    /// it is released.
    /// </summary>
    private void ClearPreview()
    {
        PreviewMode = PreviewMode.None;
        PreviewText = null;
        PreviewImage?.Dispose();
        PreviewImage = null;
        HexDumpText = null;
    }

    /// <summary>
    /// Asks before discarding unsaved changes; cancelling the confirmation or the picker leaves the
    /// current archive loaded. Only the first picked file's local path is used.
    /// </summary>
    [RelayCommand]
    private async Task OpenArchive()
    {
        if (_window == null) return;

        if (IsDirty)
        {
            var confirmed = await Dialogs.ConfirmAsync(_window,
                "Unsaved Changes",
                "You have unsaved changes. Open a new archive without saving?");
            if (!confirmed) return;
        }

        var provider = _window.StorageProvider;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open GSA Archive",
            FileTypeFilter = [GsaFileType, AllFilesType],
            AllowMultiple = false
        });

        if (files.Count == 0) return;
        var path = files[0].Path.LocalPath;
        await LoadArchiveAsync(path);
    }

    /// <summary>
    /// Selection and preview are cleared before reading, so after a failed read the previous
    /// archive stays loaded with nothing selected. Only GsaReader.Read runs on the thread pool; the
    /// state updates after the await run on the calling context.
    /// </summary>
    private async Task LoadArchiveAsync(string path)
    {
        IsLoading = true;
        ClearPreview();
        SelectedEntry = null;
        SelectedNode = null;

        try
        {
            var archive = await Task.Run(() => GsaReader.Read(path));

            // _archive is assigned before ArchivePath so that the HasArchive notification raised
            // by the ArchivePath setter reads the new archive.
            _archive = archive;
            ArchivePath = path;
            IsDirty = false;
            SearchQuery = null;
            ClearSearchResults();
            BuildTree();
            NotifyStatusChanged();
        }
        catch (Exception ex)
        {
            if (_window != null)
                await Dialogs.ShowMessageAsync(_window, "Error", $"Failed to open archive:\n{ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Without a path it hands off to SaveAs. The archive is written first and then the index,
    /// named with ChangeExtension, so "/data/game.gsa" gets "/data/game.idx". IsDirty is cleared
    /// only after both writes succeed.
    /// </summary>
    [RelayCommand]
    private async Task Save()
    {
        if (_archive == null || _window == null) return;

        if (string.IsNullOrEmpty(ArchivePath))
        {
            await SaveAs();
            return;
        }

        try
        {
            await Task.Run(() => GsaWriter.Write(_archive, ArchivePath!));
            var idxPath = Path.ChangeExtension(ArchivePath, ".idx");
            await Task.Run(() => GsaIndexWriter.Write(_archive, idxPath));
            IsDirty = false;
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", $"Failed to save archive:\n{ex.Message}");
        }
    }

    /// <summary>
    /// A cancelled picker returns null. ArchivePath, and with it Title, changes only after both the
    /// archive and its .idx have been written.
    /// </summary>
    [RelayCommand]
    private async Task SaveAs()
    {
        if (_archive == null || _window == null) return;

        var provider = _window.StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save GSA Archive As",
            FileTypeChoices = [GsaFileType],
            DefaultExtension = "gsa",
            SuggestedFileName = ArchivePath != null ? Path.GetFileName(ArchivePath) : "archive.gsa"
        });

        if (file == null) return;
        var path = file.Path.LocalPath;

        try
        {
            await Task.Run(() => GsaWriter.Write(_archive, path));
            var idxPath = Path.ChangeExtension(path, ".idx");
            await Task.Run(() => GsaIndexWriter.Write(_archive, idxPath));
            ArchivePath = path;
            IsDirty = false;
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", $"Failed to save archive:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Setting SelectedNode to null also runs OnSelectedNodeChanged, which clears SelectedEntry and
    /// the preview; ClearPreview is then called again here.
    /// </summary>
    [RelayCommand]
    private async Task CloseArchive()
    {
        if (_window == null) return;

        if (IsDirty)
        {
            var confirmed = await Dialogs.ConfirmAsync(_window,
                "Unsaved Changes",
                "You have unsaved changes. Close without saving?");
            if (!confirmed) return;
        }

        _archive = null;
        ArchivePath = null;
        IsDirty = false;
        TreeRoots.Clear();
        SelectedEntry = null;
        SelectedNode = null;
        SearchQuery = null;
        ClearSearchResults();
        ClearPreview();
        NotifyStatusChanged();
    }

    [RelayCommand]
    private void Exit()
    {
        _window?.Close();
    }

    /// <summary>
    /// Each alias is the selected folder's FullPath plus the file name, or just the file name when
    /// no folder is selected. For example, folder "data/tex" and file "a.png" give
    /// "data/tex/a.png". All added files are stored compressed.
    /// </summary>
    [RelayCommand]
    private async Task AddFiles()
    {
        if (_archive == null || _window == null) return;

        var provider = _window.StorageProvider;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add Files to Archive",
            AllowMultiple = true,
            FileTypeFilter = [AllFilesType]
        });

        if (files.Count == 0) return;

        // Determine prefix from selected folder
        var prefix = "";
        if (SelectedNode is { IsFolder: true })
        {
            prefix = SelectedNode.FullPath;
            if (!prefix.EndsWith("/")) prefix += "/";
        }

        // Aliases are not checked for duplicates: an existing entry with the same alias stays and
        // a new one is appended, and BuildTree then reuses the first node for that name, so the
        // tree does not show the second entry.
        foreach (var file in files)
        {
            var filePath = file.Path.LocalPath;
            var fileName = Path.GetFileName(filePath);
            var alias = prefix + fileName;

            // A file that can't be read stops the loop; the files added before it are kept.
            byte[] data;
            try
            {
                data = await Task.Run(() => File.ReadAllBytes(filePath));
            }
            catch (Exception ex)
            {
                await Dialogs.ShowMessageAsync(_window, "Error", $"Failed to add files:\n{ex.Message}");
                break;
            }

            var entry = new GsaEntry
            {
                Alias = alias
            };
            entry.SetData(data, compress: true);
            _archive.Entries.Add(entry);
        }

        IsDirty = true;
        BuildTree();
        NotifyStatusChanged();
    }

    /// <summary>
    /// Writes every entry under the chosen folder, mapping '/' to the platform separator and
    /// overwriting existing files. An alias rejected by ResolveExtractionPath aborts the loop;
    /// files written before it remain, and the error dialog is shown instead of the success
    /// message.
    /// </summary>
    [RelayCommand]
    private async Task ExtractAll()
    {
        if (_archive == null || _window == null) return;

        var provider = _window.StorageProvider;
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Extraction Folder"
        });

        if (folders.Count == 0) return;
        var basePath = folders[0].Path.LocalPath;

        try
        {
            await Task.Run(() =>
            {
                foreach (var entry in _archive.Entries)
                {
                    var outPath = ResolveExtractionPath(basePath, entry.Alias.Replace('/', Path.DirectorySeparatorChar));
                    var dir = Path.GetDirectoryName(outPath);
                    if (dir != null) Directory.CreateDirectory(dir);
                    var data = entry.GetDecompressedData();
                    File.WriteAllBytes(outPath, data);
                }
            });

            await Dialogs.ShowMessageAsync(_window, "Extract All",
                $"Successfully extracted {_archive.Entries.Count} files to:\n{basePath}");
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", $"Extraction failed:\n{ex.Message}");
        }
    }

    /// <summary>
    /// Resolves an entry's path under the extraction folder; a path that leads outside it, through
    /// ".." segments or a rooted alias, throws an IOException.
    /// </summary>
    private static string ResolveExtractionPath(string basePath, string relativePath)
    {
        // GetFullPath collapses ".." segments, and Combine returns a rooted second argument
        // unchanged, so both kinds of alias end up outside root. For example, root "/out" with
        // "../x" gives "/x", which does not start with "/out/" and throws.
        var root = Path.GetFullPath(basePath);
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        // The trailing separator stops a sibling such as "/out2/x" from passing as being under
        // "/out". A path that resolves to the root itself, such as ".", also fails the check.
        var rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            throw new IOException($"Entry path '{relativePath}' resolves outside the extraction folder.");
        return full;
    }

    /// <summary>
    /// Each entry is decompressed and set again with its current compression flag, which
    /// regenerates its stored data; the archive is marked dirty even when no bytes change.
    /// </summary>
    [RelayCommand]
    private async Task Repack()
    {
        if (_archive == null || _window == null) return;

        IsLoading = true;
        try
        {
            await Task.Run(() =>
            {
                foreach (var entry in _archive.Entries)
                {
                    // Re-set data to trigger recompression, effectively repacking
                    var data = entry.GetDecompressedData();
                    entry.SetData(data, entry.IsCompressed);
                }
            });
            IsDirty = true;
            BuildTree();
            NotifyStatusChanged();
            // After BuildTree, SelectedNode still refers to a node from the previous tree, but its
            // Entry is the same GsaEntry object, so the details are rebuilt from it to show the
            // new sizes.
            if (SelectedNode?.Entry != null)
            {
                var entryVm = new EntryViewModel(SelectedNode.Entry);
                entryVm.OnModified = () => { IsDirty = true; NotifyStatusChanged(); };
                SelectedEntry = entryVm;
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Decompression runs on the calling thread; only the write is asynchronous, and it overwrites
    /// the chosen file.
    /// </summary>
    [RelayCommand]
    private async Task ExtractEntry()
    {
        if (SelectedNode?.Entry == null || _window == null) return;

        var entry = SelectedNode.Entry;
        var provider = _window.StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Extract File",
            SuggestedFileName = Path.GetFileName(entry.Alias),
            FileTypeChoices = [AllFilesType]
        });

        if (file == null) return;

        try
        {
            var data = entry.GetDecompressedData();
            var path = file.Path.LocalPath;
            await File.WriteAllBytesAsync(path, data);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", $"Extraction failed:\n{ex.Message}");
        }
    }

    /// <summary>
    /// The alias and compression flag are kept, so the tree is not rebuilt. The preview is
    /// refreshed here because SelectedNode does not change and OnSelectedNodeChanged would not run.
    /// </summary>
    [RelayCommand]
    private async Task ReplaceEntry()
    {
        if (SelectedNode?.Entry == null || _archive == null || _window == null) return;

        var provider = _window.StorageProvider;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Replace Entry With",
            AllowMultiple = false,
            FileTypeFilter = [AllFilesType]
        });

        if (files.Count == 0) return;
        var filePath = files[0].Path.LocalPath;
        byte[] data;
        try
        {
            data = await Task.Run(() => File.ReadAllBytes(filePath));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", $"Failed to replace entry:\n{ex.Message}");
            return;
        }

        var entry = SelectedNode.Entry;
        entry.SetData(data, entry.IsCompressed);

        IsDirty = true;
        NotifyStatusChanged();

        var entryVm = new EntryViewModel(entry);
        entryVm.OnModified = () => { IsDirty = true; NotifyStatusChanged(); };
        SelectedEntry = entryVm;
        UpdatePreview(entry);
    }

    /// <summary>
    /// Removal is by reference, so only this entry object is removed, even if another entry has the
    /// same alias. SelectedNode is cleared before the tree is rebuilt.
    /// </summary>
    [RelayCommand]
    private void DeleteEntry()
    {
        if (SelectedNode?.Entry == null || _archive == null) return;

        _archive.Entries.Remove(SelectedNode.Entry);
        IsDirty = true;
        SelectedNode = null;
        SelectedEntry = null;
        ClearPreview();
        BuildTree();
        NotifyStatusChanged();
    }

    /// <summary>
    /// A cancelled dialog (null), an empty string or an unchanged alias leaves the entry alone. A
    /// new alias containing slashes moves the entry to a different folder in the rebuilt tree.
    /// </summary>
    [RelayCommand]
    private async Task RenameEntry()
    {
        if (SelectedNode?.Entry == null || _window == null) return;

        var entry = SelectedNode.Entry;
        var newAlias = await Dialogs.InputAsync(_window,
            "Rename Entry",
            "New alias:",
            entry.Alias);

        if (newAlias != null && newAlias != entry.Alias && newAlias.Length > 0)
        {
            entry.Alias = newAlias;
            IsDirty = true;
            BuildTree();
            NotifyStatusChanged();

            // Refresh the selected entry's alias in the view model
            if (SelectedEntry != null)
            {
                var entryVm = new EntryViewModel(entry);
                entryVm.OnModified = () => { IsDirty = true; NotifyStatusChanged(); };
                SelectedEntry = entryVm;
            }
        }
    }

    /// <summary>
    /// Extracts every entry whose alias starts with the folder path plus '/', so folder "data" does
    /// not match "database/x". The success message is shown even when no entry matched.
    /// </summary>
    [RelayCommand]
    private async Task ExtractFolder()
    {
        if (SelectedNode is not { IsFolder: true } || _archive == null || _window == null) return;

        var provider = _window.StorageProvider;
        var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Extraction Folder"
        });

        if (folders.Count == 0) return;
        var basePath = folders[0].Path.LocalPath;
        var prefix = SelectedNode.FullPath;
        if (!prefix.EndsWith("/")) prefix += "/";

        try
        {
            // The matching list is built here, before the background work starts, so the loop does
            // not enumerate Entries off the UI thread.
            var matching = _archive.Entries
                .Where(e => e.Alias.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();

            await Task.Run(() =>
            {
                foreach (var entry in matching)
                {
                    // Extract relative alias within the folder
                    var relative = entry.Alias.Substring(prefix.Length);
                    var outPath = ResolveExtractionPath(basePath, relative.Replace('/', Path.DirectorySeparatorChar));
                    var dir = Path.GetDirectoryName(outPath);
                    if (dir != null) Directory.CreateDirectory(dir);
                    var data = entry.GetDecompressedData();
                    File.WriteAllBytes(outPath, data);
                }
            });

            await Dialogs.ShowMessageAsync(_window, "Extract Folder",
                $"Successfully extracted files to:\n{basePath}");
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", $"Extraction failed:\n{ex.Message}");
        }
    }

    [RelayCommand]
    private void StartEdit()
    {
        IsEditingText = true;
    }

    /// <summary>
    /// Takes the text from the MainWindow editor when the window is one; otherwise it uses
    /// PreviewText, or an empty string. The bytes are UTF-8 without a byte order mark, since
    /// GetBytes writes no preamble, and the entry keeps its compression flag.
    /// </summary>
    [RelayCommand]
    private void SaveEdit()
    {
        if (SelectedNode?.Entry == null) return;

        // Get text from the view's editor via the window
        string? editedText = null;
        if (_window is MainWindow mainWindow)
        {
            editedText = mainWindow.GetEditorText();
        }

        editedText ??= PreviewText ?? string.Empty;

        var entry = SelectedNode.Entry;
        var bytes = Encoding.UTF8.GetBytes(editedText);
        entry.SetData(bytes, entry.IsCompressed);

        IsDirty = true;
        IsEditingText = false;
        PreviewText = editedText;

        // Refresh SelectedEntry so the detail header shows the updated size
        var entryVm = new EntryViewModel(entry);
        entryVm.OnModified = () => { IsDirty = true; NotifyStatusChanged(); };
        SelectedEntry = entryVm;

        NotifyStatusChanged();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditingText = false;
        // Restore original text; the change is raised even when PreviewText already holds it, so
        // the view puts the entry's text back in the editor.
        if (SelectedNode?.Entry != null)
        {
            // Decodes the stored bytes again rather than using a saved copy, so any unsaved edits
            // in the editor are discarded.
            PreviewText = Encoding.UTF8.GetString(SelectedNode.Entry.GetDecompressedData());
            OnPropertyChanged(nameof(PreviewText));
        }
    }

    /// <summary>
    /// Forces the text preview for any entry, including one whose extension would normally show a
    /// hex dump or an image.
    /// </summary>
    [RelayCommand]
    private async Task OpenAsText()
    {
        if (SelectedNode?.Entry == null) return;

        var data = SelectedNode.Entry.GetDecompressedData();

        // Verify the content is valid UTF-8 before offering an editor
        // that would corrupt the entry on save.
        try
        {
            // The strict decoder throws on the first invalid byte sequence; the result is
            // discarded, because the call is only a check.
            new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            // Without a window no confirmation can be shown, so the entry opens as text anyway.
            if (_window != null)
            {
                var confirmed = await Dialogs.ConfirmAsync(_window, "Not a Text File",
                    "This file is not valid UTF-8 text. Editing and saving it as text " +
                    "will corrupt its content.\n\nOpen as text anyway?");
                if (!confirmed) return;
            }
        }

        PreviewMode = PreviewMode.Text;
        // The lenient decoder here turns invalid sequences into U+FFFD, so saving after an edit
        // would write those characters in place of the original bytes.
        PreviewText = Encoding.UTF8.GetString(data);
        PreviewImage?.Dispose();
        PreviewImage = null;
        HexDumpText = null;
    }

    /// <summary>
    /// In name mode it just reruns the alias search. In content mode an empty query does nothing,
    /// and an invalid pattern shows a message; each IsMatch call is limited to five seconds.
    /// </summary>
    [RelayCommand]
    private async Task Search()
    {
        if (_archive == null) return;

        if (!SearchInContents)
        {
            RunNameSearch();
            return;
        }

        if (string.IsNullOrEmpty(SearchQuery)) return;

        Regex regex;
        try
        {
            regex = new Regex(SearchQuery, RegexOptions.None, TimeSpan.FromSeconds(5));
        }
        catch (ArgumentException ex)
        {
            if (_window != null)
                await Dialogs.ShowMessageAsync(_window, "Invalid Regex", $"Invalid regular expression:\n{ex.Message}");
            return;
        }

        IsLoading = true;
        try
        {
            // Copying the entries into a list lets the background scan run over a snapshot instead
            // of the live collection.
            var entries = _archive.Entries.ToList();
            var results = await Task.Run(() =>
            {
                var found = new List<SearchResultViewModel>();
                foreach (var entry in entries)
                {
                    string text;
                    // An entry that fails to decompress is skipped without a message.
                    try { text = Encoding.UTF8.GetString(entry.GetDecompressedData()); }
                    catch { continue; }

                    var lines = text.Split('\n');
                    for (var i = 0; i < lines.Length; i++)
                    {
                        // Splitting on '\n' and trimming '\r' makes files with CRLF line endings
                        // match the same way as LF files, for example with patterns ending in '$'.
                        var line = lines[i].TrimEnd('\r');
                        bool match;
                        try { match = regex.IsMatch(line); }
                        catch (RegexMatchTimeoutException) { break; }
                        if (!match) continue;

                        var snippet = line.Trim();
                        // For example, a 150-character line is cut to its first 120 characters
                        // followed by "…". Line numbers in the detail text start at 1.
                        if (snippet.Length > 120) snippet = snippet.Substring(0, 120) + "…";
                        found.Add(new SearchResultViewModel
                        {
                            Alias = entry.Alias,
                            Detail = $"line {i + 1}: {snippet}"
                        });
                        if (found.Count >= MaxContentResults) return found;
                    }
                }
                return found;
            });

            SearchResults.Clear();
            foreach (var r in results) SearchResults.Add(r);
            OnPropertyChanged(nameof(HasSearchResults));
            // A result count of exactly MaxContentResults is also reported as stopped, since the
            // scan cannot tell whether further matches exist.
            SearchStatus = results.Count >= MaxContentResults
                ? $"{results.Count} matches (stopped at {MaxContentResults})"
                : $"{results.Count} match(es)";
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Filename matches are performed incrementally as the user types.
    private const int MaxNameResults = 200;

    // Regex matches over every entry can be expensive;
    // results are capped and the search runs off the UI thread on demand.
    private const int MaxContentResults = 1000;

    /// <summary>
    /// Counts every matching alias but adds only the first MaxNameResults. For example, 350 matches
    /// show 200 results with the status "350 file(s) (showing first 200)". A blank query clears the
    /// status.
    /// </summary>
    private void RunNameSearch()
    {
        SearchResults.Clear();
        var query = SearchQuery;
        if (_archive == null || string.IsNullOrWhiteSpace(query))
        {
            SearchStatus = null;
            OnPropertyChanged(nameof(HasSearchResults));
            return;
        }

        var total = 0;
        foreach (var entry in _archive.Entries)
        {
            if (!entry.Alias.Contains(query, StringComparison.OrdinalIgnoreCase))
                continue;
            total++;
            if (SearchResults.Count < MaxNameResults)
                SearchResults.Add(new SearchResultViewModel { Alias = entry.Alias });
        }

        SearchStatus = total > MaxNameResults
            ? $"{total} file(s) (showing first {MaxNameResults})"
            : $"{total} file(s)";
        OnPropertyChanged(nameof(HasSearchResults));
    }

    /// <summary>
    /// Clearing SelectedSearchResult raises OnSelectedSearchResultChanged with null, which does not
    /// change the tree selection.
    /// </summary>
    private void ClearSearchResults()
    {
        SearchResults.Clear();
        SearchStatus = null;
        SelectedSearchResult = null;
        OnPropertyChanged(nameof(HasSearchResults));
    }

    /// <summary>
    /// Walks the tree one alias segment at a time, expanding each folder on the way. It stops
    /// without any change if a segment is missing, for example when the entry was deleted after the
    /// search ran, and it selects only a file node.
    /// </summary>
    private void SelectEntryNode(string alias)
    {
        var parts = alias.Split('/');
        var nodes = TreeRoots;
        EntryTreeNodeViewModel? found = null;

        foreach (var part in parts)
        {
            found = nodes.FirstOrDefault(n => n.Name == part);
            if (found == null) return;
            if (found.IsFolder)
            {
                found.IsExpanded = true;
                nodes = found.Children;
            }
        }

        if (found != null && !found.IsFolder)
            SelectedNode = found;
    }

    /// <summary>
    /// Any selection change leaves edit mode. Folder nodes have no Entry, so selecting a folder
    /// clears the details and the preview.
    /// </summary>
    partial void OnSelectedNodeChanged(EntryTreeNodeViewModel? value)
    {
        IsEditingText = false;

        if (value?.Entry != null)
        {
            var entryVm = new EntryViewModel(value.Entry);
            entryVm.OnModified = () => { IsDirty = true; NotifyStatusChanged(); };
            SelectedEntry = entryVm;
            UpdatePreview(value.Entry);
        }
        else
        {
            SelectedEntry = null;
            ClearPreview();
        }
    }

    /// <summary>
    /// In content mode, typing does not start a search; only clearing the box clears the old
    /// results.
    /// </summary>
    partial void OnSearchQueryChanged(string? value)
    {
        if (!SearchInContents)
            RunNameSearch();
        else if (string.IsNullOrWhiteSpace(value))
            ClearSearchResults();
    }

    /// <summary>
    /// Switching to content mode clears any alias results so they are not shown as content matches.
    /// </summary>
    partial void OnSearchInContentsChanged(bool value)
    {
        // A filename search can run instantly as the previous query is still
        // in effect; a content search requires an explicit Search.
        if (!value) RunNameSearch();
        else ClearSearchResults();
    }

    /// <summary>
    /// A null result or one with an empty alias leaves the tree selection as it is.
    /// </summary>
    partial void OnSelectedSearchResultChanged(SearchResultViewModel? value)
    {
        if (value != null && value.Alias.Length > 0)
            SelectEntryNode(value.Alias);
    }

    [RelayCommand]
    private async Task ShowAbout()
    {
        if (_window == null) return;
        // The version is shown with three parts (major.minor.build); a fallback string is used
        // when the assembly has no version.
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version;
        var versionStr = appVersion != null
            ? $"{appVersion.Major}.{appVersion.Minor}.{appVersion.Build}"
            : "1.0.0";
        var avaloniaVersion = typeof(Avalonia.Application).Assembly.GetName().Version;
        var avaloniaStr = avaloniaVersion != null
            ? $"{avaloniaVersion.Major}.{avaloniaVersion.Minor}.{avaloniaVersion.Build}"
            : "unknown";

        await Dialogs.ShowMessageAsync(_window,
            "About GsaEditor",
            $"GsaEditor v{versionStr}\n\n" +
            $"GSA Archive Viewer & Editor\n" +
            $"By Mellezo Innovation (Sam Placeholder)\n\n" +
            $"Built with Avalonia UI v{avaloniaStr}");
    }

    /// <summary>
    /// Each alias is split on '/', and nodes are reused or created level by level, with FullPath
    /// built up cumulatively. For example, "a/b/c.txt" gives folder "a" ("a"), folder "b" ("a/b")
    /// and file "c.txt" ("a/b/c.txt"). Nodes appear in Entries order, without sorting.
    /// </summary>
    private void BuildTree()
    {
        TreeRoots.Clear();
        if (_archive == null) return;

        foreach (var entry in _archive.Entries)
        {
            var parts = entry.Alias.Split('/');
            var nodes = TreeRoots;
            var currentPath = "";

            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                currentPath = i == 0 ? part : currentPath + "/" + part;
                var isLast = i == parts.Length - 1;

                // Nodes are matched by Name alone. If an alias equals an existing folder path,
                // such as "a" when "a/b" exists, the folder node is reused and the entry gets no
                // node of its own; a leading or doubled slash creates a node with an empty name.
                var existing = nodes.FirstOrDefault(n => n.Name == part);
                if (existing == null)
                {
                    existing = new EntryTreeNodeViewModel
                    {
                        Name = part,
                        FullPath = currentPath,
                        IsFolder = !isLast,
                        Entry = isLast ? entry : null
                    };
                    nodes.Add(existing);
                }

                if (!isLast)
                {
                    nodes = existing.Children;
                }
            }
        }
    }

    /// <summary>
    /// These computed properties read _archive directly, so they are raised here after each change
    /// to the archive or its entries.
    /// </summary>
    private void NotifyStatusChanged()
    {
        OnPropertyChanged(nameof(StatusEntryCount));
        OnPropertyChanged(nameof(StatusSizeInfo));
        OnPropertyChanged(nameof(HasArchive));
    }

    /// <summary>
    /// Binary units with one decimal place, in the current culture: 1,536 bytes give "1.5 KB", and
    /// 5,242,880 bytes give "5.0 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
