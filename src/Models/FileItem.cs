/*
 * Describes one file or folder entry whose six settable properties raise PropertyChanged only when
 * assigned a different value, and offers a static formatter that turns a byte count into size
 * text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GarteRo.Models
{
    public class FileItem : INotifyPropertyChanged
    {
        private string _name = string.Empty;
        private string _path = string.Empty;
        private string _icon = string.Empty;
        private bool _isDirectory;
        private string _type = string.Empty;
        private string _size = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter raises the event
        /// for itself without passing a string.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name 
        { 
            get => _name; 
            set 
            { 
                // Assigning the same value returns early and raises no event; strings compare by
                // content, so an equal but separate string counts as unchanged.
                if (_name == value) return; 
                _name = value; 
                RaisePropertyChanged();
            } 
        }

        public string Path 
        { 
            get => _path; 
            set 
            { 
                if (_path == value) return; 
                _path = value; 
                RaisePropertyChanged();
            } 
        }

        public bool IsDirectory 
        { 
            get => _isDirectory; 
            set 
            { 
                if (_isDirectory == value) return; 
                _isDirectory = value; 
                RaisePropertyChanged(); 
            } 
        }

        public string Icon 
        { 
            get => _icon; 
            set 
            { 
                if (_icon == value) return; 
                _icon = value; 
                RaisePropertyChanged();
            } 
        }

        public string Type
        {
            get => _type;
            set
            {
                if (_type == value) return;
                _type = value;
                RaisePropertyChanged();
            }
        }

        public string Size
        {
            get => _size;
            set
            {
                if (_size == value) return;
                _size = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Counts below 1024 * 1024 bytes show as KB and larger ones as MB, both with one decimal
        /// in the current culture: 1536 gives "1.5 KB", 500 gives "0.5 KB", 3145728 gives "3.0 MB",
        /// and a negative count gives "0 B".
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes < 0) return "0 B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }

        /// <summary>
        /// Text conversions show the entry by its name alone.
        /// </summary>
        public override string ToString() => Name;
    }
}
