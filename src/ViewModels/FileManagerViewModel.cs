using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GarteRo.Commands;
using GarteRo.Models;

namespace GarteRo.ViewModels
{
    /// <summary>
    /// Browses the server folder: a folder tree, the listed folder's entries, and one editor for
    /// the files opened from it.
    /// </summary>
    public class FileManagerViewModel : ViewModelBase
    {
        private FileNodeViewModel? _selectedFileNode;
        private string _currentPath = string.Empty;

        public ObservableCollection<FileNodeViewModel> RootNodes { get; } = new();
        public ObservableCollection<FileItem> Items { get; } = new();

        /// <summary>
        /// One editor for the life of this view model, since the dashboard subscribes to its
        /// CloseRequested only once.
        /// </summary>
        public FileEditorViewModel Editor { get; } = new();
        public ICommand OpenItemCommand { get; }
        public event EventHandler<FileItem>? FileOpenRequested;

        public FileManagerViewModel(string installationPath)
        {
            // An empty path means the server folder that the rest of the launcher uses.
            string rootPath = string.IsNullOrEmpty(installationPath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarteRo", "Server")
                : installationPath;

            OpenItemCommand = new RelayCommand<FileItem>(async item => await OpenItemAsync(item));

            // A missing root leaves the tree and the list empty.
            if (Directory.Exists(rootPath))
            {
                RootNodes.Add(new FileNodeViewModel(rootPath));
                ListFolder(rootPath);
            }
        }

        public string CurrentPath
        {
            get => _currentPath;
            private set { _currentPath = value; RaisePropertyChanged(nameof(CurrentPath)); }
        }

        public FileNodeViewModel? SelectedFileNode
        {
            get => _selectedFileNode;
            set
            {
                _selectedFileNode = value;
                RaisePropertyChanged(nameof(SelectedFileNode));
                if (value != null) ListFolder(value.FullPath);
            }
        }

        private void ListFolder(string path)
        {
            Items.Clear();
            CurrentPath = path;
            if (!Directory.Exists(path)) return;

            var folder = new DirectoryInfo(path);
            foreach (var dir in folder.GetDirectories().OrderBy(d => d.Name))
            {
                Items.Add(new FileItem { Name = dir.Name, Path = dir.FullName, IsDirectory = true, Icon = "📁", Type = "Folder" });
            }
            foreach (var file in folder.GetFiles().OrderBy(f => f.Name))
            {
                string type = file.Extension.Length > 1 ? file.Extension.TrimStart('.').ToUpperInvariant() + " file" : "File";
                Items.Add(new FileItem { Name = file.Name, Path = file.FullName, Icon = "📄", Type = type, Size = FileItem.FormatSize(file.Length) });
            }
        }

        private async Task OpenItemAsync(FileItem? item)
        {
            if (item == null) return;
            if (item.IsDirectory)
            {
                ListFolder(item.Path);
                return;
            }

            await Editor.LoadFileAsync(item);
            FileOpenRequested?.Invoke(this, item);
        }

        /// <summary>
        /// A folder in the tree; its sub-folders are read when the tree asks for them.
        /// </summary>
        public class FileNodeViewModel
        {
            public FileNodeViewModel(string fullPath)
            {
                FullPath = fullPath;
                Name = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }

            public string Name { get; }
            public string FullPath { get; }

            public IEnumerable<FileNodeViewModel> Children =>
                Directory.Exists(FullPath)
                    ? new DirectoryInfo(FullPath).GetDirectories().OrderBy(d => d.Name).Select(d => new FileNodeViewModel(d.FullName)).ToList()
                    : new List<FileNodeViewModel>();
        }
    }
}
