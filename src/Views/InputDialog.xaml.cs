using System.Windows;
using GarteRo.ViewModels;

namespace GarteRo.Views;

public partial class InputDialog : Window
{
    public string? Result { get; private set; }

    /// <summary>
    /// A modal text prompt. OK stores the typed text in Result, and Cancel leaves Result null.
    /// </summary>
    public InputDialog(string prompt = "Enter name:")
    {
        InitializeComponent();

        var viewModel = new InputDialogViewModel { Prompt = prompt };
        DataContext = viewModel;

        viewModel.OkRequested += (s, e) =>
        {
            Result = viewModel.InputText;
            // Setting DialogResult makes ShowDialog return true after OK and false after Cancel.
            DialogResult = true;
            Close();
        };

        viewModel.CancelRequested += (s, e) =>
        {
            Result = null;
            DialogResult = false;
            Close();
        };
    }
}
