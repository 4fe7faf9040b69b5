/*
 * Runs the user, owner and group endpoints end to end through the HostFixture host, its database
 * and its recorded SMS and mail. Each test uses its own phone numbers, so rows from other tests on
 * the shared fixture do not collide, and the dashboard test only asserts lower bounds. Mobile
 * numbers go to the API with the 91 prefix and no plus sign, while the recorded SMS holds the
 * ten-digit number. Most tests run every call first and assert afterwards, so each response is
 * captured at the step that produced it and the final state is read fresh from the database.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Models;
using MongoDB.Driver;
using Xunit;

namespace BackEnd.Tests
{
    public class UserTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public UserTests(HostFixture host) => _host = host;

        /// <summary>
        /// Deletion is a soft delete: the user row survives with IsActive false but drops out of
        /// GetAllUsers. The image upload must store a path ending in the user's id and the uploaded
        /// file name.
        /// </summary>
        [Fact]
        public async Task Users_are_inserted_read_edited_pictured_and_deleted()
        {
            await _host.Post("api/UserManagement/InsertUser", new { Username = "Anu", Contact = "+919822000001", RoleId = "5", Password = "pw" });
            var user = await _host.User("+919822000001");
            var byId = await _host.Get("api/UserManagement/GetUserById?UserId=" + user.UserId);
            await _host.Post($"api/UserManagement/EditUser?UserId={user.UserId}&UpdatedUserId=1", new { Username = "Anu K", Contact = "+919822000001" });
            // The multipart part is named Profileimage, and its file name me.png is what the
            // stored Image path must end with.
            using var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 7 }), "Profileimage", "me.png" } };
            var upload = await _host.Client.PostAsync("api/UserManagement/Imageupload?UserID=" + user.UserId, form);
            await _host.Post("api/UserManagement/DeleteUser?UserId=" + user.UserId);

            Assert.Equal("Anu", byId.GetProperty("username").GetString());
            Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
            var after = await _host.User("+919822000001");
            Assert.Equal("Anu K", after.Username);
            Assert.EndsWith($"{user.UserId}/me.png", after.Image);
            Assert.False(after.IsActive);
            Assert.DoesNotContain((await _host.Get("api/UserManagement/GetAllUsers")).EnumerateArray(), u => u.GetProperty("userId").GetString() == user.UserId);
        }

        /// <summary>
        /// Login with OtpStatus true returns a six-digit code that is also sent by SMS, and the
        /// response must not include the password. Autologin without a password fails. Autologin
        /// with the password replaces MobileKey, and logout sets it to an empty string.
        /// </summary>
        [Fact]
        public async Task Login_with_an_sms_code_autologin_and_logout()
        {
            var boat = await _host.RegisterBoat("+919822000011");

            // Login and the first Autologin send different MobileKey values, so the key read at
            // the next step shows that Autologin, not Login, set it.
            var login = await _host.Post("api/UserManagement/Login", new { Mobileno = "919822000011", Password = "pw", MobileKey = "phone-1", OtpStatus = true });
            var wrong = await _host.Post("api/UserManagement/Login", new { Mobileno = "919822000011", Password = "bad" });
            var noPassword = await _host.Post("api/UserManagement/Autologin", new { Mobileno = "919822000011", MobileKey = "phone-x" });
            var auto = await _host.Post("api/UserManagement/Autologin", new { Mobileno = "919822000011", Password = "pw", MobileKey = "phone-2" });
            var keyAfterAuto = (await _host.User("+919822000011")).MobileKey;
            await _host.Post("api/UserManagement/LogoutUser?UserId=" + boat.OwnerId);

            var otp = login.GetProperty("message").GetProperty("otp").GetString();
            Assert.Matches("^[0-9]{6}$", otp);
            Assert.Contains(_host.Http.SentSms, s => s.Number == "9822000011" && s.Message.Contains(otp));
            Assert.False(login.GetProperty("message").TryGetProperty("password", out _));
            Assert.False(wrong.GetProperty("success").GetBoolean());
            Assert.False(noPassword.GetProperty("success").GetBoolean());
            Assert.Equal("Valid", auto.GetProperty("message").GetString());
            Assert.Equal("phone-2", keyAfterAuto);
            Assert.Equal("", (await _host.User("+919822000011")).MobileKey);
        }

        /// <summary>
        /// The reset code is read only from the recorded SMS and must not appear in the
        /// ForgetPassword response. A reset with no Otp is refused, while one with the texted code
        /// lets the new password log in.
        /// </summary>
        [Fact]
        public async Task Forgotten_password_sends_a_code_and_reset_changes_it()
        {
            await _host.RegisterBoat("+919822000021");

            var known = await _host.Post("api/UserManagement/ForgetPassword?mobileNO=919822000021");
            var unknown = await _host.Post("api/UserManagement/ForgetPassword?mobileNO=919822999999");
            // The code is taken as the last six characters of the latest SMS to that number, so
            // the message must end with the code.
            var code = _host.Http.SentSms.Last(s => s.Number == "9822000021").Message[^6..];
            var guessed = await _host.Post("api/UserManagement/ResetPassword", new { MobileNo = "919822000021", NewPassword = "bad", ConfirmNewPassword = "bad" });
            await _host.Post("api/UserManagement/ResetPassword", new { MobileNo = "919822000021", NewPassword = "new", ConfirmNewPassword = "new", Otp = code });
            var login = await _host.Post("api/UserManagement/Login", new { Mobileno = "919822000021", Password = "new" });

            Assert.DoesNotContain(code, known.ToString());
            Assert.False(guessed.GetProperty("success").GetBoolean());
            Assert.Equal("User Not Matched....!", unknown.GetProperty("message").GetString());
            Assert.True(login.GetProperty("success").GetBoolean());
        }

        /// <summary>
        /// The Head user with role 1 is inserted first because UpdateDetailsOTP, which takes no
        /// parameters, must text its code to that user's number.
        /// </summary>
        [Fact]
        public async Task Verification_codes_go_by_mail_or_sms_and_phones_are_checked()
        {
            await _host.Post("api/UserManagement/InsertUser", new { Username = "Head", Contact = "+919822000031", RoleId = "1" });

            // Each verification call returns the code as a bare JSON string. Two mailed requests
            // check that each address gets its own code in the first message part, and a Phone
            // field sends the code by SMS instead.
            var mailed = await _host.Post("api/UserManagement/EmailandPhoneVerification", new { EmailId = "crew@example.com", Username = "Crew" });
            var mailedAgain = await _host.Post("api/UserManagement/EmailandPhoneVerification", new { EmailId = "mate@example.com", Username = "Mate" });
            var texted = await _host.Post("api/UserManagement/EmailandPhoneVerification", new { Phone = "+919822000032", Username = "Crew" });
            var taken = await _host.Post("api/UserManagement/PhoneVerification?mobileno=919822000031");
            var admin = await _host.Post("api/UserManagement/UpdateDetailsOTP");

            Assert.Contains(_host.Mails, m => m.ToAddresses.Any(a => a.Address == "crew@example.com") && m.MessageParts[0].BodyData.Contains(mailed.GetString()));
            Assert.Contains(_host.Mails, m => m.ToAddresses.Any(a => a.Address == "mate@example.com") && m.MessageParts[0].BodyData.Contains(mailedAgain.GetString()));
            Assert.Contains(_host.Http.SentSms, s => s.Number == "9822000032" && s.Message.Contains(texted.GetString()));
            Assert.Contains("already exists", taken.GetString());
            Assert.Contains(_host.Http.SentSms, s => s.Number == "9822000031" && s.Message.Contains(admin.GetProperty("otp").GetString()));
        }

        /// <summary>
        /// The user added with roles "4,3" must appear both among owners and among agents, so each
        /// role listed in the comma-separated value is matched.
        /// </summary>
        [Fact]
        public async Task Users_by_role()
        {
            var boat = await _host.RegisterBoat("+919822000041", "1", null, "+919822000042");
            await _host.Post("api/UserManagement/InsertAgents", new { Username = "Agent", Contact = "+919822000043", RoleId = "3" });
            var crew = await _host.User("+919822000042");
            var ownerAndAgent = await _host.AddUser("4,3");
            // User 880 names the owner in OwnerID but has no RoleId or BoatID. The Single call on
            // the app-user list requires that such a row is not returned beside the boat's crew
            // member.
            await _host.Db._usersCollection.InsertOneAsync(new UserModels { UserId = "880", Contact = "+919822000044", OwnerID = new() { boat.OwnerId }, IsActive = true });

            var owners = await _host.Get("api/UserManagement/GetAllOwners");
            var byRole = await _host.Get("api/UserManagement/GetUserbyRole?RoleId=5");
            var agents = await _host.Get("api/UserManagement/GetAllAgents");
            var appUsers = await _host.Get("api/UserManagement/GetAllappUsers?OwnerID=" + boat.OwnerId);
            var appUser = await _host.Get("api/UserManagement/GetAllappUsersbyUserID?UserID=" + crew.UserId);

            Assert.Contains(owners.EnumerateArray(), u => u.GetProperty("userId").GetString() == boat.OwnerId);
            Assert.Contains(owners.EnumerateArray(), u => u.GetProperty("userId").GetString() == ownerAndAgent.UserId);
            Assert.Contains(byRole.EnumerateArray(), u => u.GetProperty("userId").GetString() == crew.UserId);
            Assert.Contains(agents.EnumerateArray(), u => u.GetProperty("contact").GetString() == "+919822000043");
            Assert.Contains(agents.EnumerateArray(), u => u.GetProperty("userId").GetString() == ownerAndAgent.UserId);
            // Indexing the array directly checks that the first app user's JSON has no password
            // property.
            Assert.False(appUsers[0].TryGetProperty("password", out _));
            Assert.Equal(boat.BoatID, appUsers.EnumerateArray().Single().GetProperty("boatId").GetString());
            Assert.Equal(boat.BoatName, appUser.EnumerateArray().Single().GetProperty("boatName").GetString());
        }

        [Fact]
        public async Task Agents_groups_and_regions()
        {
            // The boat is registered with "2" as the second argument, and the final assertion
            // expects it as the only boat returned for region 2.
            var boat = await _host.RegisterBoat("+919822000051", "2");
            var agentAnswer = await _host.Post("api/UserManagement/InsertAgents", new { Username = "Agent", Contact = "+919822000052", RoleId = "3" });
            var agentId = agentAnswer.GetProperty("userId").GetString();
            await _host.Post("api/Group/InsertGroup", new { Groupname = "Delta", IsActive = true });
            var group = (await _host.Get("api/Group/GetAllGroups")).EnumerateArray().Single(g => g.GetProperty("groupname").GetString() == "Delta");
            var groupId = group.GetProperty("groupId").GetString();
            // Once the agent is assigned to the group with region 2, the region list, the agent's
            // regions, the agent's groups and the group counts must all reflect that assignment,
            // including the agent's later rename to Agent Two.
            await _host.Post("api/Group/AssignAgentsandRegions", new { GroupId = groupId, UserIds = new[] { agentId }, RegionIds = new[] { "2" } });
            await _host.Post($"api/UserManagement/EditAgent?UserId={agentId}&UpdatedUserId=1", new { Username = "Agent Two", Contact = "+919822000052", RoleId = "3" });

            var regions = await _host.Get("api/UserManagement/GetRegions");
            var agentRegions = await _host.Get("api/UserManagement/GetRegionsforAgentID?UserID=" + agentId);
            var groups = await _host.Get("api/UserManagement/getGroupdetails?UserID=" + agentId);
            var counts = await _host.Get("api/UserManagement/GetGroupCounts?GroupID=" + groupId);
            var boats = await _host.Get("api/UserManagement/getboatbyregion?RegionID=2");

            Assert.Contains(regions.EnumerateArray(), r => r.GetProperty("portId").GetString() == "2");
            Assert.Equal("Nagapattinam", agentRegions.EnumerateArray().Single().GetProperty("portName").GetString());
            Assert.Equal("Delta", groups.EnumerateArray().Single().GetProperty("groupname").GetString());
            Assert.Contains("Agent Two", counts.ToString());
            Assert.Equal(boat.BoatID, boats.EnumerateArray().Single().GetProperty("boatID").GetString());
        }

        /// <summary>
        /// UserInsertion refuses the owner's own contact with an "already owner" message. It
        /// accepts a user whose UserId is the owner's id minus its last character (an owner id of
        /// 125 gives 12), so owner matching must be by the whole id, not by prefix.
        /// </summary>
        [Fact]
        public async Task App_users_of_a_boat_are_inserted_and_edited()
        {
            var boat = await _host.RegisterBoat("+919822000061");

            await _host.Post("api/UserManagement/UserInsertion", new { Username = "Deck", Contact = "+919822000062", RoleId = "5", BoatID = boat.BoatID, OwnerID = new[] { boat.OwnerId } });
            var user = await _host.User("+919822000062");
            await _host.Post("api/UserManagement/UserEdit?UserId=" + user.UserId, new { Username = "Deck Hand", Contact = "+919822000062", RoleId = "5", BoatID = boat.BoatID });
            var refused = await _host.Post("api/UserManagement/UserInsertion", new { Username = "Own", Contact = "+919822000061", BoatID = boat.BoatID });
            await _host.Db._usersCollection.InsertOneAsync(new UserModels { UserId = boat.OwnerId[..^1], Contact = "+919822000063", RoleId = "5", IsActive = true });
            var notOwner = await _host.Post("api/UserManagement/UserInsertion", new { Username = "Near", Contact = "+919822000063", BoatID = boat.BoatID });

            Assert.Equal(boat.BoatID, user.BoatID);
            Assert.Equal("Deck Hand", (await _host.User("+919822000062")).Username);
            Assert.Contains("already owner", refused.GetProperty("message").GetString());
            Assert.True(notOwner.GetProperty("success").GetBoolean());
        }

        /// <summary>
        /// The fixture is shared with other tests, so the counts are checked only as at least one.
        /// The registered boat plus its keep-alive ensure at least one boat is counted.
        /// </summary>
        [Fact]
        public async Task Dashboards_count_the_boats()
        {
            await _host.AddUser("2");
            var boat = await _host.RegisterBoat("+919822000071");
            await _host.KeepAlive(boat, "13$80$A");

            var admin = await _host.Get("api/UserManagement/AdminDashboard");
            var data = await _host.Get("api/UserManagement/Dashbaorddata?filter=All");

            Assert.True(admin.GetProperty("totalBoats").GetProperty("totalBoat").GetInt32() >= 1);
            Assert.True(data.GetProperty("totalBoats").GetInt32() >= 1);
        }

        /// <summary>
        /// InsertOwner is followed by a wait through Eventually until the user lookup returns a
        /// row. DeleteOwner is then checked as a soft delete through IsActive false.
        /// </summary>
        [Fact]
        public async Task Owners_are_inserted_edited_read_and_deleted()
        {
            await _host.Post("api/OwnerManagement/InsertOwner", new { Username = "Selvi", Contact = "+919822000081", EmailId = "selvi@example.com", RoleId = "4" });
            var owner = await HostFixture.Eventually(() => _host.User("+919822000081"), u => u != null);
            await _host.Post($"api/OwnerManagement/EditOwner?OwnerId={owner.UserId}&UpdatedUserId=1", new { Username = "Selvi R", Contact = "+919822000081", RoleId = "4" });
            var read = await _host.Get("api/OwnerManagement/GetOwnerById?OwnerId=" + owner.UserId);
            var all = await _host.Get("api/OwnerManagement/GetAllOwners");
            await _host.Post("api/OwnerManagement/DeleteOwner?OwnerId=" + owner.UserId);

            Assert.Equal("Selvi R", read.GetProperty("username").GetString());
            Assert.Contains(all.EnumerateArray(), o => o.GetProperty("userId").GetString() == owner.UserId);
            Assert.False((await _host.User("+919822000081")).IsActive);
        }

        /// <summary>
        /// The second assignment, with no users and only region 3, replaces the first one rather
        /// than adding to it. The group keeps only region 3, the agent's GroupIds become empty and
        /// the region count is 1.
        /// </summary>
        [Fact]
        public async Task Groups_are_inserted_edited_counted_and_deleted()
        {
            await _host.Post("api/Group/InsertGroup", new { Groupname = "North", IsActive = true });
            var groupId = (await _host.Get("api/Group/GetAllGroups")).EnumerateArray().Single(g => g.GetProperty("groupname").GetString() == "North").GetProperty("groupId").GetString();
            var agent = await _host.AddUser("3");
            await _host.Post("api/Group/AssignAgentsandRegions", new { GroupId = groupId, UserIds = new[] { agent.UserId }, RegionIds = new[] { "1", "3" } });
            await _host.Post("api/Group/AssignAgentsandRegions", new { GroupId = groupId, UserIds = new string[0], RegionIds = new[] { "3" } });
            await _host.Post("api/Group/EditGroup?GroupId=" + groupId, new { Groupname = "North East", IsActive = true });

            var group = await _host.Get("api/Group/GetGroupById?GroupId=" + groupId);
            var counts = await _host.Get("api/Group/Countsbasedongroup");
            // The counts and the group are read before the group is deleted. After deletion the
            // group must no longer appear in GetAllGroups.
            await _host.Post("api/Group/DeleteGroup?GroupId=" + groupId);

            Assert.Equal("North East", group.GetProperty("groupname").GetString());
            Assert.Equal(new[] { "3" }, group.GetProperty("regionIds").EnumerateArray().Select(r => r.GetString()));
            Assert.Empty((await _host.Db._usersCollection.Find(u => u.UserId == agent.UserId).FirstAsync()).GroupIds);
            Assert.Contains(counts.EnumerateArray(), c => c.GetProperty("groupId").GetString() == groupId && c.GetProperty("regionCount").GetInt32() == 1);
            Assert.DoesNotContain((await _host.Get("api/Group/GetAllGroups")).EnumerateArray(), g => g.GetProperty("groupId").GetString() == groupId);
        }
    }
}
