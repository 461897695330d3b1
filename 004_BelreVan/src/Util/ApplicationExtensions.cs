/*
 * Extension methods that hide, minimize or bring back the application's main window; each does
 * nothing when the application or its main window is null.
 */
using System.Security.Principal;
using System.Windows;

namespace BelreVan.Util
{
    public static class ApplicationExtensions
    {
        /// <summary>
        /// Hide also takes the window off the taskbar, so it can come back only through code such
        /// as the tray icon's ShowOnTop; HideToTaskbar only minimizes.
        /// </summary>
        public static void HideToTray(this Application application)
        {
            if (application?.MainWindow != null)
            {
                application.MainWindow.WindowState = WindowState.Minimized;
                application.MainWindow.Hide();
            }
        }

        public static void HideToTaskbar(this Application application)
        {
            if (application?.MainWindow != null)
            {
                application.MainWindow.WindowState = WindowState.Minimized;
            }
        }

        public static void Show(this Application application)
        {
            if (application?.MainWindow != null)
            {
                application.MainWindow.Show();
                // Setting Normal after Show undoes the minimizing that both hide methods do.
                application.MainWindow.WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// Topmost is set before showing and cleared after, so the window comes in front once but
        /// doesn't stay above other windows.
        /// </summary>
        public static void ShowOnTop(this Application application)
        {
            if (application?.MainWindow != null)
            {
                application.MainWindow.Topmost = true;
                application.MainWindow.Show();
                application.MainWindow.WindowState = WindowState.Normal;
                application.MainWindow.Topmost = false;
            }
        }
    }
}
