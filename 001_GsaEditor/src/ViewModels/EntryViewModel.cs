/*
 * Wraps one GsaEntry for display. Alias and IsCompressed are copied from the entry once, in the
 * constructor, into observable properties. The size and ratio properties read the entry on each
 * access, and FormatSize turns byte counts into short text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GsaEditor.Core.Models;
using System;

namespace GsaEditor.ViewModels;

public partial class EntryViewModel : ViewModelBase
{
    public GsaEntry Entry { get; }

    [ObservableProperty] private string _alias = "";
    [ObservableProperty] private bool _isCompressed;

    public Action? OnModified { get; set; }

    public EntryViewModel(GsaEntry entry)
    {
        Entry = entry;
        Alias = entry.Alias;
        IsCompressed = entry.IsCompressed;
    }

    public uint OriginalSize => Entry.OriginalSize;
    public uint CompressedSize => Entry.CompressedSize;
    public string CompressionRatio => Entry.CompressionRatio;
    public string OriginalSizeText => FormatSize(Entry.OriginalSize);
    public string CompressedSizeText => FormatSize(Entry.CompressedSize);

    /// <summary>
    /// Uses 1024-based units with one decimal, e.g. 512 gives "512 B", 1536 gives "1.5 KB" and
    /// 3,145,728 gives "3.0 MB".
    /// </summary>
    private static string FormatSize(uint bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
