/*
 * Entry point that sets up log4net, loads the settings, and then polls the input folder until a
 * stop file appears. Each cycle posts matching XML files, then ZIP files, then looks for *.stp
 * files, so files found in a cycle are handled before the stop takes effect. It returns 0 on a
 * stop-file exit and 1 on any failure.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Config;

namespace WebServicesPost
{
    class Program
    {
        protected static readonly ILog Log = LogManager.GetLogger(typeof(Program));

        static int Main()
        {
            try
            {
                // Reads the log4net section of the application configuration. If this fails the
                // program cannot log, so it reports on the console and returns 1.
                XmlConfigurator.Configure();
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                String appName = Assembly.GetExecutingAssembly().GetName().Name;
                Log.Info(" ");
                Log.Info("Starting [" + appName + "] version [" + v.ToString() + "]");
                Log.Info("---------------------------------------------------------------");
                Log.Info(" ");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Log4net configuration failure " + ex.Message);
                Console.Write(ex.StackTrace);
                // Keeps the console message visible for ten seconds before the process ends; the
                // later failure paths wait the same way.
                Thread.Sleep(10000);
                return 1;
            }

            int returnCode = 0;
            try
            {
                // GetConfig throws on any bad setting, and the outer catch turns that into exit
                // code 1.
                AppConfig appConfig = AppConfig.GetConfig();
                if (!appConfig.ConfigurationOk)
                {
                    Log.Info("Stop due to error in configuration");
                    Console.WriteLine("Configuration is not ok, check log");
                    Thread.Sleep(10000);
                    return 1;
                }
                // Must run after GetConfig succeeds and before the first scan, so the client has
                // its settings.
                FileOperations.Configure();
         
                while (true) // Will cycle until exit is found, see stop file action
                {
                    // Look for any files to post
                    FileOperations.Scan(appConfig.Pli, appConfig.MaskXml, new FileAction(FileOperations.ProcessFile));
                    FileOperations.Scan(appConfig.Pli, appConfig.MaskZip, new FileAction(FileOperations.ProcessFile));

                    // Check for the stop file , SrvStop.stp
                    if (FileOperations.Scan(appConfig.Pli, "*.stp", new FileAction(FileOperations.StopFile)))
                        break; // forced stop

                    // Wait before next cycle
                    if (appConfig.CycleInSec > 0)
                        System.Threading.Thread.Sleep(appConfig.CycleInSec * 1000);
               }
               Log.Info("Normal exit by stop file");
            }
            catch (Exception ex)
            {
                returnCode = 1;
                Console.WriteLine("Fatal error, exiting. " + ex.Message);
                Log.Error("Fatal error, abnormal exit", ex);
                System.Threading.Thread.Sleep(10000);
            }

            return returnCode;
        }
    }
}
