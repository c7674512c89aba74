using System;
using System.Windows.Input;
using GarteRo.Commands;

namespace GarteRo.ViewModels
{
    /// <summary>
    /// The dialog window closes itself on OkRequested or CancelRequested.
    /// </summary>
    public class InputDialogViewModel : ViewModelBase
    {
        private string _inputText = string.Empty;

        public string Prompt { get; set; } = string.Empty;

        public string InputText
        {
            get => _inputText;
            set { _inputText = value; RaisePropertyChanged(nameof(InputText)); }
        }

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }
        public event EventHandler? OkRequested;
        public event EventHandler? CancelRequested;

        public InputDialogViewModel()
        {
            OkCommand = new RelayCommand(() => OkRequested?.Invoke(this, EventArgs.Empty));
            CancelCommand = new RelayCommand(() => CancelRequested?.Invoke(this, EventArgs.Empty));
        }
    }
}
