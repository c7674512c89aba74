/*
 * Lets the user edit a group or member name in place and saves the edit. F2 or a double-click on
 * the selected group, or a double-click on the selected member, sets that item's IsEditing flag.
 * When an editor loses focus, the item's own commit command is run if it allows it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarteRo.ViewModels;

namespace GarteRo.Views;

public partial class AclControlView : UserControl
{
    public AclControlView()
    {
        InitializeComponent();
    }

    private void GroupsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F2)
        {
            // F2 with no selected group does nothing, and the key keeps going to the list.
            if (DataContext is AclControlViewModel vm && vm.SelectedGroup != null)
            {
                vm.SelectedGroup.IsEditing = true;
                // The key is marked handled so the list does not process F2 further.
                e.Handled = true;
            }
        }
    }

    private void GroupsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is AclControlViewModel vm && vm.SelectedGroup != null)
        {
            vm.SelectedGroup.IsEditing = true;
        }
    }

    private void MembersList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is AclControlViewModel vm && vm.SelectedMember != null)
        {
            vm.SelectedMember.IsEditing = true;
        }
    }

    // Также обрабатываем потерю фокуса или других форм ввода, чтобы сохранить правки мгновенно
    private void GroupEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        // The sender's DataContext is the row item, not the view's view model. The commit runs
        // only if CanExecute returns true, so the command decides whether the edit is valid.
        if (sender is FrameworkElement el && el.DataContext is AclControlViewModel.AclGroupViewModel group)
        {
            if (group.CommitEditCommand?.CanExecute(null) == true)
                group.CommitEditCommand.Execute(null);
        }
    }

    private void MemberEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        // The member editor follows the same rule: a missing command or one whose CanExecute
        // returns false leaves the edit uncommitted.
        if (sender is FrameworkElement el && el.DataContext is AclControlViewModel.AclMemberViewModel member)
        {
            if (member.CommitEditCommand?.CanExecute(null) == true)
                member.CommitEditCommand.Execute(null);
        }
    }
}
