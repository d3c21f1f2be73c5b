/*
 * Code-behind for the properties view. It copies a chosen code into the Type Mark parameter, and
 * it guards the rule tab behind a password. When the rule tab is locked and selected, the handler
 * moves back to the previous tab, shows a prompt, and reselects the rule tab only if unlocking
 * succeeds. _switchingTab stops the handler from reacting to its own SelectedIndex changes, and
 * _isPromptingPassword stops it from reacting while the dialog is open.
 */
namespace FenbeVel;

using System.Windows.Controls;
using System.Windows;
using FenbeVel.WPF;
using FenbeVel.WPF.BeldaTra;

public partial class AQPropertiesView : UserControl
{
    bool _switchingTab;
    bool _isPromptingPassword;

    public AQPropertiesView()
    {
        InitializeComponent();
    }

    private void TypeMarkComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count == 0) return;
        // Only picks made from an open dropdown write the value, so selection changes caused by
        // binding are ignored.
        if (e.AddedItems[0] is not MaterialCodeItem selected || !((ComboBox)sender).IsDropDownOpen) return;
        if (((FrameworkElement)sender).DataContext is not ParameterItem parameter || parameter.Name != "Type Mark") return;
        parameter.Value = selected.Code;
    }

    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_switchingTab || _isPromptingPassword) return;

        // Chỉ xử lý khi tự UI Tab đổi. Bâm structured/category vào field nội bộ không làm đổi selection.
        if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;
        // Selection events bubbled up from nested controls are already filtered out above; only
        // tab items count.
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not TabItem) return;

        if (DataContext is not AQPropertiesModel vm) return;
        const int ruleTabIndex = 1;
        if (MainTabs.SelectedIndex != ruleTabIndex || !vm.IsRuleTabLocked) return;

        // If nothing was removed, or the removed tab is no longer found and IndexOf gives -1, the
        // view falls back to the first tab.
        var previousIndex = 0;
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is TabItem removed)
        {
            previousIndex = MainTabs.Items.IndexOf(removed);
        }
        if (previousIndex < 0) previousIndex = 0;

        _isPromptingPassword = true;
        try
        {
            // The view moves off the locked tab before the dialog opens, so its content is not
            // shown during the prompt.
            _switchingTab = true;
            try { MainTabs.SelectedIndex = previousIndex; }
            finally { _switchingTab = false; }

            var input = AQInputDialog.Show("Nhập mật khẩu để mở Rule Settings:", "Rule Settings — Protected", "");
            if (input is not null && vm.TryUnlockRuleTab(input))
            {
                _switchingTab = true;
                try { MainTabs.SelectedIndex = ruleTabIndex; }
                finally { _switchingTab = false; }
                return;
            }

            // A null input shows no warning.
            if (input is not null)
            {
                AQMessageBox.ShowWarning(
                    "Sai mật khẩu. Liên hệ BIM manager để được cấp quyền sửa Rule Settings.",
                    "Rule Settings — Protected");
            }
        }
        finally
        {
            // Whatever path was taken, a still-locked rule tab is never left selected.
            if (vm.IsRuleTabLocked && MainTabs.SelectedIndex == ruleTabIndex)
            {
                _switchingTab = true;
                try { MainTabs.SelectedIndex = previousIndex; }
                finally { _switchingTab = false; }
            }
            _isPromptingPassword = false;
        }
    }
}
