/*
 * Holds process-wide state: the NLog logger and the full path of the helper executable. InitData
 * first makes that path absolute, next to the running assembly, and then builds the logging
 * configuration. Logger stays null until SetupNLog has run, so any logging call made before then
 * throws a NullReferenceException.
 */
using System.IO;
using System.Reflection;


namespace BranoVik
{
    class Global
    {
        static public NLog.Logger Logger = null;


        
        /// <summary>
        /// Holds just the bare file name until InitData prefixes the assembly directory.
        /// </summary>
        static public string VelveNixPath = VelveNixFileName;
        public const string VelveNixFileName = @"VelveNix.exe";

        static public string GetCurrentMethod()
        {
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();
            // Frame 0 is GetCurrentMethod itself, so frame 1 is the method that called it.
            System.Diagnostics.StackFrame sf = st.GetFrame(1);
            return sf.GetMethod().Name;
        }


        public static void InitData()
        {
            VelveNixPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)+"\\"+VelveNixFileName;
            
            SetupNLog(true);
            Logger.Info("App Path is {0}", VelveNixPath);
        }

        public static void SetupNLog(bool isDebug=false)
        {
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();

            NLog.Targets.FileTarget FileTarget1 = new NLog.Targets.FileTarget("f_BranoVik")
            {
                FileName = "Logs/BranoVik.log",   // output filename for your logs
                ArchiveFileName = "Logs/Archive/BranoVik-${shortdate}.log",   
                MaxArchiveDays = 30,                   // keep 30 days of logs
                ArchiveEvery = NLog.Targets.FileArchivePeriod.Day
            };

            // InitData passes true, which writes Debug through Fatal. With false, only Warn
            // through Fatal is written, so Info lines such as the app path are dropped.
            NLog.LogLevel level = isDebug ? NLog.LogLevel.Debug : NLog.LogLevel.Warn;
            config.AddRule(level, NLog.LogLevel.Fatal, FileTarget1, "*");

            // Apply config           
            NLog.LogManager.Configuration = config;

            // The empty logger name still matches the "*" rule above.
            Logger = NLog.LogManager.GetLogger("");
        }
    }
}
