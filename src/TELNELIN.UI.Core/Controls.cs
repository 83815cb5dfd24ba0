using System.Windows.Controls;

// The maker's control library as far as the updater's XAML uses it: each control is its WPF
// namesake and nothing more.
namespace TELNELIN.UI.Core.Controls
{
    public class LMSUserControl : UserControl { }

    public class LMSButton : Button { }

    public class LMSTextBlock : TextBlock { }

    public class LMSCheckBox : CheckBox { }

    public class LMSComboBox : ComboBox { }

    public class LMSGroupBox : GroupBox { }

    public class LMSListView : ListView { }

    public class LMSMenuItem : MenuItem { }
}
