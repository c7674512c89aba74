/*
 * Edits one text file at a time. LoadFileAsync reads the file as UTF-8 into FileContent, and any
 * later change to FileContent, or to its alias FileContentText, sets IsModified. SaveOnlyAsync
 * writes the content to a .tmp file beside the target, moves it into place, and reports the
 * outcome in StatusMessage. SaveFileAsync and CloseEditor use IsModified to decide whether to
 * raise CloseRequested for listeners.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarteRo.Commands;
using GarteRo.Helpers;
using GarteRo.Models;
using GarteRo.Services;

namespace GarteRo.ViewModels
{
    /// <summary>
    /// ViewModel for the file editor - saves directly to disk
    /// </summary>
    public class FileEditorViewModel : ViewModelBase
    {
        private string _fileContent = string.Empty;
        private FileItem? _currentFile;
        private bool _isModified = false;
        private string _statusMessage = string.Empty;

        /// <summary>
        /// Raised after a save that leaves no unsaved edits, or on close with no edits or after
        /// choosing No.
        /// </summary>
        public event EventHandler? CloseRequested;

        public ICommand SaveFileCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CloseCommand { get; }
        /// <summary>
        /// These aliases return the same command instances, so they share state and CanExecute.
        /// </summary>
        public ICommand CancelCommand => CloseCommand;
        public ICommand SaveAndExitCommand => SaveFileCommand;

        public FileEditorViewModel()
        {
            SaveFileCommand = new RelayCommand(async () => await SaveFileAsync());
            // SaveCommand is enabled only while FileContent is non-empty; SaveFileCommand has no
            // such condition.
            SaveCommand = new RelayCommand(async () => await SaveOnlyAsync(), () => !string.IsNullOrEmpty(FileContent));
            CloseCommand = new RelayCommand(() => CloseEditor());
        }

        public string FileContent
        {
            get => _fileContent;
            set
            {
                if (_fileContent == value)
                    return;

                _fileContent = value;
                // Every change marks the document modified, including the assignment made while
                // loading, which LoadFileAsync clears afterwards.
                IsModified = true;
                RaisePropertyChanged(nameof(FileContent));
                (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                // FileContentText reads the same backing field, so both names are notified.
                RaisePropertyChanged(nameof(FileContentText));
            }
        }

        public string FileContentText
        {
            get => _fileContent;
            set
            {
                if (_fileContent == value)
                    return;
                // Delegates so modification tracking and the Save refresh stay in one place.
                FileContent = value;
                RaisePropertyChanged(nameof(FileContentText));
            }
        }

        public FileItem? CurrentFile
        {
            get => _currentFile;
            set
            {
                // Compared by reference; EditingFileName and FilePath are derived from this value,
                // so they are notified too.
                if (ReferenceEquals(_currentFile, value))
                    return;

                _currentFile = value;
                RaisePropertyChanged(nameof(CurrentFile));
                RaisePropertyChanged(nameof(EditingFileName));
                RaisePropertyChanged(nameof(FilePath));
            }
        }

        public string EditingFileName => CurrentFile?.Name ?? string.Empty;
        public string FilePath => CurrentFile?.Path ?? string.Empty;

        public bool IsModified
        {
            get => _isModified;
            set
            {
                if (_isModified == value)
                    return;
                _isModified = value;
                RaisePropertyChanged(nameof(IsModified));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (_statusMessage == value)
                    return;

                _statusMessage = value;
                RaisePropertyChanged(nameof(StatusMessage));
            }
        }

        public async Task LoadFileAsync(FileItem fileItem)
        {
            try
            {
                // Null or directory items are ignored and the current file stays as it was.
                if (fileItem == null || fileItem.IsDirectory)
                    return;

                CurrentFile = fileItem;

                // A missing file opens as an empty, modified document, so closing prompts and
                // SaveFileCommand creates the file.
                if (!File.Exists(fileItem.Path))
                {
                    FileContent = string.Empty;
                    // Set here too, since the setter changes nothing when the content was already
                    // empty.
                    IsModified = true;
                    return;
                }

                // Read as UTF-8; the assignment sets IsModified, which is then cleared because the
                // content matches the disk.
                string content = await File.ReadAllTextAsync(fileItem.Path, Encoding.UTF8);
                FileContent = content;
                IsModified = false;
            }
            catch (Exception ex)
            {
                // Errors are shown in a dialog; CurrentFile has already been switched by then.
                MessageBox.Show($"Failed to load file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task SaveOnlyAsync()
        {
            try
            {
                // Saving without a file, or with a directory, only reports a status message.
                if (CurrentFile == null || CurrentFile.IsDirectory)
                {
                    StatusMessage = "No file selected";
                    return;
                }

                string filePath = CurrentFile.Path;
                if (string.IsNullOrEmpty(filePath))
                {
                    StatusMessage = "Invalid path";
                    return;
                }

                // The content goes to a sibling file first, for example notes.txt to
                // notes.txt.tmp.
                string tempFile = filePath + ".tmp";

                // The snapshot written here is compared with FileContent after the write to set
                // IsModified.
                string savedContent = FileContent ?? string.Empty;
                await File.WriteAllTextAsync(tempFile, savedContent, Encoding.UTF8);

                try
                {
                    if (File.Exists(filePath))
                    {
                        // Attributes are reset so a read-only target can still be deleted.
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }

                    File.Move(tempFile, filePath);
                }
                catch
                {
                    // If the swap failed while the temp file remains, the target is deleted and
                    // the move is tried once more; a failure here reaches the outer catches.
                    if (File.Exists(tempFile))
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        File.Move(tempFile, filePath);
                    }
                }

                // Reached only when no exception escaped, so a cleared IsModified means the save
                // succeeded; SaveFileAsync relies on this. Edits typed during the write are not in
                // the file and keep the flag.
                IsModified = FileContent != savedContent;
                // Formatted as a 24-hour time, for example "Saved at 14:05:09".
                StatusMessage = $"Saved at {DateTime.Now:HH:mm:ss}";
            }
            catch (UnauthorizedAccessException)
            {
                // On any failure IsModified is left as it was, so SaveFileAsync will not close the
                // editor.
                StatusMessage = "Access denied";
            }
            catch (IOException)
            {
                StatusMessage = "I/O error";
            }
            catch (Exception)
            {
                StatusMessage = "Save failed";
            }
        }

        private async Task SaveFileAsync()
        {
            // Relies on SaveOnlyAsync clearing IsModified only after a successful save.
            await SaveOnlyAsync();

            // Close after successful save
            if (!IsModified)
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private void CloseEditor()
        {
            if (IsModified)
            {
                // Yes saves and closes only if the save succeeds, Cancel keeps the editor open,
                // and No falls through to close.
                var result = MessageBox.Show("You have unsaved changes. Do you want to save before closing?", "Unsaved Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    // Not awaited: this method returns at once, and SaveFileAsync raises
                    // CloseRequested later if the save succeeds.
                    _ = SaveFileAsync();
                    return;
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Reached with no changes or after choosing No, which discards the changes.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
