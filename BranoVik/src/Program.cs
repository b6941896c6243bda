using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace BranoVik
{
    static class Program
    {
        static void Main()
        {
            // Logger is set up here, before the service logs anything.
            Global.InitData();
            ServiceBase.Run(new Service1());
        }

        /// <summary>
        /// Starts the helper that serves the browser's WebSocket in the active console session.
        /// </summary>
        public static void StartWebSocket()
        {
            uint sessionId = ProcessAPI.WTSGetActiveConsoleSessionId();
            if (sessionId == ProcessAPI.NO_SESSION)
            {
                Global.Logger.Info("No session is attached to the console, {0} is not started", Global.VelveNixFileName);
                return;
            }
            ProcessAPI.CreateProcessBySessionID(Global.VelveNixPath, sessionId);
        }

        /// <summary>
        /// Stops every running helper, in all sessions.
        /// </summary>
        public static void StopWebSocket()
        {
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Global.VelveNixFileName)))
            {
                try
                {
                    Global.Logger.Info("Stop {0}, pid {1}, session {2}", Global.VelveNixFileName, process.Id, process.SessionId);
                    process.Kill();
                }
                catch (Exception e)
                {
                    Global.Logger.Error("Stop {0} failed: {1}", Global.VelveNixFileName, e.ToString());
                }
            }
        }
    }
}
