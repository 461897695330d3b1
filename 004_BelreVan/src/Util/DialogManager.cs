/*
 * Opens the program's dialogs modally and places windows near the primary screen's centre. The
 * finish dialog is one instance kept for the program's life: if it is already visible it only gets
 * focus, otherwise it is shown again, which works because its Closing handler hides it instead of
 * closing. Error, update and disconnect dialogs are new windows on each call, and Finish ignores
 * the title and message.
 */
using System.Windows;

namespace BelreVan.Util
{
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

        /// <summary>
        /// Subtracts about half a window's size from the screen's centre: on a 1920×1080 screen a
        /// dialog lands at 830, 430 and the main window at 740, 340.
        /// </summary>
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
