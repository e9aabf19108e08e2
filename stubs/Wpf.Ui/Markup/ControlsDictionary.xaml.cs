// Stands in for the WPF-UI library: code of ControlsDictionary.xaml.
using System.Windows;

namespace Wpf.Ui.Markup;

public partial class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary()
    {
        InitializeComponent();
    }
}
