/*
 * Code-behind for the main window. Once loaded, it hands itself to the view model so commands can
 * open pickers and dialogs. On closing, it cancels the close while the view model is dirty, asks
 * for confirmation, and if confirmed clears IsDirty and closes again.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using GsaEditor.Helpers;
using GsaEditor.ViewModels;

namespace GsaEditor.Views;

public partial class MainWindow : Window
{
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        if (DataContext is MainWindowViewModel vm)
            vm.SetWindow(this);
    }

    public string? GetEditorText()
    {
        // Looks the editor up by the name "TextEditor" and returns null if no such TextBox exists.
        var editor = this.FindControl<TextBox>("TextEditor");
        return editor?.Text;
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        var vm = DataContext as MainWindowViewModel;
        if (vm?.IsDirty == true)
        {
            // Cancel must be set before the await, because the closing event is decided before the
            // dialog returns; the later Close re-enters here and passes because IsDirty is now
            // false.
            e.Cancel = true;
            var confirmed = await Dialogs.ConfirmAsync(this, "Unsaved Changes", "You have unsaved changes. Quit anyway?");
            if (confirmed)
            {
                e.Cancel = false;
                vm.IsDirty = false;
                Close();
            }
        }
    }
}
