// Stands in for the AdonisUI window library: a plain WPF window, with none of its theming.
using System.Windows;

namespace AdonisUI.Controls
{
    public class AdonisWindow : Window
    {
    }
}
