/*
 * Drives the web program in process through a WebApplicationFactory client and checks its Alpaca
 * management, device, discovery and authentication replies against the hub that HubTest sets up.
 * Send issues form-encoded PUTs or bare GETs. Call adds checks for HTTP 200 and a given
 * ErrorNumber and returns the parsed JSON. Value reads one focuser 0 property through Call. The
 * constructor points the shared Hub at loopback over wired Ethernet before any request is made.
 * Tests that change ServerSettings.Default put RequireAuth or PreventDisconnects back in finally
 * blocks, because those settings are shared.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FocusLynx.Alpaca;
using Microsoft.AspNetCore.Mvc.Testing;
using TorriTor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Calls the Alpaca API of the running program (Program in a test server) against the stand-in hub.
    /// </summary>
    public sealed class ApiTests : HubTest, IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// xUnit builds a new ApiTests for each test, so the Authorization header that the
        /// credentials test sets on this client does not reach the other tests.
        /// </summary>
        private readonly HttpClient client;

        public ApiTests(StandInFixture fixture, WebApplicationFactory<Program> program) : base(fixture)
        {
            client = program.CreateClient();
            // Points the shared hub at the local machine over wired Ethernet, so a connect request
            // arriving through the server opens that link.
            Hub.SavedIPAddress = "127.0.0.1";
            Hub.ConnectionMethod = ConnectionMethods.WiredEthernet;
        }

        /// <summary>
        /// Only PUT carries a body, sent as ASCII url-encoded form data. A GET gets no content, so
        /// its parameters must sit in the query string of the path. The call blocks on Result and
        /// returns whatever status comes back, which lets tests inspect non-200 replies.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string path, string form = "") =>
            client.SendAsync(new HttpRequestMessage(method, path) { Content = method == HttpMethod.Put ? new StringContent(form, Encoding.ASCII, "application/x-www-form-urlencoded") : null }).Result;

        /// <summary>
        /// Sends the call, expects HTTP 200 with the given Alpaca error number and returns the body.
        /// </summary>
        private JsonElement Call(HttpMethod method, string path, string form = "", int error = 0)
        {
            var response = Send(method, path, form);
            // Alpaca device errors still arrive as HTTP 200 with a nonzero ErrorNumber, so the
            // status and the error number are checked separately. An error of 0 means success and
            // is the default.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
            Assert.Equal(error, body.GetProperty("ErrorNumber").GetInt32());
            return body;
        }

        /// <summary>
        /// Reads GET /api/v1/focuser/0/&lt;property&gt; and returns its Value field. It also
        /// asserts ErrorNumber 0, so using it on a failing device fails the test at that call.
        /// </summary>
        private JsonElement Value(string property) => Call(HttpMethod.Get, "/api/v1/focuser/0/" + property).GetProperty("Value");

        [Fact]
        public void ManagementDescribesTheServerAndItsFocusers()
        {
            // The ClientTransactionID sent in the query must come back unchanged and unsigned, so
            // 12 is sent and 12u is expected.
            var versions = Call(HttpMethod.Get, "/management/apiversions?ClientTransactionID=12");
            Assert.Equal(12u, versions.GetProperty("ClientTransactionID").GetUInt32());
            Assert.Equal([1], versions.GetProperty("Value").EnumerateArray().Select(v => v.GetInt32()));

            var description = Call(HttpMethod.Get, "/management/v1/description").GetProperty("Value");
            Assert.Equal(ServerSettings.Default.Location, description.GetProperty("Location").GetString());
            Assert.Equal("FocusLynx Server", description.GetProperty("ServerName").GetString());

            // Device numbers 0 and 1 map to the hub's two focusers. Device 1 carries Focuser2's
            // InstanceUUID as its UniqueID, and the two entries must differ in both ID and name.
            var devices = Call(HttpMethod.Get, "/management/v1/configureddevices").GetProperty("Value").EnumerateArray().ToList();
            Assert.Equal([0, 1], devices.Select(d => d.GetProperty("DeviceNumber").GetInt32()));
            Assert.All(devices, d => Assert.Equal("Focuser", d.GetProperty("DeviceType").GetString()));
            Assert.Equal(Hub.Focuser2.InstanceUUID.ToString(), devices[1].GetProperty("UniqueID").GetString());
            Assert.NotEqual(devices[0].GetProperty("UniqueID").GetString(), devices[1].GetProperty("UniqueID").GetString());
            Assert.NotEqual(devices[0].GetProperty("DeviceName").GetString(), devices[1].GetProperty("DeviceName").GetString());
        }

        [Fact]
        public void FocuserConnectsMovesHaltsAndReports()
        {
            Call(HttpMethod.Put, "/api/v1/focuser/0/connected", "connected=true");
            Assert.True(Value("connected").GetBoolean());

            Call(HttpMethod.Put, "/api/v1/focuser/0/move", "Position=1000");
            // Move returns before the focuser arrives, so ismoving is polled until false before
            // the position is read.
            WaitFor(() => !Value("ismoving").GetBoolean());
            Assert.Equal(1000, Value("position").GetInt32());

            // A far target leaves time to halt midway. The wait sees the position pass 1000, and
            // after halt it must lie strictly between 1000 and the 20000 target.
            Call(HttpMethod.Put, "/api/v1/focuser/0/move", "Position=20000");
            WaitFor(() => Value("position").GetInt32() > 1000);
            Call(HttpMethod.Put, "/api/v1/focuser/0/halt");
            Assert.False(Value("ismoving").GetBoolean());
            Assert.InRange(Value("position").GetInt32(), 1001, 19999);

            Call(HttpMethod.Put, "/api/v1/focuser/0/tempcomp", "TempComp=true");
            Assert.True(Value("tempcomp").GetBoolean());
            Call(HttpMethod.Put, "/api/v1/focuser/0/tempcomp", "TempComp=false");
            Assert.False(Value("tempcomp").GetBoolean());

            // Device 0 is Focuser1, so its static properties are compared with Focuser1's own
            // values. Maxincrement equals maxstep, so one move may span the whole travel.
            Assert.True(Value("absolute").GetBoolean());
            Assert.Equal(Hub.Focuser1.MaxStep, Value("maxstep").GetInt32());
            Assert.Equal(Hub.Focuser1.MaxStep, Value("maxincrement").GetInt32());
            Assert.Equal(Hub.Focuser1.StepSize, Value("stepsize").GetDouble());
            Assert.True(Value("tempcompavailable").GetBoolean());
            Assert.Equal(Hub.Focuser1.Temperature, Value("temperature").GetDouble());
            Assert.Equal(3, Value("interfaceversion").GetInt32());
            Assert.Equal("FocusLynx Focuser 1", Value("name").GetString());
            Assert.Equal(Hub.Focuser1.Description, Value("description").GetString());
            Assert.Equal(Hub.Focuser1.DriverInfo, Value("driverinfo").GetString());
            Assert.Equal(Hub.Focuser1.DriverVersion, Value("driverversion").GetString());
            Assert.Empty(Value("supportedactions").EnumerateArray());

            // A disconnect is ignored while PreventDisconnects is on.
            Call(HttpMethod.Put, "/api/v1/focuser/0/connected", "Connected=false");
            // The hub must still be connected after the ignored disconnect request.
            Assert.True(Hub.IsHubConnected);
            // Turned off only inside try, so the finally block turns PreventDisconnects back on
            // for later tests even if the disconnect check fails.
            ServerSettings.Default.PreventDisconnects = false;
            try
            {
                Call(HttpMethod.Put, "/api/v1/focuser/0/connected", "Connected=false");
                Assert.False(Hub.IsHubConnected);
            }
            finally
            {
                ServerSettings.Default.PreventDisconnects = true;
            }
        }

        [Fact]
        public void DiscoveryAnswersOnLoopback()
        {
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = 5000;
            // Sends the discovery text to UDP port 32227 on loopback and waits up to five seconds
            // for an answer.
            udp.Send(Encoding.ASCII.GetBytes("alpacadiscovery1"), new IPEndPoint(IPAddress.Loopback, 32227));
            IPEndPoint from = null;

            // The reply is compared as a raw string, so it must be exactly this JSON with the
            // configured HTTP port, spacing included.
            Assert.Equal("{\"AlpacaPort\": " + ServerSettings.Default.Port + "}", Encoding.ASCII.GetString(udp.Receive(ref from)));
        }

        [Fact]
        public void FailuresCarryAlpacaErrorsOrHttpStatus()
        {
            // Focuser 1 is queried before any connection, which must come back as HTTP 200
            // carrying error 0x407 rather than as an HTTP failure.
            Call(HttpMethod.Get, "/api/v1/focuser/1/position", error: 0x407);
            Connect();
            // After connecting, a target one step past MaxStep is refused with an Alpaca error in
            // the body.
            Call(HttpMethod.Put, "/api/v1/focuser/0/move", "Position=" + (Hub.Focuser1.MaxStep + 1), 0x401);
            Call(HttpMethod.Put, "/api/v1/focuser/0/commandblind", "Command=X&Raw=false", 0x400);

            // Malformed requests fail at the HTTP level instead. These are an unknown device
            // number, a form whose field is Positon so Position is missing, and a boolean that
            // does not parse.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "/api/v1/focuser/99/position").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "/api/v1/focuser/0/move", "Positon=10").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Put, "/api/v1/focuser/0/tempcomp", "TempComp=maybe").StatusCode);
        }

        [Fact]
        public void DeviceEndpointsNeedCredentialsWhenRequired()
        {
            // Only RequireAuth is switched back afterwards; the username and password stay set in
            // the shared settings.
            ServerSettings.Default.RequireAuth = true;
            ServerSettings.Default.Username = "observer";
            ServerSettings.Default.Password = "dark sky";
            try
            {
                Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "/api/v1/focuser/0/name").StatusCode);
                // Management endpoints still answer without credentials while device endpoints
                // return 401.
                Call(HttpMethod.Get, "/management/v1/configureddevices");

                // The right user name with a wrong password is still refused. Only the exact
                // user:password pair in a Basic header gets the device name back.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("observer:wrong")));
                Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "/api/v1/focuser/0/name").StatusCode);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("observer:dark sky")));
                Assert.Equal("FocusLynx Focuser 1", Value("name").GetString());
            }
            finally
            {
                ServerSettings.Default.RequireAuth = false;
            }
        }
    }
}
