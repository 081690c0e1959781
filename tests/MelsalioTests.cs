/*
 * Checks Melsalio's helpers on the machine running the tests. It covers Network.List's pattern for
 * each entry, Port.List reading the registry's serial-port map, Modem.Connect failing with no
 * modem, and SMS.Send going through Twilio's library. For SMS, the library's static client is
 * pointed at a nested fake HTTP client that records each request. The fake answers with a created
 * message or an error body depending on its Status field, so no network is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Melsalio;
using Newtonsoft.Json.Linq;
using Twilio;
using Twilio.Clients;
using Xunit;

namespace Kiosko.Tests
{
    public class MelsalioTests
    {
        [Fact]
        public void NetworkPatternFollowsIpAndMask()
        {
            JArray list = Network.List();
            Assert.NotEmpty(list);
            foreach (JObject entry in list)
            {
                string[] ip = ((string)entry["ip"]).Split('.'), mask = ((string)entry["mask"]).Split('.');
                string pattern = string.Join(".", mask.Select((m, i) => m == "0" ? "x" : ip[i]));
                Assert.Equal(pattern, (string)entry["pattern"]);
            }
        }

        [Fact]
        public void PortListsOnlyUsbSerialPorts()
        {
            const string map = @"HARDWARE\DEVICEMAP\SERIALCOMM";
            // Writes the machine's own SERIALCOMM key, and the finally deletes the whole key, so
            // the last check runs with no map at all.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(map))
            {
                // Only the \Device\USBSER000 entry is listed, with its value upper-cased, so
                // "com7" comes back as "COM7" while COM1 is left out.
                key.SetValue(@"\Device\USBSER000", "com7");
                key.SetValue(@"\Device\Serial0", "COM1");
            }
            try
            {
                Assert.Equal("COM7", Port.List());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(map);
            }
            // With no map, List gives null rather than an empty string.
            Assert.Null(Port.List());
        }

        [Fact]
        public void ModemConnectFailsWithoutAModem()
        {
            // Both AUTO and an explicit device path give false when no modem answers.
            Assert.False(Modem.Connect(new Recorder(), "AUTO"));
            Assert.False(Modem.Connect(new Recorder(), "/dev/ptmx"));
        }

        // Twilio's own client, with a test double for its HTTP client.
        private class Twilio : global::Twilio.Http.HttpClient
        {
            public readonly List<global::Twilio.Http.Request> Requests = new List<global::Twilio.Http.Request>();
            public HttpStatusCode Status = HttpStatusCode.Created;

            public override global::Twilio.Http.Response MakeRequest(global::Twilio.Http.Request request)
            {
                Requests.Add(request);
                // The sid carries the request count, so the first message is SM1. Any status other
                // than Created gives an error body whose message SMS.Send returns.
                JObject body = Status == HttpStatusCode.Created
                    ? new JObject { ["sid"] = "SM" + Requests.Count, ["status"] = "queued" }
                    : new JObject { ["code"] = 21211, ["message"] = "The 'To' number is not valid.", ["status"] = (int)Status };
                return new global::Twilio.Http.Response(Status, body.ToString(), null);
            }

            public override Task<global::Twilio.Http.Response> MakeRequestAsync(global::Twilio.Http.Request request)
            {
                return Task.FromResult(MakeRequest(request));
            }
        }

        [Fact]
        public void SmsGoesThroughTwilio()
        {
            Twilio http = new Twilio();
            // Init sets placeholder credentials, and SetRestClient then routes every request
            // through the fake, which never checks them.
            TwilioClient.Init("YOUR_ACCOUNT_SID", "YOUR_AUTH_TOKEN");
            TwilioClient.SetRestClient(new TwilioRestClient("YOUR_ACCOUNT_SID", "YOUR_AUTH_TOKEN", httpClient: http));
            // A nine-digit From or an eight-digit To is refused with null, and no request is made.
            Assert.Null(SMS.Send("555123456", "5557654321", "hola", null));
            Assert.Null(SMS.Send("5551234567", "57654321", "hola", null));
            // A media name that is not an absolute URI gives the Uri exception's message, still
            // before any request.
            Assert.Equal("Invalid URI: The format of the URI could not be determined.", SMS.Send("5551234567", "5557654321", "hola", "promo.png"));
            Assert.Empty(http.Requests);

            // Ten-digit numbers are sent with "+1" in front, so 5551234567 becomes +15551234567,
            // and the send returns "0".
            Assert.Equal("0", SMS.Send("5551234567", "5557654321", "hola", "http://localhost/promo.png"));
            var sent = http.Requests.Single().PostParams;
            Assert.Contains(new KeyValuePair<string, string>("From", "+15551234567"), sent);
            Assert.Contains(new KeyValuePair<string, string>("To", "+15557654321"), sent);
            Assert.Contains(new KeyValuePair<string, string>("Body", "hola"), sent);
            Assert.Contains(new KeyValuePair<string, string>("MediaUrl", "http://localhost/promo.png"), sent);

            http.Status = HttpStatusCode.BadRequest;
            // On an error status, SMS.Send returns the message from the error body.
            Assert.Equal("The 'To' number is not valid.", SMS.Send("5551234567", "5550000000", "hola", null));
        }
    }
}
