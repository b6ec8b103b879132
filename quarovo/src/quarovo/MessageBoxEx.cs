using System.Windows;

namespace quarovo
{
    /// <summary>
    /// Message box owned by the main window, when there is one.
    /// </summary>
    public static class MessageBoxEx
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            Window owner = Application.Current?.MainWindow;
            if (owner == null)
            {
                return MessageBox.Show(text, caption, button, image);
            }
            return MessageBox.Show(owner, text, caption, button, image);
        }
    }
}
