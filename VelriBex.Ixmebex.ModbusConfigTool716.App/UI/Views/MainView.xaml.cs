/*
 * Copies MainViewModel.JsonConfiguration into the editor's FlowDocument and writes the editor's
 * text back on each change. When the DataContext changes, the PropertyChanged subscription moves
 * to the new view model and the editor is filled from it. The shared isUpdatingEditor flag stops
 * one direction from setting off the other: filling the document raises TextChanged, and writing
 * back may raise PropertyChanged.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VelriBex.Ixmebex.ModbusConfigTool716.App.UI.JsonFormatting;
using VelriBex.Ixmebex.ModbusConfigTool716.App.UI.ViewModels;

namespace VelriBex.Ixmebex.ModbusConfigTool716.App.UI.Views
{
    /// <summary>
    /// The add-in's main view. The JSON editor's document can't be bound, so the view puts the
    /// view model's JSON into it through the formatter and writes the user's edits back.
    /// </summary>
    public partial class MainView : UserControl
    {
        private readonly ITextFormatter formatter = new PlainTextFormatter();
        private bool isUpdatingEditor;
        private MainViewModel viewModel;

        public MainView()
        {
            InitializeComponent();
            DataContextChanged += MainViewDataContextChanged;
        }

        private void MainViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing here keeps the old view model from refilling this editor after a
            // DataContext change.
            if (viewModel != null)
            {
                viewModel.PropertyChanged -= ViewModelPropertyChanged;
            }

            // A DataContext that is not a MainViewModel leaves viewModel null, and the editor
            // keeps its current text.
            viewModel = e.NewValue as MainViewModel;
            if (viewModel != null)
            {
                viewModel.PropertyChanged += ViewModelPropertyChanged;
                UpdateEditor();
            }
        }

        private void ViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.JsonConfiguration) && !isUpdatingEditor)
            {
                // Invoke runs UpdateEditor synchronously on the view's thread, so a notification
                // raised on another thread can still reach the document.
                Dispatcher.Invoke(UpdateEditor);
            }
        }

        private void UpdateEditor()
        {
            isUpdatingEditor = true;
            try
            {
                // A null JSON is shown as an empty editor.
                formatter.SetText(JsonEditor.Document, viewModel.JsonConfiguration ?? "");
            }
            finally
            {
                // The finally block clears the flag even if the formatter throws; otherwise every
                // later edit and notification would be ignored.
                isUpdatingEditor = false;
            }
        }

        private void JsonEditorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (isUpdatingEditor || viewModel == null)
            {
                return;
            }

            isUpdatingEditor = true;
            try
            {
                viewModel.JsonConfiguration = formatter.GetText(JsonEditor.Document);
            }
            finally
            {
                isUpdatingEditor = false;
            }
        }
    }
}
