/*
 * Backs the main window of a SARC archive editor. It loads a GsaArchive, mirrors its entries as a
 * folder/file tree built from '/'-separated aliases, and drives the preview, edit and save
 * commands. Choosing a tree node runs OnSelectedNodeChanged, which wraps the node's entry in an
 * EntryViewModel, picks a preview mode and fills the text, image or hex preview through
 * UpdatePreview. Commands that change entries set IsDirty, rebuild or prune the tree and refresh
 * the cached status-bar totals. Dialogs need an owner window, which the view supplies through
 * SetWindow once loaded; until then most commands return at once.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GsaEditor.Core.Archives;
using GsaEditor.Core.Compression;
using GsaEditor.Core.Formats;
using GsaEditor.Core.Models;
using GsaEditor.Helpers;
using GsaEditor.Views;

namespace GsaEditor.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Top-level nodes of the entry tree. PopulateTree clears and refills them, and DeleteEntry
    /// prunes them in place.
    /// </summary>
    public ObservableCollection<EntryTreeNodeViewModel> TreeRoots { get; } = new();

    public string Title => "GSA Editor";

    /// <summary>
    /// These Has* flags are computed rather than observable, so code that changes _archive or
    /// SelectedNode raises their change notifications by hand.
    /// </summary>
    public bool HasArchive => _archive != null;
    public bool HasSelectedEntry => SelectedEntry != null;

    public bool HasSelectedFile => SelectedNode is { IsFile: true };
    public bool HasSelectedFolder => SelectedNode is { IsFolder: true };

    /// <summary>
    /// A change to ArchivePath also refreshes StatusArchivePath, which embeds the path.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusArchivePath))]
    private string? _archivePath;

    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private EntryTreeNodeViewModel? _selectedNode;

    [ObservableProperty]
    private EntryViewModel? _selectedEntry;

    [ObservableProperty]
    private PreviewMode _previewMode = PreviewMode.None;

    /// <summary>
    /// These flags derive from PreviewMode and are re-raised in OnPreviewModeChanged.
    /// </summary>
    public bool IsTextPreview => PreviewMode == PreviewMode.Text;
    public bool IsImagePreview => PreviewMode == PreviewMode.Image;
    public bool IsHexPreview => PreviewMode == PreviewMode.Hex;

    [ObservableProperty]
    private string _previewText = string.Empty;

    [ObservableProperty]
    private Bitmap? _previewImage;

    [ObservableProperty]
    private string _hexDumpText = string.Empty;

    /// <summary>
    /// True between StartEdit and SaveEdit or CancelEdit, and reset whenever the selected node
    /// changes.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingText;

    public bool HasPreview => PreviewMode != PreviewMode.None;

    /// <summary>
    /// Owner window for every dialog. When it is a MainWindow, it also supplies the LocalTextBox
    /// used by the edit commands.
    /// </summary>
    private Window? _window;
    private GsaArchive? _archive;

    public void SetWindow(Window window) => _window = window;

    // ── 文件菜单 ──

    [RelayCommand]
    private async Task OpenArchiveAsync()
    {
        var window = _window;
        if (window == null) return;

        // 修改过但未保存时询问
        if (IsDirty)
        {
            var confirmed = await Dialogs.ConfirmAsync(window, "存在未保存的修改", "确认放弃未保存的修改吗？");
            if (!confirmed) return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "打开 SARC 归档",
            AllowMultiple = false,
            Filters = [new FileDialogFilter { Name = "SARC 归档", Extensions = ["sarc"] }]
        };

        var results = await dialog.ShowAsync(window);
        // The list pattern matches only a result holding exactly one path, so a cancelled dialog
        // (null) or any other count returns here.
        if (results is not [var path]) return;

        // Root file nodes dispose their entries here. Root folder nodes carry no Entry, so the
        // null-conditional call skips them.
        foreach (var root in TreeRoots)
            root.Entry?.Dispose();

        // State is reset before loading, so if LoadAsync throws, the editor is left empty rather
        // than still showing the previous archive.
        _archive?.Dispose();
        _archive = null;
        SelectedEntry = null;
        PreviewMode = PreviewMode.None;
        ArchivePath = null;
        IsDirty = false;
        TreeRoots.Clear();
        ResetStatusBar();
        OnPropertyChanged(nameof(HasArchive));

        try
        {
            // ArchivePath and the tree are set only after the load has succeeded.
            _archive = await GsaArchive.LoadAsync(path);
            ArchivePath = path;
            PopulateTree(_archive.Entries);
            UpdateStatusBar();
            OnPropertyChanged(nameof(HasArchive));
            OnPropertyChanged(nameof(IsDirty));
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(window, "打开失败", ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Saving needs an open archive, an owner window and a path; ArchivePath is set by a
        // successful load or Save As.
        if (_archive == null || _window == null || ArchivePath == null) return;

        // When nothing is recorded as changed, the user is asked first, and declining leaves the
        // file untouched.
        if (!IsDirty)
        {
            var continueAnyway = await Dialogs.ConfirmAsync(_window, "没有修改", "当前没有记录到任何修改，仍然要保存吗？");
            if (!continueAnyway) return;
        }

        // IsLoading brackets the write, and the finally clears it in every case. IsDirty stays set
        // when the save fails.
        IsLoading = true;
        try
        {
            await _archive.SaveAsync(ArchivePath);
            IsDirty = false;
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "保存失败", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SaveAsAsync()
    {
        if (_archive == null || _window == null) return;

        var dialog = new SaveFileDialog
        {
            Title = "另存为",
            DefaultExtension = "sarc"
        };

        var path = await dialog.ShowAsync(_window);
        // A null path means the dialog was cancelled.
        if (path == null) return;

        IsLoading = true;
        try
        {
            await _archive.SaveAsync(path);
            // The path switches to the new file only after the write succeeds, so later Save and
            // Repack target that file.
            ArchivePath = path;
            IsDirty = false;
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "保存失败", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CloseArchiveAsync()
    {
        if (!HasArchive || _window == null) return;

        if (IsDirty)
        {
            var confirmed = await Dialogs.ConfirmAsync(_window, "存在未保存的修改", "确认放弃未保存的修改吗？");
            if (!confirmed) return;
        }

        // The same teardown as when opening another archive, but nothing new is loaded.
        foreach (var root in TreeRoots)
            root.Entry?.Dispose();

        _archive?.Dispose();
        _archive = null;
        SelectedEntry = null;
        PreviewMode = PreviewMode.None;
        ArchivePath = null;
        IsDirty = false;
        TreeRoots.Clear();
        ResetStatusBar();
        OnPropertyChanged(nameof(HasArchive));
    }

    /// <summary>
    /// Closing passes through MainWindow.OnClosing, which asks for confirmation while IsDirty is
    /// set.
    /// </summary>
    [RelayCommand]
    private void Exit() => _window?.Close();

    // ── 操作菜单 ──

    [RelayCommand]
    private async Task AddFilesAsync()
    {
        if (_archive == null || _window == null) return;

        var dialog = new OpenFileDialog
        {
            Title = "选择要添加的文件",
            AllowMultiple = true,
            Filters = [new FileDialogFilter { Name = "所有文件", Extensions = ["*"] }]
        };

        var results = await dialog.ShowAsync(_window);
        if (results == null || results.Length == 0) return;

        // Current aliases, held with the default ordinal, case-sensitive comparer, so "a.txt" and
        // "A.txt" count as different entries.
        var existingAliases = new System.Collections.Generic.HashSet<string>(
            _archive.Entries.Select(e => e.Alias));
        var added = false;

        foreach (var path in results)
        {
            // Only the file name becomes the alias, so added files land at the archive root,
            // outside any folder.
            var alias = Path.GetFileName(path);
            if (existingAliases.Contains(alias))
            {
                await Dialogs.ShowMessageAsync(_window, "跳过", $"归档中已存在条目：{alias}");
                continue;
            }

            // A file that can't be read stops the loop; the files added before it are kept.
            byte[] data;
            try
            {
                data = await File.ReadAllBytesAsync(path);
            }
            catch (Exception ex)
            {
                await Dialogs.ShowMessageAsync(_window, "添加失败", ex.Message);
                break;
            }

            var entry = GsaEntry.Create(alias, data);
            _archive.Entries.Add(entry);
            // Recording each new alias makes a second picked file with the same name be skipped as
            // a duplicate.
            existingAliases.Add(alias);
            added = true;
        }

        // The tree is rebuilt and the archive marked dirty only when at least one file was added.
        if (added)
        {
            PopulateTree(_archive.Entries);
            IsDirty = true;
            UpdateStatusBar();
        }
    }

    [RelayCommand]
    private async Task ExtractAllAsync()
    {
        if (_archive == null || _window == null) return;

        // A save picker chooses the location. Only the directory of the returned path is kept, and
        // no file is written under the chosen name itself.
        var folder = await _window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "选择解压目录（随便选一个文件名即可）",
            SuggestedFileName = "选择此处"
        });
        if (folder == null) return;

        var dir = Path.GetDirectoryName(folder.Path.LocalPath);
        if (dir == null) return;

        foreach (var entry in _archive.Entries)
        {
            // Subdirectories in the sanitized alias are created before writing, and
            // File.WriteAllBytesAsync overwrites any file already at that path.
            var outPath = Path.Combine(dir, GsaEntry.SanitizePath(entry.Alias));
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            await File.WriteAllBytesAsync(outPath, entry.DisplayData);
        }
    }

    [RelayCommand]
    private async Task RepackAsync()
    {
        // Repacking requires a saved archive path and an owner window. It then calls the archive's
        // parameterless SaveAsync and clears IsDirty on success.
        if (ArchivePath == null || _window == null)
        {
            await Dialogs.ShowMessageAsync(_window!, "无法重打包", "重打包仅适用于已保存的归档，请先另存为。");
            return;
        }

        IsLoading = true;
        try
        {
            await _archive!.SaveAsync();
            IsDirty = false;
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "重打包失败", ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── 条目操作 ──

    [RelayCommand]
    private async Task ExtractEntryAsync()
    {
        if (SelectedEntry == null || _window == null) return;

        var entry = SelectedEntry.Entry;
        var fileName = GsaEntry.SanitizePath(entry.Alias);
        var extension = Path.GetExtension(fileName);

        // 如果有主文件类型，默认保存为主文件类型
        var primaryExt = entry.FileType;
        // When FileType is set, the suggested name keeps its base name and takes that type as its
        // extension. For example, logo.bin with FileType png becomes logo.png, and the filter
        // offers png.
        if (!string.IsNullOrEmpty(primaryExt))
        {
            fileName = Path.GetFileNameWithoutExtension(fileName) + "." + primaryExt;
            extension = "." + primaryExt;
        }

        var dialog = new SaveFileDialog
        {
            Title = "提取条目",
            InitialFileName = fileName
        };

        if (!string.IsNullOrEmpty(extension))
        {
            // GetExtension returns the dot, as in ".png", while the filter takes "png", hence the
            // slice from index 1.
            dialog.Filters = [new FileDialogFilter { Name = "原始文件", Extensions = [extension[1..]] }];
        }

        var path = await dialog.ShowAsync(_window);
        if (path == null) return;

        await File.WriteAllBytesAsync(path, entry.DisplayData);
    }

    [RelayCommand]
    private async Task ReplaceEntryAsync()
    {
        if (SelectedEntry == null || _window == null) return;

        var dialog = new OpenFileDialog
        {
            Title = "选择替换文件",
            Filters = [new FileDialogFilter { Name = "所有文件", Extensions = ["*"] }]
        };

        var results = await dialog.ShowAsync(_window);
        // Only a single selected file is accepted; cancelling returns here.
        if (results == null || results.Length != 1) return;

        byte[] data;
        try
        {
            data = await File.ReadAllBytesAsync(results[0]);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(_window, "替换失败", ex.Message);
            return;
        }

        var entry = SelectedEntry.Entry;

        // A compressed entry takes the new bytes through UpdateCompressed with the Fast setting
        // and loses its FileType. An uncompressed entry just gets UpdateData.
        if (entry.IsCompressed)
        {
            entry.UpdateCompressed(data, data.Length, data.Length,
                TWSZSType.Fast);
            entry.FileType = string.Empty;
        }
        else
        {
            entry.UpdateData(data);
        }

        // The view model's alias is resynced and any OnModified callback runs. The preview is then
        // rebuilt in the current PreviewMode, which is not re-detected for the new content.
        SelectedEntry.Alias = entry.Alias;
        SelectedEntry.OnModified?.Invoke();
        IsDirty = true;
        UpdatePreview();
    }

    [RelayCommand]
    private void DeleteEntry()
    {
        if (SelectedEntry == null || _archive == null || SelectedNode == null) return;

        // The entry is found in the archive by IndexOf; if it is not in the list, only the tree
        // changes.
        var entryToRemove = SelectedEntry.Entry;
        var archiveIndex = _archive.Entries.IndexOf(entryToRemove);
        if (archiveIndex >= 0)
            _archive.Entries.RemoveAt(archiveIndex);

        // 从树父节点中移除
        var parentNode = FindParentNode(TreeRoots, SelectedNode);
        // A null parent means the node sits in TreeRoots. The parent lookup must come before
        // removal, because FindParentNode finds a node only through the children list that holds
        // it.
        if (parentNode == null)
            TreeRoots.Remove(SelectedNode);
        else if (parentNode.Children.Contains(SelectedNode))
            parentNode.Children.Remove(SelectedNode);

        // 沿树向上清理空文件夹节点
        while (parentNode != null)
        {
            // Walks upward while folders become empty and stops at the first one that still has
            // children. For example, deleting the only file a/b/c.txt removes b from a, then a
            // from TreeRoots.
            if (parentNode.Children.Count == 0)
            {
                // The grandparent is looked up before parentNode is detached, for the same reason
                // as the parent lookup above.
                var grandparent = FindParentNode(TreeRoots, parentNode);
                if (grandparent != null)
                {
                    if (grandparent.Children.Contains(parentNode))
                        grandparent.Children.Remove(parentNode);
                    parentNode = grandparent;
                }
                else
                {
                    if (TreeRoots.Contains(parentNode))
                        TreeRoots.Remove(parentNode);
                    break;
                }
            }
            else
            {
                break;
            }
        }

        // Clearing the selection runs OnSelectedNodeChanged, which drops SelectedEntry and the
        // preview.
        SelectedNode = null;
        IsDirty = true;
        UpdateStatusBar();
    }

    [RelayCommand]
    private async Task RenameEntryAsync()
    {
        if (SelectedEntry == null || SelectedNode == null || _window == null) return;

        // InputAsync yields null both for Cancel and for empty text, so either leaves the alias
        // unchanged.
        var input = await Dialogs.InputAsync(_window, "重命名条目", "输入新的条目路径：", SelectedEntry.Alias);
        if (string.IsNullOrEmpty(input)) return;

        var entry = SelectedEntry.Entry;
        // A full tree rebuild follows, because the new alias can move the entry into another
        // folder. PopulateTree then looks for the old node's FullPath, which still holds the
        // previous alias; when no node has that path, SelectedNode becomes null.
        entry.Alias = input;
        SelectedEntry.Alias = entry.Alias;

        // 重建树（展平再重新排序）
        PopulateTree(_archive!.Entries.ToList());
        IsDirty = true;
    }

    [RelayCommand]
    private async Task ExtractFolderAsync()
    {
        if (SelectedNode == null || !SelectedNode.IsFolder || _window == null) return;

        var folder = await _window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "选择解压目录（随便选一个文件名即可）",
            SuggestedFileName = "选择此处"
        });
        if (folder == null) return;

        var dir = Path.GetDirectoryName(folder.Path.LocalPath);
        if (dir == null) return;

        // The trailing slash keeps folder "ui" from matching aliases such as "uix/a.png". Entries
        // below the folder match by ordinal comparison.
        var prefix = SelectedNode.FullPath + "/";
        var matchedEntries = _archive!.Entries.Where(e => e.Alias.StartsWith(prefix, StringComparison.Ordinal)).ToList();

        foreach (var entry in matchedEntries)
        {
            var sanitized = GsaEntry.SanitizePath(entry.Alias);
            // 去掉文件夹前缀，保留相对路径
            var relativePath = entry.Alias.Length > prefix.Length ? entry.Alias[prefix.Length..].TrimStart('/') : sanitized;
            // For folder ui, alias ui/icons/x.png gives the relative path icons/x.png, which is
            // sanitized and joined to dir. An alias exactly equal to the prefix falls back to the
            // whole sanitized alias.
            var outPath = Path.Combine(dir, GsaEntry.SanitizePath(relativePath));
            outPath = Path.GetFullPath(outPath); // 规范化输出路径
            Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
            await File.WriteAllBytesAsync(outPath, entry.DisplayData);
        }
    }

    // ── 编辑状态管理 ──

    [RelayCommand]
    private void StartEdit()
    {
        // Editing reaches into the concrete MainWindow's LocalTextBox, so the edit commands do
        // nothing when _window is another kind of window.
        if (_window is not MainWindow window) return;

        window.LocalTextBox.IsReadOnly = false;
        window.LocalTextBox.Text = PreviewText;
        IsEditingText = true;
    }

    [RelayCommand]
    private void SaveEdit()
    {
        if (!IsEditingText || _window is not MainWindow window || SelectedNode == null) return;

        // The entry comes from SelectedNode, not SelectedEntry. The edited text is stored as UTF-8
        // through UpdateData and copied to PreviewText, so the preview matches.
        var entry = SelectedNode.Entry;
        if (entry != null)
        {
            var data = System.Text.Encoding.UTF8.GetBytes(window.LocalTextBox.Text!);
            entry.UpdateData(data);
            PreviewText = window.LocalTextBox.Text!;
            IsDirty = true;
        }

        // CancelEdit restores read-only mode and clears IsEditingText, so it also ends a
        // successful save.
        CancelEdit();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        if (_window is not MainWindow window) return;

        window.LocalTextBox.IsReadOnly = true;
        IsEditingText = false;
    }

    /// <summary>
    /// Generated hook for PreviewMode. The derived flags are plain properties and need these manual
    /// notifications.
    /// </summary>
    partial void OnPreviewModeChanged(PreviewMode value)
    {
        OnPropertyChanged(nameof(IsTextPreview));
        OnPropertyChanged(nameof(IsImagePreview));
        OnPropertyChanged(nameof(IsHexPreview));
        OnPropertyChanged(nameof(HasPreview));
    }

    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        if (_window == null) return;
        await Dialogs.ShowMessageAsync(_window, "关于 GSA Editor",
            "SP/Long/Global 用 SARC 归档编辑器。\n支持文本、图片、二进制预览，保留所有 WiiU Pack 元数据信息。");
    }

    // ── 状态栏 ──

    private void ResetStatusBar()
    {
        // Re-raises the status properties without recomputing the totals. With no archive, all
        // three read as empty.
        OnPropertyChanged(nameof(StatusArchivePath));
        OnPropertyChanged(nameof(StatusEntryCount));
        OnPropertyChanged(nameof(StatusSizeInfo));
    }

    public string StatusArchivePath => _archive != null ? $"　{ArchivePath}" : string.Empty;
    public string StatusEntryCount => _archive != null ? $"条目: {_archive.Entries.Count}" : string.Empty;
    public string StatusSizeInfo => _archive != null
        ? $"压缩后: {FormatSize(_allCompressedTotal)}　解压后: {FormatSize(_allUncompressedTotal)}"
        : string.Empty;

    /// <summary>
    /// Totals cached by UpdateStatusBar. They are summed as long because entry sizes are uint, and
    /// two 3 GB entries together already exceed uint.MaxValue.
    /// </summary>
    private long _allCompressedTotal;
    private long _allUncompressedTotal;

    private void UpdateStatusBar()
    {
        if (_archive == null)
        {
            _allCompressedTotal = 0;
            _allUncompressedTotal = 0;
        }
        else
        {
            _allCompressedTotal = _archive.Entries.Sum(e => (long)e.CompressedSize);
            _allUncompressedTotal = _archive.Entries.Sum(e => (long)e.OriginalSize);
        }

        OnPropertyChanged(nameof(StatusArchivePath));
        OnPropertyChanged(nameof(StatusEntryCount));
        OnPropertyChanged(nameof(StatusSizeInfo));
    }

    // ── 条目选择变化 ──

    partial void OnSelectedNodeChanged(EntryTreeNodeViewModel? value)
    {
        // Only file nodes that hold an entry get a fresh EntryViewModel, a detected mode and a
        // preview. Folders and null clear everything and dispose the old bitmap.
        if (value?.IsFile == true && value.Entry != null)
        {
            var entry = value.Entry;
            SelectedEntry = new EntryViewModel(entry);
            PreviewMode = DetectPreviewMode(entry);
            UpdatePreview();
        }
        else
        {
            SelectedEntry = null;
            PreviewMode = PreviewMode.None;
            PreviewText = string.Empty;
            PreviewImage?.Dispose();
            PreviewImage = null;
            HexDumpText = string.Empty;
        }

        // Any change of node leaves edit mode.
        IsEditingText = false;
        OnPropertyChanged(nameof(HasSelectedFile));
        OnPropertyChanged(nameof(HasSelectedFolder));
    }

    private static PreviewMode DetectPreviewMode(GsaEntry entry)
    {
        // Text detection wins over everything else. Otherwise a listed image FileType, compared in
        // lower case, or a recognised header picks Image; anything else gets Hex.
        if (entry.IsTextFile)
            return PreviewMode.Text;

        var fileType = entry.FileType.ToLowerInvariant();
        if (fileType is "png" or "jpg" or "jpeg" or "tga" or "bmp" || IsImageData(entry.DisplayData))
            return PreviewMode.Image;

        return PreviewMode.Hex;
    }

    private static bool IsImageData(byte[] data)
    {
        // Fewer than four bytes never count as an image. The TGA test checks only that byte 1 is
        // zero and byte 2 is 10 or 11, so UpdatePreview leaves image mode if decoding then fails.
        if (data.Length < 4) return false;

        // PNG
        if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            return true;
        // JPEG
        if (data[0] == 0xFF && data[1] == 0xD8)
            return true;
        // TGA
        if (data[1] == 0x00 && data[2] == 10 || data[1] == 0x00 && data[2] == 11)
            return true;

        return false;
    }

    private void UpdatePreview()
    {
        // The old bitmap is disposed before any new preview is built. PreviewText is not cleared
        // here.
        PreviewImage?.Dispose();
        PreviewImage = null;
        HexDumpText = string.Empty;

        if (SelectedEntry == null) return;

        switch (PreviewMode)
        {
            case PreviewMode.Text:
                try
                {
                    // If AsString throws, GetDataAsString supplies the text instead.
                    PreviewText = SelectedEntry.Entry.AsString;
                }
                catch
                {
                    PreviewText = SelectedEntry.Entry.GetDataAsString();
                }

                break;

            case PreviewMode.Image:
                try
                {
                    // A null result is turned into an exception so that both decode failures share
                    // one catch. That catch switches the mode to None and fills a size notice and
                    // a hex dump.
                    PreviewImage = TryLoadImage(SelectedEntry.Entry.DisplayData) ?? throw new InvalidDataException();
                }
                catch
                {
                    PreviewText = $"无法显示图像预览\n{SelectedEntry.Entry.DisplayData.Length} 字节\n";
                    PreviewMode = PreviewMode.None;
                    PreviewImage = null;
                    HexDumpText = HexDumper.Dump(SelectedEntry.Entry.DisplayData);
                }

                break;

            case PreviewMode.Hex:
                // HexDumper shows at most its default of 512 bytes, followed by a length note.
                HexDumpText = HexDumper.Dump(SelectedEntry.Entry.DisplayData);
                break;
        }
    }

    private static Bitmap? TryLoadImage(byte[] data)
    {
        // Avalonia's Bitmap decoder is tried first. Otherwise the data goes through DDS.Load and
        // the bytes it returns are decoded; null results when both fail.
        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch
        {
            try
            {
                var dds = new DDS();
                var pngBytes = dds.Load(data);
                using var ms = new MemoryStream(pngBytes);
                return new Bitmap(ms);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Same thresholds as EntryViewModel's version, but over long totals: 5,368,709,120 bytes gives
    /// "5.00 GB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    // ── 当条目被选中时，也要通知相关命令的 CanExecute ──

    partial void OnSelectedNodeChanged(EntryTreeNodeViewModel? oldValue, EntryTreeNodeViewModel? newValue)
    {
        // The toolkit calls both OnSelectedNodeChanged hooks on a change. This one asks the listed
        // commands to re-query CanExecute.
        SaveCommand.NotifyCanExecuteChanged();
        SaveAsCommand.NotifyCanExecuteChanged();
        CloseArchiveCommand.NotifyCanExecuteChanged();
        AddFilesCommand.NotifyCanExecuteChanged();
        ExtractAllCommand.NotifyCanExecuteChanged();
        RepackCommand.NotifyCanExecuteChanged();
        ExtractEntryCommand.NotifyCanExecuteChanged();
        ReplaceEntryCommand.NotifyCanExecuteChanged();
        DeleteEntryCommand.NotifyCanExecuteChanged();
        RenameEntryCommand.NotifyCanExecuteChanged();
        ExtractFolderCommand.NotifyCanExecuteChanged();
        StartEditCommand.NotifyCanExecuteChanged();
        SaveEditCommand.NotifyCanExecuteChanged();
        CancelEditCommand.NotifyCanExecuteChanged();
    }

    private void PopulateTree(System.Collections.Generic.IEnumerable<GsaEntry> entries)
    {
        // Captured before the tree is cleared, so the same path can be found again in the rebuilt
        // tree.
        var previousSelection = SelectedNode;

        TreeRoots.Clear();
        // Folder nodes are keyed by full prefix path, so "a/b" is created once however many
        // entries share it.
        var folderNodes = new System.Collections.Generic.Dictionary<string, EntryTreeNodeViewModel>();
        var entryList = entries.ToList();

        foreach (var entry in entryList)
        {
            var parts = entry.Alias.Split('/');
            EntryTreeNodeViewModel parent = null!;

            // Example: alias a/b/c.txt splits into a, b and c.txt; this loop ensures folders "a"
            // and "a/b", and c.txt then goes into "a/b". An empty segment, as in a//c.txt, becomes
            // a folder with an empty name.
            for (var i = 0; i < parts.Length - 1; i++)
            {
                var fullPath = string.Join('/', parts, 0, i + 1);
                if (!folderNodes.TryGetValue(fullPath, out parent!))
                {
                    parent = new EntryTreeNodeViewModel
                    {
                        Name = parts[i],
                        FullPath = fullPath,
                        IsFolder = true
                    };
                    // Level-0 folders join the roots in order of first appearance. Deeper folders
                    // are appended to the folder one level up, which an earlier pass of this loop
                    // created.
                    if (i == 0)
                        TreeRoots.Add(parent);
                    else
                        folderNodes[string.Join('/', parts, 0, i)].Children.Add(parent);
                    folderNodes[fullPath] = parent;
                }
            }

            var fileName = parts[^1];
            var fileNode = new EntryTreeNodeViewModel
            {
                Name = fileName,
                FullPath = string.Join('/', parts),
                IsFolder = false,
                Entry = entry
            };

            // File nodes go to a sorted position, while folder nodes are appended as they appear.
            if (parts.Length == 1)
                TreeRoots.Insert(GetInsertPosition(TreeRoots, fileNode), fileNode);
            else
            {
                var folder = folderNodes[string.Join('/', parts, 0, parts.Length - 1)];
                folder.Children.Insert(GetInsertPosition(folder.Children, fileNode), fileNode);
            }
        }

        // 恢复选择
        if (previousSelection != null)
        {
            // When no node has the old path, SelectedNode becomes null.
            var restored = FindNodeByPath(TreeRoots, previousSelection.FullPath);
            SelectedNode = restored;
        }
    }

    /// <summary>
    /// Returns the first index whose node compares greater than or equal to the new one, so the new
    /// node lands before an equal name. For [folder z, b.txt, d.txt] plus C.txt, z and b.txt
    /// compare lower and d.txt does not, giving index 2.
    /// </summary>
    private static int GetInsertPosition(ObservableCollection<EntryTreeNodeViewModel> list,
        EntryTreeNodeViewModel newNode)
    {
        for (var i = 0; i < list.Count; i++)
        {
            var cmp = CompareNodes(list[i], newNode);
            if (cmp >= 0) return i;
        }

        return list.Count;
    }

    private static int CompareNodes(EntryTreeNodeViewModel? a, EntryTreeNodeViewModel? b)
    {
        // Folders sort before files; names compare ordinally, ignoring case.
        if (a == null || b == null) return 0;

        // 文件夹始终排在前面
        if (a.IsFolder != b.IsFolder) return a.IsFolder ? -1 : 1;

        return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }

    private static EntryTreeNodeViewModel? FindNodeByPath(
        ObservableCollection<EntryTreeNodeViewModel> nodes, string path)
    {
        // Depth-first search that returns the first node with that path and descends only into
        // folders.
        foreach (var node in nodes)
        {
            if (node.FullPath == path)
                return node;

            if (node.IsFolder)
            {
                var found = FindNodeByPath(node.Children, path);
                if (found != null) return found;
            }
        }

        return null;
    }

    private static EntryTreeNodeViewModel? FindParentNode(
        ObservableCollection<EntryTreeNodeViewModel> roots, EntryTreeNodeViewModel target)
    {
        // Returns the node whose Children holds target, or null both when target is a root and
        // when it is not in the tree.
        foreach (var root in roots)
        {
            if (root.Children.Contains(target))
                return root;

            if (root.IsFolder)
            {
                var found = FindParentNode(root.Children, target);
                if (found != null) return found;
            }
        }

        return null;
    }
}
