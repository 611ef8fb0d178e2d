// Stand-in for the MSATS web service, not the service: a small HTTP server on this machine that
// checks what Pelrenor.Web.Client.WebClient sends (URL, Basic authentication, query or posted
// document) and answers with an XML document built from the request.
// Start: mono MsatsStub.exe <port> <userName> <password>
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace MsatsStub
{
    class Program
    {
        /// <summary>
        /// Query names of DoNmiDiscoveryAddress; any one of them makes an address discovery.
        /// </summary>
        static readonly string[] AddressFields = { "buildingOrPropertyName", "locationDescriptor", "lotNumber",
            "flatOrUnitType", "flatOrUnitNumber", "floorOrLevelType", "floorOrLevelNumber", "houseNumber",
            "houseNumberSuffix", "streetName", "streetSuffix", "streetType", "suburbOrPlaceOrLocality",
            "postcode", "stateOrTerritory" };

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: MsatsStub.exe <port> <userName> <password>");
                return 1;
            }
            string authorization = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(args[1] + ":" + args[2]));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("MSATS stand-in listening on http://localhost:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status;
                byte[] body;
                string contentType;
                try
                {
                    status = Answer(context.Request, authorization, out body, out contentType);
                }
                catch (Exception ex)
                {
                    status = 500;
                    body = Encoding.UTF8.GetBytes(ex.Message);
                    contentType = "text/plain";
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + status);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Works out the reply to one request: its status, body and content type.
        /// </summary>
        static int Answer(HttpListenerRequest request, string authorization, out byte[] body, out string contentType)
        {
            contentType = "text/plain";
            if (request.Headers["Authorization"] != authorization)
            {
                body = Encoding.UTF8.GetBytes("Unauthorized: Basic authentication with a valid user name and password is required");
                return 401;
            }

            // The URL is Protocol://Host + Resource + Participant, so /msats/ws/<Service>/<Participant>
            string[] path = request.Url.AbsolutePath.Split('/');
            if (path.Length != 5 || path[0] != "" || path[1] != "msats" || path[2] != "ws" || path[3] == "" || path[4] == "")
            {
                body = Encoding.UTF8.GetBytes("Not found: " + request.Url.AbsolutePath);
                return 404;
            }
            string service = path[3];

            XmlDocument reply = new XmlDocument();
            XmlElement root = reply.CreateElement(service + "Response");
            root.SetAttribute("participant", path[4]);
            reply.AppendChild(root);

            if (request.HttpMethod == "GET")
            {
                NameValueCollection query = request.QueryString;
                string missing = MissingParameter(service, query);
                if (missing == null)
                {
                    body = Encoding.UTF8.GetBytes("Not found: no GET enquiry " + service);
                    return 404;
                }
                if (missing != "")
                {
                    body = Encoding.UTF8.GetBytes("Bad request: missing parameter " + missing);
                    return 400;
                }
                foreach (string name in query.AllKeys)
                    root.AppendChild(reply.CreateElement(name)).InnerText = query[name];
            }
            else if (request.HttpMethod == "POST")
            {
                XmlDocument posted = new XmlDocument();
                try
                {
                    posted.Load(PostedDocument(request));
                }
                catch (Exception ex) when (ex is XmlException || ex is InvalidDataException)
                {
                    body = Encoding.UTF8.GetBytes("Bad request: " + ex.Message);
                    return 400;
                }
                root.AppendChild(reply.ImportNode(posted.DocumentElement, true));
            }
            else
            {
                body = Encoding.UTF8.GetBytes("Method not allowed: " + request.HttpMethod);
                return 405;
            }

            using (MemoryStream xml = new MemoryStream())
            {
                reply.Save(xml);
                body = xml.ToArray();
            }
            contentType = "text/xml";
            if ((request.AcceptTypes ?? new string[0]).Any(accept => accept.Contains("zip")))
            {
                body = Zip(service + "Response.xml", body);
                contentType = "application/zip";
            }
            return 200;
        }

        /// <summary>
        /// The first required query parameter that the enquiry lacks, "" when none is missing,
        /// or null when the service has no GET enquiry.
        /// </summary>
        static string MissingParameter(string service, NameValueCollection query)
        {
            string[] required;
            switch (service)
            {
                case "NMIDetail":
                    required = new[] { "transactionId", "nmi", "checksum" };
                    break;
                case "NMIDiscovery":
                    required = new[] { "jurisdictionCode", "transactionId" };
                    break;
                case "MSATSLimits":
                    required = new[] { "transactionId" };
                    break;
                default:
                    return null;
            }
            string missing = required.FirstOrDefault(name => string.IsNullOrEmpty(query[name]));
            if (missing != null)
                return missing;
            if (service == "NMIDiscovery" && string.IsNullOrEmpty(query["deliveryPointIdentifier"])
                && string.IsNullOrEmpty(query["meterSerialNumber"]) && AddressFields.All(name => string.IsNullOrEmpty(query[name])))
                return "deliveryPointIdentifier, meterSerialNumber or an address field";
            return "";
        }

        /// <summary>
        /// The posted XML document: the body itself, or the first entry of a posted zip archive.
        /// </summary>
        static Stream PostedDocument(HttpListenerRequest request)
        {
            MemoryStream content = new MemoryStream();
            request.InputStream.CopyTo(content);
            content.Position = 0;
            if (request.ContentType == null || !request.ContentType.Contains("zip"))
                return content;

            ZipArchive archive = new ZipArchive(content, ZipArchiveMode.Read);
            if (archive.Entries.Count == 0)
                throw new InvalidDataException("the zip archive has no entry");
            MemoryStream entry = new MemoryStream();
            using (Stream entryStream = archive.Entries[0].Open())
                entryStream.CopyTo(entry);
            entry.Position = 0;
            return entry;
        }

        static byte[] Zip(string entryName, byte[] content)
        {
            using (MemoryStream zip = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                using (Stream entry = archive.CreateEntry(entryName).Open())
                    entry.Write(content, 0, content.Length);
                return zip.ToArray();
            }
        }
    }
}
