/*
 * These are end-to-end tests of the device, SOS and boat routes, run against the real host through
 * a shared HostFixture. Each test registers its own boats with distinct owner contacts, sends
 * device packets through the fixture's helpers, and then checks the route responses, the Mongo
 * documents and the pushes written to the outbox file. The store is shared by every test in the
 * class, so assertions filter by the test's own BoatID or use lower bounds. Writes the routes make
 * without awaiting are read back through HostFixture.Eventually.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using DeviceManagement.Controllers;
using Models;
using MongoDB.Driver;
using OfficeOpenXml;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// IClassFixture gives every test in this class the same host and store; tests do not run in
    /// parallel because of the assembly attribute in HostFixture.
    /// </summary>
    public class DeviceTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        /// <summary>
        /// xUnit passes in the one fixture instance it created for this class.
        /// </summary>
        public DeviceTests(HostFixture host) => _host = host;

        [Fact]
        public async Task KeepAlive_stores_the_packet_and_units_and_sends_the_days_weather_first()
        {
            // Each test uses a different owner contact so that registrations in the shared store
            // do not collide.
            var boat = await _host.RegisterBoat("+919811000001");

            // Two keep-alives in a row: the test expects the day's weather only in the answer to
            // the first one, and "0" in the answer to the second.
            var first = await _host.KeepAlive(boat, "13.08$80.27$A");
            var second = await _host.KeepAlive(boat, "13.08$80.27$A");

            // The keep-alive route stores its rows without awaiting them, so the test polls until
            // both rows appear before it counts.
            Assert.Equal(2, (await HostFixture.Eventually(() => _host.Db.KeepAlivedata.Find(k => k.BoatID == boat.BoatID).ToListAsync(), k => k.Count == 2)).Count);
            var device = (await HostFixture.Eventually(() => _host.Db.deviceData.Find(d => d.MAC == boat.DeviceID).ToListAsync(), d => d.Count > 0)).Single();
            // The expected status comes from the fixed MBU values in HostFixture.KeepAliveData.
            Assert.Equal("Voyage", device.DATA.MasterBridgeUnit.Boat.BoatStatus);
            // The packet's CTZ byte "16" is 0x16 = 22 quarter hours, which is 330 minutes, so the
            // zone is +05:30.
            Assert.Equal("+05:30", device.CurrentTimeZone);
            // The weather answer is '$'-separated: ten fields, the first of which is today's UTC
            // date as yyyyMMdd.
            var weather = first.GetProperty("message").GetString().Split('$');
            Assert.Equal(DateTime.UtcNow.ToString("yyyyMMdd"), weather[0]);
            Assert.Equal(10, weather.Length);
            Assert.Equal("0", second.GetProperty("message").GetString());
        }

        [Fact]
        public async Task KeepAlive_from_an_unknown_device_is_refused()
        {
            // The packet is posted directly because the KeepAlive helper needs a registered boat;
            // a MAC with no boat gives 404.
            var response = await _host.Client.PostAsJsonAsync("api/Device/KeepAliveData", HostFixture.Packet("001", "unknown", "1$2$A", DateTime.UtcNow, HostFixture.KeepAliveData()), HostFixture.AsSent);

            Assert.Equal(System.Net.HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task Room_data_room_status_and_station_weather_come_from_the_last_keep_alive()
        {
            var boat = await _host.RegisterBoat("+919811000011");
            await _host.KeepAlive(boat, "13$80$V");
            // The room and weather routes read the stored device data, so the test waits for it
            // before querying.
            await HostFixture.Eventually(() => _host.Db.deviceData.Find(d => d.MAC == boat.DeviceID).AnyAsync(), stored => stored);

            var room = await _host.Get($"api/Device/GetRoomData?BoatID={boat.BoatID}&RoomValue=EngineRoom");
            var status = await _host.Get("api/Device/GetRoomStatus?BoatID=" + boat.BoatID);
            var station = await _host.Get("api/Device/GetWeatherFromKeepAlive?boatId=" + boat.BoatID);

            // 1500 is the last field of the Enr string in KeepAliveData, and "30" is one of the
            // Wda fields; both pass through unchanged.
            Assert.Equal("1500", room.GetProperty("enG_RPM").GetString());
            Assert.Equal("Online", status.GetProperty("engineRoom").GetString());
            Assert.Equal("Offline", status.GetProperty("captionRoom").GetString());
            Assert.Equal("30", station.GetProperty("weatherData").GetProperty("temperature").GetString());
        }

        [Fact]
        public async Task SOS_is_stored_and_pushed_to_admins_and_the_owner()
        {
            // The owner has role 4 and a push key. Below, an admin (role 2, no boat) and a crew
            // user (role 5, on this boat) are added, so the test can check who gets an SOS push.
            var boat = await _host.RegisterBoat("+919811000021", "1", "owner-key");
            var admin = await _host.AddUser("2", null, "admin-key");
            await _host.AddUser("5", boat.BoatID, "crew-key");

            // The first SOS carries a valid position. The second is posted with GPS flag V and an
            // empty tps, so its stored record is expected to have no latitude.
            await _host.Message("SOSData", "002", boat, "13.1$80.3", ("sos", "1$06"));
            await _host.Post("api/Device/SOSData", HostFixture.Packet("002", boat.DeviceID, "V", DateTime.UtcNow,
                new { Msg = new[] { new { tps = "", tts = "2026-01-01 10:00:00", sos = "1$08" } } }));

            // Sorting by ReceiverID gives the assertions a stable order for the two records.
            var all = await _host.Db.sosNotification.Find(m => m.BoatID == boat.BoatID).SortBy(m => m.ReceiverID).ToListAsync();
            var stored = all[0];
            Assert.Equal(2, all.Count);
            Assert.Null(all[1].Latitude);
            // The text is looked up from code "06", the second field of "1$06".
            Assert.Equal("Fire in engine area, flames spreading!", stored.AlertMessage);
            Assert.Equal("06", stored.Code);
            // Pushes are the JSON lines in the outbox file, here filtered to the SOS title.
            var pushes = _host.Pushes().Where(p => p.GetProperty("title").GetString() == "SOS Alerts").Select(p => p.GetProperty("token").GetString()).ToList();
            Assert.Contains("owner-key", pushes);
            Assert.Contains("admin-key", pushes);
            Assert.DoesNotContain("crew-key", pushes);
        }

        [Fact]
        public async Task Alert_is_stored_pushed_and_kept_as_a_notification_and_event_is_stored()
        {
            var boat = await _host.RegisterBoat("+919811000031", "1", "alert-owner-key");

            // A ttp of "1" with a tnm name is stored as an alert; the second message, with ttp
            // "Door", is stored as an event.
            await _host.Message("AlertsAndEvents", "003", boat, "13.1$80.3", ("ttp", "1"), ("tnm", "Smoke"), ("tpr", "EngineRoom"));
            await _host.Message("AlertsAndEvents", "004", boat, "13.1$80.3", ("ttp", "Door"), ("tpr", "CaptionRoom"));

            Assert.Equal("Smoke", (await _host.Db.Alertdata.Find(a => a.BoatID == boat.BoatID).SingleAsync()).AlertName);
            Assert.Equal("Door", (await _host.Db.Eventdata.Find(e => e.BoatID == boat.BoatID).SingleAsync()).EventType);
            Assert.Contains(_host.Pushes(), p => p.GetProperty("token").GetString() == "alert-owner-key" && p.GetProperty("title").GetString() == "Alert: Smoke");
            Assert.Equal("Alert: Smoke", (await _host.Db.NotificationData.Find(n => n.BoatID == boat.BoatID).SingleAsync()).AlertName);
        }

        [Fact]
        public async Task Alert_and_event_lists_of_a_users_boats()
        {
            var boat = await _host.RegisterBoat("+919811000041");
            var other = await _host.RegisterBoat("+919811000042");
            // Alerts are inserted straight into the store. AlertName is set to the BoatID so the
            // per-user result can be traced to its boat.
            foreach (var b in new[] { boat, other })
                await _host.Db.Alertdata.InsertOneAsync(new AlertEventData { BoatID = b.BoatID, AlertName = b.BoatID, CurrentTimeStamp = "2026-01-01 10:00:00" });
            await _host.Db.Eventdata.InsertOneAsync(new EventData { BoatID = boat.BoatID, EventType = "Door", CurrentTimeStamp = "2026-01-01 10:00:00" });

            var all = await _host.Get("api/Device/GetAlert");
            var mine = await _host.Get("api/Device/GetAlertByUserID?UserID=" + boat.OwnerId);
            var events = await _host.Get("api/Device/GetEventByUserID?UserID=" + boat.OwnerId);

            // GetAlert returns every boat's alerts, including those of other tests, so only a
            // lower bound holds.
            Assert.True(all.GetArrayLength() >= 2);
            Assert.Equal(boat.BoatID, mine.EnumerateArray().Single().GetProperty("alertName").GetString());
            Assert.Equal("Door", events.EnumerateArray().Single().GetProperty("eventType").GetString());
        }

        [Fact]
        public async Task OnDemandWeather_answers_the_weather_message_for_the_boats_position()
        {
            var boat = await _host.RegisterBoat("+919811000051");
            // A keep-alive is sent first at the same position that the weather request uses.
            await _host.KeepAlive(boat, "10.5$76.2$A");

            var answer = await _host.Message("OnDemandWeatherdata", "005", boat, "10.5$76.2", ("RQD", DateTime.UtcNow.ToString("yyyyMMdd")));

            var parts = answer.GetProperty("message").GetString().Split('$');
            var weather = await _host.Db.BoatWeather.Find(w => w.BoatID == boat.BoatID).SingleAsync();
            // The answer has nine fields: parts[0] is the forecast hour as yyyyMMddHH and parts[1]
            // is the air temperature.
            Assert.Equal(9, parts.Length);
            Assert.Equal(10.5, weather.Weather.Latitude);
            Assert.Equal(Math.Round(StandIns.HttpStandIns.Compute("airTemperature", 10.5, 76.2,
                new DateTimeOffset(DateTime.ParseExact(parts[0], "yyyyMMddHH", null), TimeSpan.Zero).ToUnixTimeSeconds()), 1).ToString(System.Globalization.CultureInfo.InvariantCulture), parts[1]);
            // The weather answer is also recorded as a forwarded message with status "1".
            Assert.Equal("1", (await _host.Db.forwardMessageData.Find(f => f.CustomMessage == answer.GetProperty("message").GetString()).SingleAsync()).MessageStatus);
            // Without a fix (GPS flag V, empty tps), the route still answers with nine fields.
            var noFix = await _host.Post("api/Device/OnDemandWeatherdata", HostFixture.Packet("005", boat.DeviceID, "V", DateTime.UtcNow,
                new { Msg = new[] { new { tps = "", tts = "2026-01-01 10:00:00", RQD = DateTime.UtcNow.ToString("yyyyMMdd") } } }));
            Assert.Equal(9, noFix.GetProperty("message").GetString().Split('$').Length);
        }

        [Fact]
        public async Task SosAlerts_lists_the_message_catalogue()
        {
            var alerts = await _host.Get("api/SOS/SosAlerts");

            Assert.Equal("Return to harbour immediately.", alerts.EnumerateArray().Single(a => a.GetProperty("code").GetInt32() == 114).GetProperty("alert").GetString());
        }

        [Fact]
        public async Task PostSosAlerts_queues_a_message_delivered_on_the_next_keep_alive()
        {
            var boat = await _host.RegisterBoat("+919811000061");
            await _host.KeepAlive(boat, "13$80$A");

            // One of the two serial numbers belongs to no device, so only one record is inserted.
            var posted = await _host.Post("api/SOS/PostSosAlerts", new { DeviceSerialNo = new[] { boat.DeviceSerialNo, "no-such-device" }, Messagetype = "114" });
            // The queued code 114 comes back as the message of the next keep-alive, and the
            // keep-alive after that has nothing left ("0").
            var delivered = await _host.KeepAlive(boat, "13$80$A");
            var nothingLeft = await _host.KeepAlive(boat, "13$80$A");

            Assert.Equal(1, posted.GetProperty("insertedRecords").GetArrayLength());
            Assert.Equal("114", delivered.GetProperty("message").GetString());
            Assert.Equal("0", nothingLeft.GetProperty("message").GetString());
        }

        [Fact]
        public async Task Messages_of_a_users_boats_and_of_one_boat_and_the_SOS_report()
        {
            var boat = await _host.RegisterBoat("+919811000071");
            // A code of "2" is sent with free text, so the text itself is stored as the incoming
            // alert message.
            await _host.Message("SOSData", "002", boat, "13.1$80.3", ("sos", "2$Engine dead"));
            await _host.Post("api/SOS/PostSosAlerts", new { DeviceSerialNo = new[] { boat.DeviceSerialNo }, Messagetype = "108" });

            var mine = await _host.Get("api/SOS/GetIncomingOutgoingMessages?userId=" + boat.OwnerId);
            var byBoat = await _host.Get($"api/SOS/GetSOSMessagesbyBoatID?BoatID={boat.BoatID}&UserID={boat.OwnerId}");
            // The report is an Excel file; rows 7 and 8 of column 3 are expected to hold the
            // incoming and the outgoing message.
            var report = await _host.Client.GetByteArrayAsync($"api/SOS/ExportSOSReport?UserID={boat.OwnerId}&boatID={boat.BoatID}");
            var sheet = new ExcelPackage(new System.IO.MemoryStream(report)).Workbook.Worksheets.First();

            Assert.Equal("Engine dead", mine.GetProperty("incomingdata").EnumerateArray().Single().GetProperty("alertMessage").GetString());
            Assert.Equal("Storm warning,stay alert.", byBoat.GetProperty("outgoingdata").EnumerateArray().Single().GetProperty("alertMessage").GetString());
            var rows = Enumerable.Range(7, 2).Select(r => sheet.Cells[r, 3].Text).ToList();
            Assert.Contains("Engine dead", rows);
            Assert.Contains("Storm warning,stay alert.", rows);
        }

        /// <summary>
        /// The hex byte is a signed count of quarter hours. For example, "16" is 22 × 15 = 330
        /// minutes, which is +05:30, and "F6" is −10 × 15 = −150 minutes, which is −02:30.
        /// </summary>
        [Theory]
        [InlineData("16", "+05:30")]
        [InlineData("F6", "-02:30")]
        public void Time_zone_byte_counts_signed_quarter_hours(string hex, string expected)
        {
            Assert.Equal(expected, DeviceController.GetTimeZone(hex));
        }

        [Fact]
        public async Task GPS_without_the_A_flag_is_not_a_position()
        {
            var boat = await _host.RegisterBoat("+919811000081");
            // A valid fix stamped 5 minutes ago, then a newer packet flagged V. The boat must keep
            // the older valid position.
            await _host.KeepAlive(boat, "9.9$78.1$A", 5);
            await _host.KeepAlive(boat, "1.1$2.2$V");

            var shown = await _host.Get("api/Boat/GetBoatById?BoatID=" + boat.BoatID);

            Assert.Equal("9.9", shown.GetProperty("latitude").GetString());
            Assert.Equal("78.1", shown.GetProperty("longitude").GetString());
        }
    }
}
