/*
 * Holds one node of the archive's entry tree: a display name and expansion state that raise change
 * notifications, a path, a folder flag, an optional GsaEntry and child nodes; IsFile is the
 * negation of IsFolder.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GsaEditor.Core.Models;
using System.Collections.ObjectModel;

namespace GsaEditor.ViewModels;

public partial class EntryTreeNodeViewModel : ViewModelBase
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private bool _isExpanded;
    public string FullPath { get; set; } = "";
    public bool IsFolder { get; set; }
    public bool IsFile => !IsFolder;
    public GsaEntry? Entry { get; set; }
    public ObservableCollection<EntryTreeNodeViewModel> Children { get; } = new();
}
