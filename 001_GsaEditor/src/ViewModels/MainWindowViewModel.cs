/*
 * Drives the main window. It keeps at most one open GsaArchive in _archive, mirrors its entries
 * into TreeRoots through RebuildTree, and exposes relay commands to open, save, close, add,
 * replace, rename, delete, extract, repack, edit and search entries. Commands that show pickers
 * need SetWindow to have been called first and return silently without a window. Every command
 * that changes entries sets IsDirty. The Status* and Has* properties are computed on read, so the
 * code raises their change notifications by hand after the state they read changes. Most commands
 * that touch the file system catch exceptions and show them in a message dialog.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GsaEditor.Core.Archive;
using GsaEditor.Core.Crypto;
using GsaEditor.Core.Models;
using GsaEditor.Helpers;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GsaEditor.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Both the open and save pickers use these types; SaveAsAsync picks the protection from the
    /// chosen extension.
    /// </summary>
    private static readonly FilePickerFileType GsaArchiveFileType = new("GSA Archive") { Patterns = new[] { "*.gsa" } };
    private static readonly FilePickerFileType GsaCompressedFileType = new("GSC Archive") { Patterns = new[] { "*.gsc" } };

    public ObservableCollection<EntryTreeNodeViewModel> TreeRoots { get; } = new();
    public ObservableCollection<SearchResultViewModel> SearchResults { get; } = new();
    /// <summary>
    /// Only the first row is checked, so a list whose first alias is the "(no results)" placeholder
    /// counts as empty.
    /// </summary>
    public bool HasSearchResults => SearchResults.Count > 0 && SearchResults.First().Alias != "(no results)";

    public string Title => "GSA Editor";
    public bool HasArchive => _archive != null;
    public bool HasSelectedEntry => SelectedEntry != null;
    /// <summary>
    /// These two read SelectedEntry, while the commands they gate act on SelectedNode.
    /// </summary>
    public bool HasSelectedFile => SelectedEntry != null && SelectedEntry.Entry.Type == EntryType.File;
    public bool HasSelectedFolder => SelectedEntry != null && SelectedEntry.Entry.Type == EntryType.Folder;
    public bool IsTextPreview => PreviewMode == PreviewMode.Text;
    public bool IsImagePreview => PreviewMode == PreviewMode.Image;
    public bool IsHexPreview => PreviewMode == PreviewMode.HexDump;
    public bool HasPreview => PreviewMode != PreviewMode.None;
    /// <summary>
    /// Reads IsDirty, which raises this property; callers raise it by hand after changing ArchivePath.
    /// </summary>
    public string StatusArchivePath => _archive != null
        ? $"{Path.GetFileName(ArchivePath)} ({(IsDirty ? "modified" : "unmodified")})"
        : "No archive loaded";
    /// <summary>
    /// Only File entries are counted, so an archive with 3 folders and 10 files shows "10 files".
    /// </summary>
    public string StatusEntryCount => _archive != null
        ? $"{_archive.Entries.Count(e => e.Type == EntryType.File)} files"
        : "";
    /// <summary>
    /// Shows the selected entry's original (uncompressed) size, formatted by EntryViewModel, and is
    /// empty when nothing is selected or no archive is open.
    /// </summary>
    public string StatusSizeInfo
    {
        get
        {
            var entry = SelectedEntry;
            if (entry == null || _archive == null) return "";
            return entry.OriginalSizeText;
        }
    }

    /// <summary>
    /// MainWindow calls this when it loads; until then every picker-based command returns without
    /// doing anything.
    /// </summary>
    public void SetWindow(Avalonia.Controls.Window window) => _window = window;

    /// <summary>
    /// Null after CloseArchiveAsync; SaveAsync falls back to Save As in that case.
    /// </summary>
    [ObservableProperty] private string? _archivePath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusArchivePath))] private bool _isDirty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private EntryTreeNodeViewModel? _selectedNode;
    [ObservableProperty] private EntryViewModel? _selectedEntry;
    [ObservableProperty] private PreviewMode _previewMode;
    [ObservableProperty] private string? _previewText;
    [ObservableProperty] private Avalonia.Media.Imaging.Bitmap? _previewImage;
    [ObservableProperty] private string? _hexDumpText;
    /// <summary>
    /// While this is true, HexDumpText holds the editable UTF-8 text rather than a hex dump.
    /// </summary>
    [ObservableProperty] private bool _isEditingText;
    [ObservableProperty] private string _searchQuery = "";
    /// <summary>
    /// When true, the search decodes the data of every file as UTF-8, which costs time on large
    /// archives.
    /// </summary>
    [ObservableProperty] private bool _searchInContents = true;
    [ObservableProperty] private string _searchStatus = "";
    [ObservableProperty] private SearchResultViewModel? _selectedSearchResult;

    [RelayCommand]
    private async Task OpenArchiveAsync()
    {
        if (_window == null) return;
        var files = await _window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open GSA Archive",
            FileTypeFilter = new[] { GsaArchiveFileType, GsaCompressedFileType, FilePickerFileTypes.All }
        });
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null) return;

        await LoadArchiveAsync(path);
    }

    /// <summary>
    /// The new archive is opened before the old one is disposed, so if opening fails the old archive
    /// stays open and the error is shown in a dialog.
    /// </summary>
    private async Task LoadArchiveAsync(string path)
    {
        IsLoading = true;
        try
        {
            var archive = new GsaArchive(path);
            _archive?.Dispose();
            _archive = archive;
            ArchivePath = path;
            IsDirty = false;
            // The tree is rebuilt before the status notifications, because StatusArchivePath and
            // StatusEntryCount are computed from _archive and don't notify on their own.
            RebuildTree();
            OnPropertyChanged(nameof(StatusArchivePath));
            OnPropertyChanged(nameof(StatusEntryCount));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error",
                $"Failed to open archive: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasArchive))]
    private async Task SaveAsync()
    {
        if (ArchivePath == null)
        {
            await SaveAsAsync();
            return;
        }

        try
        {
            _archive!.Save(ArchivePath, EntriesProtection.AutoDetect);
            IsDirty = false;
            OnPropertyChanged(nameof(StatusArchivePath));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error",
                $"Failed to save archive: {ex.Message}");
        }
    }

    [RelayCommand(CanExecute = nameof(HasArchive))]
    private async Task SaveAsAsync()
    {
        if (_window == null) return;
        var file = await _window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save GSA Archive",
            FileTypeChoices = new[] { GsaArchiveFileType, GsaCompressedFileType }
        });
        var path = file?.TryGetLocalPath();
        if (path == null) return;

        // A case-insensitive ".gsc" suffix selects Gsc and anything else selects Gsa, e.g.
        // "data.GSC" gives Gsc while "data.gsa" or "data" gives Gsa.
        var prot = Path.HasExtension(path) && path.EndsWith(".gsc", StringComparison.OrdinalIgnoreCase)
            ? EntriesProtection.Gsc : EntriesProtection.Gsa;

        try
        {
            _archive!.Save(path, prot);
            // ArchivePath changes only after a successful save, so a failed Save As keeps the old
            // target.
            ArchivePath = path;
            IsDirty = false;
            OnPropertyChanged(nameof(StatusArchivePath));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error",
                $"Failed to save archive: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task CloseArchiveAsync()
    {
        _archive?.Dispose();
        _archive = null;
        ArchivePath = null;
        IsDirty = false;
        TreeRoots.Clear();
        SelectedNode = null;
        SelectedEntry = null;
        SearchResults.Clear();
        OnPropertyChanged(nameof(StatusArchivePath));
        OnPropertyChanged(nameof(StatusEntryCount));
        OnPropertyChanged(nameof(HasArchive));
    }

    [RelayCommand]
    private void Exit()
    {
        _window?.Close();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedEntry))]
    private async Task AddFilesAsync()
    {
        if (_window == null) return;
        var files = await _window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add File(s)",
            FileTypeFilter = new[] { FilePickerFileTypes.All }
        });
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null) return;

        // The target directory is the selected folder's Id, or 0 when a file or nothing is
        // selected.
        var selectedFolder = HasSelectedFolder ? SelectedEntry!.Entry : null;
        var entries = _archive!.Entries;
        var dirIndex = selectedFolder?.Id ?? 0;

        try
        {
            var children = entries.GetChildren(dirIndex);
            // The new Id is one above the largest sibling Id, or 0 with no siblings, e.g. siblings
            // with Ids 2 and 5 give 6.
            uint nextId = 0;
            if (children.Any())
                nextId = children.Max(e => e.Id) + 1;

            var entry = new GsaEntry { Id = nextId, Flag = EntryFlag.File, Alias = Path.GetFileName(path) };
            entry.Data = File.ReadAllBytes(path);
            _archive.Entries.Add(entry);
            IsDirty = true;
            RebuildTree();
            OnPropertyChanged(nameof(StatusEntryCount));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasArchive))]
    private async Task ExtractAllAsync()
    {
        if (_window == null) return;
        var folders = await _window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Extraction Folder"
        });
        var dir = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (dir == null) return;

        try
        {
            foreach (var entry in _archive!.Entries)
            {
                // An alias is only the entry's own name, so its parents' names are joined before it,
                // as the search does. Each path is resolved under the chosen folder, and one that
                // leads outside it aborts the loop with an IOException; entries written before that
                // stay on disk.
                var relativePath = entry.Alias;
                for (var parent = entry.Parent; parent != null; parent = parent.Parent)
                    relativePath = parent.Alias + "/" + relativePath;
                var fullPath = ResolveExtractionPath(dir, relativePath);
                if (entry.Type == EntryType.Folder)
                {
                    Directory.CreateDirectory(fullPath);
                }
                else
                {
                    // Creating the parent directory here lets a file be written even when its
                    // folder entry comes later in the list.
                    Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                    File.WriteAllBytes(fullPath, entry.Data);
                }
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", ex.Message);
        }
    }

    /// <summary>
    /// Normalises both paths and compares them ordinally against the root plus a trailing
    /// separator, so a sibling such as "C:\out2" doesn't pass for root "C:\out". For example "a/b"
    /// gives "C:\out\a\b" and "../x" gives "C:\x", which throws. The root itself is accepted.
    /// </summary>
    private static string ResolveExtractionPath(string baseDir, string relativePath)
    {
        var root = Path.GetFullPath(baseDir);
        var full = Path.GetFullPath(Path.Combine(root, relativePath));
        var rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (full != root && !full.StartsWith(rootWithSeparator, StringComparison.Ordinal))
            throw new IOException($"Entry path '{relativePath}' resolves outside the extraction folder.");
        return full;
    }

    [RelayCommand(CanExecute = nameof(HasArchive))]
    private async Task RepackAsync()
    {
        if (_window == null) return;
        var folders = await _window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Source Folder"
        });
        var dir = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (dir == null) return;

        try
        {
            // Entries.Repack does the work; the tree and file count are refreshed only if it
            // doesn't throw.
            _archive!.Entries.Repack(dir);
            IsDirty = true;
            RebuildTree();
            OnPropertyChanged(nameof(StatusEntryCount));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedEntry))]
    private async Task ExtractEntryAsync()
    {
        var node = SelectedNode;
        if (node?.Entry == null) return;

        if (_window == null) return;
        var file = await _window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Extract File",
            FileTypeChoices = new[] { FilePickerFileTypes.All }
        });
        var path = file?.TryGetLocalPath();
        if (path == null) return;

        try
        {
            if (node.Entry.Type == EntryType.File)
            {
                File.WriteAllBytes(path, node.Entry.Data);
            }
            else
            {
                Directory.CreateDirectory(path);
                ExtractFolder(node, path);
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedEntry))]
    private async Task ReplaceEntryAsync()
    {
        if (_window == null) return;
        var files = await _window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Replace with File",
            FileTypeFilter = new[] { FilePickerFileTypes.All }
        });
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null) return;

        try
        {
            // The selection is read after the picker closes, so it is the node selected at that
            // moment; a folder node is left unchanged without a message.
            var node = SelectedNode;
            if (node?.Entry == null) return;

            if (node.Entry.Type == EntryType.File)
            {
                node.Entry.Data = File.ReadAllBytes(path);
                IsDirty = true;
                // EntryViewModel's size properties are computed without notifications, so a new
                // instance makes the bindings read the new sizes.
                SelectedEntry = new EntryViewModel(node.Entry);
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedEntry))]
    private void DeleteEntry()
    {
        var node = SelectedNode;
        if (node == null) return;

        // Nothing is marked dirty or rebuilt when Remove returns false; there is no confirmation
        // before deleting.
        if (_archive!.Entries.Remove(node.Entry))
        {
            IsDirty = true;
            RebuildTree();
            OnPropertyChanged(nameof(StatusEntryCount));
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedEntry))]
    private async Task RenameEntryAsync()
    {
        var node = SelectedNode;
        if (node == null) return;

        var newAlias = await Dialogs.InputAsync(_window, "Rename", "New name:", node.Entry.Alias);
        // A cancelled dialog returns null and an empty name is also ignored.
        if (string.IsNullOrEmpty(newAlias)) return;

        if (_archive!.Entries.Rename(node.Entry, newAlias))
        {
            IsDirty = true;
            node.Name = newAlias;
            RebuildTree();
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedFolder))]
    private async Task ExtractFolderAsync()
    {
        var node = SelectedNode;
        if (node?.Entry == null || node.Entry.Type != EntryType.Folder) return;

        if (_window == null) return;
        var folders = await _window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Extraction Folder"
        });
        var dir = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        if (dir == null) return;

        try
        {
            ExtractFolder(node, ResolveExtractionPath(dir, node.Name));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "Error", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private void StartEdit()
    {
        var node = SelectedNode;
        if (node?.Entry == null || node.Entry.Type != EntryType.File) return;

        // UTF8.GetString replaces invalid byte sequences with U+FFFD, so binary data opened here
        // and saved again doesn't keep its original bytes.
        var text = System.Text.Encoding.UTF8.GetString(node.Entry.Data);
        HexDumpText = text;
        IsEditingText = true;
    }

    [RelayCommand]
    private void SaveEdit()
    {
        var node = SelectedNode;
        if (node?.Entry == null || node.Entry.Type != EntryType.File) return;

        var editedText = HexDumpText ?? "";
        // The CRLF alternative comes first so "\r\n" becomes one "\n" rather than two, e.g.
        // "a\r\nb\rc" becomes "a\nb\nc".
        var normalizedText = System.Text.RegularExpressions.Regex.Replace(editedText, @"\r\n|\r|\n", "\n");
        // Encoding.UTF8.GetBytes writes no byte order mark.
        node.Entry.Data = System.Text.Encoding.UTF8.GetBytes(normalizedText);
        IsDirty = true;
        IsEditingText = false;
        PreviewText = normalizedText;
        PreviewMode = PreviewMode.Text;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditingText = false;
        var node = SelectedNode;
        if (node?.Entry == null || node.Entry.Type != EntryType.File) { PreviewMode = PreviewMode.None; return; }

        var text = System.Text.Encoding.UTF8.GetString(node.Entry.Data);
        if (text.Length > 10000 || text.Contains((char)0))
        {
            PreviewMode = PreviewMode.HexDump;
            // HexDumper shows only the first 512 bytes by default.
            HexDumpText = HexDumper.Dump(node.Entry.Data);
        }
        else
        {
            PreviewMode = PreviewMode.Text;
            PreviewText = text;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedFile))]
    private async Task OpenAsTextAsync()
    {
        var node = SelectedNode;
        if (node?.Entry == null || node.Entry.Type != EntryType.File) return;

        var content = node.Entry.Data;
        // Decoding runs on the thread pool so a large entry doesn't block the UI; unlike
        // CancelEdit, there is no size or NUL check here.
        var text = await Task.Run(() => System.Text.Encoding.UTF8.GetString(content));

        PreviewMode = PreviewMode.Text;
        PreviewText = text;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank query or no archive just clears the results.
        if (_archive == null || string.IsNullOrWhiteSpace(SearchQuery))
        {
            SearchResults.Clear();
            OnPropertyChanged(nameof(HasSearchResults));
            return;
        }

        SearchStatus = "Searching...";
        IsLoading = true;
        try
        {
            var query = SearchQuery.ToLowerInvariant();
            var results = await Task.Run(() =>
            {
                // Only Files are searched, so folders never match. Both comparisons ignore case
                // ordinally, so lowercasing the query doesn't change the outcome.
                return _archive.Entries.Files.Where(e =>
                {
                    var aliasMatch = e.Alias.Contains(query, StringComparison.OrdinalIgnoreCase);
                    // A content match needs SearchInContents and non-empty data, and decodes the
                    // whole entry each time.
                    var contentMatch = SearchInContents && e.Data?.Length > 0 &&
                        System.Text.Encoding.UTF8.GetString(e.Data).Contains(query, StringComparison.OrdinalIgnoreCase);
                    return aliasMatch || contentMatch;
                }).ToList();
            });

            SearchResults.Clear();
            foreach (var entry in results)
            {
                var vm = new EntryViewModel(entry);
                // Parent aliases are prefixed with "/", e.g. "b.txt" inside "a" inside "root"
                // gives "root/a/b.txt".
                var fullPath = vm.Alias;
                var parent = vm.Entry.Parent;
                while (parent != null)
                {
                    fullPath = parent.Alias + "/" + fullPath;
                    parent = parent.Parent;
                }
                SearchResults.Add(new SearchResultViewModel
                {
                    Alias = fullPath,
                    Detail = vm.CompressionRatio,
                });
            }
            OnPropertyChanged(nameof(HasSearchResults));
            SearchStatus = $"{results.Count} result(s)";
        }
        finally
        {
            // IsLoading is reset even if the search throws.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        await Dialogs.ShowMessageAsync(_window, "About GSA Editor",
            "UA2KAKSAa Game Archive Editor\n\n" +
            "Based on BrideTra/UA2KakeArchiver (MIT License)\n" +
            "C# implementation with .NET LZSS compression.\n\n" +
            "This tool allows viewing, extracting, replacing, and\n" +
            "repackaging files within .gsa and .gsc archive formats.");
    }
}
