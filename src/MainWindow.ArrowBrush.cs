/*
 * Recolors a button's arrow icon by filling its path shapes with a theme brush picked by whether
 * the arrow is active.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalnoLor
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        internal void SetArrowBrush(Button btn, bool active)
        {
            var b = (Brush)Application.Current.Resources[active ? "ThemeTextBrush" : "ThemeDisabledTextBrush"];
            // Only Path shapes directly inside a Canvas held by a Viewbox are recolored; any other
            // content stays unchanged.
            if (btn.Content is Viewbox vb && vb.Child is System.Windows.Controls.Canvas icon)
                foreach (System.Windows.UIElement child in icon.Children)
                    if (child is System.Windows.Shapes.Path sp) sp.Fill = b;
        }
    }
}
