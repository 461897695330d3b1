using System;
using System.Security.Principal;
using System.Windows;

namespace BelreVan.Util
{
    public static class ApplicationExtensions
    {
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
                application.MainWindow.WindowState = WindowState.Normal;
            }
        }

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


    public class BytesCalculator
    {
        static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };

        public static string FormatWithCorrespondingSuffix(long value)
        {
            if (value < 0) { return "-" + FormatWithCorrespondingSuffix(-value); }

            int i = 0;
            decimal dValue = value;
            while (Math.Round(dValue, 1) >= 1000)
            {
                dValue /= 1024;
                i++;
            }

            var nDecimal = i > 2 ? 1 - System.Convert.ToInt32(Math.Round(dValue, 1) == Math.Round(dValue, 0)) : 0;

            return string.Format("{0:n" + nDecimal + "} {1}", dValue, SizeSuffixes[i]);
        }
    }

    public class DialogManager
    {
        static readonly Dialog.FinishDialog _finish = new Dialog.FinishDialog();

        public static void ShowDialog(string title, string message, MessageType type)
        {
            switch (type)
            {
                case MessageType.Finish:

                    if (_finish.Visibility == Visibility.Visible)
                    {
                        _finish.Focus();
                    }
                    else
                    {
                        _finish.ShowDialog();
                    }
                    break;

                case MessageType.Error:
                    new Dialog.ErrorDialog(title, message).ShowDialog();
                    break;

                default:
                    break;
            }
        }

        public static void ShowUpdateDialog(string title, string message, string link)
        {
            new Dialog.UpdateDialog(title, message, link).ShowDialog();
        }

        public static void ShowDisconnectDialog(string title, string message)
        {
            new Dialog.DisconnectDialog(title, message).ShowDialog();
        }

        public static void SetWindowPosition(Window window, bool isDialog)
        {
            if (isDialog)
            {
                window.Left = (SystemParameters.PrimaryScreenWidth / 2) - 130;
                window.Top = (SystemParameters.PrimaryScreenHeight / 2) - 110;
            }
            else
            {
                window.Left = (SystemParameters.PrimaryScreenWidth / 2) - 220;
                window.Top = (SystemParameters.PrimaryScreenHeight / 2) - 200;
            }
        }
    }
}
