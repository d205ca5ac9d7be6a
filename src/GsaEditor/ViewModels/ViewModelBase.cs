using CommunityToolkit.Mvvm.ComponentModel;

namespace GsaEditor.ViewModels;

/// <summary>
/// Base of the app's view models: change notices come from ObservableObject.
/// </summary>
public class ViewModelBase : ObservableObject
{
}
