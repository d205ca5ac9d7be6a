using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GsaEditor.Core.Models;

namespace GsaEditor.ViewModels;

/// <summary>
/// Tree node representing a folder or file in the GSA archive.
/// </summary>
public partial class EntryTreeNodeViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isExpanded;

    public string FullPath { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    /// <summary>
    /// Always the opposite of IsFolder and raises no change notice, so IsFolder must be set before
    /// the node is shown.
    /// </summary>
    public bool IsFile => !IsFolder;
    public GsaEntry? Entry { get; set; }
    
    public ObservableCollection<EntryTreeNodeViewModel> Children { get; } = new();
}
