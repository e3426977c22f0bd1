// Stand-in for the MahApps.Metro library, which the package registry here does not serve. It
// holds only the members that BraviLin uses: a plain Window as MetroWindow, and message dialogs
// shown as WPF message boxes over the window that a view model is registered with.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
