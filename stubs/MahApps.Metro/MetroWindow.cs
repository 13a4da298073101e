// Stand-in for MahApps.Metro (MetroWindow), which no package registry here serves.
// A plain Window: the app uses no MetroWindow-only member; it draws nothing of its own.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]
[assembly: XmlnsPrefix("http://metro.mahapps.com/winfx/xaml/controls", "mah")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }
}
