using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Models;
using MongoDB.Driver;
using MongoDBContext;
using netDumbster.smtp;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests
{
    /// <summary>
    /// The real host (Program and Startup) with its settings pointed at stand-ins started on free
    /// ports; each test class gets its own, with an empty store.
    /// </summary>
    public sealed class HostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Shared by all fixtures and incremented atomically, so ids stay distinct across test
        /// classes.
        /// </summary>
        private static int _unique;
        private MongoStandIn _mongo;
        private SimpleSmtpServer _mail;
        public HttpStandIns Http { get; private set; }
        public WebApplicationFactory<UserManagement.Program> Factory { get; private set; }
        public HttpClient Client { get; private set; }
        /// <summary>
        /// GetTempFileName creates the empty file, so Pushes can read it before any push is sent.
        /// </summary>
        public string Outbox { get; } = Path.GetTempFileName();
        /// <summary>
        /// Resolved from the host's own container, so tests see the same store the routes write to.
        /// </summary>
        public MongoDbConnection Db => Factory.Services.GetRequiredService<MongoDbConnection>();
        public SmtpMessage[] Mails => _mail.ReceivedEmail;

        public async Task InitializeAsync()
        {
            _mongo = new MongoStandIn(0, Path.Combine(AppContext.BaseDirectory, "seed.json")).Start();
            int httpPort = FreePort(), smtpPort = FreePort();
            Http = new HttpStandIns(httpPort);
            await Http.StartAsync();
            _mail = StandIns.Program.StartMail(smtpPort);
            Environment.SetEnvironmentVariable("PUSH_OUTBOX", Outbox);
            // The doubled braces leave literal {0} and {1} placeholders in the SMS URL for the
            // message and the number.
            Factory = new WebApplicationFactory<UserManagement.Program>().WithWebHostBuilder(b =>
                b.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["DSM_DORSAVEL:ConnectionString"] = $"mongodb://127.0.0.1:{_mongo.Port}/dsm",
                    ["ConnectionStrings:WebSMSURL"] = $"http://127.0.0.1:{httpPort}/sms?message={{0}}&number={{1}}",
                    ["Weather:BaseUrl"] = $"http://127.0.0.1:{httpPort}/v2/weather/point"
                })));
            // Creating the client starts the host with the overrides above.
            Client = Factory.CreateClient();
            // The seeded email settings (id 1) carry a fixed port, so they are pointed at this
            // fixture's SMTP server.
            await Db.EmailConfig.UpdateOneAsync(e => e.EmailConfigId == 1, Builders<EmailConfiguration>.Update.Set(e => e.PortNumber, smtpPort));
        }

        public async Task DisposeAsync()
        {
            await Factory.DisposeAsync();
            await Http.DisposeAsync();
            _mail.Dispose();
            _mongo.Dispose();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick a free port, which is read back and released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Property names as written, the way the devices send them (PKT, MAC, ...).
        /// </summary>
        public static readonly JsonSerializerOptions AsSent = new JsonSerializerOptions();

        /// <summary>
        /// Zero-padded to four digits; for example, the seventh call gives "0007".
        /// </summary>
        public static string Unique() => Interlocked.Increment(ref _unique).ToString("D4");

        public async Task<JsonElement> Get(string url) => await Read(await Client.GetAsync(url));

        /// <summary>
        /// A null body is sent as an empty JSON object.
        /// </summary>
        public async Task<JsonElement> Post(string url, object body = null) => await Read(await Client.PostAsJsonAsync(url, body ?? new { }, AsSent));

        private static async Task<JsonElement> Read(HttpResponseMessage response)
        {
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {text}");
            // A JSON object or array is parsed as it is; any other body is wrapped as a JSON
            // string, so callers always get a JsonElement.
            return text.StartsWith("{") || text.StartsWith("[") ? JsonDocument.Parse(text).RootElement : JsonDocument.Parse(JsonSerializer.Serialize(text)).RootElement;
        }

        /// <summary>
        /// Registers a boat through api/Boat/InsertBoat and returns the stored boat.
        /// </summary>
        public async Task<BoatModel> RegisterBoat(string ownerContact, string region = "1", string ownerKey = null, params string[] crewContacts)
        {
            // One id drives every identifier; for example, "0007" gives Boat0007, REG0007, MAC0007
            // and SN0007.
            var id = Unique();
            var result = await Post("api/Boat/InsertBoat", new
            {
                BoatName = "Boat" + id, RegistrationNo = "REG" + id, DeviceID = "MAC" + id, DeviceSerialNo = "SN" + id,
                Region = region, State = "1", Country = "1",
                Owner = new { Username = "Owner" + id, Contact = ownerContact, RoleId = "4", Password = "pw", MobileKey = ownerKey },
                Users = crewContacts.Select(c => new { Username = "Crew" + c, Contact = c, RoleId = "5" }).ToList()
            });
            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
            // The boat is read back from the store by its registration number to obtain its stored
            // BoatID and OwnerId.
            return await Db.boatmodel.Find(b => b.RegistrationNo == "REG" + id).FirstAsync();
        }

        /// <summary>
        /// Returns null when no user has that contact.
        /// </summary>
        public Task<UserModels> User(string contact) => Db._usersCollection.Find(u => u.Contact == contact).FirstOrDefaultAsync();

        /// <summary>A keep-alive (PKT 001) from the boat's device, stamped the given minutes ago.</summary>
        public Task<JsonElement> KeepAlive(BoatModel boat, string gps, double minutesAgo = 0) =>
            Post("api/Device/KeepAliveData", Packet("001", boat.DeviceID, gps, DateTime.UtcNow.AddMinutes(-minutesAgo), KeepAliveData()));

        /// <summary>A device packet with one message: the position, a fixed device time and the fields.</summary>
        public Task<JsonElement> Message(string route, string pkt, BoatModel boat, string position, params (string Key, string Value)[] fields) =>
            Post("api/Device/" + route, Packet(pkt, boat.DeviceID, position + "$A", DateTime.UtcNow,
                new { Msg = new[] { fields.Prepend(("tts", "2026-01-01 10:00:00")).Prepend(("tps", position)).ToDictionary(f => f.Item1, f => f.Item2) } }));

        public async Task<UserModels> AddUser(string roleId, string boatId = null, string mobileKey = null)
        {
            var id = Unique();
            // A scope is needed so ActivatorUtilities can build the app's UserService from scoped
            // services and take the next user id from it.
            using var scope = Factory.Services.CreateScope();
            var user = new UserModels
            {
                UserId = await ActivatorUtilities.CreateInstance<UserRepository.Service.UserService>(scope.ServiceProvider).GetNextUserIdAsync(), Username = "User" + id, Contact = "+9190000" + id, Password = "pw",
                RoleId = roleId, BoatID = boatId, MobileKey = mobileKey, IsActive = true
            };
            // Users are inserted directly, bypassing the registration route.
            await Db._usersCollection.InsertOneAsync(user);
            return user;
        }

        public static object Packet(string pkt, string mac, string gps, DateTime cts, object data) => new
        {
            PKT = pkt, MAC = mac, GPS = gps, CTS = cts.ToString("yyyy-MM-dd HH:mm:ss"), CTZ = "16", DATA = data
        };

        /// <summary>
        /// These are fixed values that the keep-alive and room tests assert on.
        /// </summary>
        public static object KeepAliveData() => new
        {
            MBU = new { Boat = "2$1", Cel = "3$2", Sat = "0" },
            SBU = new { Enr = "0$0$00000000$0$000000$31$60$80$40$1500", Cpr = "1$0$00000000$0$000000$25$55" },
            WST = new { Wst = "0", Wtp = "13.08$80.27", Wdt = "2026-01-01 00:00:00", Wda = "5$90$70$30$0" }
        };

        /// <summary>Reads until the check holds (5 s at most), for what a route stores unawaited.</summary>
        public static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> holds)
        {
            // Up to 100 further reads, 50 ms apart (about 5 s); the last value is returned even if
            // the check never held, so the caller's assertion reports the failure.
            var value = await read();
            for (int i = 0; i < 100 && !holds(value); i++)
                value = await Task.Delay(50).ContinueWith(_ => read()).Unwrap();
            return value;
        }

        /// <summary>
        /// Each line of the outbox is parsed as one JSON push.
        /// </summary>
        public List<JsonElement> Pushes() => File.ReadAllLines(Outbox).Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }
}
