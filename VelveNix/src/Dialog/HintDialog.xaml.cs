/*
 * Shows a message window without blocking: one method displays caller text, the other a fixed
 * disconnect notice about releasing the card reader.
 */
using System.Windows;

namespace VelveNix.Dialog
{
    /// <summary>
    /// HintDialog.xaml 的互動邏輯
    /// </summary>
    public partial class HintDialog : Window
    {
        public HintDialog()
        {
            this.InitializeComponent();
        }

        public void ShowHint(string msg)
        {
            this.HintTextBox.Text = msg;
            // Show returns at once, so the caller keeps running while the hint stays open.
            Show();
        }

        public void ShowDisconnect()
        {
            this.HintTextBox.Text = "與網頁連線已中斷，\r\n請於二代確認型讀卡機按下取消鍵，或重新拔插卡片，\r\n以釋放操作中的讀卡機！";
            Show();
        }
    }
}
