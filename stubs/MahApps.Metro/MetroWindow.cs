// Stand-in for the MahApps.Metro package, which the package feed here doesn't serve:
// only what DravoLix uses, a plain WPF Window under MahApps.Metro's XAML namespace.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
