/*
 * Provides the user, group, boat-status, OTP and push-notification operations of the service,
 * working directly on the MongoDB collections that the connection object supplies at construction.
 * Between calls the class keeps only the collection handles, configuration, web-host paths and the
 * process-wide FirebaseApp default instance, which the notification methods create on first use.
 * User and group ids are strings computed as one more than the largest numeric id stored, and
 * deletes only clear IsActive, so most reads filter on IsActive. The OTP flow runs through SMSSend
 * or EmailSend, GetUserForget stores the code on the user and PasswordReset checks it. Boat
 * dashboards combine each boat's latest device record with its latest SOS message and treat
 * anything older than one hour as disconnected.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Models;
using MongoDB.Driver;
using MongoDBContext;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Role = Models.Role;
using Group = Models.Group;

namespace UserRepository.Service
{
    public class UserService : IUserService
    {
        /// <summary>
        /// All collection handles are assigned once in the constructor from the MongoDbConnection
        /// and never reassigned; the user collection is shared by login, OTP, group-membership and
        /// boat-owner lookups.
        /// </summary>
        private readonly IMongoCollection<UserModels> _usersCollection;
        private readonly IMongoCollection<Role> roles;
        private readonly IMongoCollection<EmailConfiguration> _Email;
        private readonly IMongoCollection<BoatModel> _boatModel;

        private readonly IMongoCollection<Group> _groupModel;
        private readonly IMongoCollection<Port> _ports;
        private readonly IMongoCollection<SubscriptionModel> _SubscriptionModel;
        private readonly IMongoCollection<NotificationData> _notificationdata;

        private readonly IConfiguration _configuration;

        private readonly IMongoCollection<DeviceData> _deviceData;

        private readonly IMongoCollection<TableReceivedMessage> _SosNotification;

        private readonly IMongoCollection<AlertEventData> _Alertdata;

        private readonly IMongoCollection<EventData> _Eventdata;

        private readonly IMongoCollection<KeepAliveData> _KeepAlivedata;


        private readonly IWebHostEnvironment _IWebHostEnvironment;
        LoginCrypt crypt = new LoginCrypt();

        /// <summary>
        /// Holds the configured service-account file name read in the constructor; the notification
        /// methods read the same configuration key again on their own rather than using this field.
        /// </summary>
        private readonly string _firebasePath;
        /// <summary>
        /// Copies each collection handle out of the connection object and keeps the configuration
        /// and host environment for later SMS template, URL and Firebase key-path lookups; no query
        /// runs here.
        /// </summary>
        public UserService(MongoDbConnection mongoDbConnection, IConfiguration configuration, IWebHostEnvironment IWebHostEnvironment)
        {
            _configuration = configuration;
            _usersCollection = mongoDbConnection._usersCollection;
            roles = mongoDbConnection.roles;
            _Email = mongoDbConnection.EmailConfig;
            _boatModel = mongoDbConnection.boatmodel;
            _groupModel = mongoDbConnection.Groups;
            _ports = mongoDbConnection.Ports;
            _deviceData = mongoDbConnection.deviceData;
            _SubscriptionModel = mongoDbConnection.Subscriptiondata;
            _notificationdata = mongoDbConnection.NotificationData;
            _SosNotification = mongoDbConnection.sosNotification;
            _Alertdata = mongoDbConnection.Alertdata;
            _Eventdata = mongoDbConnection.Eventdata;
            _KeepAlivedata = mongoDbConnection.KeepAlivedata;
            _IWebHostEnvironment = IWebHostEnvironment;
            _firebasePath = configuration["ConnectionStrings:FirebaseURL"];

        }
        /// <summary>
        /// Authenticates by exact match of contact and stored password on an active user,
        /// optionally refreshes the push token and optionally sends an SMS OTP, then returns an
        /// anonymous object, or null when no active user matches.
        /// </summary>
        public async Task<object> UserLogin(string Mobileno, string Password, string MobileKey, bool OtpStatus)
        {
            string otp = string.Empty;
            string RoleName = "";
            try
            {
                // Contact must match exactly as stored, including any leading plus and country
                // digits; the stripping further down applies only to the number handed to the SMS
                // gateway.
                var user = await _usersCollection.Find(a => a.Contact == Mobileno && a.Password == Password
                    && a.IsActive == true).FirstOrDefaultAsync();

                if (user != null)
                {
                    // The new key is written only when it is non-empty and differs, so a login
                    // without a key never clears the stored token; the filter is by Contact, so
                    // every user sharing that contact gets the same key.
                    if (!string.IsNullOrEmpty(MobileKey) && user.MobileKey != MobileKey)
                    {
                        await _usersCollection.UpdateOneAsync(
                            filter: Builders<UserModels>.Filter.Eq(a => a.Contact, user.Contact),
                            update: Builders<UserModels>.Update.Set(a => a.MobileKey, MobileKey)
                        );
                    }

                    var phoneno = user.Contact;

                    // Removes a leading plus and up to two following digits before the SMS call,
                    // e.g. "+919876543210" becomes "9876543210"; a number without a plus passes
                    // through unchanged.
                    if (!string.IsNullOrEmpty(phoneno) && phoneno.StartsWith("+"))
                    {
                        phoneno = Regex.Replace(phoneno, @"^\+\d{0,2}", "");
                    }

                    // When OtpStatus is false, Otp stays an empty string in the result; when the
                    // SMS fails, SMSSend also returns an empty string, so callers cannot tell
                    // those two cases apart from the value.
                    if (OtpStatus == true)
                    {
                        otp = await SMSSend(phoneno, user.Username);
                    }

                    // RoleId is a comma-separated list; role "4" takes precedence over any
                    // position, otherwise the first entry is used, e.g. "2, 4" gives "4" and "3,2"
                    // gives "3". A null or empty RoleId leaves RoleName as "".
                    if (!string.IsNullOrEmpty(user.RoleId))
                    {
                        var roleIds = user.RoleId.Split(',').Select(r => r.Trim()).ToList();
                        RoleName = roleIds.Contains("4") ? "4" : roleIds.FirstOrDefault();
                    }

                    // The stored password is not part of the returned object; only identity, role,
                    // flag, image, configuration and contact are exposed.
                    return new
                    {
                        RoleId = RoleName,
                        UserId = user.UserId,
                        Otp = otp,
                        Flag = user.Flag,
                        Username = user.Username,
                        Imageurl = user.Image,
                        Configuration = user.Configuration,
                        Contact = user.Contact
                    };
                }
                return null;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error UserLogin: " + ex.Message);
                throw;
            }
        }

        public List<UserModels> GetAllUsers()
        {
            try
            {
                var users = _usersCollection.Find(User => User.IsActive == true).ToList();

                return users;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllUsers: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns null for both a missing and a soft-deleted user; the edit methods rely on that
        /// null to skip the update and return null themselves.
        /// </summary>
        public UserModels GetUserById(string UserId)
        {
            try
            {
                var users = _usersCollection.Find(user => user.UserId == UserId && user.IsActive == true).FirstOrDefault();

                return users;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllUsers: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads every user id, active or not, keeps those that parse as integers and returns the
        /// maximum plus one as a string, e.g. stored ids "1", "7", "abc" give "8".
        /// </summary>
        public async Task<string> GetNextUserIdAsync()
        {
            var userIds = (await _usersCollection.Find(_ => true)
                                        .Project(u => u.UserId)
                                        .ToListAsync())
                                        .Where(id => int.TryParse(id, out _))
                                        .Select(id => int.Parse(id));

            // With no numeric ids at all (empty collection or only non-numeric ids) the first id
            // handed out is "1".
            int maxId = userIds.Any() ? userIds.Max() : 0;
            return (maxId + 1).ToString();
        }

        /// <summary>
        /// Overwrites any UserId or IsActive the caller set, and stamps CreatedDate as local time
        /// formatted by the current culture; the same object is returned with these values filled
        /// in.
        /// </summary>
        public async Task<UserModels> InsertUser(UserModels user)
        {
            try
            {
                user.UserId = await GetNextUserIdAsync();
                user.IsActive = true;
                user.CreatedDate = DateTime.Now.ToString();
                await _usersCollection.InsertOneAsync(user);
                return user;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error inserting user: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Applies a partial update keyed by UserId: non-null incoming fields replace stored ones,
        /// owner ids and role ids are merged rather than replaced, and the stored user is re-read
        /// for the response.
        /// </summary>
        public async Task<EditUserResponse> EditUser(UserModels userModel, string UserId, string updatedUserid)
        {
            try
            {
                var existingUser = GetUserById(UserId);

                if (existingUser != null)
                {
                    // New owner ids are appended only if absent, preserving existing order, e.g.
                    // stored ["a","b"] plus incoming ["b","c"] gives ["a","b","c"].
                    List<string> existingOwnerIds = existingUser.OwnerID ?? new List<string>();

                    if (userModel.OwnerID != null && userModel.OwnerID.Any())
                    {
                        foreach (var id in userModel.OwnerID)
                        {
                            if (!existingOwnerIds.Contains(id))
                                existingOwnerIds.Add(id);
                        }
                    }
                    // Role lists are merged as a set union keeping first occurrence order, e.g.
                    // existing "2,3" and incoming "3,4" give "2,3,4"; entries are not trimmed, so
                    // "3" and " 3" count as different roles.
                    string roles = string.Join(",",
                    (existingUser.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                  .Union((userModel.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)));
                    var filter = Builders<UserModels>.Filter.Eq(a => a.UserId, UserId);
                    // The null-coalescing means only null keeps the stored value; an empty string
                    // sent by the caller overwrites the field, unlike EditAgent and UserEdit,
                    // which also keep the stored value on empty. Flag is always set to true.
                    var update = Builders<UserModels>.Update
                  .Set(a => a.Username, userModel.Username ?? existingUser.Username)
                  .Set(a => a.Password, userModel.Password ?? existingUser.Password)
                  .Set(a => a.Contact, userModel.Contact ?? existingUser.Contact)
                  .Set(a => a.EmailId, userModel.EmailId ?? existingUser.EmailId)
                  .Set(a => a.Aadharno, userModel.Aadharno ?? existingUser.Aadharno)
                  .Set(a => a.State, userModel.State ?? existingUser.State)
                  .Set(a => a.Country, userModel.Country ?? existingUser.Country)
                  .Set(a => a.Region, userModel.Region ?? existingUser.Region)
                  .Set(a => a.Image, userModel.Image ?? existingUser.Image)
                  .Set(a => a.ConfirmNewPassword, userModel.ConfirmNewPassword ?? existingUser.ConfirmNewPassword)
                  .Set(a => a.NewPassword, userModel.NewPassword ?? existingUser.NewPassword)
                  .Set(a => a.MobileKey, userModel.MobileKey ?? existingUser.MobileKey)
                  .Set(a => a.Password, userModel.Password ?? existingUser.Password)
                  .Set(a => a.RoleId, roles)
                  .Set(a => a.OwnerID, existingOwnerIds)
                  .Set(a => a.UpdatedDate, DateTime.Now.ToString())
                  .Set(a => a.UpdatedBy, updatedUserid)
                  .Set(a => a.Flag, true);

                    _usersCollection.UpdateOne(filter, update);
                    string Otp = null;

                    // The check compares the whole stored RoleId string with "2", so a user
                    // holding "2,3" does not enter it; inside, the super-admin lookup only writes
                    // a console message.
                    if (existingUser.RoleId == "2")
                    {
                        var superAdmins = _usersCollection
                            .Find(a => a.RoleId == "1" && a.IsActive == true)
                            .ToList();

                        if (superAdmins == null || superAdmins.Count == 0)
                        {
                            Console.WriteLine("No active super admins found.");
                        }
                    }

                    // The response is built from a fresh read after the update, and Otp in it
                    // stays null on every path through this method.
                    var user = GetUserById(UserId);
                    return new EditUserResponse
                    {
                        UpdatedUser = user,
                        Otp = Otp
                    };
                }

                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditUser : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same partial-update pattern as EditUser, but it does not touch RoleId or OwnerID, does
        /// set PermitID, and records the edited user itself as UpdatedBy.
        /// </summary>
        public async Task<UserModels> UpdateUser(UserModels userModel)
        {
            try
            {
                var existingUser = GetUserById(userModel.UserId);

                if (existingUser != null)
                {
                    var filter = Builders<UserModels>.Filter.Eq(a => a.UserId, userModel.UserId);

                    var update = Builders<UserModels>.Update
                         .Set(a => a.Username, userModel.Username ?? existingUser.Username)
                         .Set(a => a.Password, userModel.Password ?? existingUser.Password)
                         .Set(a => a.Contact, userModel.Contact ?? existingUser.Contact)
                         .Set(a => a.EmailId, userModel.EmailId ?? existingUser.EmailId)
                         .Set(a => a.Aadharno, userModel.Aadharno ?? existingUser.Aadharno)
                         .Set(a => a.State, userModel.State ?? existingUser.State)
                         .Set(a => a.Country, userModel.Country ?? existingUser.Country)
                         .Set(a => a.Region, userModel.Region ?? existingUser.Region)
                         .Set(a => a.Image, userModel.Image ?? existingUser.Image)
                         .Set(a => a.ConfirmNewPassword, userModel.ConfirmNewPassword ?? existingUser.ConfirmNewPassword)
                         .Set(a => a.NewPassword, userModel.NewPassword ?? existingUser.NewPassword)
                         .Set(a => a.MobileKey, userModel.MobileKey ?? existingUser.MobileKey)
                         .Set(a => a.Password, userModel.Password ?? existingUser.Password)
                         .Set(a => a.PermitID, userModel.PermitID ?? existingUser.PermitID)
                         .Set(a => a.UpdatedDate, DateTime.Now.ToString())
                         .Set(a => a.UpdatedBy, userModel.UserId)
                         .Set(a => a.Flag, true);

                    // Only null incoming fields keep stored values; the user is read again after
                    // the update so the caller gets the stored state, not the request object.
                    await _usersCollection.UpdateOneAsync(filter, update);
                    var user = GetUserById(userModel.UserId);
                    return user;
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditUser : " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Soft delete: the active document is loaded, IsActive is flipped and the whole document
        /// is replaced; an unknown or already inactive id does nothing and raises no error.
        /// </summary>
        public void DeleteUser(string UserId)
        {
            try
            {
                var userModel = _usersCollection.Find(user => user.UserId == UserId && user.IsActive == true).FirstOrDefault();
                if (userModel != null)
                {
                    userModel.IsActive = false;
                    _usersCollection.ReplaceOne(u => u.UserId == UserId, userModel);

                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditUser : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Strips the leading plus and up to two country digits the same way as UserLogin, then
        /// returns whatever SMSSend returns: the OTP on success or an empty string on any failure.
        /// </summary>
        public async Task<string> UpdateDetailsOTP(string Contact, string Username)
        {
            try
            {

                var phoneno = Contact;

                if (!string.IsNullOrEmpty(phoneno) && phoneno.StartsWith("+"))
                {
                    phoneno = Regex.Replace(phoneno, @"^\+\d{0,2}", "");
                }
                var status = await SMSSend(phoneno, Username);

                return status;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditUser : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Generates a six-digit OTP, sends it through an HTTP GET to the configured SMS URL and
        /// returns the OTP only when the gateway answers with a success status; any non-success
        /// status or exception yields an empty string.
        /// </summary>
        public async Task<string> SMSSend(string mobileno, string Username)
        {
            try
            {
                // GetInt32 excludes its upper bound, so values run from 0 to 999998 and the
                // "000000" format pads them, e.g. 4271 becomes "004271".
                string randomNumberString = RandomNumberGenerator.GetInt32(0, 999999).ToString("000000");

                // The configured message template receives the OTP as placeholder {0}; the URL
                // template then receives the formatted message as {0} and the mobile number as
                // {1}, so both templates must use those positions.
                var webmessage = string.Format(_configuration.GetConnectionString("SMSMessage"), randomNumberString);

                var url = string.Format(_configuration.GetConnectionString("WebSMSURL"), webmessage, mobileno);

                // A new HttpClient is created and disposed for each OTP request; the message text
                // goes into the URL as formatted, without any escaping here.
                using (var client = new HttpClient())
                {
                    var response = await client.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        return randomNumberString;
                    }
                }
                // Reached when the gateway returns a non-success status; callers treat the empty
                // string as "not sent".
                return "";
            }
            catch (Exception ex)
            {
                return "";
            }

        }
        /// <summary>
        /// Sends a six-digit OTP by SMTP using the settings stored in the email configuration
        /// document with id 1, returning the OTP on success and an empty string on any failure.
        /// </summary>
        public string EmailSend(string ToAddress, string Username)
        {
            try
            {
                string randomNumberString = RandomNumberGenerator.GetInt32(0, 999999).ToString("000000");
                // If no configuration document with id 1 exists, emailconfig is null, the first
                // property read throws, and the catch turns that into an empty-string result.
                var emailconfig = _Email.Find(a => a.EmailConfigId == 1).FirstOrDefault();
                string otp = randomNumberString;


                string EmailBody = "<html><body>\r\n\r\n" +
                                      "<p>Dear User,</p>\r\n" +
                                      "<h1>OTP Verification</h1>\r\n" +
                                       "<p>Please use this OTP code to Register the User in DSM</p>" +
                                      "<p>Here is your OTP : </p>" + "<h3><b>" + otp + "</b></h3>" +
                                      "<p>The OTP will expired within 10 Mins.</p>" +
                                      "<p>Thanks,<br><b></b></p>" + "</body></html>";

                MailAddress fromAddress = new MailAddress(emailconfig.SenderId, "DSM");
                MailAddress toAddress = new MailAddress(ToAddress);
                string fromPassword = emailconfig.SenderPassword;
                string subject = "OTP Verification";
                string body = EmailBody;

                // Host, port, SSL and credentials all come from the stored configuration; default
                // credentials are disabled so the stored sender id and password are the ones
                // presented.
                using var smtp = new SmtpClient
                {
                    Host = emailconfig.DomainName,
                    Port = emailconfig.PortNumber,
                    EnableSsl = emailconfig.SSL,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    UseDefaultCredentials = false,
                    Credentials = new NetworkCredential(fromAddress.Address, fromPassword)
                };
                using (var message = new MailMessage(fromAddress, toAddress)
                {
                    Subject = subject,
                    Body = body,
                    IsBodyHtml = true
                })
                {
                    smtp.Send(message);
                }
                // The OTP is returned to the caller only after Send completes without throwing;
                // nothing is stored on a user record here.
                return otp;

            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Starts a password reset for an active user found by exact contact, sends an SMS OTP and
        /// stores the result on the user so PasswordReset can check it later.
        /// </summary>
        public async Task<ResponseDTO> GetUserForget(string mobileNO)
        {
            try
            {
                var phoneno = mobileNO.Trim();

                // The lookup uses the trimmed number as entered, plus and country digits included,
                // so it must match the stored Contact exactly.
                var User = _usersCollection.Find(a => a.Contact == phoneno && a.IsActive == true).FirstOrDefault();
                if (!string.IsNullOrEmpty(phoneno) && phoneno.StartsWith("+"))
                {
                    // This pattern also allows spaces after the plus, e.g. "+ 91 98765" becomes "
                    // 98765"; the other stripping sites in this class do not allow that space.
                    phoneno = Regex.Replace(phoneno, @"^\+\s*\d{0,2}", "");
                }
                if (User != null)
                {
                    var status = await SMSSend(phoneno, User.Username);
                    // The Otp field receives the SMS result even when sending failed, so a failed
                    // send overwrites any earlier code with an empty string, which PasswordReset
                    // then rejects.
                    _usersCollection.UpdateOne(a => a.UserId == User.UserId, Builders<UserModels>.Update.Set(a => a.Otp, status));

                    return new ResponseDTO()
                    {

                        Success = status != "",
                        Message = status != "" ? "OTP sent" : "OTP not sent",

                    };

                }
                else
                {
                    return new ResponseDTO()
                    {

                        Success = false,
                        Message = "User Not Matched....!",

                    };
                }


            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown here; the message is returned in the DTO with
                // Success false.
                return new ResponseDTO
                {
                    Success = false,
                    Message = ex.Message,

                };
            }
        }

        /// <summary>
        /// Resets the password only when an active user with this exact contact has a non-empty
        /// stored OTP equal to the one given; the OTP is cleared afterwards so each code works
        /// once.
        /// </summary>
        public bool PasswordReset(string MobileNO, string NewPassword, string ConfirmNewPassword, string Otp)
        {
            try
            {
                var data = _usersCollection.Find(a => a.Contact == MobileNO && a.IsActive == true).FirstOrDefault();

                if (data != null && !string.IsNullOrEmpty(Otp) && data.Otp == Otp)
                {
                    var filter = Builders<UserModels>.Filter.Eq(a => a.UserId, data.UserId);
                    // Password takes NewPassword; ConfirmNewPassword is stored as given and is not
                    // compared with NewPassword in this method.
                    var update = Builders<UserModels>.Update
                        .Set(a => a.NewPassword, NewPassword)
                        .Set(a => a.ConfirmNewPassword, ConfirmNewPassword)
                        .Set(a => a.Password, NewPassword)
                        .Set(a => a.Otp, null);
                    _usersCollection.UpdateOne(filter, update);
                    return true;
                }
                return false;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error PasswordReset : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends a verification OTP by email when an address is given, otherwise by SMS after
        /// stripping the leading plus and up to two country digits, and returns the OTP or an empty
        /// string.
        /// </summary>
        public async Task<string> VerificationDetails(string email, string phone, string username)
        {
            try
            {
                if (!string.IsNullOrEmpty(email))
                {
                    //Send Otp to Email
                    return EmailSend(email, username);
                }
                else
                {
                    //Send Otp to SMS
                    var phoneno = phone;

                    if (!string.IsNullOrEmpty(phoneno) && phoneno.StartsWith("+"))
                    {
                        phoneno = Regex.Replace(phoneno, @"^\+\d{0,2}", "");
                    }
                    return await SMSSend(phoneno, username);
                }

            }
            catch (Exception ex)
            {
                // Both senders catch their own errors, so this catch only covers failures outside
                // them; it returns the exception text in the same string slot that normally holds
                // the OTP.
                return ex.Message;
            }

        }

        //Boat Group
        public async Task<Group> InsertGroup(Group group)
        {
            try
            {
                // Group ids use the same max-plus-one scheme as users, computed over all groups
                // including inactive ones; the caller's GroupId and IsActive are overwritten.
                group.GroupId = await GetNextgroupIDAsync();
                group.IsActive = true;
                await _groupModel.InsertOneAsync(group);
                return group;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error inserting user: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same algorithm as GetNextUserIdAsync on group ids: non-numeric ids are ignored and an
        /// empty set yields "1".
        /// </summary>
        public async Task<string> GetNextgroupIDAsync()
        {
            var userIds = (await _groupModel.Find(_ => true)
                                        .Project(u => u.GroupId)
                                        .ToListAsync())
                                        .Where(id => int.TryParse(id, out _))
                                        .Select(id => int.Parse(id));

            int maxId = userIds.Any() ? userIds.Max() : 0;
            return (maxId + 1).ToString();
        }

        public List<Group> GetAllGroup()
        {
            try
            {
                var data = _groupModel.Find(group => group.IsActive == true).ToList();

                return data;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllGroup: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns null for a missing or inactive group; otherwise the group's name and region ids
        /// plus the ids of every active user whose GroupIds contains this group.
        /// </summary>
        public AssignGroupRequest GetGroupById(string GroupID)
        {
            try
            {
                var data = _groupModel.Find(groupID => groupID.GroupId == GroupID && groupID.IsActive == true).FirstOrDefault();

                if (data == null)
                {
                    return null;
                }

                // Membership lives on the user documents, not on the group, so member ids come
                // from a second query on the user collection.
                var userIds = _usersCollection
                      .Find(u => u.GroupIds.Contains(data.GroupId) && u.IsActive == true)
                      .Project(u => u.UserId)
                      .ToList();

                return new AssignGroupRequest
                {
                    GroupId = data.GroupId,
                    Groupname = data.Groupname,
                    UserIds = userIds,
                    RegionIds = data.RegionID
                };

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatById: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Renames an active group; only Groupname is written, and a null incoming name keeps the
        /// stored one.
        /// </summary>
        public Group EditGroup(Group Group, string groupID)
        {
            try
            {
                var existingData = GetGroupById(groupID);

                if (existingData != null)
                {

                    var filter = Builders<Group>.Filter.Eq(a => a.GroupId, groupID);
                    var update = Builders<Group>.Update.Set(a => a.Groupname, Group.Groupname ?? existingData.Groupname);
                    _groupModel.UpdateOne(filter, update);
                    // Returns the incoming object as passed in, not a re-read of the stored group,
                    // so fields it did not carry are not filled from the database.
                    return Group;
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditBoat : " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Soft delete of the group document only, by flipping IsActive and replacing the document;
        /// an unknown or inactive id is a no-op.
        /// </summary>
        public void DeleteGroup(string groupID)
        {
            try
            {
                var selectdata = _groupModel.Find(boat => boat.GroupId == groupID && boat.IsActive == true).FirstOrDefault();
                if (selectdata != null)
                {
                    selectdata.IsActive = false;
                    _groupModel.ReplaceOne(u => u.GroupId == groupID, selectdata);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteBoat : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Makes the group's agent membership and region list equal to the selected ids by
        /// computing differences against the current state and issuing only the needed pulls and
        /// adds. Both lists must be non-null, since they are dereferenced directly.
        /// </summary>
        public async Task AssignAgentsAndRegions(string groupId, List<string> selectedUserIds, List<string> selectedRegionIds)
        {
            try
            {
                var allUsers = await _usersCollection.Find(u => u.GroupIds.Contains(groupId) && u.IsActive == true)
                                                        .ToListAsync();

                // Active members not in the selection lose this group id, e.g. members {1,2} with
                // selection {2,3} pulls the group from user 1.
                var usersToRemove = allUsers.Where(u => !selectedUserIds.Contains(u.UserId)).ToList();
                foreach (var user in usersToRemove)
                {
                    var filter = Builders<UserModels>.Filter.Eq(u => u.UserId, user.UserId);
                    var update = Builders<UserModels>.Update.Pull(u => u.GroupIds, groupId);
                    await _usersCollection.UpdateOneAsync(filter, update);
                }

                // Selected ids not already active members gain the group through AddToSet, so a
                // repeat is harmless; the filter checks only UserId, not IsActive, and the group
                // itself is not checked for existence before this step.
                var usersToAdd = selectedUserIds.Except(allUsers.Select(u => u.UserId)).ToList();
                if (usersToAdd.Any())
                {
                    var filter = Builders<UserModels>.Filter.In(u => u.UserId, usersToAdd);
                    var update = Builders<UserModels>.Update.AddToSet(u => u.GroupIds, groupId);
                    await _usersCollection.UpdateManyAsync(filter, update);
                }

                var group = await _groupModel.Find(g => g.GroupId == groupId && g.IsActive == true).FirstOrDefaultAsync();
                if (group != null)
                {
                    // A group with no stored region list is treated as empty, so every selected
                    // region becomes an add.
                    List<string> existingRegions = group.RegionID ?? new List<string>();

                    // Region sync mirrors the member sync, e.g. stored [a,b] with selection [b,c]
                    // pulls [a] and then adds [c] in two separate updates.
                    var regionsToRemove = existingRegions.Except(selectedRegionIds).ToList();
                    if (regionsToRemove.Any())
                    {
                        var filter = Builders<Group>.Filter.Eq(g => g.GroupId, groupId);
                        var update = Builders<Group>.Update.PullAll(g => g.RegionID, regionsToRemove);
                        await _groupModel.UpdateOneAsync(filter, update);
                    }

                    var regionsToAdd = selectedRegionIds.Except(existingRegions).ToList();
                    if (regionsToAdd.Any())
                    {
                        var filter = Builders<Group>.Filter.Eq(g => g.GroupId, groupId);
                        var update = Builders<Group>.Update.AddToSetEach(g => g.RegionID, regionsToAdd);
                        await _groupModel.UpdateOneAsync(filter, update);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in AssignAgentsAndRegions: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns, for each active group, its region count and the number of active users holding
        /// role "3" who list the group in GroupIds.
        /// </summary>
        public async Task<List<GroupRequest>> GetCounts()
        {
            try
            {
                var groups = await _groupModel.Find(a => a.IsActive == true).ToListAsync();
                // RoleId entries are split on commas without trimming, so only an exact "3" entry
                // counts; a stored "2, 3" does not qualify.
                var users = (await _usersCollection.Find(a => a.IsActive == true).ToListAsync()).Where(u => (u.RoleId ?? "").Split(',').Contains("3")).ToList();

                return groups.Select(g => new GroupRequest
                {
                    GroupId = g.GroupId,
                    GroupName = g.Groupname,
                    RegionCount = g.RegionID?.Count ?? 0,
                    AgentCount = users.Count(u => u.GroupIds != null && u.GroupIds.Contains(g.GroupId))
                }).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in GetCounts: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Collects the distinct non-empty Region values of active boats and returns the ports
        /// whose PortId is one of them, so a boat's Region holds a port id.
        /// </summary>
        public async Task<List<Port>> GetPortsForActiveBoatRegions()
        {
            try
            {
                var boats = await _boatModel.Find(b => b.IsActive == true).ToListAsync();

                var regions = boats.Where(b => !string.IsNullOrEmpty(b.Region))
                                   .Select(b => b.Region)
                                   .Distinct()
                                   .ToList();

                // The projection copies only PortId and PortName; other Port fields come back at
                // their defaults.
                var ports = await _ports.Find(p => regions.Contains(p.PortId)).Project(p => new Port
                {
                    PortId = p.PortId,
                    PortName = p.PortName
                }).ToListAsync();

                return ports;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in GetPortsForActiveBoatRegions: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Resolves an active user to the active groups it belongs to, gathers their region ids and
        /// returns the matching ports with id and name only.
        /// </summary>
        public async Task<List<Port>> GetRegionsforAgentID(string UserID)
        {
            try
            {
                var user = await _usersCollection
                    .Find(b => b.UserId == UserID && b.IsActive == true)
                    .FirstOrDefaultAsync();

                // A missing or inactive user, or one with no groups, yields an empty list instead
                // of null.
                if (user == null || user.GroupIds == null || !user.GroupIds.Any())
                {
                    return new List<Port>();
                }

                var groups = await _groupModel
                    .Find(g => user.GroupIds.Contains(g.GroupId) && g.IsActive == true)
                    .ToListAsync();

                // Region ids are de-duplicated across groups, so a port assigned to two groups
                // appears once.
                var regionIds = groups
                    .Where(g => g.RegionID != null)
                    .SelectMany(g => g.RegionID)
                    .Distinct()
                    .ToList();

                if (!regionIds.Any())
                {
                    return new List<Port>();
                }

                var ports = await _ports
                    .Find(p => regionIds.Contains(p.PortId))
                    .Project(p => new Port
                    {
                        PortId = p.PortId,
                        PortName = p.PortName
                    })
                    .ToListAsync();

                return ports;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in GetPortsForActiveBoatRegions: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Updates name, contact and role of an existing active user; null or empty incoming values
        /// keep the stored ones, and RoleId is replaced rather than merged.
        /// </summary>
        public async Task<UserModels> EditAgent(UserModels userModel, string userId, string updatedUserId)
        {
            try
            {
                var existingUser = GetUserById(userId);

                if (existingUser != null)
                {
                    var filter = Builders<UserModels>.Filter.Eq(a => a.UserId, userId);

                    var update = Builders<UserModels>.Update
                        .Set(a => a.Username, !string.IsNullOrEmpty(userModel.Username) ? userModel.Username : existingUser.Username)
                        .Set(a => a.Contact, !string.IsNullOrEmpty(userModel.Contact) ? userModel.Contact : existingUser.Contact)
                        .Set(a => a.RoleId, !string.IsNullOrEmpty(userModel.RoleId) ? userModel.RoleId : existingUser.RoleId)
                        .Set(a => a.UpdatedDate, DateTime.Now.ToString())
                        .Set(a => a.UpdatedBy, updatedUserId);

                    // Re-reads the user so the response reflects the stored document after the
                    // update.
                    await _usersCollection.UpdateOneAsync(filter, update);
                    return GetUserById(userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditAgent : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Projects only the GroupIds of the active user, then loads the active groups among them;
        /// a missing user or empty list gives an empty result.
        /// </summary>
        public List<Group> getGroupdetails(string userID)
        {

            var user = _usersCollection
                     .Find(a => a.UserId == userID && a.IsActive == true)
                     .Project(a => a.GroupIds)
                     .FirstOrDefault();

            if (user == null || user.Count == 0)
            {
                return new List<Group>();
            }

            var data = _groupModel
                           .Find(g => user.Contains(g.GroupId) && g.IsActive == true)
                           .ToList();

            return data;
        }

        /// <summary>
        /// Builds the detail view of one active group: its active members' names and contacts, and
        /// each of its regions with the number of active boats in it.
        /// </summary>
        public async Task<Agentdata> GetGroupCounts(string GroupID)
        {
            try
            {
                Group groups = await _groupModel.Find(a => a.IsActive == true && a.GroupId == GroupID).FirstOrDefaultAsync();
                if (groups == null)
                {
                    // An unknown or inactive group yields empty lists, not null, so callers can
                    // bind the result without a null check.
                    return new Agentdata
                    {
                        Userdatas = new List<Userdata>(),
                        Regiondatas = new List<Regiondata>()
                    };
                }
                // Membership is read from the users' GroupIds array, the same relation that
                // AssignAgentsAndRegions maintains.
                List<UserModels> users = await _usersCollection.Find(a => a.IsActive == true && a.GroupIds.Contains(GroupID)).ToListAsync();

                var userList = users.Select(u => new Userdata
                {
                    UserName = u.Username,
                    Contact = u.Contact
                }).Distinct().ToList();

                var regionIds = groups.RegionID ?? new List<string>();

                var regions = await _ports.Find(r => regionIds.Contains(r.PortId)).ToListAsync();
                var boats = await _boatModel.Find(a => regionIds.Contains(a.Region) && a.IsActive == true).ToListAsync();

                // Counts active boats per region, e.g. boats in "p1", "p1", "p2" give {p1: 2, p2:
                // 1}; a region with no boats is missing from the dictionary and is reported with 0
                // below.
                var boatCounts = boats.GroupBy(b => b.Region)
                                      .ToDictionary(g => g.Key, g => g.Count());

                var regiondata = regions.Select(r => new Regiondata
                {
                    RegionID = r.PortId,
                    RegionName = r.PortName,
                    BoatCount = boatCounts.ContainsKey(r.PortId) ? boatCounts[r.PortId] : 0
                }).Distinct().ToList();

                return new Agentdata
                {
                    Userdatas = userList,
                    Regiondatas = regiondata
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in GetCounts: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Lists the active boats in one region, enriching each with the port name, owner name and
        /// contact, the latest active GPS fix and the status strings from GetBoatStatusInfo.
        /// </summary>
        public List<BoatWithOwnerDto> getBoatbyRegion(string regionID)
        {

            var boats = _boatModel.Find(a => a.Region == regionID && a.IsActive == true).ToList();
            // All ports are loaded once for the name lookup, but the owner, device, GPS and status
            // lookups run per boat, so each boat adds several queries.
            var ports = _ports.Find(p => true).ToList();
            return boats.Select(boat =>
            {
                var region = ports.FirstOrDefault(p => p.PortId == boat.Region)?.PortName;

                var owner = _usersCollection.Find(u => u.UserId == boat.OwnerId).FirstOrDefault();

                var device = _deviceData.Find(u => u.BoatID == boat.BoatID)
                   .SortByDescending(a => a.CurrentTimeStamp)
                   .FirstOrDefault();

                // GetLatestActiveGPS requires the boat to exist and be active, because its
                // keep-alive query reads the boat's DeviceID.
                var latestGps = GetLatestActiveGPS(boat.BoatID);

                // Status lookup never throws to this caller; its own catch falls back to "Disable"
                // for all three values.
                var statusInfo = GetBoatStatusInfo(boat.BoatID);
                var boatStatus = statusInfo.BoatStatus;
                var cellularStatus = statusInfo.CellularStatus;
                var satelliteStatus = statusInfo.SatelliteStatus;

                // Without any active GPS entry the coordinates default to the text "0.0".
                var latitude = latestGps?.Latitude.ToString() ?? "0.0";
                var longitude = latestGps?.Longitude.ToString() ?? "0.0";

                return new BoatWithOwnerDto
                {
                    BoatName = boat.BoatName,
                    RegistrationNo = boat.RegistrationNo,
                    PermitID = boat.PermitID,
                    BoatID = boat.BoatID,
                    State = boat.State,
                    Country = boat.Country,
                    Region = region,
                    DeviceID = boat.DeviceID,
                    OwnerId = boat.OwnerId,
                    IsActive = boat.IsActive,
                    CreatedBy = boat.CreatedBy,
                    CreatedDate = boat.CreatedDate,
                    UpdatedBy = boat.UpdatedBy,
                    UpdatedDate = boat.UpdatedDate,
                    SubscriptionStatus = boat.SubscriptionStatus,
                    BoatStatus = boatStatus,
                    CellularStatus = cellularStatus,
                    SatelliteStatus = satelliteStatus,
                    Latitude = latitude,
                    Longitude = longitude,
                    OwnerName = owner?.Username,
                    OwnerContact = owner?.Contact,

                };
            }).ToList();

        }

        /// <summary>
        /// Updates a user from a boat-assignment request: appends a boat id to the comma-separated
        /// BoatID list, merges roles and owner ids, and stores a per-boat configuration entry.
        /// </summary>
        public async Task<UserModels> UserEdit(UserModels userModel, string userId)
        {
            try
            {
                var existingUser = GetUserById(userId);

                if (existingUser != null)
                {
                    // The stored list is split, trimmed and emptied of blanks, e.g. "b1, b2,"
                    // becomes [b1, b2]; joining later rewrites it as "b1,b2".
                    var existingBoats = string.IsNullOrEmpty(existingUser.BoatID)
                                     ? new List<string>()
                                     : existingUser.BoatID.Split(',')
                                                          .Select(x => x.Trim())
                                                          .Where(x => !string.IsNullOrEmpty(x))
                                                          .ToList();

                    // A boat already in the list is not added twice, but its configuration below
                    // is still overwritten.
                    if (!string.IsNullOrEmpty(userModel.BoatID) && !existingBoats.Contains(userModel.BoatID))
                    {
                        existingBoats.Add(userModel.BoatID);
                    }

                    string NewBoatID = string.Join(",", existingBoats);

                    var filter = Builders<UserModels>.Filter.Eq(a => a.UserId, userId);

                    // Roles are merged by set union exactly as in EditUser, e.g. "3" plus "3,5"
                    // gives "3,5".
                    string roles = string.Join(",",
                    (existingUser.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                   .Union((userModel.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)));

                    var update = Builders<UserModels>.Update
                        .Set(a => a.Username, !string.IsNullOrEmpty(userModel.Username) ? userModel.Username : existingUser.Username)
                        .Set(a => a.Contact, !string.IsNullOrEmpty(userModel.Contact) ? userModel.Contact : existingUser.Contact)
                        .Set(a => a.RoleId, roles)
                        .Set(a => a.BoatID, NewBoatID)
                        .Set(a => a.Configuration, userModel.Configuration ?? existingUser.Configuration)
                        .Set(a => a.UpdatedDate, DateTime.Now.ToString())
                        .Set(a => a.UpdatedBy, userId);

                    // Owner ids are added with AddToSetEach, so duplicates are skipped on the
                    // server; a null or empty incoming list leaves OwnerID untouched.
                    if (userModel.OwnerID != null && userModel.OwnerID.Any())
                    {
                        update = update.AddToSetEach(a => a.OwnerID, userModel.OwnerID);
                    }

                    // BoatConfigurations is rebuilt in memory and written whole: an existing entry
                    // for the boat gets the incoming configuration, even if that is null, and a
                    // new boat gets a new entry.
                    if (!string.IsNullOrEmpty(userModel.BoatID))
                    {
                        var currentConfigs = existingUser.BoatConfigurations ?? new List<UserBoatConfig>();

                        var existingConfig = currentConfigs.FirstOrDefault(c => c.BoatID == userModel.BoatID);
                        if (existingConfig != null)
                        {
                            existingConfig.Configuration = userModel.Configuration;
                        }
                        else
                        {
                            currentConfigs.Add(new UserBoatConfig
                            {
                                BoatID = userModel.BoatID,
                                Configuration = userModel.Configuration
                            });
                        }

                        update = update.Set(u => u.BoatConfigurations, currentConfigs);
                    }

                    await _usersCollection.UpdateOneAsync(filter, update);
                    return GetUserById(userId);
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditAgent : " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Counts subscription-active and subscription-inactive boats and classifies each device
        /// record of an active boat as connected or disconnected with a one-hour cutoff on
        /// LastCommunicationTime.
        /// </summary>
        public BoatCount _GetBoatCount(string UserId)
        {
            try
            {
                var now = DateTime.Now;

                // Boats are counted by their SubscriptionStatus text, so only exact "Active" and
                // "Inactive" values enter either total.
                var activeboats = _boatModel.Find(a => a.SubscriptionStatus == "Active" && a.IsActive == true).Project(a => a.BoatID).ToList();

                var Inactiveboats = _boatModel.Find(a => a.SubscriptionStatus == "Inactive" && a.IsActive == true).Project(a => a.BoatID).ToList();

                int ActiveCount = activeboats.Count();
                int InActiveCount = Inactiveboats.Count();
                var data = _deviceData.Find(a => activeboats.Contains(a.BoatID)).Project(a => new
                {
                    a.BoatID,
                    BoatStatus = a.DATA.MasterBridgeUnit.Boat.BoatStatus,
                    LastCommunicationTime = a.LastCommunicationTime
                }).ToList();

                var totalBoats = new TotalBoats
                {
                    ActiveBoats = ActiveCount,
                    InActiveBoats = InActiveCount,
                    TotalBoat = ActiveCount + InActiveCount
                };

                var disConnectedCount = 0;
                int voyagecount = 0;
                int MoredCount = 0;
                int activeVoyagecount = 0;
                int activeMoredCount = 0;
                // Each device record is counted on its own, so a boat with several records adds to
                // the counts several times; records whose time does not parse are skipped.
                foreach (var item in data)
                {
                    if (DateTime.TryParse(item.LastCommunicationTime, out DateTime time))
                    {
                        // The difference is in hours, so the cutoff of 1 means one hour, e.g. last
                        // contact 09:10 and now 10:00 gives about 0.83 and counts as connected.
                        var minutesDifference = (now - time).TotalHours;
                        if (minutesDifference <= 1)
                        {
                            if (item.BoatStatus == "Voyage")
                                activeVoyagecount++;
                            else if (item.BoatStatus == "Moored")
                                activeMoredCount++;
                        }
                        else
                        {
                            disConnectedCount++;
                            if (item.BoatStatus == "Voyage")
                                voyagecount++;
                            else if (item.BoatStatus == "Moored")
                                MoredCount++;
                        }
                    }
                }
                var activeboat = new ActiveBoats
                {
                    TotalActiveBoat = ActiveCount,
                    Voyagae = activeVoyagecount,
                    Moored = activeMoredCount,
                    DisConnect = disConnectedCount
                };

                var disConectedBoats = new DisConnectedBoats
                {
                    TotalDisconnectedBoat = disConnectedCount,
                    Voyagae = voyagecount,
                    Moored = MoredCount
                };

                var Boatcount = new BoatCount
                {
                    totalBoats = totalBoats,
                    activeBoats = activeboat,
                    disConnectedBoats = disConectedBoats
                };
                return Boatcount;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllUsers: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Computes dashboard counts per boat rather than per record: for each subscription-active
        /// boat it takes the latest device record and latest SOS message, uses the newer timestamp,
        /// and classifies the boat with a one-hour cutoff.
        /// </summary>
        public BoatCount GetBoatCount(string UserId)
        {
            try
            {
                var now = DateTime.Now;

                var activeboats = _boatModel.Find(a => a.SubscriptionStatus == "Active" && a.IsActive == true).Project(a => a.BoatID).ToList();

                var Inactiveboats = _boatModel.Find(a => a.SubscriptionStatus == "Inactive" && a.IsActive == true).Project(a => a.BoatID).ToList();

                int ActiveCount = activeboats.Count();
                int InActiveCount = Inactiveboats.Count();

                var deviceData = _deviceData.Find(a => activeboats.Contains(a.BoatID)).Project(a => new
                {
                    a.BoatID,
                    BoatStatus = a.DATA.MasterBridgeUnit.Boat.BoatStatus,
                    LastCommunicationTime = a.LastCommunicationTime
                }).ToList();

                // SOS messages are grouped by boat and only the newest is kept; the ordering is on
                // the raw GeneratedDeviceTime text, which matches time order only when the stored
                // strings sort chronologically.
                var SosData = _SosNotification.Find(a => activeboats.Contains(a.BoatID)).Project(a => new
                {
                    a.BoatID,
                    GeneratedDeviceTime = a.GeneratedDeviceTime,
                    BoatStatus = a.BoatStatus,
                })
                    .ToList()
                    .GroupBy(x => x.BoatID)
                    .ToDictionary(
                          g => g.Key,
                          g => g.OrderByDescending(x => x.GeneratedDeviceTime).FirstOrDefault());

                // Same reduction for device records, ordered on the raw LastCommunicationTime
                // string.
                var deviceDict = deviceData
                    .GroupBy(x => x.BoatID)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderByDescending(x => x.LastCommunicationTime).FirstOrDefault());

                // Both dictionaries were filtered by the active boat ids, so the union adds no new
                // ids; it keeps each boat once.
                var allBoatIds = activeboats.Union(deviceDict.Keys).Union(SosData.Keys).Distinct();

                var totalBoats = new TotalBoats
                {
                    ActiveBoats = ActiveCount,
                    InActiveBoats = InActiveCount,
                    TotalBoat = ActiveCount + InActiveCount
                };

                var disConnectedCount = 0;
                int voyagecount = 0;
                int MoredCount = 0;
                int activeVoyagecount = 0;
                int activeMoredCount = 0;
                // A boat without a device record or SOS message, or whose times do not parse,
                // keeps MinValue for both times and is skipped, so it appears in no status count.
                foreach (var boatId in allBoatIds)
                {
                    DateTime deviceTime = DateTime.MinValue;
                    DateTime sosTime = DateTime.MinValue;
                    string boatStatus = null;

                    if (deviceDict.TryGetValue(boatId, out var device))
                    {
                        DateTime.TryParse(device?.LastCommunicationTime, out deviceTime);
                        boatStatus = device?.BoatStatus;
                    }

                    if (SosData.TryGetValue(boatId, out var sos))
                    {
                        DateTime.TryParse(sos?.GeneratedDeviceTime, out sosTime);
                        // The device status wins; the SOS status is used only when the device gave
                        // none.
                        if (string.IsNullOrEmpty(boatStatus))
                        {
                            boatStatus = sos?.BoatStatus;
                        }
                    }

                    // Skip if we don't have a valid timestamp from any source
                    if (deviceTime == DateTime.MinValue && sosTime == DateTime.MinValue)
                        continue;

                    // Example: device at 10:00, SOS at 10:40 and now 11:20 gives latest 10:40,
                    // 0.67 hours, so the boat counts as connected.
                    var latestTime = deviceTime > sosTime ? deviceTime : sosTime;

                    var minutesDifference = (now - latestTime).TotalHours;
                    // Lower-casing makes the status match case-insensitive; "arm" and "disarm" are
                    // counted together with "moored", and any other status adds to no status
                    // bucket.
                    boatStatus = boatStatus?.ToLower();

                    if (minutesDifference <= 1)
                    {
                        if (boatStatus == "voyage")
                            activeVoyagecount++;
                        else if (boatStatus == "moored" || boatStatus == "arm" || boatStatus == "disarm")
                            activeMoredCount++;
                    }
                    else
                    {
                        disConnectedCount++;
                        if (boatStatus == "voyage")
                            voyagecount++;
                        else if (boatStatus == "moored" || boatStatus == "arm" || boatStatus == "disarm")
                            MoredCount++;
                    }
                }
                // TotalActiveBoat is the subscription count, not the number of connected boats,
                // while DisConnect holds the disconnected boats found in the loop.
                var activeboat = new ActiveBoats
                {
                    TotalActiveBoat = ActiveCount,
                    Voyagae = activeVoyagecount,
                    Moored = activeMoredCount,
                    DisConnect = disConnectedCount
                };

                var disConectedBoats = new DisConnectedBoats
                {
                    TotalDisconnectedBoat = disConnectedCount,
                    Voyagae = voyagecount,
                    Moored = MoredCount
                };

                var Boatcount = new BoatCount
                {
                    totalBoats = totalBoats,
                    activeBoats = activeboat,
                    disConnectedBoats = disConectedBoats
                };
                return Boatcount;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllUsers: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the first subscription stored for the boat id, or null; no IsActive filter
        /// applies to subscriptions.
        /// </summary>
        public SubscriptionModel GetSubscriptionById(string BoatID)
        {
            try
            {
                var users = _SubscriptionModel.Find(user => user.BoatID == BoatID).FirstOrDefault();

                return users;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllUsers: " + ex.Message);
                throw;
            }
        }

        public List<SubscriptionModel> GetAllSubscription()
        {
            try
            {
                var users = _SubscriptionModel.Find(User => true).ToList();

                return users;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllUsers: " + ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Logger shared by the notification methods; their failures go to this log instead of
        /// being thrown.
        /// </summary>
        Log Log = new Log();



        /// <summary>
        /// Sends one push message to a single device token, creating the default FirebaseApp on
        /// first use; all errors are logged and swallowed, so the caller cannot detect failure.
        /// </summary>
        public async Task FinalSendNotification(string mobileKey, string title, string body, Dictionary<string, string> _data)
        {
            try
            {
                var firebaseConfig = _configuration.GetConnectionString("FirebaseURL");

                // Construct the full path
                var serviceAccountPath = Path.Combine(_IWebHostEnvironment.WebRootPath ?? string.Empty, firebaseConfig);

                // Initialize the Firebase app if not already initialized
                if (FirebaseApp.DefaultInstance == null)
                {
                    // The default app is process-wide, so the first successful creation fixes the
                    // credential for every later call, whichever method created it.
                    var app = FirebaseApp.Create(new AppOptions()
                    {
                        Credential = GoogleCredential.FromFile(serviceAccountPath),
                    });
                }

                // Create a message
                var message = new Message()
                {
                    Token = mobileKey,

                    Android = new AndroidConfig()
                    {
                        Priority = Priority.High,
                        Notification = new AndroidNotification()
                        {
                            Title = title,
                            Body = body,
                            Sound = "default"
                        }
                    },

                    Notification = new FirebaseAdmin.Messaging.Notification()
                    {
                        Title = title,
                        Body = body,
                    },
                    Data = _data ?? new Dictionary<string, string>()
                };
                // A failing send is logged to both the console and the log file and not rethrown.
                try
                {
                    // Send the message
                    var response = await FirebaseMessaging.DefaultInstance.SendAsync(message);

                    Console.WriteLine("Successfully sent message: " + response);
                    Log.writelog("Successfully sent message:" + body);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error sending message: " + ex.Message);

                    Log.writelog("Error sending message :-" + ex.Message);
                }

            }
            catch (Exception e)
            {
                Log.writelog("ERROR :-" + e.Message);
            }

        }

        /// <summary>
        /// Same single-device send as FinalSendNotification, but with a default key file name,
        /// logging of the resolved paths, a file-existence check and a logged JSON copy of the
        /// message before sending.
        /// </summary>
        public async Task SendNotification(string mobileKey, string title, string body, Dictionary<string, string> _data)
        {
            try
            {
                // When the configuration key is absent, the default file name is used, so the
                // empty check below only returns early for an explicitly empty value.
                var firebaseConfig = _configuration["ConnectionStrings:FirebaseURL"] ?? "firebase-service-account.json";
                Log.writelog("FirebaseURL value: " + (firebaseConfig ?? "NULL"));
                Log.writelog("WebRootPath: " + (_IWebHostEnvironment.WebRootPath ?? "NULL"));
                Log.writelog("ContentRootPath: " + (_IWebHostEnvironment.ContentRootPath ?? "NULL"));

                if (string.IsNullOrEmpty(firebaseConfig))
                {
                    Log.writelog("ERROR :- FirebaseURL connection string is missing in configuration.");
                    return;
                }
                // The key file is looked up under the web root, falling back to the content root
                // and then the application base directory when the earlier ones are null.
                var serviceAccountPath = Path.Combine(_IWebHostEnvironment.WebRootPath ?? _IWebHostEnvironment.ContentRootPath ?? AppDomain.CurrentDomain.BaseDirectory, firebaseConfig);
                Log.writelog("Full Firebase Key Path: " + serviceAccountPath);

                // Without the key file the method logs and returns before creating the app, so no
                // message is sent.
                if (!System.IO.File.Exists(serviceAccountPath))
                {
                    Log.writelog("ERROR :- Firebase service account key file not found at: " + serviceAccountPath);
                    return;
                }

                // Initialize the Firebase app if not already initialized
                if (FirebaseApp.DefaultInstance == null)
                {
                    var app = FirebaseApp.Create(new AppOptions()
                    {
                        Credential = GoogleCredential.FromFile(serviceAccountPath),
                    });
                }

                // Create a message
                var message = new Message()
                {
                    Token = mobileKey,

                    Android = new AndroidConfig()
                    {
                        Priority = Priority.High,
                        Notification = new AndroidNotification()
                        {
                            Title = title,
                            Body = body,
                            Sound = "default",
                            EventTimestamp = DateTime.UtcNow,
                        }
                    },

                    Notification = new FirebaseAdmin.Messaging.Notification()
                    {
                        Title = title,
                        Body = body,
                    },
                    Data = _data ?? new Dictionary<string, string>()
                };

                // The serialized message, including the device token, is written to the log before
                // sending.
                var jsonMessage = JsonSerializer.Serialize(message, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                Log.writelog("Firebase Message:\n" + jsonMessage);

                try
                {
                    // Send the message
                    var response = await FirebaseMessaging.DefaultInstance.SendAsync(message);

                    Log.writelog("Successfully sent message:" + response);
                }
                catch (Exception ex)
                {
                    Log.writelog("ERROR :- Error sending message: " + ex.Message);
                }

            }
            catch (Exception e)
            {
                Log.writelog("ERROR :- " + e.Message);
            }

        }

        /// <summary>
        /// Sends one push message per valid token in a single batch call, each carrying the shared
        /// body and data plus the recipient's RoleId, and logs the per-token failures.
        /// </summary>
        public async Task _SendNotification(List<BulkNotification> tokens, string body, Dictionary<string, string> data)
        {
            try
            {
                if (tokens == null || !tokens.Any())
                {
                    Log.writelog("No tokens received for notification.");
                    return;
                }
                Log.writelog($"Sending notification to {tokens.Count} devices");

                // The key path here uses only the web root, with an empty string when it is null;
                // there is no default file name and no existence check.
                var configurationValue = _configuration.GetSection("ConnectionStrings:FirebaseURL").Value;
                var serviceAccountPath = Path.Combine(_IWebHostEnvironment.WebRootPath ?? string.Empty, configurationValue);

                if (FirebaseApp.DefaultInstance == null)
                {
                    FirebaseApp.Create(new AppOptions()
                    {
                        Credential = GoogleCredential.FromFile(serviceAccountPath)
                    });
                }

                // Entries with a blank MobileKey are dropped before building messages, so the
                // message list can be shorter than the token list.
                var messages = tokens
      .Where(x => !string.IsNullOrWhiteSpace(x.MobileKey))
      .Select(x =>
      {

          // Each message gets its own copy of the shared data with RoleId added; data must not
          // already hold a RoleId key, because the initializer's Add would throw and the outer
          // catch would send nothing.
          Dictionary<string, string> messageData = new Dictionary<string, string>(data ?? new Dictionary<string, string>())
                                           {
                                         { "RoleId", x.RoleId??"" }
                                           };

          return new Message()
          {
              Token = x.MobileKey,

              Notification = new FirebaseAdmin.Messaging.Notification()
              {
                  Title = x.Title ?? "Notification",
                  Body = body ?? ""
              },

              Data = messageData,

              Android = new AndroidConfig()
              {
                  Priority = Priority.High,
                  Notification = new AndroidNotification()
                  {
                      ChannelId = "high_importance_channel"
                  }
              },

              Apns = new ApnsConfig()
              {
                  Aps = new Aps()
                  {
                      Sound = "default"
                  }
              }
          };
      })
      .ToList();

                // If every token was blank, nothing is sent and only a log line is written.
                if (!messages.Any())
                {
                    Log.writelog("No valid mobile keys found.");
                    return;
                }

                var response = await FirebaseMessaging.DefaultInstance.SendEachAsync(messages);

                Log.writelog($"FCM Success: {response.SuccessCount}");
                Log.writelog($"FCM Failure: {response.FailureCount}");

                // Responses come back in message order, so the failed token is read from
                // messages[i], not tokens[i], since the filtered list no longer lines up with
                // tokens.
                for (int i = 0; i < response.Responses.Count; i++)
                {
                    if (!response.Responses[i].IsSuccess)
                    {
                        var exception = response.Responses[i].Exception;
                        var token = messages[i].Token;

                        Log.writelog($"Failed Token: {token}, Error: {exception?.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.writelog("BulkSendNotification ERROR :- " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the stored push token of the active user so later notifications have no token to
        /// target; an unknown or inactive id updates nothing.
        /// </summary>
        public void LogoutUser(string UserId)
        {
            try
            {
                var filter = Builders<UserModels>.Filter.Eq(u => u.UserId, UserId) & Builders<UserModels>.Filter.Eq(u => u.IsActive, true);
                var update = Builders<UserModels>.Update.Set(u => u.MobileKey, "");
                _usersCollection.UpdateOne(filter, update);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error EditUser : " + ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Derives the boat, cellular and satellite status strings from the newest device record
        /// and newest SOS message of the boat, treating data older than 60 minutes as stale and
        /// falling back to "Disable".
        /// </summary>
        private BoatStatusInfo GetBoatStatusInfo(string boatId)
        {
            try
            {
                // Comparisons use UTC because ParseUtc returns UTC times, so local and stored
                // times line up.
                var now = DateTime.UtcNow;

                var boatdetails = _boatModel
            .Find(boat => boat.BoatID == boatId && boat.IsActive == true)
            .FirstOrDefault();

                // Null times are never recent; e.g. a timestamp 45 minutes old is recent and one
                // 61 minutes old is not.
                bool IsRecent(DateTime? time) => time.HasValue && (now - time.Value).TotalMinutes <= 60;

                // The device query reads the boat's DeviceID; if the boat is missing or inactive
                // that read throws and the catch returns the all-"Disable" result.
                var device = _deviceData
                    .Find(u => u.BoatID == boatId && u.MAC == boatdetails.DeviceID)
                    .SortByDescending(a => a.CurrentTimeStamp)
                    .FirstOrDefault();

                // Only SOS messages with a ReceivedMessageID are considered, and the newest is
                // chosen by the database sort on GeneratedDeviceTime.
                var sos = _SosNotification
                    .Find(a => a.BoatID == boatId && a.ReceivedMessageID != null)
                    .SortByDescending(a => a.GeneratedDeviceTime)
                    .FirstOrDefault();

                string boatStatus = "Disable";
                string cellularStatus = "Disable";
                string satelliteStatus = "Disable";

                DateTime? deviceTime = ParseUtc(device?.CurrentTimeStamp);
                DateTime? sosTime = ParseUtc(sos?.GeneratedDeviceTime);

                // Without either record all three values stay "Disable".
                if ((device != null || sos != null))
                {
                    bool deviceRecent = IsRecent(deviceTime);
                    bool sosRecent = IsRecent(sosTime);

                    // When both are recent the newer source decides the boat status, ties going to
                    // SOS, e.g. SOS at 10:30 and device at 10:20 give the SOS status; cellular
                    // strength always comes from the device.
                    if (deviceRecent && sosRecent)
                    {
                        boatStatus = (sosTime >= deviceTime)
                            ? sos.BoatStatus
                            : device?.DATA?.MasterBridgeUnit?.Boat?.BoatStatus;

                        cellularStatus = device?.DATA?.MasterBridgeUnit?.Cellular?.CellularSignalStrength;
                    }
                    else if (sosRecent)
                    {
                        boatStatus = sos.BoatStatus;
                    }
                    else if (deviceRecent)
                    {
                        boatStatus = device?.DATA?.MasterBridgeUnit?.Boat?.BoatStatus;
                        cellularStatus = device?.DATA?.MasterBridgeUnit?.Cellular?.CellularSignalStrength;
                    }
                    else
                    {
                        boatStatus = "Disable";
                        cellularStatus = "Disable";
                    }
                }

                // Satellite status logic
                if (IsRecent(deviceTime))
                    satelliteStatus = device?.DATA?.MasterBridgeUnit?.Satellite?.SatelliteStatus ?? "Disable";
                else if (IsRecent(sosTime))
                    satelliteStatus = "Online";

                // Satellite status follows a separate rule set just above: a recent device reports
                // its own satellite value, or "Disable" when null; otherwise a recent SOS alone
                // marks it "Online"; else it stays "Disable".
                return new BoatStatusInfo
                {
                    BoatStatus = boatStatus,
                    CellularStatus = cellularStatus,
                    SatelliteStatus = satelliteStatus
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in GetBoatStatusInfo: " + ex.Message);
                // Any exception, including the one from a missing boat record, yields "Disable"
                // for all three values instead of propagating.
                return new BoatStatusInfo
                {
                    BoatStatus = "Disable",
                    CellularStatus = "Disable",
                    SatelliteStatus = "Disable"
                };
            }
        }

        private DateTime? ParseUtc(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // Text with a zone is converted to UTC; text without one is taken as UTC.
            if (DateTime.TryParse(value, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
            {
                return parsed;
            }

            return null;
        }




        /// <summary>
        /// Dashboard counts limited to a period: device records and SOS messages of
        /// subscription-active boats older than the period start are dropped, then each remaining
        /// boat is classified by its newest timestamp with the one-hour cutoff.
        /// </summary>
        public Dashboardcounts Dashbaorddata(string UserId, string filter)
        {
            try
            {
                var now = DateTime.Now;
                // An unknown, empty or null filter gives MinValue, which keeps every record.
                var fromDate = GetFromDate(filter);

                var activeboats = _boatModel.Find(a => a.SubscriptionStatus == "Active" && a.IsActive)
                    .Project(a => a.BoatID).ToList();

                var Inactiveboats = _boatModel.Find(a => a.SubscriptionStatus == "Inactive" && a.IsActive == true)
        .Project(a => a.BoatID)
        .ToList();

                int ActiveCount = activeboats.Count();
                int InActiveCount = Inactiveboats.Count();

                // Records whose LastCommunicationTime does not parse are dropped here along with
                // those before the period start.
                var deviceData = _deviceData.Find(a => activeboats.Contains(a.BoatID))
        .Project(a => new
        {
            a.BoatID,
            BoatStatus = a.DATA.MasterBridgeUnit.Boat.BoatStatus,
            LastCommunicationTime = a.LastCommunicationTime
        })
        .ToList()
        .Where(x => DateTime.TryParse(x.LastCommunicationTime, out var t) && t >= fromDate)
        .ToList();

                // Unlike GetBoatCount, the newest SOS per boat is chosen by parsed time, so the
                // string format of the stored time does not affect the choice.
                var SosData = _SosNotification.Find(a => activeboats.Contains(a.BoatID))
                    .Project(a => new
                    {
                        a.BoatID,
                        GeneratedDeviceTime = a.GeneratedDeviceTime,
                        BoatStatus = a.BoatStatus,
                    })
                    .ToList()
                    .Where(x => DateTime.TryParse(x.GeneratedDeviceTime, out var t) && t >= fromDate)
                    .GroupBy(x => x.BoatID)
                    .ToDictionary(
                          g => g.Key,
                          g => g.OrderByDescending(x => DateTime.TryParse(x.GeneratedDeviceTime, out var t) ? t : DateTime.MinValue)
         .FirstOrDefault());

                var deviceDict = deviceData
                    .GroupBy(x => x.BoatID)
                    .ToDictionary(
                        g => g.Key,
                        g => g.OrderByDescending(x => DateTime.TryParse(x.LastCommunicationTime, out var t) ? t : DateTime.MinValue)
                              .FirstOrDefault()
                    );

                // Only boats with at least one record in the period are visited.
                var allBoatIds = deviceDict.Keys.Union(SosData.Keys).Distinct();

                // Counts the boats with any in-period record; it is reported as TotalActiveBoat,
                // while TotalBoats is the subscription-based total.
                var totalBoats = deviceDict.Keys.Union(SosData.Keys).Distinct().Count();

                var disConnectedCount = 0;
                int voyagecount = 0;
                int MoredCount = 0;
                int activeVoyagecount = 0;
                int activeMoredCount = 0;
                foreach (var boatId in allBoatIds)
                {
                    DateTime deviceTime = DateTime.MinValue;
                    DateTime sosTime = DateTime.MinValue;
                    string boatStatus = string.Empty;

                    if (deviceDict.TryGetValue(boatId, out var device))
                    {
                        DateTime.TryParse(device.LastCommunicationTime, out deviceTime);
                        boatStatus = device.BoatStatus;
                    }

                    if (SosData.TryGetValue(boatId, out var sos))
                    {
                        DateTime.TryParse(sos.GeneratedDeviceTime, out sosTime);
                        if (string.IsNullOrWhiteSpace(boatStatus))
                            boatStatus = sos.BoatStatus;
                    }

                    // Both times were filtered on parse, so this skip only triggers for records
                    // whose times fail the second parse; it mirrors the guard in GetBoatCount.
                    if (deviceTime == DateTime.MinValue && sosTime == DateTime.MinValue)
                        continue;

                    var latestTime = deviceTime > sosTime ? deviceTime : sosTime;
                    var minutesDifference = (now - latestTime).TotalHours;

                    boatStatus = boatStatus?.Trim().ToLower();

                    // Example: newest record 25 minutes ago counts as connected; one at 1.5 hours
                    // counts as disconnected and under voyage or moored by its status, while a
                    // boat with another status only raises DisConnect.
                    if (minutesDifference <= 1)
                    {
                        if (boatStatus == "voyage") activeVoyagecount++;
                        else if (boatStatus == "moored" || boatStatus == "arm" || boatStatus == "disarm") activeMoredCount++;
                    }
                    else
                    {
                        disConnectedCount++;
                        if (boatStatus == "voyage") voyagecount++;
                        else if (boatStatus == "moored" || boatStatus == "arm" || boatStatus == "disarm") MoredCount++;
                    }
                }

                return new Dashboardcounts
                {
                    TotalBoats = ActiveCount + InActiveCount,
                    TotalActiveBoat = totalBoats,
                    Voyagae = activeVoyagecount,
                    Moored = activeMoredCount,
                    DisConnect = disConnectedCount
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Dashbaorddata: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns the start of the requested period in local time: today's midnight, the Monday of
        /// the current week, the first of the month or the first of the year.
        /// </summary>
        private DateTime GetFromDate(string filter)
        {
            var now = DateTime.Now;

            switch (filter?.Trim().ToLower())
            {
                case "today":
                    return now.Date;

                case "week":
                    // DayOfWeek numbers Sunday as 0, so the offset counts days back to Monday,
                    // e.g. Wednesday (3) gives 2 and Sunday (0) gives 6.
                    int offset = ((int)now.DayOfWeek + 6) % 7;
                    return now.Date.AddDays(-offset);

                case "month":
                    return new DateTime(now.Year, now.Month, 1);

                case "year":
                    return new DateTime(now.Year, 1, 1);

                default:
                    return DateTime.MinValue;
            }
        }


        /// <summary>
        /// Picks the newest GPS fix marked Active among four sources, the latest keep-alive, SOS,
        /// alert and event record of the boat, each contributing at most one candidate; returns
        /// null when none qualifies.
        /// </summary>
        public Models.GPSEntry GetLatestActiveGPS(string boatId)
        {
            var combinedData = new List<GPSEntry>();

            var boatdetails = _boatModel
        .Find(boat => boat.BoatID == boatId && boat.IsActive == true)
        .FirstOrDefault();

            // The boat must exist and be active, since the filter reads its DeviceID; only
            // keep-alive GPS text containing "$A" is considered.
            var KeepAliveData = _KeepAlivedata
                .Find(a => a.BoatID == boatId && a.MAC == boatdetails.DeviceID && a.GPS.Contains("$A"))
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            if (KeepAliveData != null && !string.IsNullOrEmpty(KeepAliveData.GPS) && KeepAliveData.GPS.Contains("$"))
            {
                // The GPS text is split on '$' into latitude, longitude and status, e.g.
                // "12.9$80.2$A" gives 12.9, 80.2 and Active; the text needs at least three parts
                // or the index read throws.
                var GPSData = KeepAliveData.GPS.Split('$');
                combinedData.Add(new GPSEntry
                {
                    BoatID = KeepAliveData.BoatID,
                    Latitude = GPSData[0],
                    Longitude = GPSData[1],
                    ReceivedTime = DateTime.TryParse(KeepAliveData.CurrentTimeStamp?.ToString(), out var t) ? t : DateTime.MinValue,
                    status = GPSData[2] == "A" ? "Active" : "Invalid"
                });
            }

            // SOS, alert and event candidates are each the newest record of the boat whose
            // locationstatus is exactly "Active".
            var sosSignal = _SosNotification
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.GeneratedDeviceTime)
                .FirstOrDefault();

            if (sosSignal != null)
            {
                combinedData.Add(new GPSEntry
                {
                    BoatID = sosSignal.BoatID,
                    Latitude = sosSignal.Latitude,
                    Longitude = sosSignal.Longitude,
                    ReceivedTime = DateTime.TryParse(sosSignal.GeneratedDeviceTime?.ToString(), out var d) ? d : DateTime.MinValue,
                    status = sosSignal.locationstatus
                });
            }

            var alertSignal = _Alertdata
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            if (alertSignal != null)
            {
                combinedData.Add(new GPSEntry
                {
                    BoatID = alertSignal.BoatID,
                    Latitude = alertSignal.CurrentLatitude,
                    Longitude = alertSignal.CurrentLongitude,
                    ReceivedTime = DateTime.TryParse(alertSignal.CurrentTimeStamp?.ToString(), out var t) ? t : DateTime.MinValue,
                    status = alertSignal.locationstatus
                });
            }

            var eventSignal = _Eventdata
                .Find(a => a.BoatID == boatId && a.locationstatus == "Active")
                .SortByDescending(x => x.CurrentTimeStamp)
                .FirstOrDefault();

            if (eventSignal != null)
            {
                combinedData.Add(new GPSEntry
                {
                    BoatID = eventSignal.BoatID,
                    Latitude = eventSignal.CurrentLatitude,
                    Longitude = eventSignal.CurrentLongitude,
                    ReceivedTime = DateTime.TryParse(eventSignal.CurrentTimeStamp?.ToString(), out var t) ? t : DateTime.MinValue,
                    status = eventSignal.locationstatus
                });
            }

            // Candidates are compared case-insensitively on status and newest first; an
            // unparseable time becomes MinValue, so such an entry only wins when no other Active
            // entry exists.
            return combinedData
    .Where(x => x != null && string.Equals(x.status, "Active", StringComparison.OrdinalIgnoreCase))
    .OrderByDescending(x => x.ReceivedTime)
    .FirstOrDefault();
        }
    }
}
