/*
 * Reads the program's settings from the appSettings section of the application configuration into
 * one cached AppConfig instance. GetConfig builds that instance under a lock, filling each
 * property through CheckNull, CheckInt and CheckBool. It marks the instance good only after every
 * check has passed. Later calls return the cached instance without rereading the settings, so
 * edits take effect only on a new run. Other classes read settings through the instance that
 * GetConfig returns.
 */
using System;
using System.Configuration;

namespace WebServicesPost
{
   /// <summary>
   /// Application configuration as defined in App.config
   /// </summary>
   internal class AppConfig
   {
       /// <summary>
       /// Private so that instances come only from GetConfig, which keeps one shared instance.
       /// </summary>
       private AppConfig()
       {
       }

       /// <summary>
       /// Set true as the last step of GetConfig; while it is false, the next GetConfig call
       /// rebuilds the instance from scratch.
       /// </summary>
       private bool configurationOk;
       public bool ConfigurationOk
       {
           get { return configurationOk; }
           set { configurationOk = value; }
       }

       /// <summary>
       /// Cached instance shared by every caller of GetConfig; it is replaced only while thisLock
       /// is held.
       /// </summary>
       private static AppConfig appConfig;

       /// <summary>
       /// This https default, and the timeout and cycle defaults below, are overwritten whenever
       /// GetConfig runs, because it assigns every property; Protocol is mandatory there.
       /// </summary>
       private string protocol = "https";
       public string Protocol
       {
           get { return protocol; }
           set { protocol = value; }
       }

       private string host;
       public string Host
       {
           get { return host; }
           set { host = value; }
       }

       private String proxyAddress;
       public String ProxyAddress
       {
           get { return proxyAddress; }
           set { proxyAddress = value; }
       }

       private Int32 proxyPort;
       public Int32 ProxyPort
       {
           get { return proxyPort; }
           set { proxyPort = value; }
       }

       private string resource;
       public string Resource
       {
           get { return resource; }
           set { resource = value; }
       }

       private string participant;
       public string Participant
       {
           get { return participant; }
           set { participant = value; }
       }
       private string accept;
       public string Accept
       {
           get { return accept; }
           set { accept = value; }
       }

       private string pli;
       public string Pli
       {
           get { return pli ; }
           set { pli = value; }
       }

       private string plo;
       public string Plo
       {
           get { return plo ; }
           set { plo = value; }
       }

       private string maskZip;
       public string MaskZip
       {
           get { return maskZip ; }
           set { maskZip = value; }
       }

       private string maskXml;
       public string MaskXml
       {
           get { return maskXml ; }
           set { maskXml = value; }
       }

       private string userName;
       public string UserName
       {
           get { return userName; }
           set { userName = value; }
       }

       private string password;
       public string Password
       {
           get { return password; }
           set { password = value; }
       }

       private Int32 timeout = 10000;
       public Int32 Timeout
       {
           get { return timeout; }
           set { timeout = value; }
       }

       private Int32 cycleInSec = 10;
       public Int32 CycleInSec
       {
           get { return cycleInSec; }
           set { cycleInSec = value; }
       }

       private bool console;
       public bool Console
       {
           get { return console; }
           set { console = value; }
       }

       /// <summary>
       /// Returns a mandatory setting with surrounding white space removed, e.g. "  abc " gives
       /// "abc". A missing or empty key throws with "null" in the text, and a key holding only
       /// spaces throws with "blank"; both pass that text to ArgumentNullException as the parameter
       /// name.
       /// </summary>
       private static string CheckNull(string key)
       {
           string val = System.Configuration.ConfigurationManager.AppSettings[key];
           if (String.IsNullOrEmpty(val)) throw new ArgumentNullException("Config item null ["+key+"]");
           val = val.Trim();
           if (String.IsNullOrEmpty(val)) throw new ArgumentNullException("Config item blank [" + key + "]");
           return val;
       }

