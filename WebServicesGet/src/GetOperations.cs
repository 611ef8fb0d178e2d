/*
 * Fetches files from the configured web services and saves each response in the Plo folder.
 * Settings come from AppConfig when the class is first used. Configure copies them onto the shared
 * client and must run before TryTheVariousCalls. Each configured service is called in a fixed
 * order. WriteFile saves each response stream, naming the file with an id from NewId and copying
 * the bytes with StreamCopy. A failure is logged and rethrown, so any later services are skipped.
 */
using System;
using System.Globalization;
using System.IO;
using log4net;

namespace WebServicesGet
{
	public static class GetOperations
	{
		/// <summary>
		/// Guards only the counter increment in NewId.
		/// </summary>
		private static object locker = new object();
		/// <summary>
		/// Counter for the four-digit suffix made by NewId; starts at 0, then cycles from 1 to
		/// 9999.
		/// </summary>
		private static int id;
		/// <summary>
		/// Last id NewId returned, used to spot a repeat within the same millisecond.
		/// </summary>
		private static string oldId;

		private static ILog Log = LogManager.GetLogger(typeof(GetOperations));

		/// <summary>
		/// Read when the class is first used; a missing or invalid setting makes type
		/// initialization fail.
		/// </summary>
		private static AppConfig _config = AppConfig.GetConfig();

		/// <summary>
		/// ErrorLog is passed to the client's constructor as a delegate.
		/// </summary>
		private static Pelrenor.Web.Client.WebClient webClient = new Pelrenor.Web.Client.WebClient(ErrorLog);

		public static void Configure()
		{
			webClient.Accept = _config.Accept;
			webClient.Host = _config.Host;
			webClient.Participant = _config.Participant;
			webClient.Password = _config.Password;
			webClient.Protocol = _config.Protocol;
			webClient.ProxyAddress = _config.ProxyAddress;
			webClient.ProxyPort = _config.ProxyPort;
			webClient.UserName = _config.UserName;
            webClient.Timeout = _config.Timeout;
		}


		/// <summary>
		/// A service runs only when its key exists in config. Values are passed by position, so
		/// DoNmiDiscoveryAddress needs 17 entries, DoMsatsLimits needs 1 and the rest need 3. Blank
		/// entries arrive as null.
		/// </summary>
		public static void TryTheVariousCalls()
		{
			// Records which call is running so the catch can name it.
			string currentMethod = "";
			try
			{
				currentMethod = "DoNmiDetail";
				if (_config.DoNmiDetail != null)
					WriteFile(webClient.DoNmiDetail(_config.DoNmiDetail[0], _config.DoNmiDetail[1], _config.DoNmiDetail[2]), _config.Plo + "\\nmidetail.xml");

				currentMethod = "DoNmiDiscoveryDpid";
				if (_config.DoNmiDiscoveryDpid != null)
					WriteFile(webClient.DoNmiDiscoveryDpid(_config.DoNmiDiscoveryDpid[0], _config.DoNmiDiscoveryDpid[1], _config.DoNmiDiscoveryDpid[2]), _config.Plo + "\\dpid.xml");

				currentMethod = "DoNmiDiscoveryMeterSerial";
				if (_config.DoNmiDiscoveryMeterSerial != null)
					WriteFile(webClient.DoNmiDiscoveryMeterSerial(_config.DoNmiDiscoveryMeterSerial[0], _config.DoNmiDiscoveryMeterSerial[1], _config.DoNmiDiscoveryMeterSerial[2]), _config.Plo + "\\meterserial.xml");

				currentMethod = "DoNmiDiscoveryAddress";
				if (_config.DoNmiDiscoveryAddress != null)
					WriteFile(webClient.DoNmiDiscoveryAddress(_config.DoNmiDiscoveryAddress[0], _config.DoNmiDiscoveryAddress[1], _config.DoNmiDiscoveryAddress[2],
						_config.DoNmiDiscoveryAddress[3], _config.DoNmiDiscoveryAddress[4], _config.DoNmiDiscoveryAddress[5], _config.DoNmiDiscoveryAddress[6],
						_config.DoNmiDiscoveryAddress[7], _config.DoNmiDiscoveryAddress[8], _config.DoNmiDiscoveryAddress[9], _config.DoNmiDiscoveryAddress[10],
						_config.DoNmiDiscoveryAddress[11], _config.DoNmiDiscoveryAddress[12], _config.DoNmiDiscoveryAddress[13], _config.DoNmiDiscoveryAddress[14],
						_config.DoNmiDiscoveryAddress[15], _config.DoNmiDiscoveryAddress[16]), _config.Plo + "\\address.xml");

				currentMethod = "DoMsatsLimits";
				if (_config.DoMsatsLimits != null)
					WriteFile(webClient.DoMsatsLimits(_config.DoMsatsLimits[0]), _config.Plo + "\\msatslimits.xml");
				
			}
			catch (IndexOutOfRangeException)
			{
				// A too-short value list shows up as IndexOutOfRangeException; other exceptions
				// propagate without this message.
				Log.ErrorFormat("Call to [{0}] has not enough parameters", currentMethod);
				throw;
			}
		}

