/*
 * Runs the notification API end to end against the HostFixture host. Satellite messages, alerts
 * and SOS rows are checked in storage and in the push log, and users list, count, mark and delete
 * them. Two background services are driven directly: the subscription check and the weather sync.
 * A last test checks the root page, the template forecast, the recurring jobs and the Hangfire
 * dashboard. Helpers wait through HostFixture.Eventually on the SOS store, so later steps see
 * every earlier message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Hangfire.Storage;
using Models;
using MongoDB.Driver;
using UserRepository.Service;
using Xunit;

namespace BackEnd.Tests
{
    public class NotificationTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public NotificationTests(HostFixture host) => _host = host;

        /// <summary>
        /// Sorts by ReceiverID so the indexed assertions below can read the rows in send order;
        /// they rely on that sort matching the order in which the messages were stored.
        /// </summary>
        private Task<List<TableReceivedMessage>> Received(string boatId, int count) =>
            HostFixture.Eventually(() => _host.Db.sosNotification.Find(m => m.BoatID == boatId).SortBy(m => m.ReceiverID).ToListAsync(), found => found.Count >= count);

        /// <summary>
        /// Posts one satellite message for the boat's DeviceSerialNo, and the id becomes
        /// ReceivedMessageID. The MessageType string is the brace-wrapped comma list built by the
        /// test.
        /// </summary>
        private Task Satellite(BoatModel boat, string id, string message) => _host.Post("api/Notification/Notificationservice",
            new { DeviceSerialNo = boat.DeviceSerialNo, ReceivedMessageID = id, ReceivedTime = DateTime.UtcNow, MessageType = message });

        /// <summary>
        /// After each send the test waits until the running total of stored rows is reached, so the
        /// five messages are stored one at a time and match the order the assertions read them in.
        /// </summary>
        [Fact]
        public async Task Satellite_messages_of_kinds_0_to_3_are_stored_by_kind()
        {
            var boat = await _host.RegisterBoat("+919833000001", "1", "sat-owner-key");
            var now = DateTime.UtcNow;
            // The device time goes out as dd-MM-yyyy HH:mm:ss and must come back in
            // GeneratedDeviceTime as yyyy-MM-dd HH:mm:ss with the same clock value.
            var stamp = now.ToString("dd-MM-yyyy HH:mm:ss");

            await Satellite(boat, "m1", $"{{13.1,80.2,A,{stamp} 16,2,0}}");
            await Received(boat.BoatID, 1);
            await Satellite(boat, "m2", $"{{13.1,80.2,A,{stamp} 16,2,1,0C}}");
            await Received(boat.BoatID, 2);
            await Satellite(boat, "m3", $"{{13.1,80.2,A,{stamp} 16,1,2,Net stuck}}");
            await Received(boat.BoatID, 3);
            await Satellite(boat, "m4", $"{{13.1,80.2,A,{stamp} 16,0,3,0,{DateTime.UtcNow:yyyyMMdd}}}");
            await Received(boat.BoatID, 4);
            // Unlike the first four, this message puts a comma straight after the stamp with no
            // second value. It must still be stored as Arm with its trailing text as the alert.
            await Satellite(boat, "m5", $"{{13.1,80.2,A,{stamp},1,2,No zone}}");
            var messages = await Received(boat.BoatID, 5);

            // The second message carries only the code 0C, and the stored alert must be the
            // engine-failure sentence. Free text in the third and fifth messages is stored as
            // given, and the first and fourth keep an empty alert.
            Assert.Equal(new[] { "", "Engine failure in rough sea, require towing.", "Net stuck", "", "No zone" }, messages.Select(m => m.AlertMessage));
            Assert.Equal(new[] { "Voyage", "Voyage", "Arm", "Disarm", "Arm" }, messages.Select(m => m.BoatStatus));
            // The owner was registered with a +91 number, and the stored time zone must be +05:30.
            Assert.Equal("+05:30", messages[0].TimeZone);
            Assert.Equal(now.ToString("yyyy-MM-dd HH:mm:ss"), messages[0].GeneratedDeviceTime);
            Assert.Equal(DateTime.UtcNow.ToString("dd-MM-yyyy"), messages[3].WeatherRequestedDate);
            // Only three of the five messages may raise an "SOS Alerts" push to the owner's key.
            Assert.Equal(3, _host.Pushes().Count(p => p.GetProperty("token").GetString() == "sat-owner-key" && p.GetProperty("title").GetString() == "SOS Alerts"));
            var queued = await HostFixture.Eventually(() => _host.Db.forwardMessageData.Find(f => f.DeviceSerialNo == boat.DeviceSerialNo).ToListAsync(), f => f.Count == 2);
            // Two forwarded messages must be queued: one with nine '$'-separated fields and one
            // with ten. Order() sorts the tuples, so the check does not depend on the order in
            // which they were stored.
            Assert.Equal(new[] { (9, "Queued"), (10, "Queued") }, queued.Select(f => (f.CustomMessage.Split('$').Length, f.MessageStatus)).Order());
        }

        /// <summary>
        /// Both the alert and the SOS are stored before any read. Received waits for the SOS row
        /// because its ReceiverID is needed for the per-message update and delete.
        /// </summary>
        [Fact]
        public async Task A_users_notifications_are_listed_counted_read_and_deleted()
        {
            var boat = await _host.RegisterBoat("+919833000011", "1", "notify-key");
            await _host.Message("AlertsAndEvents", "003", boat, "13$80", ("ttp", "1"), ("tnm", "Bilge"), ("tpr", "EngineRoom"));
            await _host.Message("SOSData", "002", boat, "13$80", ("sos", "1$08"));
            var sos = await Received(boat.BoatID, 1);

            // notificationType=1 selects alerts and 3 selects SOS entries, as the two Single
            // assertions below expect.
            var alerts = await _host.Get($"api/Notification/GetNotificationsbyuserId?UserId={boat.OwnerId}&notificationType=1");
            var sosList = await _host.Get($"api/Notification/GetNotificationsbyuserId?UserId={boat.OwnerId}&notificationType=3");
            var counts = await _host.Get("api/Notification/GetNotificationsCount?UserId=" + boat.OwnerId);
            // All mutations run before the assertions, so each response is captured at the step
            // that produced it. The final query shows that DeleteNotification leaves no SOS
            // entries for the user.
            var read = await _host.Post($"api/Notification/UpdateNotificationStatus?UserID={boat.OwnerId}&status=2&notificationtype=1");
            var sosRead = await _host.Post($"api/Notification/UpdateNotificationStatusbyID?UserID={boat.OwnerId}&ReceiverID={sos[0].ReceiverID}&DeviceSerailNo={boat.DeviceSerialNo}");
            var cleared = await _host.Post($"api/Notification/DeleteSOSNotification?RecieverID={sos[0].ReceiverID}&DeviceSerialNo={boat.DeviceSerialNo}&UserID={boat.OwnerId}");
            var deleted = await _host.Post("api/Notification/DeleteNotification?UserID=" + boat.OwnerId);

            Assert.Equal("Alert: Bilge", alerts.EnumerateArray().Single().GetProperty("alertName").GetString());
            Assert.Equal("SOS / Distress.", sosList.EnumerateArray().Single().GetProperty("alertMessage").GetString());
            Assert.Equal(1, counts.GetProperty("alertCount").GetInt32());
            Assert.Equal(1, counts.GetProperty("sosCount").GetInt32());
            Assert.True(read.GetProperty("status").GetBoolean());
            Assert.True(sosRead.GetProperty("status").GetBoolean());
            Assert.Contains(boat.OwnerId, cleared.GetProperty("deletedusers").GetString());
            Assert.True(deleted.GetProperty("status").GetBoolean());
            Assert.Empty((await _host.Get($"api/Notification/GetNotificationsbyuserId?UserId={boat.OwnerId}&notificationType=3")).EnumerateArray());
        }

        /// <summary>
        /// Validity is stored as a dd-MM-yyyy string from local DateTime.Now. With offsets of 3, 8
        /// and -2 days, only the 3-day boat may be reminded: the 8-day boat is too far off and the
        /// expired boat is skipped.
        /// </summary>
        [Fact]
        public async Task Daily_subscription_check_reminds_owners_within_five_days_only()
        {
            var soon = await _host.RegisterBoat("+919833000021", "1", "soon-key");
            var later = await _host.RegisterBoat("+919833000022", "1", "later-key");
            var expired = await _host.RegisterBoat("+919833000023", "1", "expired-key");
            foreach (var (boat, days) in new[] { (soon, 3), (later, 8), (expired, -2) })
                await _host.Db.Subscriptiondata.UpdateOneAsync(s => s.BoatID == boat.BoatID,
                    Builders<SubscriptionModel>.Update.Set(s => s.Validity, DateTime.Now.AddDays(days).ToString("dd-MM-yyyy")));

            // This read alert with Status "2" belongs to the reminded boat. The test shows that
            // the check adds a separate type "2" notification and leaves this row's AlertName
            // unchanged.
            await _host.Db.NotificationData.InsertOneAsync(new NotificationData { NotificationID = "read-alert", BoatID = soon.BoatID, AlertName = "Alert: Bilge", Isactive = true, Status = "2", NotificationType = "1" });

            using var scope = _host.Factory.Services.CreateScope();
            // ActivatorUtilities builds NotificationService from the scope's services, so the
            // check runs once, right now, instead of waiting for its recurring job.
            await ActivatorUtilities.CreateInstance<NotificationService>(scope.ServiceProvider).CheckSubscriptionsForAllUsers();

            var reminded = _host.Pushes().Where(p => p.GetProperty("title").GetString() == "Subscription Expiring!").Select(p => p.GetProperty("token").GetString()).ToList();
            Assert.Equal(new[] { "soon-key" }, reminded);
            Assert.Equal("2", (await _host.Db.NotificationData.Find(n => n.BoatID == soon.BoatID && n.NotificationID != "read-alert").SingleAsync()).NotificationType);
            Assert.Equal("Alert: Bilge", (await _host.Db.NotificationData.Find(n => n.NotificationID == "read-alert").SingleAsync()).AlertName);
        }

        /// <summary>
        /// Only the boats with a keep-alive GPS fix get weather, and the boat with no fix must get
        /// no row. The sync runs twice, and SingleAsync then fails if the second run added a
        /// duplicate row.
        /// </summary>
        [Fact]
        public async Task Weather_sync_stores_each_positioned_boats_weather_with_daily_averages()
        {
            var north = await _host.RegisterBoat("+919833000031");
            var south = await _host.RegisterBoat("+919833000032");
            var unplaced = await _host.RegisterBoat("+919833000033");
            await _host.Db.KeepAlivedata.InsertOneAsync(new KeepAliveData { BoatID = north.BoatID, MAC = north.DeviceID, GPS = "20.0$70.0$A", CurrentTimeStamp = "2026-01-01 10:00:00" });
            await _host.Db.KeepAlivedata.InsertOneAsync(new KeepAliveData { BoatID = south.BoatID, MAC = south.DeviceID, GPS = "8.0$77.0$A", CurrentTimeStamp = "2026-01-01 10:00:00" });

            using var scope = _host.Factory.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IWeatherService>().SyncWeatherForAllBoatsAsync();
            await scope.ServiceProvider.GetRequiredService<IWeatherService>().SyncWeatherForAllBoatsAsync();

            var northWeather = await _host.Db.BoatWeather.Find(w => w.BoatID == north.BoatID).SingleAsync();
            var southWeather = await _host.Db.BoatWeather.Find(w => w.BoatID == south.BoatID).SingleAsync();
            Assert.Null(await _host.Db.BoatWeather.Find(w => w.BoatID == unplaced.BoatID).FirstOrDefaultAsync());
            var today = northWeather.Weather.Forecast[0];
            var hours = northWeather.Weather.Hourly.Take(24).ToList();
            // The first forecast day is tested against the first 24 hourly entries. Humidity is
            // their mean rounded to two places, wind speed is the maximum, and air pressure is the
            // mean rounded to an int.
            Assert.Equal(Math.Round(hours.Average(h => h.Humidity), 2), today.Humidity);
            Assert.Equal(hours.Max(h => h.WindSpeed), today.WindSpeedMax);
            Assert.Equal((int)Math.Round(hours.Average(h => h.Pressure)), today.AirPressure);
            // The boats sit at different positions, so their first hourly temperatures must
            // differ, which shows each boat got weather for its own position.
            Assert.NotEqual(northWeather.Weather.Hourly[0].AirTemperature, southWeather.Weather.Hourly[0].AirTemperature);
        }

        [Fact]
        public async Task Host_serves_hello_the_dashboard_with_both_jobs_and_the_template_forecast()
        {
            var hello = await _host.Client.GetStringAsync("/");
            var jobs = _host.Factory.Services.GetRequiredService<Hangfire.JobStorage>().GetConnection().GetRecurringJobs().Select(j => j.Id).ToList();
            var forecast = await _host.Get("/WeatherForecast");
            // The dashboard request goes straight to the test server with a loopback remote
            // address, because Hangfire's default dashboard authorization lets only local requests
            // in.
            var dashboard = (await _host.Factory.Server.SendAsync(c => (c.Request.Path, c.Connection.RemoteIpAddress) = ("/hangfire", System.Net.IPAddress.Loopback))).Response;

            Assert.Equal("Hello World!", hello);
            Assert.Contains("daily-subscription-check", jobs);
            Assert.Contains("weather-sync-2hours", jobs);
            Assert.Equal(5, forecast.GetArrayLength());
            Assert.Equal(200, dashboard.StatusCode);
            Assert.Contains("Hangfire Dashboard", await new System.IO.StreamReader(dashboard.Body).ReadToEndAsync());
        }
    }
}
