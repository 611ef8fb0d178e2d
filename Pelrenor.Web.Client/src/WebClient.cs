using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Text;
using System.Net;
using System.IO;
using System.Globalization;

namespace Pelrenor.Web.Client
{
    /// <summary>
    /// Every request builds its URL from Protocol, Host, Resource and Participant and uses Basic
    /// authentication; all these must be set before any call.
    /// </summary>
    public class WebClient
    {
        private string resource = "";
        public string Resource
        {
            get { return resource; }
            set { resource = value; }
        }

        private string protocol = "https";
        public string Protocol
        {
            get { return protocol; }
            // The value is lower-cased with the current culture; a null value throws here.
            set { protocol = value.ToLower(CultureInfo.CurrentCulture); }
        }

        private string host = "";
        public string Host
        {
            get { return host; }
            set { host = value; }
        }

        private string proxyAddress = "";
        public string ProxyAddress
        {
            get { return proxyAddress; }
            set { proxyAddress = value; }
        }

        private int proxyPort = 8080;
        public int ProxyPort
        {
            get { return proxyPort; }
            set { proxyPort = value; }
        }

        private string participant = "";
        public string Participant
        {
            get { return participant; }
            set { participant = value; }
        }

        private string accept = "text/xml";
        public string Accept
        {
            get { return accept; }
            // Null or empty values are ignored, so Accept always keeps a usable value.
            set { if (!String.IsNullOrEmpty(value))accept = value; }
        }

        private string username = "";
        public string UserName
        {
            get { return username; }
            set { username = value; }
        }

        private string password = "";
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        // Timeout default 10,000 ms
        private int timeout = 10000;
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// Gets the web header collection - available after a web service call response received.
        /// </summary>
        /// <value>The web header collection.</value>
        public WebHeaderCollection WebHeaderCollection
        {
            get { return webHeaderCollection;  }
        }

        /// <summary>
        /// Set only by the public constructor; the private one leaves it null, which
        /// ValidateProperties rejects.
        /// </summary>
        private ErrorAction errorAction;

        
        /// <summary>
        /// Initializes a new instance of the <see cref="WebClient"/> class with a delegate function that will return information about exceptions.
        /// </summary>
        /// <param name="paramErrorAction">The error action.</param>
        public WebClient(ErrorAction paramErrorAction)
        {
            errorAction = paramErrorAction;
        }


        /// <summary>
        /// Does a webservice POST request passing a stream of data.
        /// </summary>
        /// <param name="streamPostData">The stream of data.</param>
        /// <param name="contentType">Content type of the stream eg "text/xml" or "application/zip" .</param>
        /// <returns></returns>
        public Stream DoPost(Stream streamPostData, string contentType)
        {

            // Validation runs before argument checks so a misconfigured client fails the same way
            // on every call.
            ValidateProperties();

            if (String.IsNullOrEmpty(contentType))
            {
                throw(new ArgumentNullException("contentType", "DoPost with null or empty contentType"));
            }
            if (streamPostData == null)
            {
                throw(new ArgumentNullException("streamPostData", "DoPost with null post data stream"));

            }
            // No query string is added on POST; the body carries the request.
            HttpWebRequest httpWebRequest =(HttpWebRequest) WebRequest.Create(new Uri(Protocol + "://" + Host + Resource + Participant));
            httpWebRequest.ContentType = contentType;
            
            FormRequest(httpWebRequest, "POST");

            // Zip content is copied byte for byte with a ContentLength taken from the source
            // stream, so the stream must report its Length; any other content type is read as text
            // and re-encoded as UTF-8 before sending.
            if (contentType.ToLower(CultureInfo.CurrentCulture).Contains("zip"))
            {
                httpWebRequest.ContentLength = streamPostData.Length;
                using (Stream newStream = httpWebRequest.GetRequestStream())
                {
                    StreamCopy(streamPostData, newStream);
                }
            }
            else
            {
                // The whole body is read into memory as a string so the UTF-8 byte count is known
                // before ContentLength is set, which must happen before GetRequestStream is
                // called.
                string requestStreamData;
                // Disposing the reader also closes streamPostData, so the caller cannot reuse the
                // stream after this call.
                using (StreamReader sr = new StreamReader(streamPostData))
                {
                    requestStreamData = sr.ReadToEnd();
                }
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] postData = encoding.GetBytes(requestStreamData);
                // ContentLength is the encoded byte count, not the character count; for example
                // "é" is one character but two UTF-8 bytes.
                httpWebRequest.ContentLength = postData.Length;
                using (Stream newStream = httpWebRequest.GetRequestStream())
                {
                    newStream.Write(postData, 0, postData.Length);
                }
            }
            return (GetResponse(httpWebRequest));
        }