       /// <summary>
       /// Returns initValue when the key is missing or empty, otherwise the parsed value. Text that
       /// is not an Int32, such as "10s" or a number above 2147483647, throws FormatException
       /// rather than falling back to the default.
       /// </summary>
       private static Int32 CheckInt(string key, Int32 initValue)
       {
           Int32 result = initValue;
           string val = System.Configuration.ConfigurationManager.AppSettings[key];
           if (!String.IsNullOrEmpty(val) && (!Int32.TryParse(val, out result)))
           {
               throw new FormatException(key + "  is not a valid integer");
           }
           return result;
       }
       /// <summary>
       /// Missing or empty keys give false. Boolean.TryParse accepts true or false in any letter
       /// case, and anything else throws FormatException.
       /// </summary>
       private static bool CheckBool(string key)
       {
           bool result = false;
           string val = System.Configuration.ConfigurationManager.AppSettings[key];
           if (!String.IsNullOrEmpty(val) && (!Boolean.TryParse(val, out result)))
           {
               throw new FormatException(key + "  is not a valid boolean");
           }
           return result;
       }

       /// <summary>
       /// Serializes GetConfig so two threads cannot build or replace the cached instance at the
       /// same time.
       /// </summary>
       private static object thisLock = new object();
       /// <summary>
       /// Builds the configuration under a lock until it succeeds once. Any failed check throws out
       /// of this method instead of returning ConfigurationOk false.
       /// </summary>
       public static AppConfig GetConfig()
       {
           lock (thisLock)
           {
               // Rebuilds when nothing is cached, or when an earlier build threw partway, which
               // leaves a new instance with ConfigurationOk false in appConfig.
               if (appConfig == null || !appConfig.ConfigurationOk)
               {
                   appConfig = new AppConfig();
                   appConfig.ConfigurationOk = false;
                   // Mandatory values 
                   appConfig.Accept = CheckNull("Accept");
                   appConfig.Host = CheckNull("Host");
                   appConfig.Participant = CheckNull("Participant");
                   appConfig.Protocol = CheckNull("Protocol");
                   // The comparison is case-sensitive, so "HTTPS" is rejected.
                   if ( !(appConfig.Protocol.Equals("http",StringComparison.CurrentCulture) ||
                          appConfig.Protocol.Equals("https",StringComparison.CurrentCulture)))
                       throw new FormatException("Protocol incorrect must be http or https");

                   appConfig.Resource = CheckNull("Resource");
                   // Both ends need a slash: "/a/b/" passes, "/a/b" throws, and "/" alone also
                   // passes.
                   if (!(appConfig.Resource.StartsWith("/", StringComparison.CurrentCultureIgnoreCase) &&
                          appConfig.Resource.EndsWith("/",StringComparison.CurrentCultureIgnoreCase))) 
                       throw new ArgumentException("Resource must start and end with /");

                   // Optional and read without CheckNull, so it may be null or keep surrounding
                   // spaces.
                   appConfig.ProxyAddress = System.Configuration.ConfigurationManager.AppSettings["ProxyAddress"];
                   // Defaults apply only when the key is absent or empty: ProxyPort becomes 8080
                   // and Timeout becomes 10000.
                   appConfig.ProxyPort = CheckInt("ProxyPort",8080);
                   appConfig.Timeout = CheckInt("Timeout", 10000);

                   appConfig.Pli = CheckNull("Pli"); // Location of files to post
                   appConfig.MaskZip = CheckNull("MaskZip");
                   appConfig.MaskXml = CheckNull("MaskXml");
                   appConfig.UserName = CheckNull("UserName");
                   appConfig.Password = CheckNull("Password");
                   appConfig.Plo = CheckNull("Plo");
                   appConfig.CycleInSec = CheckInt("CycleInSec",10);
                   appConfig.Console = CheckBool("Console");

                   // Reached only when no check above threw.
                   appConfig.ConfigurationOk = true;
               }

               return appConfig;
           }
       }
   }
}
