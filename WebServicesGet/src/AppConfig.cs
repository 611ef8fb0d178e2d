using System;
using System.Configuration;

namespace WebServicesGet
{
	/// <description>
	/// <para>
	///    App.Config file app settings....
	/// </para>
	/// <para>
	///   <code>
	/// &lt;appSettings file="App_Settings.config"&gt;
	///     &lt;add key="Host" value="https://wem-api-qa.example"/&gt;
	///     &lt;add key="ProxyAddress" value=""/&gt; &lt;!-- Proxy server address. empty: do not use proxy... Also used as a firag to indicate proxy usage.  --&gt;
	///     &lt;add key="ProxyPort" value="8080"/&gt;
	///     &lt;add key="Participant" value="PM-Test"/&gt; 
	///     &lt;add key="Protocol" value="https"/&gt;  &lt;!-- default is  https  --&gt;
	///     &lt;add key="Accept" value="application/zip"/&gt; &lt;!-- default  is  application/zip --&gt;
	///     &lt;add key="Timeout" value="10000"/&gt;   &lt;!-- in milliseconds  --&gt;
	///     &lt;add key="UserName" value="myself"/&gt;
	///     &lt;add key="Password" value="mypassword"/&gt;
	///     &lt;add key="Plo" value="C:\WebServices\Plo"/&gt;  &lt;!-- place of the servce files --&gt;
	///     &lt;add key="DoNmiDetail" value="1900000000,20150918000000,20150918100000"/&gt;
	///     &lt;add key="DoNmiDiscoveryDpid" value="SAMPLE,SW001,20150918000000,20150918150000"/&gt;
	///     &lt;add key="DoNmiDiscoveryMeterSerial" value="METER00000001,N,20150901000000,20150930000000"/&gt;
	///     &lt;add key="DoNmiDiscoveryAddress" value="1,NA,NA,NA,SAMPLE ST,SAMPLETOWN,WA,6000,NA,NA,NA,NA,NA,NA,METER00000001,,"/&gt;
	///     &lt;add key="DoMsatsLimits" value="NEMMCO"/&gt;
	///     &lt;add key="Console" value="false"/&gt; &lt;!-- Set to true to activate console output --&gt;
	///   &lt;/appSettings&gt;
	///   </code>
	/// </para>
	/// </description> 
	internal class AppConfig
	{
		/// <summary>
		/// Lazily created singleton; GetConfig builds it once under thisLock and every later call
		/// returns the same instance.
		/// </summary>
		private static AppConfig appConfig = null;
		private static object thisLock = new Object();

		private AppConfig()
		{
		}

		private string protocol = "https";

		/// <summary>
		///  Message protocol either http or https
		/// </summary>
		public string Protocol
		{
			get { return protocol; }
			set { protocol = value; }
		}


		private string host;

		/// <summary>
		/// Host to connect to
		/// </summary>
		public string Host
		{
			get { return host; }
			set { host = value; }
		}


		private string proxyAddress;

		/// <summary>
		/// Proxy server....
		/// </summary>
		public string ProxyAddress
		{
			get { return proxyAddress; }
			set { proxyAddress = value; }
		}

		private int proxyPort;

		/// <summary>
		/// Proxy server port....
		/// </summary>
		public int ProxyPort
		{
			get { return proxyPort; }
			set { proxyPort = value; }
		}


		private int timeout = 10000; // 10 seconds

		/// <summary>
		///  Timeout in milliseconds
		/// </summary>
		public int Timeout
		{
			get { return timeout; }
			set { timeout = value; }
		}


		private string participant;

		/// <summary>
		/// Participant sending the message....
		/// </summary>
		public string Participant
		{
			get { return participant; }
			set { participant = value; }
		}


		private string accept;

		/// <summary>
		/// Accept format for the returned service file... Normally be application/zip
		/// </summary>
		public string Accept
		{
			get { return accept; }
			set { accept = value; }
		}

		private string plo;  // Place Of Service

		/// <summary>
		/// Place the service files are stored.
		/// </summary>
		public string Plo
		{
			get { return plo; }
			set { plo = value; }
		}


		private string userName;

		/// <summary>
		/// User name for authentication
		/// </summary>
		public string UserName
		{
			get { return userName; }
			set { userName = value; }
		}


		private string password;

		/// <summary>
		/// Password for authentication
		/// </summary>
		public string Password
		{
			get { return password; }
			set { password = value; }
		}


		private string[] doNmiDetail;

		/// <summary>
		/// Specify parameters for DoNmiDetail service 1,2,3...
		/// </summary>
		public string[] DoNmiDetail
		{
			get { return doNmiDetail; }
			set { doNmiDetail = value; }
		}


		private string[] doNmiDiscoveryDpid;

		/// <summary>
		/// Specify parameters for DoNmiDiscoveryDpid1,2,3..
		/// </summary>
		public string[] DoNmiDiscoveryDpid
		{
			get { return doNmiDiscoveryDpid; }
			set { doNmiDiscoveryDpid = value; }
		}


		private string[] doNmiDiscoveryMeterSerial;

		/// <summary>
		/// Specify parameters for DoNmiDiscoveryMeterSerial.... 1,2,3...
		/// </summary>
		public string[] DoNmiDiscoveryMeterSerial
		{
			get { return doNmiDiscoveryMeterSerial; }
			set { doNmiDiscoveryMeterSerial = value; }
		}


