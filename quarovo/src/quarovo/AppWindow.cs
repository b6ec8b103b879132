/*
 * Hidden native window for App: after normal processing, each message carrying the shared
 * registered id is passed as command (WParam) and data (LParam) to App.MessageReceived.
 */
using System.Windows;
using System.Windows.Forms;

namespace quarovo
{
    internal class AppWindow : NativeWindow
    {
        App app;

        int messageId;

        /// <summary>
        /// AppWindow.
        /// </summary>
        public AppWindow(App app, int messageId)
        {
            this.app = app;
            this.messageId = messageId;
        }

        /// <summary>
        /// Override WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (m.Msg == messageId)
            {
                app.MessageReceived(m.WParam.ToInt32(), m.LParam.ToInt32());
            }
        }
    }
}
