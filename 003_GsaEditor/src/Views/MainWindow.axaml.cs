/*
 * Passes itself to the view model once loaded and holds back closing while edits are unsaved.
 */
using Avalonia.Controls;
using GsaEditor.ViewModels;

namespace GsaEditor.Views;

public partial class MainWindow : Window
{
    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        (DataContext as MainWindowViewModel)?.SetWindow(this);
    }

    protected override async void OnClosing(Avalonia.Controls.WindowClosingEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && vm.IsDirty)
        {
            // OnClosing is async void, so Cancel has to be set before the await. After
            // confirmation, IsDirty is cleared so the second Close passes straight through.
            e.Cancel = true;
            var ok = await GsaEditor.Helpers.Dialogs.ConfirmAsync(
                this, "未保存", "存在未保存的修改，确认退出吗？");
            if (ok)
            {
                vm.IsDirty = false;
                Close();
            }
        }

        base.OnClosing(e);
    }
}
