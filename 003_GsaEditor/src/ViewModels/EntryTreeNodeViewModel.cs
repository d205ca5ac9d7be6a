/*
 * Tree node for the archive view. Folder nodes only group children by path segment, while file
 * nodes carry the GsaEntry they show. FullPath holds the '/'-joined alias segments up to this
 * node.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GsaEditor.Core.Models;

namespace GsaEditor.ViewModels;

/// <summary>
/// 仓库树中的节点：既可以是文件夹（仅用于显示组织结构）也可以是文件。
/// </summary>
public partial class EntryTreeNodeViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _name = string.Empty;

    public string FullPath { get; set; } = string.Empty;

    public bool IsFolder { get; set; }

    public bool IsFile => !IsFolder;

    public GsaEntry? Entry { get; set; }

    public ObservableCollection<EntryTreeNodeViewModel> Children { get; } = new();
}
