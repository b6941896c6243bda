using LitJson;
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace VelveNix.Dialog
{
    /// <summary>
    /// SCardDialog.xaml 的互動邏輯: shows the bank's confirm page (_url), which talks to the
    /// dialog through window.external (ScriptObject).
    /// </summary>
    public partial class SCardDialog : Window
    {
        public int _dlg_id;
        public string _url;
        public ReaderFunc _readFunc;
        // The dialog data, encrypted by CDataEnc.
        public string _jsonDataIn;

        private ForBrowserWssBehavior wsBehavior;
        private JsonData replyJson = null;

        public SCardDialog(ForBrowserWssBehavior _wsBehavior)
        {
            InitializeComponent();
            wsBehavior = _wsBehavior;
            scardBrowser.ObjectForScripting = new ScriptObject(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            scardBrowser.Navigate(_url);
        }

        /// <summary>
        /// The page's reply, or {"cmd": CMD_ERR_CancelCommand} when the window was closed without one.
        /// </summary>
        public JsonData WaitReply()
        {
            if (replyJson != null)
                return replyJson;

            JsonData cancel = new JsonData();
            cancel["cmd"] = Results.CMD_ERR_CancelCommand;
            return cancel;
        }

        /// <summary>
        /// window.external of the confirm page.
        /// </summary>
        [ComVisible(true)]
        public class ScriptObject
        {
            private SCardDialog dialog;

            public ScriptObject(SCardDialog _dialog)
            {
                dialog = _dialog;
            }

            public string GetInitData()
            {
                return dialog._jsonDataIn;
            }

            /// <summary>
            /// Takes the reply, e.g. {"cmd": 0, "data": {"pin": "123456"}}, and closes the dialog.
            /// </summary>
            public void SetReply(string json)
            {
                dialog.replyJson = JsonMapper.ToObject(json);
                dialog.Dispatcher.BeginInvoke(new Action(dialog.Close));
            }

            /// <summary>
            /// The PIN typed on the virtual keyboard, empty when it was not submitted.
            /// </summary>
            public string GetPinByVirtualKeyboard()
            {
                VirtualKeyboardDialog vkDialog = new VirtualKeyboardDialog(dialog);
                vkDialog.ShowDialog();
                return vkDialog.isSubmit ? vkDialog.GetPIN() : string.Empty;
            }
        }
    }
}
