/*
 * Starts the launcher on a single-threaded apartment thread: it builds a WPF application and a
 * fixed-size main window, binds a new view model as the window's data context, and runs until that
 * window closes. Any exception raised while starting is shown in a message box.
 */
using System;
using System.Windows;

namespace DravoLix
{
    class MainApp
    {
        [STAThread]
        static void Main()
        {
            try
            {
                var PreLauncher = new Application();

                var ThisWindow = new MainWindow
                {
                    Title = "Contoso Launcher",
                    MinWidth = 640,
                    MinHeight = 360,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ResizeMode = ResizeMode.NoResize
                };

                // Created after the Application object, so Application.Current is already set when
                // the constructor calls Shutdown.
                var Model = new MainWindowViewModel();
                ThisWindow.DataContext = Model;

                PreLauncher.ShutdownMode = ShutdownMode.OnMainWindowClose;
                PreLauncher.Run(ThisWindow);

            }
            catch (Exception ex)
            {

                MessageBox.Show("Problem Starting Launcher. \nError:" + ex.ToString(), "Contoso Launcher", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
    }
}
