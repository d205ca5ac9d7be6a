/*
 * Main window code-behind that connects a MainWindowViewModel to a text editor and an archive
 * tree. On load the window hands itself to the view model and listens for its property changes.
 * New preview text is copied into the editor, a newly selected entry picks a TextMate grammar from
 * its alias extension, and a newly selected node is pushed into the tree. Tree selection flows
 * back to the view model through the selection handler. Closing with unsaved changes is cancelled
 * until the user confirms.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit.TextMate;
using GsaEditor.Helpers;
using GsaEditor.ViewModels;
using System;
using System.ComponentModel;
using System.IO;
using TextMateSharp.Grammars;

namespace GsaEditor.Views;

public partial class MainWindow : Window {
	/// <summary>
	/// Set only after the user confirms discarding changes, so the following Close call passes
	/// through OnClosing without asking again.
	/// </summary>
	private bool _forceClose;
	private AvaloniaEdit.TextEditor? _textEditor;
	private AvaloniaEdit.TextMate.TextMate.Installation? _textMateInstall;
	private readonly RegistryOptions _registryOptions;

	public MainWindow() {
		InitializeComponent();
		_registryOptions = new RegistryOptions(ThemeName.DarkPlus);

		// Initialize TextMate for dark syntax highlighting
		_textEditor = this.FindControl<AvaloniaEdit.TextEditor>("TextEditor");
		if (_textEditor != null) {
			// Kept so later selections can swap grammars; it stays null if the editor control is
			// not found, which makes ApplySyntaxHighlighting do nothing.
			_textMateInstall = _textEditor.InstallTextMate(_registryOptions);
		}
	}

	protected override void OnLoaded(RoutedEventArgs e) {
		base.OnLoaded(e);

		if (DataContext is MainWindowViewModel vm) {
			vm.SetWindow(this);

			// Subscribe to ViewModel property changes
			vm.PropertyChanged += ViewModel_PropertyChanged;
		}
	}

	private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
		if (sender is not MainWindowViewModel vm) return;

		if (e.PropertyName == nameof(MainWindowViewModel.PreviewText)) {
			// Update the editor text when the preview text changes
			if (_textEditor != null && vm.PreviewText != null) {
				_textEditor.Text = vm.PreviewText;
			} else if (_textEditor != null) {
				_textEditor.Text = string.Empty;
			}
		}

		if (e.PropertyName == nameof(MainWindowViewModel.SelectedEntry)) {
			// Apply syntax highlighting based on file type
			ApplySyntaxHighlighting(vm);
		}

		if (e.PropertyName == nameof(MainWindowViewModel.SelectedNode)) {
			// Sync tree selection with ViewModel (one-way: VM -> tree)
			var tree = this.FindControl<TreeView>("ArchiveTree");
			// The reference check skips posting when the tree already shows the node, as it does
			// when the change came from TreeView_SelectionChanged.
			if (tree != null && vm.SelectedNode != null && !ReferenceEquals(tree.SelectedItem, vm.SelectedNode)) {
				// Defer to avoid re-entrancy during binding update
				Dispatcher.UIThread.Post(() => tree.SelectedItem = vm.SelectedNode, DispatcherPriority.Background);
			}
		}
	}

	private void ApplySyntaxHighlighting(MainWindowViewModel vm) {
		if (_textMateInstall == null || vm.SelectedEntry == null) return;

		string alias = vm.SelectedEntry.Alias;
		// For example, an alias "scripts/main.LUA" yields ".lua" for the lookup.
		string ext = Path.GetExtension(alias).ToLowerInvariant();

		var language = _registryOptions.GetLanguageByExtension(ext);
		if (language != null) {
			_textMateInstall.SetGrammar(_registryOptions.GetScopeByLanguageId(language.Id));
		} else {
			// Default to plain text if no grammar found
			_textMateInstall.SetGrammar(null);
		}
	}

	public string? GetEditorText() => _textEditor?.Text;

	private void TreeView_SelectionChanged(object? sender, SelectionChangedEventArgs e) {
		if (DataContext is MainWindowViewModel vm && sender is TreeView tree) {
			vm.SelectedNode = tree.SelectedItem as EntryTreeNodeViewModel;
		}
	}

	protected override async void OnClosing(WindowClosingEventArgs e) {
		base.OnClosing(e);

		// Prevent recursive closing
		if (_forceClose) return;

		if (DataContext is MainWindowViewModel vm && vm.IsDirty) {
			// Cancelled before the await, because the close decision is read as soon as the
			// handler yields at the dialog.
			e.Cancel = true;
			bool confirmed = await Dialogs.ConfirmAsync(
				this,
				"Unsaved Changes",
				"You have unsaved changes. Close without saving?"
			);
			if (confirmed) {
				_forceClose = true;
				// Re-enters OnClosing, which now returns early because _forceClose is set.
				Close();
			}
		}
	}
}
