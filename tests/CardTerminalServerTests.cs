/*
 * Tests the server end to end, as a terminal would use it. Each test gets a new server whose
 * status updates are collected in a list, a web server at a free loopback port, and an HttpClient
 * based at the handler path that sends the API key header by default. Helpers wrap every body in a
 * Message and serialize it with type names where the declared type is abstract, so a
 * JobStatusUpdate or JobResponse crosses the wire as its concrete class. Most tests register a
 * terminal over HTTP, queue jobs directly on the server, and then check the server's terminal
 * state and the collected updates.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ACL.API;
using ACL.UI.Web;
using GarreMex.CardTerminal.API;
using Newtonsoft.Json;
using Xunit;

namespace GarreMex.CardTerminal.Tests
{
    /// <summary>
    /// Runs the server as Program joins it, on the web server at a free localhost port, and talks to
    /// it over HTTP as a terminal does.
    /// </summary>
    public class CardTerminalServerTests : IDisposable
    {
        private const string MacAddress = "aa:bb:cc:00:00:01";
        /// <summary>
        /// With Auto, Json.NET writes a $type only where an object's runtime type differs from its
        /// declared type, which lets the abstract JobResponse and JobStatusUpdate be read back as
        /// their subclasses.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new() { TypeNameHandling = TypeNameHandling.Auto };
        private readonly List<JobStatusUpdate> Updates = new();
        private readonly CardTerminalServer Server;
        private readonly WebServer WebServer;
        private readonly HttpClient Client;

        public CardTerminalServerTests()
        {
            // Passing Updates.Add as the callback records every status update the server reports,
            // in the order it reports them.
            Server = new CardTerminalServer(Updates.Add);
            // Binding to port 0 makes the operating system pick a free port, which is read and
            // then released so the web server can take it.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            var port = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            WebServer = new WebServer($"http://localhost:{port}/");
            WebServer.AddHandler(CardTerminalServer.HandlerEndpoint, Server.HandleRequest);
            WebServer.Start();
            // Relative paths such as poll_job/ resolve under this base only if the handler path
            // ends with a slash, because Uri resolution otherwise drops its last segment.
            Client = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}{CardTerminalServer.HandlerEndpoint}") };
            Client.DefaultRequestHeaders.Add(Headers.XApiKey, ApiSecret.Secret);
        }

        public void Dispose()
        {
            Client.Dispose();
            // Closing the listener frees the port; xUnit builds a new instance, and so a new
            // server, for each test.
            WebServer.Dispose();
        }

        private async Task<HttpResponseMessage> Post(string path, string body)
        {
            return await Client.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        private Task<HttpResponseMessage> Post<TData>(string path, TData data)
        {
            // Every body goes inside a Message, which stamps it with the current version.
            return Post(path, JsonConvert.SerializeObject(new Message<TData>(data), JsonSerializerSettings));
        }

        private Task<HttpResponseMessage> Register(string macAddress, params TerminalCapability[] capabilities)
        {
            return Post("register_terminal/", new Terminal(macAddress, capabilities));
        }

        private async Task<JobResponse> Poll(string macAddress)
        {
            var response = await Client.GetAsync($"poll_job/?terminal_mac={macAddress}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var text = await response.Content.ReadAsStringAsync();
            // Data is declared as the abstract JobResponse, so these tests depend on a $type in
            // the response to pick JobResponseSuccess or JobResponseFailure.
            return JsonConvert.DeserializeObject<Message<JobResponse>>(text, JsonSerializerSettings)!.Data;
        }

        private async Task<PaymentJob> RegisterAndQueue()
        {
            await Register(MacAddress, TerminalCapability.Payment);
            var job = new PaymentJob(Guid.NewGuid(), MacAddress, 12.50m);
            Assert.Equal(QueueJobResult.Success, Server.QueueJob(job));
            return job;
        }

        private Task<HttpResponseMessage> Accept(Guid jobGuid)
        {
            // Declaring the data as JobStatusUpdate makes Auto write the $type of
            // JobAcceptedStatusUpdate, so the receiving side can tell which kind of update it got.
            return Post<JobStatusUpdate>("update_job_state/", new JobAcceptedStatusUpdate(jobGuid, MacAddress, new JobResult(PaymentState.Approved)));
        }

        [Fact]
        public async Task RegisterTerminal()
        {
            var response = await Register(MacAddress, TerminalCapability.Payment);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("ok", await response.Content.ReadAsStringAsync());
            var terminal = Assert.Single(Server.GetTerminals());
            Assert.Equal(MacAddress, terminal.MacAddress);
            Assert.Equal(new[] { TerminalCapability.Payment }, terminal.Capabilities);

            // the host lists the terminals while another one registers
            using var listing = Server.GetTerminals().GetEnumerator();
            Assert.True(listing.MoveNext());
            await Register("aa:bb:cc:00:00:02");
            // After one item the enumerator is finished, and the second registration neither shows
            // up nor throws, so the test expects the listing to be a snapshot rather than a live
            // view.
            Assert.False(listing.MoveNext());
        }

        [Fact]
        public async Task QueueJob()
        {
            var job = await RegisterAndQueue();

            Assert.Same(job, Server.GetTerminalByMacAddress(MacAddress)!.QueuedJob);
        }

        [Fact]
        public async Task PollJob()
        {
            await Register(MacAddress, TerminalCapability.Payment);
            // A registered terminal with nothing queued gets a success with a null job, not a
            // failure.
            Assert.Null(Assert.IsType<JobResponseSuccess>(await Poll(MacAddress)).Job);

            var job = new PaymentJob(Guid.NewGuid(), MacAddress, 12.50m);
            Server.QueueJob(job);
            var polled = Assert.IsType<PaymentJob>(Assert.IsType<JobResponseSuccess>(await Poll(MacAddress)).Job);

            Assert.Equal(job.Guid, polled.Guid);
            Assert.Equal(12.50m, polled.Amount);
            Assert.True(Server.GetTerminalByMacAddress(MacAddress)!.JobTransmitted);
            // Polling again returns the same job: handing it over sets JobTransmitted but does not
            // dequeue it, and only a status update later frees the terminal.
            Assert.Equal(job.Guid, ((JobResponseSuccess)await Poll(MacAddress)).Job!.Guid);
        }

        [Fact]
        public async Task UpdateJobState()
        {
            var job = await RegisterAndQueue();

            var response = await Accept(job.Guid);

            Assert.Equal("ok", await response.Content.ReadAsStringAsync());
            // An update for the queued job frees the terminal and reaches the callback with its
            // result.
            Assert.False(Server.GetTerminalByMacAddress(MacAddress)!.IsInUse);
            var update = Assert.IsType<JobAcceptedStatusUpdate>(Assert.Single(Updates));
            Assert.Equal(job.Guid, update.JobGuid);
            Assert.Equal(PaymentState.Approved, update.JobResult.State);
        }

        [Fact]
        public async Task RequestsWithoutTheKeyAreUnauthorized()
        {
            // First the key is missing, then it is wrong; both must give 401, and neither may
            // register a terminal.
            Client.DefaultRequestHeaders.Remove(Headers.XApiKey);
            Assert.Equal(HttpStatusCode.Unauthorized, (await Register(MacAddress)).StatusCode);

            Client.DefaultRequestHeaders.Add(Headers.XApiKey, "wrong");
            Assert.Equal(HttpStatusCode.Unauthorized, (await Register(MacAddress)).StatusCode);
            Assert.Empty(Server.GetTerminals());
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"Data\":{\"MacAddress\":\"aa:bb:cc:00:00:01\",\"Capabilities\":[],\"Extra\":{\"$type\":\"System.Object, System.Private.CoreLib\"}},\"Version\":1}")]
        [InlineData("{\"Data\":{\"MacAddress\":\"aa:bb:cc:00:00:01\",\"Capabilities\":[]},\"Version\":2}")]
        public async Task UnusableBodiesAreBadRequests(string body)
        {
            // The three bodies are not JSON, a Message whose data holds an unknown member carrying
            // a $type, and a Message with version 2; each must give 400 and register nothing.
            var response = await Post("register_terminal/", body);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Empty(Server.GetTerminals());
        }

        [Fact]
        public async Task UnknownPathsAndTerminals()
        {
            // An unknown path gives 404, while an unknown terminal's poll still gives 200, as Poll
            // asserts, with a failure inside.
            Assert.Equal(HttpStatusCode.NotFound, (await Client.GetAsync("unknown/")).StatusCode);

            var failure = Assert.IsType<JobResponseFailure>(await Poll(MacAddress));
            Assert.Equal(JobPollingError.Unknown, failure.Error);
        }

        [Fact]
        public async Task QueueJobRefusals()
        {
            var job = await RegisterAndQueue();
            // The second terminal registers with no capabilities, so a payment job for it is
            // refused as unsupported rather than busy.
            await Register("aa:bb:cc:00:00:02");

            Assert.Equal(QueueJobResult.UnknownTerminal, Server.QueueJob(new PaymentJob(Guid.NewGuid(), "unknown", 1m)));
            Assert.Equal(QueueJobResult.TerminalBusy, Server.QueueJob(new PaymentJob(Guid.NewGuid(), MacAddress, 1m)));
            Assert.Equal(QueueJobResult.CapabilityNotSupported, Server.QueueJob(new PaymentJob(Guid.NewGuid(), "aa:bb:cc:00:00:02", 1m)));

            // offline and busy: offline is checked first
            Server.GetTerminalByMacAddress(MacAddress)!.LastHeartbeat = DateTimeOffset.UtcNow - CardTerminalServer.TerminalTimeoutDuration - TimeSpan.FromSeconds(1);
            Assert.Equal(QueueJobResult.TerminalOffline, Server.QueueJob(new PaymentJob(Guid.NewGuid(), MacAddress, 1m)));
            // The refused job leaves the earlier queued job in place.
            Assert.Same(job, Server.GetTerminalByMacAddress(MacAddress)!.QueuedJob);
        }

        [Fact]
        public async Task OnlyAnUpdateForTheQueuedJobFreesTheTerminal()
        {
            var job = await RegisterAndQueue();

            // An update for a Guid other than the queued job's still reaches the callback, but the
            // terminal stays busy with its job.
            await Accept(Guid.NewGuid());
            Assert.Same(job, Server.GetTerminalByMacAddress(MacAddress)!.QueuedJob);
            Assert.Single(Updates);

            // A rejected update for the queued job frees the terminal just as an accepted one
            // does, and its reason reaches the callback.
            await Post<JobStatusUpdate>("update_job_state/", new JobRejectedStatusUpdate(job.Guid, MacAddress, "card removed"));
            Assert.False(Server.GetTerminalByMacAddress(MacAddress)!.IsInUse);
            Assert.Equal("card removed", Assert.IsType<JobRejectedStatusUpdate>(Updates[1]).Reason);
        }

        [Fact]
        public async Task ReregisteringKeepsTheQueuedJob()
        {
            var job = await RegisterAndQueue();

            // Registering again under the same MAC address is expected to update the existing
            // entry rather than replace it, so the queued job survives.
            await Register(MacAddress, TerminalCapability.Payment);

            Assert.Same(job, Server.GetTerminalByMacAddress(MacAddress)!.QueuedJob);
        }
    }
}