        /// <summary>
        /// Does a webservice GET request passing name value parameters.
        /// </summary>
        /// <param name="parameters">The name value parameters.</param>
        /// <returns></returns>
        public Stream DoGet(Dictionary<string,string> parameters)
        {
            ValidateProperties();

            string paramString = Parameters(parameters);

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(Protocol + "://" + Host + Resource + Participant + "?" + paramString));
            FormRequest(httpWebRequest, "GET");

            return (GetResponse(httpWebRequest));
        }


        /// <summary>
        /// Copy a stream to another stream
        /// </summary>
        /// <param name="inStream">The in stream.</param>
        /// <param name="outStream">The out stream.</param>
        private static void StreamCopy(Stream inStream, Stream outStream)
        {	
            // Copy stream to memory stream in chunks to avoid overflow.
            const Int32 bufferSize = 2048;
            var buffer = new byte[bufferSize];
            while (true)
            {
                // Read returns zero only at the end of the stream, which ends the copy; shorter
                // reads are written as they come.
                Int32 count = inStream.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    outStream.Write(buffer, 0, count);
                }
                else
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Posts an error to the delegated routine
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="e">The e.</param>
        private void Error(string message, Exception e)
        {
            // The exception message is appended after a full stop, for example "Web request
            // exception. The operation has timed out".
            Error(message + ". " + e.Message);
        }

        /// <summary>
        /// Error Posts an error to the delegated routine
        /// </summary>
        /// <param name="message">The message.</param>
        private void Error(string message)
        {
            errorAction(message);
        }

        private WebHeaderCollection webHeaderCollection;
        /// <summary>
        /// Gets the response from an Http request and copies the response to a memory stream that can be returned.
        /// </summary>
        /// <param name="httpWebRequest">The HTTP web request.</param>
        /// <returns>MemoryStream</returns>
        private MemoryStream GetResponse(HttpWebRequest httpWebRequest)
        {
            MemoryStream responseMemoryStream = null;

            try
            {
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // Headers are kept from the last successful response only; after a failed call
                    // this still holds the headers of the previous success, or null if there was
                    // none.
                    webHeaderCollection = httpWebResponse.Headers;
                    using (Stream responseStream = httpWebResponse.GetResponseStream())
                    {
                        // The response body is copied into memory so the returned stream stays
                        // readable after the HTTP response is disposed.
                        responseMemoryStream = new MemoryStream();
                        StreamCopy(responseStream, responseMemoryStream);
                    }
                }
            }
            catch (WebException e)
            {
                Error("Web request exception", e);

                // Request headers are reported one at a time to the error callback, with the
                // Authorization value masked so the Base64 credentials never reach the callback.
                for (int i = 0; i < httpWebRequest.Headers.Count; ++i)
                {
                    string headerKey = httpWebRequest.Headers.GetKey(i);
                    string headerValue = String.Equals(headerKey, "Authorization", StringComparison.OrdinalIgnoreCase)
                                             ? "****"
                                             : httpWebRequest.Headers.GetValues(i)[0];
                    Error("- Req Headers " + headerKey + "=" + headerValue);
                }


                // A response is present only when the server answered, for example with a 4xx or
                // 5xx status; on timeouts or connection failures it is null and only the exception
                // message is reported.
                if (e.Response != null)
                {
                    using (StreamReader sr = new StreamReader(e.Response.GetResponseStream()))
                    {
                        Error("- Response " + sr.ReadToEnd());
                    }
                }
                // The original WebException is rethrown after reporting, so callers still see the
                // failure and its stack trace.
                throw;
            }
           
            // The caller owns the returned stream; it is positioned at its end after the copy, so
            // it must be rewound before reading.
            return responseMemoryStream;
        }

        /// <summary>
        /// Builds a query string from the specified parameters.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns></returns>
        private static string Parameters(Dictionary<string, string> parameters)
        {
            // An empty parsed query collection is used because its ToString URL-encodes names and
            // values, for example "a b" becomes "a+b".
            NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(String.Empty);
            
            // A null dictionary gives an empty query string, so the URL then ends with a bare "?".
            if (parameters != null)
            {
                foreach (KeyValuePair<string, string> pair in parameters)
                {
                    nameValueCollection[pair.Key] = pair.Value;
                }
            }
        
            return (nameValueCollection.ToString());
        }

        /// <summary>
        /// Forms an Http request pobject.
        /// </summary>
        /// <param name="httpWebRequest">The HTTP web request.</param>
        private void FormRequest(HttpWebRequest httpWebRequest, string method)
        {
            httpWebRequest.Method = method;
            
            // Calculate Base64 of user name and password.

            string user = UserName.Trim() + ":" + Password.Trim();
            // Credentials are trimmed before encoding, so leading or trailing spaces in the user
            // name or password are never sent.
            string userString = Convert.ToBase64String(Encoding.Default.GetBytes(user));
            
            // Basic authentication is added to every request up front rather than waiting for a
            // server challenge.
            httpWebRequest.Headers.Add(HttpRequestHeader.Authorization, "Basic " + userString);

            httpWebRequest.Accept = Accept;
            httpWebRequest.KeepAlive = true;
            
            httpWebRequest.Timeout = Timeout;
            // A proxy is set only when an address is given; otherwise the request keeps the
            // default proxy settings.
            if (!String.IsNullOrEmpty(ProxyAddress))
            {
                WebProxy proxy = new WebProxy(ProxyAddress, ProxyPort);
                httpWebRequest.Proxy = proxy;
            }
        }

        /// <summary>
        /// Does a MSATS NMI Detail enquiry xml file.
        /// </summary>
        /// <param name="dataFileName">Name of the data file.</param>
        /// <param name="requestContentType">Type of the request content.</param>
        /// <returns></returns>
        public Stream DoNmiDetail(string dataFileName, string requestContentType)
        {
            // Setting Resource here overwrites any value the caller set, so later DoGet or DoPost
            // calls on this instance reuse this path.
            Resource = "/msats/ws/NMIDetail/";
            ValidateProperties();

            if (String.IsNullOrEmpty(requestContentType))
                throw new ArgumentNullException("requestContentType", "DoNmiDetail requestContentType cannot be null or empty");

            if (String.IsNullOrEmpty(dataFileName))
                throw new ArgumentNullException("dataFileName", "DoNmiDetail dataFilename cannot be null or empty");

            using (FileStream dataFileStream = File.OpenRead(dataFileName))
            {
                return DoPost(dataFileStream, requestContentType);
            }
        }

        /// <summary>
        /// Does a MSATS NMI detail enquiry with name value parameters.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="nmi">The nmi.</param>
        /// <param name="checksum">The checksum.</param>
        /// <returns></returns>
        public Stream DoNmiDetail(string transactionId, string nmi, string checksum)
        {
            // All three arguments are required and sent as query parameters in this order.
            Resource = "/msats/ws/NMIDetail/";
            ValidateProperties();

            if (String.IsNullOrEmpty(transactionId))
                throw new ArgumentNullException("transactionId", "DoNmiDetail TransactionId cannot be null or empty");
            if (String.IsNullOrEmpty(nmi))
                throw new ArgumentNullException("nmi", "DoNmiDetail Nmi cannot be null or empty");

            if (String.IsNullOrEmpty(checksum))
                throw new ArgumentNullException("checksum", "DoNmiDetail Checksum cannot be null or empty");

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("transactionId", transactionId);
            parameters.Add("nmi", nmi);
            parameters.Add("checksum", checksum);
            return DoGet(parameters);
        }

        /// <summary>
        /// Does a MSATS NMI Discovery enquiry via POST of file.
        /// </summary>
        /// <param name="dataFileName">Name of the data file.</param>
        /// <param name="requestContentType">Type of the request content.</param>
        /// <returns></returns>
        public Stream DoNmiDiscovery(string dataFileName, string requestContentType)
        {
            // Discovery by file and by query parameters share this resource path.
            Resource = "/msats/ws/NMIDiscovery/";
            ValidateProperties();

            if (String.IsNullOrEmpty(requestContentType))
                throw new ArgumentNullException("requestContentType", "DoNmiDiscovery requestContentType cannot be null or empty");

            if (String.IsNullOrEmpty(dataFileName))
                throw new ArgumentNullException("dataFileName", "DoNmiDiscovery dataFileName cannot be null or empty");
            
            using (FileStream dataFileStream = File.OpenRead(dataFileName))
            {
                return DoPost(dataFileStream, requestContentType);
            }
        }


        /// <summary>
        /// Does a MSATS NMI Discovery enquiry by Delivery Point identifier via GET name value pairs.
        /// </summary>
        /// <param name="jurisdictionCode">The jurisdiction code.</param>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="deliveryPointIdentifier">The delivery point identifier.</param>
        /// <returns></returns>
        public Stream DoNmiDiscoveryDpid(string jurisdictionCode, string transactionId, string deliveryPointIdentifier)
        {
            // Jurisdiction and transaction id are required; the delivery point identifier selects
            // this form of discovery.
            Resource = "/msats/ws/NMIDiscovery/";
            ValidateProperties();

            if (String.IsNullOrEmpty(jurisdictionCode))
                throw new ArgumentNullException("jurisdictionCode", "DoNmiDiscoveryDpid jurisdictionCode cannot be null or empty");
            if (String.IsNullOrEmpty(transactionId))
                throw new ArgumentNullException("transactionId", "DoNmiDiscoveryDpid transactionId cannot be null or empty");

            if (String.IsNullOrEmpty(deliveryPointIdentifier))
                throw new ArgumentNullException("deliveryPointIdentifier", "DoNmiDiscoveryDpid deliveryPointIdentifier cannot be null or empty");

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("jurisdictionCode", jurisdictionCode);
            parameters.Add("transactionId", transactionId);
            parameters.Add("deliveryPointIdentifier", deliveryPointIdentifier);
            return DoGet(parameters);
        }

        /// <summary>
        /// Does a MSATS NMI Discovery enquiry by Meter Serial Number via GET name value pairs.
        /// </summary>
        /// <param name="jurisdictionCode">The jurisdiction code.</param>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="meterSerialNumber">The meter serial number.</param>
        /// <returns></returns>
        public Stream DoNmiDiscoveryMeterSerial(string jurisdictionCode, string transactionId, string meterSerialNumber)
        {
            // Jurisdiction and transaction id are required; the meter serial number selects this
            // form of discovery.
            Resource = "/msats/ws/NMIDiscovery/";
            ValidateProperties();

            if (String.IsNullOrEmpty(jurisdictionCode))
                throw new ArgumentNullException("jurisdictionCode", "DoNmiDiscoveryMeterSerial jurisdictionCode cannot be null or empty");
            if (String.IsNullOrEmpty(transactionId))
                throw new ArgumentNullException("transactionId", "DoNmiDiscoveryMeterSerial transactionId cannot be null or empty");

            if (String.IsNullOrEmpty(meterSerialNumber))
                throw new ArgumentNullException("meterSerialNumber", "DoNmiDiscoveryMeterSerial meterSerialNumber cannot be null or empty");

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("jurisdictionCode", jurisdictionCode);
            parameters.Add("transactionId", transactionId);
            parameters.Add("meterSerialNumber", meterSerialNumber);
            return DoGet(parameters);
        }

        /// <summary>
        /// Does a MSATS NMI Discovery enquiry by Address via GET name value pairs.
        /// </summary>
        /// <param name="jurisdictionCode">The jurisdiction code.</param>
        /// <param name="transactionId">The transaction id.</param>
        /// <param name="buildingOrPropertyName">Name of the building or property.</param>
        /// <param name="locationDescriptor">The location descriptor.</param>
        /// <param name="lotNumber">The lot number.</param>
        /// <param name="flatOrUnitType">Type of the flat or unit.</param>
        /// <param name="flatOrUnitNumber">The flat or unit number.</param>
        /// <param name="floorOrLevelType">Type of the floor or level.</param>
        /// <param name="floorOrLevelNumber">The floor or level number.</param>
        /// <param name="houseNumber">The house number.</param>
        /// <param name="houseNumberSuffix">The house number suffix.</param>
        /// <param name="streetName">Name of the street.</param>
        /// <param name="streetSuffix">The street suffix.</param>
        /// <param name="streetType">Type of the street.</param>
        /// <param name="suburbOrPlaceOrLocality">The suburb or place or locality.</param>
        /// <param name="postcode">The postcode.</param>
        /// <param name="stateOrTerritory">The state or territory.</param>
        /// <returns></returns>
        public Stream DoNmiDiscoveryAddress(string jurisdictionCode, string transactionId,
                                             string buildingOrPropertyName,
                                             string locationDescriptor,
                                             string lotNumber,
                                             string flatOrUnitType,
                                             string flatOrUnitNumber,
                                             string floorOrLevelType,
                                             string floorOrLevelNumber,
                                             string houseNumber,
                                             string houseNumberSuffix,
                                             string streetName,
                                             string streetSuffix,
                                             string streetType,
                                             string suburbOrPlaceOrLocality,
                                             string postcode,
                                             string stateOrTerritory)
        {
            // Only jurisdiction and transaction id are required; every address field that is null
            // or empty is left out of the query entirely rather than sent blank.
            Resource = "/msats/ws/NMIDiscovery/";
            ValidateProperties();

            if (String.IsNullOrEmpty(jurisdictionCode))
                throw new ArgumentNullException("jurisdictionCode", "DoNmiDiscoveryAddress jurisdictionCode cannot be null or empty");
            if (String.IsNullOrEmpty(transactionId))
                throw new ArgumentNullException("transactionId", "DoNmiDiscoveryAddress transactionId cannot be null or empty");

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("jurisdictionCode", jurisdictionCode);
            parameters.Add("transactionId", transactionId);
            
            // Add other parameters if they are not null or empty

            if (!String.IsNullOrEmpty(buildingOrPropertyName))
                parameters.Add("buildingOrPropertyName", buildingOrPropertyName);

            if (!String.IsNullOrEmpty(locationDescriptor))
                parameters.Add("locationDescriptor", locationDescriptor);

            if (!String.IsNullOrEmpty(lotNumber))
                parameters.Add("lotNumber", lotNumber);

            if (!String.IsNullOrEmpty(flatOrUnitType))
                parameters.Add("flatOrUnitType", flatOrUnitType);

            if (!String.IsNullOrEmpty(flatOrUnitNumber))
                parameters.Add("flatOrUnitNumber", flatOrUnitNumber);

            if (!String.IsNullOrEmpty(floorOrLevelType))
                parameters.Add("floorOrLevelType", floorOrLevelType);

            if (!String.IsNullOrEmpty(floorOrLevelNumber))
                parameters.Add("floorOrLevelNumber", floorOrLevelNumber);

            if (!String.IsNullOrEmpty(houseNumber))
                parameters.Add("houseNumber", houseNumber);

            if (!String.IsNullOrEmpty(houseNumberSuffix))
                parameters.Add("houseNumberSuffix", houseNumberSuffix);

            if (!String.IsNullOrEmpty(streetName))
                parameters.Add("streetName", streetName);

            if (!String.IsNullOrEmpty(streetSuffix))
                parameters.Add("streetSuffix", streetSuffix);

            if (!String.IsNullOrEmpty(streetType))
                parameters.Add("streetType", streetType);

            if (!String.IsNullOrEmpty(suburbOrPlaceOrLocality))
                parameters.Add("suburbOrPlaceOrLocality", suburbOrPlaceOrLocality);

            if (!String.IsNullOrEmpty(postcode))
                parameters.Add("postcode", postcode);

            if (!String.IsNullOrEmpty(stateOrTerritory))
                parameters.Add("stateOrTerritory", stateOrTerritory);

            return DoGet(parameters);
        }

        /// <summary>
        /// Does the MSATS limits enquiry via Http request GET of parameters.
        /// </summary>
        /// <param name="transactionId">The transaction id.</param>
        /// <returns></returns>
        public Stream DoMsatsLimits(string transactionId)
        {
            // Only a transaction id is required for the limits enquiry.
            Resource = "/msats/ws/MSATSLimits/";
            ValidateProperties();

            if (String.IsNullOrEmpty(transactionId))
                throw new ArgumentNullException("transactionId", "DoMsatsLimits transactionId cannot be null or empty");

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("transactionId", transactionId);
            return DoGet(parameters);
        }

        /// <summary>
        /// Prevent empty constructor.
        /// </summary>
        private WebClient()
        {            
        }

        /// <summary>
        /// Validates that all new WebRequest prerequisite properties are set.
        /// </summary>
        private void ValidateProperties()
        {
            // The protocol must be http or https, compared case-insensitively; the setter already
            // lower-cases it.
            if (!(protocol.Equals("http", StringComparison.CurrentCultureIgnoreCase)
                                                || protocol.Equals("https", StringComparison.CurrentCultureIgnoreCase)))
            {
                throw (new ArgumentException("WebClient.Protocol incorrect must be http or https", "Protocol"));
            }

            if (String.IsNullOrEmpty(host))
                throw(new ArgumentNullException("Host","WebClient.Host is null or empty"));

            // The port is checked only when a proxy address is set, and must be in the range 1 to
            // 65535.
            if (!(String.IsNullOrEmpty(proxyAddress) || (proxyPort > 0 && proxyPort <= 65535)))
            {
                throw(new ArgumentException("WebClient.ProxyPort is not a +ve integer or is > 65535","ProxyPort"));
            }

            if (String.IsNullOrEmpty(resource))
                throw(new ArgumentNullException("resource", "WebClientResource string cannot be null or empty"));

            // A resource without a leading or trailing slash would join the host or participant
            // into a wrong URL.
            if (!(resource.StartsWith("/", StringComparison.CurrentCultureIgnoreCase) &&
                  resource.EndsWith("/", StringComparison.CurrentCultureIgnoreCase) ))
            {
                throw(new ArgumentException("WebClient.Resource must start and end with /","Resource"));
            }

            if (String.IsNullOrEmpty(participant))
                throw(new ArgumentNullException("participant", "WebClient.Participant cannot be null or empty"));


            if (String.IsNullOrEmpty(username))
                throw(new ArgumentNullException("username", "WebClient.Username cannot be null or empty"));

            if (String.IsNullOrEmpty(password))
                throw(new ArgumentNullException("password", "WebClient.Password cannot be null or empty"));


            // The error callback is required because every failed request reports through it
            // before rethrowing.
            if (errorAction == null)
                throw(new ArgumentNullException("errorAction", "WebClient errorAction routine cannot be null"));

            // Timeout is in milliseconds and must be positive.
            if (Timeout <= 0)
                throw(new ArgumentException("Timeout value in milliseconds can not be zero or -ve", "Timeout"));
        }

    }

    /// <summary>
    /// Define Delegate type for error action
    /// </summary>
    /// <param name="message"></param>
    public delegate void ErrorAction(string message);
}
