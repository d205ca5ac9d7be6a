/*
 * Wraps a GSA entry for editing its alias and compression flag, writing each change straight
 * through to the entry and then calling OnModified. Toggling compression re-packs the entry's data
 * and raises change notifications for every derived size property so bound views refresh.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GsaEditor.Core.Models;

namespace GsaEditor.ViewModels;

/// <summary>
/// View model for editing a GSA entry's properties (alias, compression).
/// </summary>
public partial class EntryViewModel : ViewModelBase
{
    private readonly GsaEntry _entry;

    [ObservableProperty]
    private string _alias = string.Empty;

    [ObservableProperty]
    private bool _isCompressed;

    public EntryViewModel(GsaEntry entry)
    {
        _entry = entry;
        // Assigning the backing fields rather than the properties keeps the change callbacks from
        // running during construction.
        _alias = entry.Alias;
        _isCompressed = entry.IsCompressed;
    }

    public GsaEntry Entry => _entry;

    public uint OriginalSize => _entry.OriginalLength;
    public uint CompressedSize => _entry.CompressedLength;
    /// <summary>
    /// For example, 1000 original and 250 compressed bytes give "75.0%"; a zero original size
    /// returns "0.0%" instead of dividing by zero.
    /// </summary>
    public string CompressionRatio => 
        OriginalSize > 0 ? $"{(1.0 - (double)CompressedSize / OriginalSize) * 100:F1}%" : "0.0%";

    public string OriginalSizeText => FormatSize(OriginalSize);
    public string CompressedSizeText => FormatSize(CompressedSize);

    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        // 1536 bytes gives "1.5 KB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024):F1} MB";
    }

    partial void OnAliasChanged(string value)
    {
        if (_entry.Alias != value)
        {
            _entry.Alias = value;
            OnModified?.Invoke();
        }
    }

    partial void OnIsCompressedChanged(bool value)
    {
        if (_entry.IsCompressed != value)
        {
            // Re-pack the data
            var data = _entry.GetDecompressedData();
            // Data is fetched decompressed first, so re-packing starts from raw bytes whichever
            // state the entry was in.
            _entry.SetData(data, value);
            OnPropertyChanged(nameof(OriginalSize));
            OnPropertyChanged(nameof(CompressedSize));
            OnPropertyChanged(nameof(CompressionRatio));
            OnPropertyChanged(nameof(OriginalSizeText));
            OnPropertyChanged(nameof(CompressedSizeText));
            OnModified?.Invoke();
        }
    }

    public Action? OnModified { get; set; }
}