		private string[] doNmiDiscoveryAddress;

		/// <summary>
		/// Swecidy parameters for DoNmiDiscoveryAddress 1,2,3...
		/// </summary>
		public string[] DoNmiDiscoveryAddress
		{
			get { return doNmiDiscoveryAddress; }
			set { doNmiDiscoveryAddress = value; }
		}


		private string[] doMsatsLimits;

		/// <summary>
		/// Specify parameters for DoMsatsLimis..
		/// </summary>
		public string[] DoMsatsLimits
		{
			get { return doMsatsLimits; }
			set { doMsatsLimits = value; }
		}


		private bool console;

		/// <summary>
		/// Specify whether console output will be written to..
		/// </summary>
		public bool Console
		{
			get { return console; }
			set { console = value; }
		}


		/// <summary>
		/// Required setting: a missing, empty or whitespace-only value throws ArgumentNullException
		/// naming the key, and the returned value is trimmed.
		/// </summary>
		private static string CheckNull(string key)
		{
			string value = ConfigurationManager.AppSettings[key];
			if (string.IsNullOrEmpty(value))
				throw new ArgumentNullException(key, "Config item null [" + key + "]");
			value = value.Trim();
			if (string.IsNullOrEmpty(value))
				throw new ArgumentNullException(key, "Config item blank [" + key + "]");
			return value;
		}

		/// <summary>
		/// Optional integer: a missing or empty key yields initValue, but any present value that
		/// int.TryParse rejects throws, so " 8080 " or "8080ms" is an error, not the default.
		/// </summary>
		private static int CheckInt(string key, int initValue)
		{
			int value = initValue;
			string numberAsString = ConfigurationManager.AppSettings[key];
			if (!string.IsNullOrEmpty(numberAsString) && !int.TryParse(numberAsString, out value))
			{
				throw new FormatException(key + "  is not a valid integer");
			}
			return value;
		}

		/// <summary>
		/// Optional boolean: missing or empty means false; only values bool.TryParse accepts
		/// ("true"/"false", any case) are allowed, anything else throws.
		/// </summary>
		private static bool CheckBool(string key)
		{
			bool value = false;
			string boolAsString = ConfigurationManager.AppSettings[key];
			if (!string.IsNullOrEmpty(boolAsString) && !bool.TryParse(boolAsString, out value))
			{
				throw new FormatException(key + "  is not a valid boolean");
			}
			return value;
		}

		/// <summary>
		/// Optional comma list: a missing or empty key returns null, which callers treat as "skip
		/// this service"; a whitespace-only value throws instead.
		/// </summary>
		private static string[] CheckValues(string key)
		{
			string[] value = null;
			string values = ConfigurationManager.AppSettings[key];
			if (string.IsNullOrEmpty(values))
				return value;
			values = values.Trim();
			if (string.IsNullOrEmpty(values))
				throw new ArgumentNullException(key, "Config item blank [" + key + "]");
			// Split keeps empty fields, so the element count always equals commas plus one; "A,,B"
			// gives three elements with the middle one null.
			value = values.Split(",".ToCharArray());
			for (int i = 0; i < value.Length; i++)
			{
				// Blank fields become null rather than "", so trailing empty fields in the
				// DoNmiDiscoveryAddress example still occupy their positions up to index 16.
				string thisValue = value[i].Trim();
				if (string.IsNullOrEmpty(thisValue))
				{
					value[i] = null;
				}
				else
				{
					value[i] = thisValue;
				}
			}
			return value;
		}

		public static AppConfig GetConfig()
		{
			lock (thisLock)
			{
				if (appConfig == null)
				{
					AppConfig config = new AppConfig();

					// Validation order matters only for which error is reported first; the first
					// missing required key stops loading, and appConfig stays null until every
					// check has passed.
					config.Accept = CheckNull("Accept");
					config.Host = CheckNull("Host");
					config.Participant = CheckNull("Participant");
					config.Protocol = CheckNull("Protocol");
					// The comparison is case-sensitive, so "HTTPS" is rejected.
					if (!config.Protocol.Equals("http", StringComparison.CurrentCulture) && !config.Protocol.Equals("https", StringComparison.CurrentCulture))
						throw new FormatException("Protocol incorrect must be http or https");
					// ProxyAddress is read raw with no trim or null check; null or empty passes
					// straight through to the web client.
					config.ProxyAddress = ConfigurationManager.AppSettings["ProxyAddress"];
					// 8080 and 10000 apply only when the key is absent or empty.
					config.ProxyPort = CheckInt("ProxyPort", 8080);
					config.Timeout = CheckInt("Timeout", 10000);
					config.UserName = CheckNull("UserName");
					config.Password = CheckNull("Password");
					config.Plo = CheckNull("Plo");
					config.DoNmiDetail = CheckValues("DoNmiDetail");
					config.DoNmiDiscoveryDpid = CheckValues("DoNmiDiscoveryDpid");
					config.DoNmiDiscoveryMeterSerial = CheckValues("DoNmiDiscoveryMeterSerial");
					config.DoNmiDiscoveryAddress = CheckValues("DoNmiDiscoveryAddress");
					config.DoMsatsLimits = CheckValues("DoMsatsLimits");
					config.Console = CheckBool("Console");
					appConfig = config;
				}
				return appConfig;
			}
		}

	}
}
