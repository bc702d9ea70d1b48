using MahApps.Metro.Controls;

namespace DravoLix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            // This loads the window's XAML. Nothing that uses named elements may run before it.
            InitializeComponent();
        }
    }
}
