/*
 * Window code-behind that only loads its XAML; App sets its DataContext.
 */
using System.Windows;

namespace SaabLedFixer
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
