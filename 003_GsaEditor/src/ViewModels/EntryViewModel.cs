/*
 * Wraps a GsaEntry for display. Sizes and the compression ratio read through to the entry, while
 * Alias starts as a copy of the entry's alias and is observable. OnModified is an optional
 * callback that the main view model invokes after replacing the entry's data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GsaEditor.Core.Archives;
using GsaEditor.Core.Models;

namespace GsaEditor.ViewModels;

public partial class EntryViewModel : ViewModelBase
{
    public EntryViewModel(GsaEntry entry)
    {
        Entry = entry;
        _alias = entry.Alias;
    }

    public GsaEntry Entry { get; }

    [ObservableProperty]
    private string _alias;

    [ObservableProperty]
    private bool _isCompressed;

    public System.Action? OnModified { get; set; }

    public uint OriginalSize => Entry.OriginalSize;

    public uint CompressedSize => Entry.CompressedSize;

    public string CompressionRatio
    {
        get
        {
            // A zero original size yields a dash instead of a division. 250 compressed bytes out
            // of 1000 original give 25.0%.
            if (Entry.OriginalSize == 0) return "—";
            var pct = (double)Entry.CompressedSize / Entry.OriginalSize * 100.0;
            return $"{pct:F1}%";
        }
    }

    public string OriginalSizeText => FormatSize(Entry.OriginalSize);

    public string CompressedSizeText => FormatSize(Entry.CompressedSize);

    /// <summary>
    /// Uses binary units: 1023 stays "1023 B", and 1536 gives "1.5 KB".
    /// </summary>
    private static string FormatSize(uint bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024 * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}
