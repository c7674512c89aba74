/*
 * Code-behind that only loads the control's XAML markup.
 */
using System.Windows.Controls;

namespace GarteRo.Views;

public partial class FileEditorView : UserControl
{
    public FileEditorView()
    {
        InitializeComponent();
    }
}