		private static string NewId()
		{
			// Millisecond timestamp plus the four-digit counter; a time ending 00.123 with id 0
			// gives text ending 1230000.
			string textId = string.Format(CultureInfo.CurrentCulture, "{0:yyyyMMddHHmmssfff}{1:0000}", DateTime.Now, id);
			// Matching the previous id means a repeat in the same millisecond; bumping the counter
			// turns ...1230000 into ...1230001.
			if (textId.Equals(oldId, StringComparison.CurrentCulture))
			{
				lock (locker)
				{
					id++;
					if (id > 9999)
						id = 1;
				}
				textId = string.Format(CultureInfo.CurrentCulture, "{0:yyyyMMddHHmmssfff}{1:0000}", DateTime.Now, id);
			}
			oldId = textId;
			return textId;
		}


		/// <summary>
		/// Reads 2048-byte chunks until Read returns 0 and writes only the bytes actually read.
		/// </summary>
		private static void StreamCopy(Stream inStream, Stream outStream)
		{
			int rawBytesRead = 2048;
			var rawBuffer = new byte[2048];
			while (true)
			{
				rawBytesRead = inStream.Read(rawBuffer, 0, rawBuffer.Length);

				if (rawBytesRead > 0)
					outStream.Write(rawBuffer, 0, rawBytesRead);
				else
					break;
			}
		}


		public static void ErrorLog(string message)
		{
			Log.Error(message);
		}
		

		private static void WriteFile(Stream stream, string fileFullPath)
		{
			try
			{
				// A null stream writes nothing and reports nothing.
				if (stream != null)
				{
					string fileName;
					// The extension follows Accept: zip if it contains "zip", otherwise xml. Only
					// the base name of fileFullPath is kept, so nmidetail.xml becomes nmidetail
					// plus the id plus .zip, directly in Plo.
					if (_config.Accept.ToLower(CultureInfo.CurrentCulture).Contains("zip"))
					{
						fileName = Path.Combine(_config.Plo, Path.GetFileNameWithoutExtension(fileFullPath) + NewId() + ".zip");
					}
					else
					{
						fileName = Path.Combine(_config.Plo, Path.GetFileNameWithoutExtension(fileFullPath) + NewId() + ".xml");
					}
					using (var outputFile = File.Create(fileName))
					{
						// Rewinds before copying; the stream must be seekable or this throws.
						stream.Position = 0;
						StreamCopy(stream, outputFile);
						
						if (_config.Console == true)
							Console.WriteLine(string.Format(CultureInfo.CurrentCulture, "{0:dd/MM/yyyy HH:mm:ss} Created file [{1}]", DateTime.Now, fileName));

						Log.InfoFormat("Success created [{0}]", fileName);
					}
				}
			}
			catch (Exception ex)
			{
				// Logs and rethrows, so TryTheVariousCalls stops at the first failed write.
				Log.Error("Exception file ", ex);
				if (_config.Console == true)
					Console.WriteLine("Exception file => " + ex.Message);
				throw;
			}
		}

	}
}
