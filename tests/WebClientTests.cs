/*
 * Checks that WebClient rejects a bad argument or setting by throwing an exception named after the
 * culprit, without reporting anything through its callback.
 */
using System;
using System.Collections.Generic;
using Pelrenor.Web.Client;
using Xunit;

namespace WebServices.Tests
{
    public class WebClientTests
    {
        /// <summary>
        /// Collects what each client passes to the callback given to its constructor; xUnit makes a
        /// new instance of the class for each test, so the list starts empty.
        /// </summary>
        private readonly List<string> errors = new List<string>();

        /// <summary>
        /// A client that would be refused by a closed port, so a request sent shows as a WebException.
        /// </summary>
        private WebClient Client()
        {
            return new WebClient(errors.Add)
            {
                Protocol = "http", Host = "localhost:9", Participant = "PM-Test", UserName = "myself", Password = "mypassword"
            };
        }

        [Fact]
        public void ChecksFailBeforeAnyRequestIsSent()
        {
            // An empty transactionId counts as missing and gives ArgumentNullException, like the
            // empty Participant below, while the bad settings give ArgumentException named after
            // the property.
            Assert.Equal("transactionId", Assert.Throws<ArgumentNullException>(() => Client().DoMsatsLimits("")).ParamName);

            WebClient client = Client();
            client.Timeout = 0;
            Assert.Equal("Timeout", Assert.Throws<ArgumentException>(() => client.DoMsatsLimits("1")).ParamName);

            client = Client();
            client.ProxyAddress = "localhost";
            // 70000 is above 65535, the highest TCP port.
            client.ProxyPort = 70000;
            Assert.Equal("ProxyPort", Assert.Throws<ArgumentException>(() => client.DoMsatsLimits("1")).ParamName);

            client = Client();
            client.Protocol = "";
            Assert.Equal("Protocol", Assert.Throws<ArgumentException>(() => client.DoMsatsLimits("1")).ParamName);

            client = Client();
            client.Participant = "";
            Assert.Equal("participant", Assert.Throws<ArgumentNullException>(() => client.DoMsatsLimits("1")).ParamName);

            Assert.Empty(errors);
        }
    }
}
