/*
 * Windows service shell around the WebSocket server and the per-user helper executable. OnStart
 * and OnStop start and stop the server through Program. OnSessionChange launches the helper at
 * Global.VelveNixPath into a session on logon or remote connect. Session events reach it only
 * because the designer sets CanHandleSessionChangeEvent.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace BranoVik
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            InitializeComponent();

        }

        protected override void OnStart(string[] args)
        {
            // Catching here keeps a failed WebSocket start from making the service start itself
            // fail; the error is only logged.
            try
            {
                Program.StartWebSocket();

            }
            catch (Exception e)
            {
                Global.Logger.Error(@"@@@ 程式執行期間發生未預期例外錯誤:{0}", e.ToString());
            }
        }
        protected override void OnStop()
        {
            Global.Logger.Info("Will Stop service");
            // There is no try block, so any exception from stopping propagates to ServiceBase.
            Program.StopWebSocket();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Global.Logger.Info("OnSessionChange called");
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    try
                    {
                        Global.Logger.Info("SessionChange is Logon");
                        // SessionId is an int, so a negative id makes Convert.ToUInt32 throw
                        // OverflowException, which the catch below logs.
                        ProcessAPI.CreateProcessBySessionID(Global.VelveNixPath, Convert.ToUInt32(changeDescription.SessionId));
                    }
                    catch (Exception e)
                    {
                        Global.Logger.Error(string.Format("Exception occur when trying to CreateProcess when logon: {0}", e.ToString()));

                    }

                    break;
                // A reconnecting remote session gets the same launch as a fresh logon.
                case SessionChangeReason.RemoteConnect:
                    Global.Logger.Info("SessionChange is RemoteConnect");
                    try
                    {
                        ProcessAPI.CreateProcessBySessionID(Global.VelveNixPath, Convert.ToUInt32(changeDescription.SessionId));

                    }
                    catch (Exception e)
                    {
                        Global.Logger.Error(string.Format("Exception occur when trying to CreateProcess when user connect: {0}",e.ToString()));
                    }
                    break;
                // Logoff is only logged; the helper process is not stopped here.
                case SessionChangeReason.SessionLogoff:
                    Global.Logger.Debug("SessionChange is Logoff");
                    break;
                // Any other reason, such as lock or unlock, is only logged at Debug level.
                default:
                    Global.Logger.Debug(string.Format("SessionChange type is {0}, session id is {1}", changeDescription.Reason, changeDescription.SessionId));
                    break;
            }
        }
    }
}
