/*
 * Console entry point that sets up log4net and logs a start banner with the assembly name and
 * version. It then configures GetOperations and runs its service calls. The exit code is 0 on
 * success and 1 if logging setup or any call fails.
 */
using System;
using System.Reflection;
using System.Threading;

namespace WebServicesGet
{
	class Program
	{
		protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Program));

		static int Main()
		{
			Version thisProgramVersion;
			string thisProgramName;

			try
			{
				// Logging has to work first; a failure here can only be reported on the console.
				log4net.Config.XmlConfigurator.Configure();

				thisProgramVersion = typeof(Program).Assembly.GetName().Version;
				thisProgramName = typeof(Program).Assembly.GetName().Name;

				Log.Info(" ");
				Log.Info("Starting [" + thisProgramName + "] version [" + thisProgramVersion.ToString() + "]");
				Log.Info("---------------------------------------------------------------");
				Log.Info(" ");

			}
			catch (Exception ex)
			{
				Console.WriteLine("Log4net configuration failure " + ex.Message);
				Console.Write(ex.StackTrace);
				Thread.Sleep(10000);
				return 1;
			}

			int result = 0;
			try
			{
				// Must come before the calls so the client has host, credentials and proxy
				// settings.
				GetOperations.Configure();
				GetOperations.TryTheVariousCalls();
				Console.WriteLine("Normal exit");
				Thread.Sleep(5000);
				Log.Info("Normal exit");
				return 0;
			}
			catch(Exception ex)
			{ 
				// Any exception from setup or the calls becomes exit code 1 after a 10-second
				// pause.
				result = 1;
				Console.WriteLine("Fatal error, exiting. " + ex.Message);
				Log.Error("Fatal error, abnormal exit", ex);
				Thread.Sleep(10000);
			}

			return result;
		}
	}
}
