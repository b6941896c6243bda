using System;
using System.Net;
using System.Windows;
using WebSocketSharp.Server;

namespace VelveNix
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯: sets up logging and serves the browser pages' WebSocket on
    /// 127.0.0.1 while the window is open. Its Dispatcher shows the dialogs.
    /// </summary>
    public partial class MainWindow : Window
    {
        public static MainWindow instance = null;

        private WebSocketServer wsServer = null;

        public MainWindow()
        {
            InitializeComponent();
            instance = this;
            Global.InitData();

            int port = int.Parse(Config.ReadSetting("WebSocketPort"));
            wsServer = new WebSocketServer(IPAddress.Loopback, port, false);
            wsServer.AddWebSocketService<ForBrowserWssBehavior>("/");
            wsServer.Start();

            StatusText.Text = string.Format("讀卡元件已啟動，網頁連線位址: ws://127.0.0.1:{0}/", port);
            Global.Logger.Info("WebSocket server listens on ws://127.0.0.1:{0}/", port);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            wsServer.Stop();
            Global.Logger.Info("WebSocket server stopped");
        }
    }
}
