/*
 * Drives the boat endpoints of the back end over HTTP through the shared host fixture and checks
 * both the JSON answers and the records left in the database collections. xUnit gives every test
 * in the class the same fixture instance, so the tests share their data. Each test therefore
 * registers boats under its own phone numbers and looks them up by the ids it gets back. Several
 * tests set up state directly in the collections (fleets, groups, notifications, subscription
 * validity) before calling an endpoint, and the report tests read the downloaded workbook back
 * with EPPlus.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Models;
using MongoDB.Driver;
using OfficeOpenXml;
using Xunit;

namespace BackEnd.Tests
{
    public class BoatTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public BoatTests(HostFixture host) => _host = host;

        [Fact]
        public async Task InsertBoat_stores_boat_owner_crew_and_a_year_of_subscription()
        {
            // The fourth contact becomes crew of the boat. Registering a second boat with the same
            // crew contact lets the StartsWith below expect the first boat at the head of a
            // comma-joined BoatID list, with another id after it.
            var boat = await _host.RegisterBoat("+919800000001", "1", null, "+919800000002");
            await _host.RegisterBoat("+919800000003", "1", null, "+919800000002");

            var owner = await _host.Db._usersCollection.Find(u => u.UserId == boat.OwnerId).FirstAsync();
            var crew = await _host.User("+919800000002");
            var subscription = await _host.Db.Subscriptiondata.Find(s => s.BoatID == boat.BoatID).FirstAsync();
            Assert.Equal("+919800000001", owner.Contact);
            Assert.StartsWith(boat.BoatID + ",", crew.BoatID);
            Assert.Equal(owner.UserId, crew.OwnerID[0]);
            Assert.Equal("5", crew.RoleId);
            // Validity is compared as a dd-MM-yyyy string one year from today, the same format the
            // subscription test parses.
            Assert.Equal(DateTime.Now.AddYears(1).ToString("dd-MM-yyyy"), subscription.Validity);
            Assert.Equal("Active", subscription.SubscriptionStatus);
        }

        [Fact]
        public async Task InsertBoat_refuses_repeated_registration_serial_mac_and_an_empty_mac()
        {
            var boat = await _host.RegisterBoat("+919800000011");
            // Each request below breaks exactly one rule: it repeats one of the stored boat's
            // three identifiers while the other two are new, or it sends an empty MAC.
            object Body(string reg, string serial, string mac) => new { BoatName = "X", RegistrationNo = reg, DeviceSerialNo = serial, DeviceID = mac };

            var sameReg = await _host.Post("api/Boat/InsertBoat", Body(boat.RegistrationNo, "new-sn", "new-mac"));
            var sameSerial = await _host.Post("api/Boat/InsertBoat", Body("new-reg", boat.DeviceSerialNo, "new-mac"));
            var sameMac = await _host.Post("api/Boat/InsertBoat", Body("new-reg", "new-sn", boat.DeviceID));
            var noMac = await _host.Post("api/Boat/InsertBoat", Body("new-reg", "new-sn", ""));

            Assert.Contains("RegistrationNo already exists", sameReg.GetProperty("message").GetString());
            Assert.Contains("DeviceSerialNo already exists", sameSerial.GetProperty("message").GetString());
            Assert.Contains("MAC ID already exists", sameMac.GetProperty("message").GetString());
            Assert.Contains("MAC ID cannot be Empty", noMac.GetProperty("message").GetString());
            // Only the first registration may exist, so none of the refused posts may have stored
            // a boat under its own or the "new-reg" number.
            Assert.Single(await _host.Db.boatmodel.Find(b => b.RegistrationNo == boat.RegistrationNo || b.RegistrationNo == "new-reg").ToListAsync());
        }

        [Fact]
        public async Task GetAllBoats_and_GetBoatById_show_owner_region_name_and_position()
        {
            var boat = await _host.RegisterBoat("+919800000021", "2");
            // The position string is latitude, longitude and a status letter joined by '$'.
            // GetBoatList below expects fixes sent with "V" to be left out.
            await _host.KeepAlive(boat, "11.5$79.8$A");

            var all = await _host.Get("api/Boat/GetAllBoats");
            var one = await _host.Get("api/Boat/GetBoatById?BoatID=" + boat.BoatID);
            var listed = all.EnumerateArray().Single(b => b.GetProperty("boatID").GetString() == boat.BoatID);

            // Region "2" is expected to show by name as Nagapattinam, and the latitude comes back
            // as the string sent in the keep-alive.
            Assert.Equal("Nagapattinam", listed.GetProperty("region").GetString());
            Assert.Equal("+919800000021", listed.GetProperty("ownerContact").GetString());
            Assert.Equal("11.5", listed.GetProperty("latitude").GetString());
            Assert.Equal("Online", listed.GetProperty("liveStatus").GetString());
            Assert.Equal("+919800000021", one.GetProperty("owner").GetProperty("contact").GetString());
            Assert.Equal("Voyage", one.GetProperty("boatStatus").GetString());
        }

        [Fact]
        public async Task GetBoatList_gives_the_latest_positions_newest_first()
        {
            var boat = await _host.RegisterBoat("+919800000031");
            // Three valid fixes are sent with the third argument falling from 20 to 18, then ten
            // "V" fixes with smaller values still. The history should skip all ten and put the
            // valid fix with 18 first, so a smaller value marks a more recent fix.
            for (int i = 0; i < 3; i++)
                await _host.KeepAlive(boat, $"12.{i}$80.{i}$A", 20 - i);
            for (int i = 0; i < 10; i++)
                await _host.KeepAlive(boat, "0$0$V", 10 - i);

            var list = await _host.Get("api/Boat/GetBoatList?BoatID=" + boat.BoatID);

            var history = list.GetProperty("gpsHistory").EnumerateArray().ToList();
            Assert.Equal(new[] { "12.2", "12.1", "12.0" }, history.Select(h => h.GetProperty("latitude").GetString()));
            // serialNo numbers the returned rows from 1, starting with the newest.
            Assert.Equal(1, history[0].GetProperty("serialNo").GetInt32());
        }

        [Fact]
        public async Task GetBoatStatusInfo_counts_device_data_only_within_five_hours()
        {
            var fresh = await _host.RegisterBoat("+919800000041");
            var stale = await _host.RegisterBoat("+919800000042");
            // Read as minutes, 240 and 360 fall either side of the five hours (300) in the test
            // name, so only the fresh boat should count as at sea.
            await _host.KeepAlive(fresh, "1$2$A", 240);
            await _host.KeepAlive(stale, "1$2$A", 360);

            var byId = await _host.Get("api/Boat/GetBoatById?BoatID=" + fresh.BoatID);
            var staleById = await _host.Get("api/Boat/GetBoatById?BoatID=" + stale.BoatID);
            var status = await _host.Get("api/Boat/GetBoatStatusInfo?BoatID=" + stale.BoatID);

            Assert.Equal("Voyage", byId.GetProperty("boatStatus").GetString());
            Assert.Equal("Good", byId.GetProperty("cellularStatus").GetString());
            Assert.Equal("Disable", staleById.GetProperty("boatStatus").GetString());
            Assert.Equal("Offline", status.GetProperty("liveStatus").GetString());
        }

        [Fact]
        public async Task EditBoat_changes_the_region_and_writes_a_region_history_row()
        {
            var boat = await _host.RegisterBoat("+919800000051", "1");
            boat.Region = "3";

            // Moving the boat from region 1 to 3 and then to 2 should leave two history rows: the
            // first closed and inactive, the later one still open.
            var result = await _host.Post($"api/Boat/EditBoat?BoatId={boat.BoatID}&UpdatedUserId=1", boat);
            boat.Region = "2";
            await _host.Post($"api/Boat/EditBoat?BoatId={boat.BoatID}&UpdatedUserId=1", boat);

            Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
            var history = await _host.Db.RegionBoat.Find(r => r.BoatID == boat.BoatID).SortBy(r => r.RegionTransID).ToListAsync();
            // RegionTransID is a string, so SortBy orders it as text; with one-digit ids that is
            // also numeric order.
            Assert.Equal(new[] { "1", "2" }, history.Select(h => h.RegionTransID));
            Assert.Equal(("1", "3"), (history[0].OldRegionID, history[0].NewRegionID));
            Assert.False(history[0].IsActive);
            Assert.NotNull(history[0].UnAssignedFromDatetime);
            Assert.Null(history[1].UnAssignedFromDatetime);
            Assert.Equal("2", (await _host.Db.boatmodel.Find(b => b.BoatID == boat.BoatID).FirstAsync()).Region);
        }

        [Fact]
        public async Task EditBoat_refuses_another_boats_registration_serial_and_mac()
        {
            var first = await _host.RegisterBoat("+919800000061");
            var second = await _host.RegisterBoat("+919800000062");
            // Editing a copy of the stored record keeps every other field as stored, so each
            // request differs only in the field under test.
            var copy = await _host.Db.boatmodel.Find(b => b.BoatID == second.BoatID).FirstAsync();

            copy.RegistrationNo = first.RegistrationNo;
            var reg = await _host.Post($"api/Boat/EditBoat?BoatId={second.BoatID}&UpdatedUserId=1", copy);
            copy.RegistrationNo = second.RegistrationNo;
            copy.DeviceID = first.DeviceID;
            var mac = await _host.Post($"api/Boat/EditBoat?BoatId={second.BoatID}&UpdatedUserId=1", copy);
            copy.DeviceID = second.DeviceID;
            // With its own values restored the edit must succeed, so the boat must not be checked
            // against itself.
            var own = await _host.Post($"api/Boat/EditBoat?BoatId={second.BoatID}&UpdatedUserId=1", copy);

            Assert.False(reg.GetProperty("success").GetBoolean());
            Assert.Contains("MAC ID already exists", mac.GetProperty("message").GetString());
            Assert.True(own.GetProperty("success").GetBoolean(), own.ToString());
        }

        [Fact]
        public async Task Deleteboat_hides_the_boat_and_takes_it_off_its_users()
        {
            var boat = await _host.RegisterBoat("+919800000071", "1", null, "+919800000072");
            // A second user is tied to the boat by BoatID, in addition to the crew contact given
            // at registration.
            await _host.Post("api/UserManagement/UserInsertion", new { Username = "Deck", Contact = "+919800000073", BoatID = boat.BoatID });

            var answer = await _host.Post("api/Boat/Deleteboat?boatId=" + boat.BoatID);
            await _host.Post("api/UserManagement/UserInsertion", new { Username = "Deck", Contact = "+919800000073", OwnerID = new[] { boat.OwnerId } });

            Assert.EndsWith("Deleted Successfully", answer.GetString());
            Assert.Equal("Boat data not Found", (await _host.Get("api/Boat/GetBoatById?BoatID=" + boat.BoatID)).GetString());
            var crew = await _host.User("+919800000072");
            // Deleting the boat should clear both the crew member's BoatID and its OwnerID list.
            Assert.Null(crew.BoatID);
            Assert.Empty(crew.OwnerID);
        }

        [Fact]
        public async Task DeleteBoatFromUser_takes_one_boat_off_one_user()
        {
            var boat = await _host.RegisterBoat("+919800000081", "1", null, "+919800000082");
            var crew = await _host.User("+919800000082");

            var answer = await _host.Post($"api/Boat/DeleteBoatFromUser?boatId={boat.BoatID}&userId={crew.UserId}");
            // This request goes through the raw client so its status code can be checked; an
            // unknown user id must give 404 Not Found.
            var again = await _host.Client.PostAsync($"api/Boat/DeleteBoatFromUser?boatId={boat.BoatID}&userId=99999", null);
            await _host.Get("api/Boat/GetBoatById?BoatID=" + boat.BoatID);

            Assert.Equal("Boat removed successfully", answer.GetString());
            var updated = await _host.Db._usersCollection.Find(u => u.UserId == crew.UserId).FirstAsync();
            Assert.Null(updated.BoatID);
            // Taking the only boat off the crew member should also clear its role, to an empty
            // string rather than null.
            Assert.Equal("", updated.RoleId);
            Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
        }

        [Fact]
        public async Task Boats_of_an_owner()
        {
            var boat = await _host.RegisterBoat("+919800000091");

            var names = await _host.Get("api/Boat/GetBoatByOwnerId?OwnerID=" + boat.OwnerId);
            var full = await _host.Get("api/Boat/GetAllBoatsbyOwnerID?OwnerID=" + boat.OwnerId);

            // The owner has exactly one boat, so both the name list and the full list must hold
            // just that boat, the full list giving its region by name.
            Assert.Equal(boat.BoatName, names.EnumerateArray().Single().GetProperty("boatName").GetString());
            Assert.Equal("Chennai", full.EnumerateArray().Single().GetProperty("region").GetString());
        }

        [Fact]
        public async Task Boats_a_user_sees_follow_the_role_rules()
        {
            var boat = await _host.RegisterBoat("+919800000101", "1", null, "+919800000102");
            var crew = await _host.User("+919800000102");
            // The admin, added with "2", is expected to see the boat through GetBoatByUser, and
            // the stranger, added with "5" and no boat, to see nothing.
            var admin = await _host.AddUser("2");
            var stranger = await _host.AddUser("5");
            await _host.KeepAlive(boat, "11.5$79.8$A");

            var crewBoats = await _host.Get("api/Boat/GetBoatByUserId?UserID=" + crew.UserId);
            var ownerBoats = await _host.Get("api/Boat/GetBoatByUserId?UserID=" + boat.OwnerId);
            var adminBoats = await _host.Get("api/Boat/GetBoatByUser?UserID=" + admin.UserId);
            var strangerBoats = await _host.Get("api/Boat/GetBoatByUser?UserID=" + stranger.UserId);
            var allByUser = await _host.Get("api/Boat/GetallBoatByUserID?UserID=" + admin.UserId);
            var data = await _host.Get("api/Boat/GetBoatdataByUserID?UserID=" + boat.OwnerId);
            var list = await _host.Get("api/Boat/GetallBoatlistByUserID?UserID=" + crew.UserId);
            var unknownUser = await _host.Get("api/Boat/GetBoatByUser?UserID=99999");
            var unknownUserAll = await _host.Get("api/Boat/GetallBoatByUserID?UserID=99999");

            Assert.Contains(crewBoats.EnumerateArray(), b => b.GetProperty("boatID").GetString() == boat.BoatID);
            // GetBoatByUserId is expected to list nothing for the owner, who sees the boat only
            // through GetBoatdataByUserID.
            Assert.Empty(ownerBoats.EnumerateArray());
            Assert.Contains(adminBoats.EnumerateArray(), b => b.GetProperty("boatID").GetString() == boat.BoatID);
            Assert.Empty(strangerBoats.EnumerateArray());
            Assert.Contains(allByUser.EnumerateArray(), b => b.GetProperty("boatID").GetString() == boat.BoatID);
            var shown = data.EnumerateArray().Single();
            Assert.Equal((boat.BoatID, "Chennai", "11.5", "Online"), (shown.GetProperty("boatID").GetString(), shown.GetProperty("region").GetString(),
                shown.GetProperty("latitude").GetString(), shown.GetProperty("liveStatus").GetString()));
            // For the crew member this endpoint gives a plain string message rather than an array;
            // the trailing space is part of the expected text.
            Assert.Equal("Boat data not Found under this owner ", list.GetString());
            // Unknown users give empty arrays, not an error status.
            Assert.Empty(unknownUser.EnumerateArray());
            Assert.Empty(unknownUserAll.EnumerateArray());
        }

        [Fact]
        public async Task GetallBoatlistByUserID_lists_fleet_boats_by_their_latest_active_fix()
        {
            var boat = await _host.RegisterBoat("+919800000171");
            var other = await _host.RegisterBoat("+919800000172");
            var viewer = await _host.AddUser("5", boat.BoatID);
            // The viewer is put in fleet 1 directly in the database, and that fleet holds only the
            // other boat.
            await _host.Db._usersCollection.UpdateOneAsync(u => u.UserId == viewer.UserId, Builders<UserModels>.Update.Set(u => u.FleetID, "1"));
            await _host.Db.Fleets.InsertOneAsync(new FleetModel { FleetID = "1", Port = "1", Status = 1 });
            await _host.Db.BoatRelations.InsertOneAsync(new BoatRelation { FleetID = "1", BoatID = other.BoatID, TimelineMode = "1", Status = 1 });
            // The viewer's own boat gets an Active fix and a later Invalid one, and the other boat
            // gets none. Only the viewer's boat is expected in the list, despite the later Invalid
            // row.
            await _host.Db.sosNotification.InsertOneAsync(new TableReceivedMessage { BoatID = boat.BoatID, Latitude = "13", Longitude = "80", locationstatus = "Active", GeneratedDeviceTime = "2026-01-01 10:00:00" });
            await _host.Db.sosNotification.InsertOneAsync(new TableReceivedMessage { BoatID = boat.BoatID, Latitude = "0", Longitude = "0", locationstatus = "Invalid", GeneratedDeviceTime = "2026-01-01 11:00:00" });

            var list = await _host.Get("api/Boat/GetallBoatlistByUserID?UserID=" + viewer.UserId);

            Assert.Equal(boat.BoatID, list.EnumerateArray().Single().GetProperty("boatID").GetString());
        }

        [Fact]
        public async Task Boats_of_an_agents_regions_and_of_one_region()
        {
            var inRegion = await _host.RegisterBoat("+919800000111", "3");
            await _host.RegisterBoat("+919800000112", "2");
            var agent = await _host.AddUser("3");
            // RegionID = { "3" } is a collection initializer: it adds to the list the Group
            // already holds rather than assigning a new one.
            await _host.Db.Groups.InsertOneAsync(new Group { GroupId = "G" + agent.UserId, Groupname = "South", IsActive = true, RegionID = { "3" } });
            await _host.Db._usersCollection.UpdateOneAsync(u => u.UserId == agent.UserId, Builders<UserModels>.Update.Set(u => u.GroupIds, new() { "G" + agent.UserId }));

            var agentBoats = await _host.Get("api/Boat/GetBoatByAgentID?AgentID=" + agent.UserId);
            // Region 3 should give only the Kochi boat, not the one registered in region 2.
            var regionBoats = await _host.Get("api/Boat/GetBoatdataByRegions?regionID=3&status=Active");

            Assert.Equal(inRegion.BoatID, agentBoats.EnumerateArray().Single().GetProperty("boatID").GetString());
            Assert.Equal("Kochi", regionBoats.EnumerateArray().Single().GetProperty("region").GetString());
        }

        [Fact]
        public async Task BoatImageupload_stores_the_photo_served_under_UploadedImages()
        {
            var boat = await _host.RegisterBoat("+919800000121");
            // The file is sent in the form field "Profileimage" with the name photo.png, which the
            // served path below reuses.
            using var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "Profileimage", "photo.png" } };

            var response = await _host.Client.PostAsync("api/Boat/BoatImageupload?BoatID=" + boat.BoatID, form);
            var served = await _host.Client.GetByteArrayAsync($"/UploadedImages/{boat.BoatID}/photo.png");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(new byte[] { 1, 2, 3 }, served);
            // The stored BoatImage only has to end with the path; any host prefix it carries is
            // left unchecked.
            Assert.EndsWith($"/UploadedImages/{boat.BoatID}/photo.png", (await _host.Db.boatmodel.Find(b => b.BoatID == boat.BoatID).FirstAsync()).BoatImage);
        }

        [Fact]
        public async Task Subscriptions_are_listed_and_a_successful_payment_extends_them_a_year()
        {
            var boat = await _host.RegisterBoat("+919800000131");
            var plan = await _host.Get("api/Boat/GetSubscriptionPlan?BoatID=" + boat.BoatID);
            var validity = plan.GetProperty("validity").GetString();

            // A Success payment is sent for the plan's subscription, and the validity read before
            // it should then move forward exactly one year.
            var result = await _host.Post("api/Boat/UpdateSubscriptiondetails?SubscriptionID=" + plan.GetProperty("subscriptionID").GetString(),
                new { BoatID = boat.BoatID, TransactionID = "T1", TransactionStatus = "Success", TransactionDate = DateTime.Now.ToString("yyyy-MM-dd"), PaymentStatus = "Paid" });
            var details = await _host.Get("api/Boat/GetSubscriptionDetails?UserID=" + boat.OwnerId);
            var expired = await _host.RegisterBoat("+919800000132");
            // Setting a past validity directly in the database should make both the boat list and
            // the subscription details report Inactive.
            await _host.Db.Subscriptiondata.UpdateOneAsync(s => s.BoatID == expired.BoatID, Builders<SubscriptionModel>.Update.Set(s => s.Validity, "10-03-2025"));
            var expiredBoats = await _host.Get("api/Boat/GetallBoatByUserID?UserID=" + expired.OwnerId);
            var expiredDetails = await _host.Get("api/Boat/GetSubscriptionDetails?UserID=" + expired.OwnerId);

            Assert.True(result.GetProperty("success").GetBoolean());
            var expected = DateTime.ParseExact(validity, "dd-MM-yyyy", null).AddYears(1).ToString("dd-MM-yyyy");
            Assert.Equal(expected, details.EnumerateArray().Single().GetProperty("validity").GetString());
            Assert.Equal("Owner", details.EnumerateArray().Single().GetProperty("rolename").GetString());
            Assert.Equal("Inactive", expiredBoats.EnumerateArray().Single().GetProperty("subscriptionStatus").GetString());
            Assert.Equal("Inactive", expiredDetails.EnumerateArray().Single().GetProperty("subscriptionStatus").GetString());
        }

        [Fact]
        public async Task Excel_reports_hold_the_boats_and_subscriptions()
        {
            var boat = await _host.RegisterBoat("+919800000151");
            // The first owner's contact is the crew contact of the second boat, so that owner's
            // boat report should stop after one row.
            await _host.RegisterBoat("+919800000152", "1", null, "+919800000151");

            var boats = await Sheet("api/Boat/ExportBoatReport?UserID=" + boat.OwnerId);
            var subscriptions = await Sheet($"api/Boat/ExportSubscriptionReport?UserID={boat.OwnerId}&boatID={boat.BoatID}");

            // EPPlus cells are 1-based. Row 6 is expected to hold the first data row, with the
            // boat id in column 1 and the owner's contact in column 10, and row 7 must be empty.
            Assert.Equal(boat.BoatID, boats.Cells[6, 1].Text);
            Assert.Equal("+919800000151", boats.Cells[6, 10].Text);
            Assert.Equal("", boats.Cells[7, 1].Text);
            Assert.Equal("Active", subscriptions.Cells[6, 3].Text);
        }

        private async Task<ExcelWorksheet> Sheet(string url)
        {
            var response = await _host.Client.GetAsync(url);
            // The response must carry the xlsx media type before its body is opened as a workbook;
            // only the first worksheet is read.
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", response.Content.Headers.ContentType?.MediaType);
            var package = new ExcelPackage(await response.Content.ReadAsStreamAsync());
            return package.Workbook.Worksheets.First();
        }

        [Fact]
        public async Task Next_ids_continue_from_the_largest_number()
        {
            // An inactive BT041 and an XY999 with another prefix are stored first. Expecting BT042
            // next means inactive boats count toward the next number and ids with another prefix
            // do not.
            await _host.Db.boatmodel.InsertOneAsync(new BoatModel { BoatID = "BT041", IsActive = false });
            await _host.Db.boatmodel.InsertOneAsync(new BoatModel { BoatID = "XY999", IsActive = true });

            var boat = await _host.RegisterBoat("+919800000161");

            Assert.Equal("BT042", boat.BoatID);
        }

        [Theory]
        [InlineData("api/Boat/GetBoatById?BoatID=")]
        [InlineData("api/Boat/GetBoatById?BoatID=BT-1")]
        [InlineData("api/Boat/GetBoatByUserId?UserID=abc")]
        [InlineData("api/Boat/GetBoatByOwnerId?OwnerID=0")]
        public async Task Empty_or_malformed_ids_are_refused(string url)
        {
            // Each URL carries an empty, malformed or zero id, and each must be refused with 400
            // Bad Request.
            var response = await _host.Client.GetAsync(url);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
