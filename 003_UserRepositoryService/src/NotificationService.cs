/*
 * Turns boat subscription dates and raw tracker messages into push notifications and stored
 * records in MongoDB, and serves per-user lists, counts, read marks and soft deletes for them. A
 * scheduled run passes each active boat to ShowNotification, which reminds the owner before the
 * subscription lapses and keeps one subscription record per owner and boat. Notificationdata
 * parses each device message, pushes SOS alerts to every user tied to the boat, stores the
 * message, and may start weather work. The read paths first resolve a user's boats from role,
 * groups and regions or from an assigned list, then map those boats to device serial numbers to
 * find SOS records. Per-user state on shared SOS records is kept in comma-separated user ID lists
 * on the record itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Microsoft.Extensions.Configuration;
using Models;
using MongoDBContext;
using UserRepository.Service;

namespace UserRepository.Service
{
    public class NotificationService : INotificationService
    {
        /// <summary>
        /// Looks up users by ID and sends the push messages; every push in this class goes through
        /// it.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Receives weather work: a stored weather request for message kind "3", and the daily
        /// averaged refresh from HandleKeepAliveOrSOS.
        /// </summary>
        private readonly IWeatherService _weatherService;
        /// <summary>
        /// Boats: only documents with IsActive true are read, and BoatID, DeviceSerialNo, OwnerId
        /// and Region link them to users, devices and regions.
        /// </summary>
        private readonly IMongoCollection<BoatModel> _boatModel;
        /// <summary>
        /// Subscription documents, looked up per boat by BoatID; Validity is a "dd-MM-yyyy" string.
        /// </summary>
        private readonly IMongoCollection<SubscriptionModel> _SubscriptionModel;
        /// <summary>
        /// App notification records per user. NotificationType "1" is counted as an alert and "2"
        /// as a subscription reminder, Status "1" counts as unread, and Isactive false hides a
        /// record.
        /// </summary>
        private readonly IMongoCollection<NotificationData> _notificationdata;
        /// <summary>
        /// Read directly in Notificationdata, which needs every active user at once rather than one
        /// user by ID.
        /// </summary>
        private readonly IMongoCollection<UserModels> _usersCollection;
        /// <summary>
        /// Holds every parsed device message, not only SOS. Position and weather-request messages
        /// are stored here too with an empty AlertMessage, and the read paths use that empty value
        /// to tell them apart.
        /// </summary>
        private readonly IMongoCollection<TableReceivedMessage> _SosNotification;
        private readonly IMongoCollection<AlertEventData> _Alertdata;
        private readonly IMongoCollection<EventData> _Eventdata;
        private readonly IMongoCollection<KeepAliveData> _KeepAlivedata;
        /// <summary>
        /// Groups give role "3" users their region IDs.
        /// </summary>
        private readonly IMongoCollection<Group> _groupModel;
        private readonly Log Log = new Log();

        /// <summary>
        /// Collections come ready-made from the connection object; the constructor only copies
        /// references and does no database work.
        /// </summary>
        public NotificationService(IUserService userService, MongoDbConnection mongoDbConnection, IWeatherService weatherService)
        {
            _boatModel = mongoDbConnection.boatmodel;
            _userService = userService;
            _SubscriptionModel = mongoDbConnection.Subscriptiondata;
            _notificationdata = mongoDbConnection.NotificationData;
            _usersCollection = mongoDbConnection._usersCollection;
            _SosNotification = mongoDbConnection.sosNotification;
            _groupModel = mongoDbConnection.Groups;
            _KeepAlivedata = mongoDbConnection.KeepAlivedata;
            _weatherService = weatherService;

        }

        // ✅ Run daily check for Hangfire
        public async Task CheckSubscriptionsForAllUsers()
        {
            Log.writelog("Running daily subscription check via Hangfire...");
            // Only active boats are checked, and each gets its own reminder decision.
            var boats = _boatModel.Find(a => a.IsActive == true).ToList();
            if (boats == null || !boats.Any())
            {
                Log.writelog("No users found for subscription check.");
                return;
            }

            // Boats are processed one after another and each call is awaited, so pushes and ID
            // generation never overlap within one run.
            foreach (var boat in boats)
            {
                // This catch keeps one failing boat from stopping the rest. ShowNotification
                // already catches and logs errors inside its own body, so this is a second guard.
                try
                {
                    await ShowNotification(boat);
                }
                catch (Exception ex)
                {
                    Log.writelog($"Error while processing user {boat.BoatID}: {ex.Message}");
                }
            }

            Log.writelog(" Daily subscription check completed.");
        }

        // ✅ Core logic to send reminders
        public async Task ShowNotification(BoatModel boat)
        {
            // Every failure in this method is logged and swallowed, so callers never see an
            // exception and the boat simply gets no reminder.
            try
            {
                // ✅ Get subscriptions for this boat
                var subscription = _SubscriptionModel.Find(s => s.BoatID == boat.BoatID).FirstOrDefault();
                // Only the first subscription found for the boat is used, in the server's natural
                // order.
                if (subscription == null)
                {
                    Log.writelog($"No subscription found for BoatID {boat.BoatID}");
                    return;
                }

                // Validity must be exactly day-month-year with dashes; any other form, such as a
                // slash-separated date, ends the run for this boat. The parsed date is midnight at
                // the start of the expiry day.
                if (!DateTime.TryParseExact(subscription.Validity, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiryDate))
                {
                    Log.writelog($"Invalid expiry date format for BoatID {boat.BoatID}");
                    return;
                }

                string notificationTitle = string.Empty;
                string notificationBody = string.Empty;
                bool shouldSendNotification = false;

                // ✅ Reminder logic
                var daysLeft = Math.Floor((expiryDate - DateTime.Now).TotalDays);

                // daysLeft is the whole days from now to that midnight, rounded down. If now is
                // four days and nine hours before it, 4.375 floors to 4 and the urgent message is
                // sent. On the expiry day itself, any time after midnight gives a value between -1
                // and 0, which floors to -1 and falls into the expired branch. Values 6 to 14, 16
                // to 29 and above 30 send nothing, so the 15- and 30-day reminders fire only on
                // that single day.
                if (daysLeft <= 5 && daysLeft >= 0)
                {
                    notificationTitle = "Subscription Expiring!";
                    notificationBody = $"Boat {boat.BoatName} subscription expires in {daysLeft} day(s). Please renew .";
                    shouldSendNotification = true;
                }
                else if (daysLeft == 15 || daysLeft == 30)
                {
                    notificationTitle = "Subscription Renewal Reminder";
                    notificationBody = $"Boat {boat.BoatName} subscription expires in {daysLeft.ToString()} days. Plan renewal.";
                    shouldSendNotification = true;
                }
                else if (daysLeft < 0)
                {
                    // ✅ Expired check
                    Log.writelog($"Boat {boat.BoatID} subscription expired and marked inactive.");
                    // An expired subscription is only logged; no record is written and no push
                    // goes out.
                    return;
                }

                if (!shouldSendNotification)
                {
                    // No reminders today
                    return;
                }

                // ✅ Notify the owner of this boat
                var user = _userService.GetUserById(boat.OwnerId);
                // Only the boat's owner is reminded, and the owner is found through OwnerId.
                if (user == null)
                {
                    Log.writelog($"No users mapped to BoatID {boat.BoatID}");
                    return;
                }

                // A user without a device token gets neither a push nor a stored record.
                if (!string.IsNullOrEmpty(user.MobileKey))
                {
                    // These keys travel with the push; "type" and "route" both name the
                    // subscription screen, and RoleID tells the app the receiver's role.
                    var data = new Dictionary<string, string>
                        {
                            { "type", "Subscription" },
                            {"RoleID",user.RoleId.ToString()},
                            { "BoatID", boat.BoatID },
                            { "click_action", "FLUTTER_NOTIFICATION_CLICK" },
                            { "route", "Subscription" }
                        };

                    // ✅ Send push notification
                    await _userService.SendNotification(user.MobileKey, notificationTitle, notificationBody, data);

                    // The ID is generated before the existence check. A scan of all notification
                    // IDs therefore runs even when the record is later updated rather than
                    // inserted, and the update keeps the old NotificationID.
                    NotificationData notifyobj = new NotificationData()
                    {
                        NotificationID = await GetNextNotificationIDAsync(),
                        BoatID = boat.BoatID,
                        BoatName = boat.BoatName,
                        AlertName = notificationBody,
                        Isactive = true,
                        ReceivedTime = DateTime.Now.ToString(),
                        MobileKey = user.MobileKey,
                        UserID = user.UserId,
                        Status = "1",
                        NotificationType = "2"
                    };

                    // This check looks for the owner's active subscription notification of the
                    // boat, read or not, which is then overwritten.
                    var exists = Notifications().Where(a => a.BoatID == boat.BoatID && a.UserID == user.UserId && a.NotificationType == "2")
                                    .ToList();

                    // ✅ Store notification in DB
                    if (exists == null || !exists.Any())
                    {
                        // The first reminder for this owner and boat creates the record, and later
                        // reminders reuse it. Through this path there is at most one active
                        // subscription record per owner and boat.
                        _notificationdata.InsertOne(notifyobj);
                        Log.writelog($"New notification inserted for BoatID {boat.BoatID}");
                    }
                    else
                    {
                        // It sets Status back to "1", which makes the notification unread again.
                        var filter = Builders<NotificationData>.Filter.Where(x => x.BoatID == boat.BoatID && x.UserID == user.UserId && x.NotificationType == "2" && x.Isactive == true);
                        // Text and time are replaced, so the record always shows the latest
                        // days-left count.
                        var update = Builders<NotificationData>.Update
                            .Set(x => x.AlertName, notificationBody)
                            .Set(x => x.ReceivedTime, DateTime.Now.ToString())
                            .Set(x => x.Isactive, true)
                            .Set(x => x.Status, "1");

                        // UpdateOne changes only the first matching record if several match.
                        _notificationdata.UpdateOne(filter, update);

                        Log.writelog($"Notification updated for BoatID {boat.BoatID}");
                    }

                    Log.writelog($"Notification sent to UserID {user.UserId} ({user.Username}) for BoatID {boat.BoatID}");
                }
                else
                {
                    Log.writelog($"User {user.UserId} ({user.Username}) has no MobileKey — skipping notification.");
                }
            }
            catch (Exception ex)
            {
                Log.writelog($"Error in ShowNotification for BoatID {boat.BoatID}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the active notifications of all users, with no further filter; ShowNotification
        /// narrows the result in memory. Errors are written to the console and rethrown.
        /// </summary>
        public List<NotificationData> Notifications()
        {
            try
            {
                var notification = _notificationdata.Find(a => a.Isactive == true).ToList();
                return notification;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error notifications: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds one user's notification list. notificationType "3" returns SOS device records,
        /// and any other value returns app notification records, so the element type differs and
        /// both are returned as object. An unknown user, a user with no resolvable boats, or boats
        /// without devices all give an empty list.
        /// </summary>
        public List<object> GetNotificationsbyuserId(string UserID, string notificationType)
        {
            try
            {
                var users = _userService.GetUserById(UserID);

                if (users == null)
                {
                    return new List<object>();
                }

                // The boat scope is chosen by role. Role "2" with no BoatID sees all active boats.
                // Role "2" with a BoatID falls through to the assigned-list branch, like the other
                // roles.
                List<string> boatIds = new List<string>();

                // ✅ If RoleId = 2 → Fetch all active boats
                if (users.RoleId == "2" && string.IsNullOrEmpty(users.BoatID))
                {
                    Log.writelog($"User {users.UserId} with RoleID=2 has no BoatID. Fetching all boats.");

                    boatIds = _boatModel
                        .Find(a => a.IsActive == true)
                        .Project(b => b.BoatID)
                        .ToList();
                }

                else if (users.RoleId == "3")
                {
                    // Role "3" sees boats by region. The chain is the user's group IDs, then their
                    // active groups, then the distinct non-empty region IDs, then active boats
                    // whose Region is in that set. No groups or no regions ends with an empty
                    // list.
                    if (users.GroupIds == null || !users.GroupIds.Any())
                        return new List<object>();

                    // 2️⃣ Get group
                    var groups = _groupModel
                        .Find(a => users.GroupIds.Contains(a.GroupId) && a.IsActive == true)
                        .ToList();

                    var regionIds = groups
                        .Where(g => g.RegionID != null && g.RegionID.Any())
                        .SelectMany(g => g.RegionID)
                        .Where(r => !string.IsNullOrEmpty(r))
                        .Distinct()
                        .ToList();

                    if (!regionIds.Any())
                        return new List<object>();

                    boatIds = _boatModel
                        .Find(b => b.IsActive == true && regionIds.Contains(b.Region))
                        .Project(a => a.BoatID)
                        .ToList();
                }

                // ✅ Otherwise → Use assigned boat list
                else if (!string.IsNullOrEmpty(users.BoatID))
                {
                    // BoatID holds a comma-separated list; empty entries are dropped and each
                    // entry is trimmed, so "B1, B2,," gives B1 and B2.
                    boatIds = users.BoatID
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(b => b.Trim())
                        .ToList();
                }
                else
                {
                    // ✅ Neither RoleId=2 nor BoatID assigned → skip
                    return new List<object>();
                }

                // ✅ Get Device Serial Numbers using boatIds
                var deviceSerialNos = _boatModel.Find(b => b.IsActive && boatIds.Contains(b.BoatID))
                                                .Project(b => b.DeviceSerialNo)
                                                .ToList();

                // SOS records are keyed by device serial number, not boat ID, so boats are mapped
                // to their devices first. Inactive boats drop out again here.
                if (!deviceSerialNos.Any())
                {
                    // No devices for this user → skip
                    return new List<object>();
                }

                // ✅ Fetch notifications for all devices

                if (notificationType == "3")
                {
                    // Kind "0" and "3" device messages are stored with an empty AlertMessage, so
                    // this condition leaves them out. The sort by SystemTime runs on the server,
                    // before the per-user filters run in memory.
                    var notificationall = _SosNotification.Find(a => a.IsActive == true && deviceSerialNos.Contains(a.DeviceSerialNo) && a.AlertMessage != "")
                                            .SortByDescending(a => a.SystemTime)
                                            .ToList()
                                            .Where(a =>
                                            {
                                                // ✅ Exclude if UserID matches any user in Deletedusers
                                                if (!string.IsNullOrWhiteSpace(a.Deletedusers))
                                                {
                                                    // Deletedusers lists users who removed this record
                                                    // for themselves; a match hides the record only for
                                                    // this user.
                                                    var deletedUserList = a.Deletedusers.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                                            .Select(id => id.Trim())
                                                                            .ToList();
                                                    if (deletedUserList.Contains(UserID))
                                                        return false; // Skip this record
                                                }
                                                return true; // Keep the record
                                            })
                                            .Select(a =>
                                            {
                                                // ✅ Replace status only if current UserID is in UserId
                                                if (!string.IsNullOrWhiteSpace(a.UserId))
                                                {
                                                    // UserId on an SOS record lists who has read it. For
                                                    // a reader, Status is set to "2" on the in-memory
                                                    // copy only, nothing is saved, and the next filter
                                                    // drops the record. The result holds only records
                                                    // this user has not read; for example, UserId "7, 9"
                                                    // with UserID "9" is hidden.
                                                    var userIds = a.UserId
                                                                   .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                                   .Select(id => id.Trim())
                                                                   .ToList();
                                                    if (userIds.Contains(UserID))
                                                    {
                                                        a.Status = "2";
                                                    }
                                                }
                                                return a;
                                            })
                                            // ✅ Exclude status "2" after modification
                                            .Where(a => a.Status != "2")
                                            .Cast<object>()
                                            .ToList();
                    return notificationall;
                }
                else if (users.RoleId == "2")
                {
                    // For role "2", outside the SOS list, only this user's subscription reminders
                    // (type "2") for the scoped boats are returned, newest ReceivedTime first.
                    var notificationall = _notificationdata.Find(a => a.Isactive == true && boatIds.Contains(a.BoatID)
                                                    && (a.NotificationType == "2" && a.UserID == users.UserId))
                       .SortByDescending(a => a.ReceivedTime)
                       .ToList()
                       .Cast<object>()
                       .ToList();
                    return notificationall;
                }
                else
                {
                    // Other roles get all of their own notification types except "3", newest
                    // ReceivedTime first.
                    var notificationall = _notificationdata.Find(a => a.Isactive == true && boatIds.Contains(a.BoatID)
                                                    && a.NotificationType != "3" && a.UserID == users.UserId)
                        .SortByDescending(a => a.ReceivedTime)
                        .ToList()
                        .Cast<object>()
                        .ToList();
                    return notificationall;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error notifications: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// There is no role "3" branch here, and no filter by UserID. The method returns every
        /// active unread (Status "1") app notification for the scoped boats, whoever it belongs to.
        /// A user with neither role "2" nor a BoatID keeps an empty boat list and so gets an empty
        /// result.
        /// </summary>
        public List<NotificationData> GetNotificationsCount(string UserID)
        {
            try
            {
                var users = _userService.GetUserById(UserID);

                if (users == null)
                {
                    Log.writelog($"GetNotificationsCount - User not found. UserID: {UserID}");
                    return new List<NotificationData>();
                }

                List<string> boatIds = new List<string>();


                // ✅ If RoleId = 2 → Fetch all active boats
                if (users.RoleId == "2" && string.IsNullOrEmpty(users.BoatID))
                {
                    Log.writelog($"User {users.UserId} with RoleID=2 has no BoatID. Fetching all boats.");

                    boatIds = _boatModel
                        .Find(a => a.IsActive == true)
                        .Project(b => b.BoatID)
                        .ToList();
                }
                // ✅ Otherwise → Use assigned boat list
                else if (!string.IsNullOrEmpty(users.BoatID))
                {
                    boatIds = users.BoatID
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(b => b.Trim())
                        .ToList();
                }

                var notification = _notificationdata.Find(a => a.Isactive == true && boatIds.Contains(a.BoatID) && a.Status == "1").ToList();
                return notification;
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace, then rethrows to the caller.
                Log.writelog($"GetNotificationsCount - Exception occurred. UserID: {UserID}, Error: {ex.Message}, StackTrace: {ex.StackTrace}");
                Console.WriteLine("Error notifications: " + ex.Message);
                throw;
            }
        }

        // Method to calculate the next Receiver ID based on the highest existing ID
        public async Task<string> GetNextReceiverIDAsync()
        {
            // Fetch all existing ReceiverIDs and get the highest ID
            var ids = await _SosNotification.Find(FilterDefinition<TableReceivedMessage>.Empty)
                .Project(g => g.ReceiverID)
                .ToListAsync();

            // Convert string IDs to integers safely and get the maximum ID
            var numericIds = ids.Where(id => int.TryParse(id, out _))
                                .Select(int.Parse);

            // Both ID generators scan every document of their collection, active or not, and
            // ignore values that are not whole numbers. They return one more than the largest. IDs
            // "3", "7" and "x" give "8"; an empty collection gives "1". The maximum is numeric,
            // not text order, so "10" beats "9".
            int nextId = (numericIds.Any() ? numericIds.Max() : 0) + 1;

            return nextId.ToString();
        }

        public async Task<string> GetNextNotificationIDAsync()
        {
            // Fetch all existing NotificationIDs and get the highest ID
            var ids = await _notificationdata.Find(FilterDefinition<NotificationData>.Empty)
                .Project(g => g.NotificationID)
                .ToListAsync();

            // Convert string IDs to integers safely and get the maximum ID
            var numericIds = ids.Where(id => int.TryParse(id, out _))
                                .Select(int.Parse);

            // Same scheme as the ReceiverID generator, applied to NotificationID in the app
            // notification collection.
            int nextId = (numericIds.Any() ? numericIds.Max() : 0) + 1;

            return nextId.ToString();
        }

        /// <summary>
        /// Soft-deletes all of a user's active app notifications by setting Isactive to false;
        /// nothing is removed. The first query only decides the false return and the log line when
        /// there is nothing to change.
        /// </summary>
        public bool DeleteNotification(string UserID)
        {
            try
            {
                var user = _notificationdata.Find(user => user.UserID == UserID && user.Isactive == true).ToList();
                if (user == null || user.Count == 0)
                {
                    Log.writelog("No active notifications found for userKey: " + UserID);
                    return false;
                }
                var filter = Builders<NotificationData>.Filter.Where(user => user.UserID == UserID && user.Isactive == true);

                var update = Builders<NotificationData>.Update.Set(u => u.Isactive, false);

                var result = _notificationdata.UpdateMany(filter, update);
                Log.writelog($"Deleted {result.ModifiedCount} notifications for userKey: {UserID}");
                // Returns true when at least one record changed.
                return result.ModifiedCount > 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteNotification : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gives a user's unread app notifications the passed status, in one of two disjoint sets:
        /// type "3" records alone, or every other type together. If the user has no unread record
        /// at all, nothing is updated and an empty list is returned.
        /// </summary>
        public List<NotificationData> EditNotification(string UserID, string status, string notificationtype)
        {
            try
            {
                // Only records with Status "1" are candidates, so records already moved to another
                // status keep it.
                var notifications = _notificationdata.Find(a => a.UserID == UserID && a.Isactive == true && a.Status == "1").ToList();
                if (notifications == null || notifications.Count == 0)
                {
                    return new List<NotificationData>();
                }
                if (notificationtype == "3")
                {
                    var filterall = Builders<NotificationData>.Filter.Where(a => a.UserID == UserID && a.Isactive == true && a.Status == "1" && a.NotificationType == "3");
                    var updateall = Builders<NotificationData>.Update.Set(a => a.Status, status);
                    _notificationdata.UpdateMany(filterall, updateall);
                }
                else
                {
                    // Update all alerts (NotificationType != "3")
                    var filterOthers = Builders<NotificationData>.Filter.Where(a => a.UserID == UserID && a.Isactive == true && a.Status == "1" && a.NotificationType != "3");
                    var updateOthers = Builders<NotificationData>.Update.Set(a => a.Status, status);
                    _notificationdata.UpdateMany(filterOthers, updateOthers);
                }
                // Returns records that now hold the passed status and have exactly the passed
                // type, newest first. With type "1" and status "2", unread records of types "1"
                // and "2" both change, but only type "1" records come back, including ones that
                // already had status "2".
                var result = _notificationdata.Find(a => a.UserID == UserID && a.Isactive == true && a.Status == status && a.NotificationType == notificationtype).SortByDescending(a => a.ReceivedTime).ToList();

                if (result == null || result.Count == 0)
                {
                    return new List<NotificationData>();
                }

                return result;

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating notifications: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Marks an SOS record as read by this user by adding them to its comma-separated UserId
        /// list. The record's own Status is left unchanged, because readers are tracked per user.
        /// </summary>
        public List<TableReceivedMessage> UpdateNotificationStatusbyID(string UserID, string ReceiverID, string DeviceSerailNo)
        {
            try
            {
                var notifications = _SosNotification.Find(a => a.ReceiverID == ReceiverID && a.IsActive == true && a.DeviceSerialNo == DeviceSerailNo).ToList();

                if (notifications == null || notifications.Count == 0)
                {
                    return new List<TableReceivedMessage>();
                }

                foreach (var a in notifications)
                {
                    var userIds = new List<string>();

                    if (!string.IsNullOrWhiteSpace(a.UserId))
                    {
                        // Blank entries are dropped before the check, so the rewritten list never
                        // carries empty slots.
                        userIds = a.UserId.Split(',', StringSplitOptions.None)
                                         .Select(id => id.Trim())
                                         .Where(id => !string.IsNullOrEmpty(id))
                                         .ToList();
                    }

                    // A user already in the list causes no write, so repeated calls change
                    // nothing.
                    if (!userIds.Contains(UserID))
                    {
                        userIds.Add(UserID);

                        // Update UserId in database
                        var updatedUserId = string.Join(",", userIds);
                        // The filter matches on ReceiverID and device, not on the loop item, and
                        // UpdateOne writes only the first match.
                        var filter = Builders<TableReceivedMessage>.Filter.Where(a => a.IsActive == true && a.ReceiverID == ReceiverID && a.DeviceSerialNo == DeviceSerailNo);
                        var updateall = Builders<TableReceivedMessage>.Update.Set(n => n.UserId, updatedUserId);
                        _SosNotification.UpdateOne(filter, updateall);
                    }
                }

                // Fetch latest notifications after update
                var updatednotification = _SosNotification.Find(a => a.IsActive == true && a.ReceiverID == ReceiverID).SortByDescending(a => a.ReceivedTime).ToList();

                // The result is filtered by ReceiverID alone, so records from other devices with
                // the same ReceiverID also come back, newest first.
                return updatednotification;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error updating notifications: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Handles one raw device message; each early exit logs and stores nothing. Any exception,
        /// such as bad hex in an SOS code or a malformed weather date, is logged and swallowed, and
        /// nothing is stored then either.
        /// </summary>
        public async Task Notificationdata(TableReceivedMessage receivedMessageData)
        {
            try
            {
                string Title = string.Empty;
                string Body = string.Empty;
                string _Latitude = string.Empty;
                string _Longitude = string.Empty;
                string Locationstatus = string.Empty;
                string hexvalue = string.Empty;
                string SOSValue = string.Empty;
                string GeneratedUtcTime = string.Empty;
                string BoatStatus = string.Empty;
                string WeatherRequest = string.Empty;
                int intvalue = 0;
                var timeZone = "";

                // MessageType carries the whole payload text, not a type code.
                if (string.IsNullOrEmpty(receivedMessageData.MessageType))
                {
                    Log.writelog("Messagetype is empty");
                    return;
                }

                // Fetch boat matching DeviceSerialNo
                var boatdata = _boatModel.Find(s => s.DeviceSerialNo == receivedMessageData.DeviceSerialNo && s.IsActive == true).FirstOrDefault();

                // The sending device must belong to an active boat. That boat supplies the names,
                // owner and IDs used in every later step.
                if (boatdata == null)
                {
                    Log.writelog("No boat found for DeviceSerialNo: " + receivedMessageData.DeviceSerialNo);
                    return;
                }

                // Extract the actual message string
                var rawMessage = receivedMessageData.MessageType.Trim();

                // 🔧 Remove leading/trailing curly braces
                rawMessage = rawMessage.Trim('{', '}');

                // Proceed with parsing
                var landdata = rawMessage;
                // After the surrounding braces are trimmed, the payload is comma-separated:
                // latitude, longitude, fix flag ("A" means Active), timestamp with zone token,
                // boat state, message kind, then optional extra fields. The fix, state and kind
                // fields are compared untrimmed, so a value like " 1" matches no branch.
                var datas = landdata.Split(',');
                // Six fields are the minimum for every kind; kinds "1" and "2" need a seventh
                // field, and kind "3" an eighth.
                if (datas.Length < 6)
                {
                    Log.writelog("Invalid  data length. Raw: " + landdata);
                    return;
                }
                // Kind "0" carries only position and state. It leaves AlertMessage empty and later
                // triggers the daily weather check.
                if (datas[5] == "0")
                {
                    _Latitude = datas[0].Trim();
                    _Longitude = datas[1].Trim();
                    Locationstatus = datas[2] == "A" ? "Active" : "Invalid";
                    // The timestamp field splits on spaces into date, time and zone token. With
                    // three or more parts the zone is kept apart; otherwise the whole field is
                    // used as the time and no zone is stored.
                    var rawdate = datas[3].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (rawdate.Length >= 3)
                    {
                        GeneratedUtcTime = rawdate[0] + " " + rawdate[1]; // "17-09-2025 06:42:49"
                        timeZone = rawdate[2]; // "00.00"
                    }
                    else
                    {
                        GeneratedUtcTime = datas[3].Trim();
                    }
                    GeneratedUtcTime = GeneratedUtcTime;
                    // Boat state "0" is Disarm and "1" is Arm; any other value, even an empty one,
                    // becomes Voyage.
                    if (datas[4] == "0") { BoatStatus = "Disarm"; }
                    else if (datas[4] == "1") { BoatStatus = "Arm"; }
                    else { BoatStatus = "Voyage"; }
                }
                else if (datas[5] == "1")
                {
                    // Kind "1" is a coded SOS whose field 6 is a hex number. "0C" gives 12, which
                    // is formatted as "12" and looked up in GetSosAlerts; the same two-digit value
                    // is stored as Code.
                    if (datas.Length < 7)
                    {
                        Log.writelog("Invalid data length. Raw: " + landdata);
                        return;
                    }

                    _Latitude = datas[0].Trim();
                    _Longitude = datas[1].Trim();
                    Locationstatus = datas[2] == "A" ? "Active" : "Invalid";
                    hexvalue = datas[6].Trim();
                    intvalue = Convert.ToInt32(hexvalue, 16);
                    var rawdate = datas[3].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (rawdate.Length >= 3)
                    {
                        GeneratedUtcTime = rawdate[0] + " " + rawdate[1]; // "17-09-2025 06:42:49"
                        timeZone = rawdate[2]; // "00.00"
                    }
                    else
                    {
                        GeneratedUtcTime = datas[3].Trim();
                    }
                    GeneratedUtcTime = GeneratedUtcTime;
                    if (datas[4] == "0") { BoatStatus = "Disarm"; }
                    else if (datas[4] == "1") { BoatStatus = "Arm"; }
                    else { BoatStatus = "Voyage"; }

                    SOSValue = GetSosAlerts(intvalue.ToString("D2"));
                }
                else if (datas[5] == "2")
                {
                    // Kind "2" is a free-text alert: field 6 is used as the message as it stands,
                    // and Code stays "00".
                    if (datas.Length < 7)
                    {
                        Log.writelog("Invalid data length. Raw: " + landdata);
                        return;
                    }
                    _Latitude = datas[0].Trim();
                    _Longitude = datas[1].Trim();
                    Locationstatus = datas[2] == "A" ? "Active" : "Invalid";
                    var rawdate = datas[3].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (rawdate.Length >= 3)
                    {
                        GeneratedUtcTime = rawdate[0] + " " + rawdate[1]; // "17-09-2025 06:42:49"
                        timeZone = rawdate[2]; // "00.00"
                    }
                    else
                    {
                        GeneratedUtcTime = datas[3].Trim();
                    }
                    GeneratedUtcTime = GeneratedUtcTime;
                    if (datas[4] == "0") { BoatStatus = "Disarm"; }
                    else if (datas[4] == "1") { BoatStatus = "Arm"; }
                    else { BoatStatus = "Voyage"; }
                    SOSValue = datas[6].Trim();
                }
                else if (datas[5] == "3")
                {
                    // Kind "3" is a weather request. Field 7 is a yyyyMMdd date rewritten as
                    // dd-MM-yyyy, and a malformed date throws, which drops the message. No alert
                    // text is set.
                    if (datas.Length < 8)
                    {
                        Log.writelog("Invalid data length. Raw: " + landdata);
                        return;
                    }
                    _Latitude = datas[0].Trim();
                    _Longitude = datas[1].Trim();
                    Locationstatus = datas[2] == "A" ? "Active" : "Invalid";
                    var rawdate = datas[3].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (rawdate.Length >= 3)
                    {
                        GeneratedUtcTime = rawdate[0] + " " + rawdate[1]; // "17-09-2025 06:42:49"
                        timeZone = rawdate[2]; // "00.00"
                    }
                    else
                    {
                        GeneratedUtcTime = datas[3].Trim();
                    }
                    GeneratedUtcTime = GeneratedUtcTime;
                    if (datas[4] == "0") { BoatStatus = "Disarm"; }
                    else if (datas[4] == "1") { BoatStatus = "Arm"; }
                    else { BoatStatus = "Voyage"; }

                    WeatherRequest = DateTime.ParseExact(datas[7].Trim(), "yyyyMMdd", CultureInfo.InvariantCulture).ToString("dd-MM-yyyy");
                }

                // A kind outside "0" to "3" parses nothing but still reaches this point, so it is
                // stored with empty position and state. The owner is read for the stored name and
                // contact, and placeholders stand in when no active owner is found.
                var owner = _usersCollection.Find(a => a.UserId == boatdata.OwnerId && a.IsActive == true).FirstOrDefault();



                // Recipients are picked in memory from all active users: every role "2" user, the
                // boat's owner, and any user who both lists the boat in BoatID and has a
                // configuration for it whose '#'-separated codes include "3". A configuration
                // "1#3" qualifies; "13" does not.
                var users = _usersCollection.Find(u => u.IsActive == true).ToList()
                    .Where(u =>
                        // ✅ Role 2 → always included
                        u.RoleId == "2" ||

                        // ✅ Otherwise → check boat and alert type
                        (
                            !string.IsNullOrWhiteSpace(u.BoatID) &&
                            u.BoatID.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .Select(b => b.Trim())
                                    .Contains(boatdata.BoatID) &&
                            u.BoatConfigurations != null && u.BoatConfigurations.Any(b =>
                                b.BoatID == boatdata.BoatID &&
                                !string.IsNullOrWhiteSpace(b.Configuration) &&
                                b.Configuration.Split('#').Contains("3")
                            )
                        ) || u.UserId == boatdata.OwnerId
                    )
                    .ToList();

                Log.writelog($"Found {users.Count} users mapped to BoatID {boatdata.BoatID}");

                if (users == null)
                {
                    Log.writelog($"No users mapped to BoatID {boatdata.BoatID}");
                    return;
                }


                // Only kinds "1" and "2" push; position, weather and other messages are stored
                // without a push.
                if (datas[5] == "1" || datas[5] == "2")
                {
                    foreach (var user in users)
                    {
                        // ✅ Skip if no MobileKey is found
                        if (!string.IsNullOrEmpty(user.MobileKey))
                        {
                            var data = new Dictionary<string, string>
                            {
                                { "type", "SOS" },
                                {"RoleID",user.RoleId.ToString()},
                                { "BoatID", boatdata.BoatID },
                                { "route", "SOS" },
                                { "click_action", "FLUTTER_NOTIFICATION_CLICK" }
                            };
                            Title = "SOS Alerts";
                            // The body names the alert, the boat and the raw coordinates, with a
                            // line break before the position.
                            Body = SOSValue + " from " + boatdata.BoatName + " \n at  " + _Latitude + "," + _Longitude + "";

                            Log.writelog("Title:" + Title);
                            Log.writelog("Body:" + Body);
                            // Pushes go out one user at a time and each is awaited, so a failing
                            // send ends the loop through the outer catch and the message is not
                            // stored.
                            await _userService.SendNotification(user.MobileKey, Title, Body, data);

                            Log.writelog($"Notification sent to UserID {user.UserId} ({user.Username}) for BoatID {boatdata.BoatID}");
                        }
                        else
                        {
                            Log.writelog($"User {user.UserId} ({user.Username}) has no MobileKey — skipping notification.");
                        }

                    }

                }

                var ownername = owner?.Username ?? "Unknown Owner";
                var ownercontact = owner?.Contact ?? "N/A";

                // Each accepted message becomes a new record with a fresh ReceiverID and Status
                // "1"; SystemTime is server local time, which the SOS list sorts on.
                // GeneratedDeviceTime is rewritten as yyyy-MM-dd HH:mm:ss when the device time
                // parses as dd-MM-yyyy HH:mm:ss, and is otherwise kept raw. TimeZone goes through
                // GetTimeZone only when a zone token was present.
                var tableMessage = new TableReceivedMessage
                {
                    Ownername = ownername,
                    OwnerContact = ownercontact,
                    ReceiverID = await GetNextReceiverIDAsync(),
                    BoatID = boatdata.BoatID,
                    Boatname = boatdata.BoatName,
                    AlertMessage = SOSValue,
                    IsActive = true,
                    ReceivedTime = receivedMessageData.ReceivedTime,
                    Status = "1",
                    Latitude = _Latitude.ToString(),
                    Longitude = _Longitude.ToString(),
                    DeviceSerialNo = receivedMessageData.DeviceSerialNo,
                    MessageType = receivedMessageData.MessageType,
                    ReceivedMessageID = receivedMessageData.ReceivedMessageID,
                    Code = intvalue.ToString("D2"),
                    SystemTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    locationstatus = Locationstatus,
                    BoatStatus = BoatStatus,
                    GeneratedDeviceTime = DateTime.TryParseExact(GeneratedUtcTime, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var deviceTime) ? deviceTime.ToString("yyyy-MM-dd HH:mm:ss") : GeneratedUtcTime,
                    TimeZone = timeZone == "" ? "" : GetTimeZone(timeZone),
                    WeatherRequestedDate = WeatherRequest
                };


                // The record is stored before the follow-up steps, so HandleKeepAliveOrSOS already
                // counts it.
                _SosNotification.InsertOne(tableMessage);
                Log.writelog($"New notification inserted for BoatID {boatdata.BoatID}");
                if (datas[5] == "3")
                {
                    // The weather service receives only the boat ID; the request date is already
                    // on the stored record.
                    _weatherService.InsertWeathermessage(boatdata.BoatID);
                }

                if (datas[5] == "0")
                {
                    // ✅ Check KeepAlive count for today
                    await HandleKeepAliveOrSOS(boatdata.BoatID);
                }
            }
            catch (Exception ex)
            {
                Log.writelog("Error in ShowNotification for DeviceSerialNo " + receivedMessageData.DeviceSerialNo + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Counts one user's unread items by kind, using the same boat scope as
        /// GetNotificationsbyuserId. An unknown user, or one without devices, gets a new, empty
        /// NotificationCounts.
        /// </summary>
        public NotificationCounts GetAllNotificationsCount(string UserID)
        {
            try
            {
                var users = _userService.GetUserById(UserID);

                if (users == null)
                {
                    return new NotificationCounts();
                }

                List<string> boatIds = new List<string>();

                List<string> groupboatIds = new List<string>();

                if (users.RoleId == "2" && string.IsNullOrEmpty(users.BoatID))
                {
                    Log.writelog($"User {users.UserId} with RoleID=2 has no BoatID. Fetching all boats.");

                    var all = _boatModel
                        .Find(a => a.IsActive == true)
                        .Project(b => b.BoatID)
                        .ToList();

                    boatIds = all;
                }
                else if (users.RoleId == "3")
                {
                    if (users.GroupIds == null || !users.GroupIds.Any())
                        return new NotificationCounts();

                    // 2️⃣ Get group
                    var groups = _groupModel
                        .Find(a => users.GroupIds.Contains(a.GroupId) && a.IsActive == true)
                        .ToList();

                    var regionIds = groups
                        .Where(g => g.RegionID != null && g.RegionID.Any())
                        .SelectMany(g => g.RegionID)
                        .Where(r => !string.IsNullOrEmpty(r))
                        .Distinct()
                        .ToList();

                    if (!regionIds.Any())
                        return new NotificationCounts();

                    boatIds = _boatModel
                        .Find(b => b.IsActive == true && regionIds.Contains(b.Region))
                        .Project(a => a.BoatID)
                        .ToList();
                }
                else if (!string.IsNullOrEmpty(users.BoatID))
                {
                    boatIds = users.BoatID
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(b => b.Trim())
                        .ToList();
                }


                // ✅ Get Device Serial Numbers using boatIds
                var deviceSerialNos = _boatModel.Find(b => b.IsActive && boatIds.Contains(b.BoatID))
                                                .Project(b => b.DeviceSerialNo)
                                                .ToList();


                if (!deviceSerialNos.Any())
                {
                    // No devices for this user → skip
                    return new NotificationCounts();
                }

                // The SOS count covers active alert records for the user's devices that this user
                // has not read. Only the UserId read list is checked here, and Deletedusers is not
                // consulted. A record with an empty UserId counts; "4,9" with user "9" does not.
                var SOSCount = _SosNotification.Find(a => a.IsActive == true && deviceSerialNos.Contains(a.DeviceSerialNo) && a.AlertMessage != "").ToList().Where(a =>
                                            {
                                                if (string.IsNullOrWhiteSpace(a.UserId))
                                                    return true; // ✅ keep/include the record

                                                var alertUsersList = a.UserId
                                                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                    .Select(id => id.Trim())
                                                    .Where(id => !string.IsNullOrEmpty(id))
                                                    .ToList();

                                                // ✅ Exclude only if this notification was already read by current user
                                                return !alertUsersList.Contains(UserID);
                                            });

                // Only this user's own unread app notifications are counted. Types "1" and "2" are
                // counted separately, and any other type is ignored.
                var notification = _notificationdata.Find(a => a.Isactive == true && boatIds.Contains(a.BoatID) && a.Status == "1" && a.UserID == users.UserId).ToList();
                var alertCount = notification.Count(a => a.NotificationType == "1");
                var subscriptionCount = notification.Count(a => a.NotificationType == "2");
                var sosCount = SOSCount.Count();

                return new NotificationCounts
                {
                    AlertCount = alertCount,
                    SubscriptionCount = subscriptionCount,
                    SosCount = sosCount
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error notifications: " + ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Hides an SOS record for one user by adding them to its Deletedusers list; the record
        /// stays visible to others. A null ReceiverID, or no match, returns an empty
        /// TableReceivedMessage rather than null.
        /// </summary>
        public TableReceivedMessage DeleteSOSNotification(string RecieverID, string DeviceSerialNo, string UserID)
        {
            try
            {
                if (RecieverID == null)
                {
                    Log.writelog("No active notifications found for userKey: " + RecieverID);
                    return new TableReceivedMessage();
                }
                var notifications = _SosNotification.Find(a => a.ReceiverID == RecieverID && a.IsActive == true && a.DeviceSerialNo == DeviceSerialNo).ToList();

                if (notifications == null || notifications.Count == 0)
                {
                    return new TableReceivedMessage();
                }

                foreach (var a in notifications)
                {
                    var deletedUsers = new List<string>();

                    if (!string.IsNullOrWhiteSpace(a.Deletedusers))
                    {
                        deletedUsers = a.Deletedusers.Split(',', StringSplitOptions.None)
                                                     .Select(id => id.Trim())
                                                     .Where(id => !string.IsNullOrEmpty(id))
                                                     .ToList();
                    }

                    // A user already in the list causes no write. As in
                    // UpdateNotificationStatusbyID, the write hits the first record matching
                    // ReceiverID and device.
                    if (!deletedUsers.Contains(UserID))
                    {
                        deletedUsers.Add(UserID);

                        // Update Deletedusers in database
                        var updatedDeletedusers = string.Join(",", deletedUsers);
                        var filter = Builders<TableReceivedMessage>.Filter.Where(a => a.IsActive == true && a.ReceiverID == RecieverID && a.DeviceSerialNo == DeviceSerialNo);
                        var updateall = Builders<TableReceivedMessage>.Update.Set(n => n.Deletedusers, updatedDeletedusers);
                        _SosNotification.UpdateOne(filter, updateall);
                    }
                }

                // Returns the newest matching active record after the change, or null if none
                // remains.
                var updatednotification = _SosNotification.Find(a => a.ReceiverID == RecieverID && a.DeviceSerialNo == DeviceSerialNo && a.IsActive == true).SortByDescending(a => a.ReceivedTime).FirstOrDefault();

                return updatednotification;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteNotification : " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Maps a two-digit code to alert text; the key needs its leading zero, so "7" finds
        /// nothing while "07" does, and unknown codes give "Unknown alert code.". Codes "20" to
        /// "25" are status reports rather than distress calls, but they are still pushed under the
        /// "SOS Alerts" title.
        /// </summary>
        private string GetSosAlerts(string value)
        {
            var sosAlerts = new Dictionary<string, string>
            {
                // ⚓ Fishing/Boat SOS
                { "00", "Crew member overboard,need rescue now!" },//crew overboard
                { "01", "Caught in storm,losing control of fishing vessel!" },//storm damage
                { "02", "Vessel capsized, crew in sea water!" },//capsized
                { "03", "Heavy waves hitting vessel,risk of sinking!" },//heavy waves hitting
                { "04", "Rudder stuck, unable to steer!" },//Rudder stuck
                { "05", "Vessel sinking, all crew abandoning vessel!" },//Vessel sinking,abandon vessel
                { "06", "Fire in engine area, flames spreading!" },//Fire in engine,spreading
                { "07", "Crew injured,medical emergency aboard." },//Crew injured/medical
                { "08", "SOS / Distress." },//sos/distress
                { "09", "Water entering vessel/flooding,need assistance. " },//Water entering vessel/flooding
                { "10", "Lost all lights and power, need support." },//Vessel lost all lights/power
                { "11", "Lost communication with shore, need help." },//Radio/communication lost
                { "12", "Engine failure in rough sea, require towing." },//Engine failure far from coast
                { "13", "Fuel leak detected, risk of fire." },//Fuel leak detected
                { "14", "Anchor stuck, cannot free the boat ." },//Anchor stuck
                { "15", "Vessel grounded near reef, need help." },//Vessel grounded near shore/reef
                { "16", "Pumps not working,water level rising." },//Bilge pump failure
                { "17", "Unknown vessel approaching, possible threat." },//Piracy/unknown approach
                { "18", "Severe weather alert:storm/cyclone/tsunami." },//Bad weather alert
                { "19", "Critical fuel shortage." },//Critical fuel shortage
                { "20", "Ok, Message received." },//Ok, message received
                { "21", "Fish catching is good" },// fish catching is good
                { "22", "Fish catching is moderate." },//fish catching is moderate
                { "23", "Fish catching is bad" },// fish catching is bad
                { "24", "Fishing stopped." },//fishing stopped
                { "25", "Call me" },//Give Call

            };

            return sosAlerts.TryGetValue(value, out var alert)
                ? alert
                : "Unknown alert code.";
        }

        /// <summary>
        /// Parses a time in one of five fixed formats, marks it as UTC and converts it to India
        /// Standard Time, returning yyyy-MM-dd HH:mm:ss. Blank input gives null, and any other
        /// unparseable text throws FormatException.
        /// </summary>
        private static string ConvertUtcToIst(string utcDateTimeStr)
        {
            if (string.IsNullOrWhiteSpace(utcDateTimeStr))
                return null;

            string[] utcFormats = { "yyyy-MM-dd HH-mm-ss", "yyyy-MM-dd HH:mm:ss", "dd-MM-yyyy HH:mm:ss", "M/d/yyyy h:mm:ss tt", "MM/dd/yyyy hh:mm:ss tt" };

            if (!DateTime.TryParseExact(utcDateTimeStr, utcFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime utcDateTime))
                throw new FormatException("Invalid UTC datetime received: " + utcDateTimeStr);

            // Marks the parsed value as UTC without shifting its clock value.
            utcDateTime = DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);

            TimeZoneInfo indiaZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");

            DateTime istDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, indiaZone);

            // ✅ Return as string (24-hour format)
            return istDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Reads the zone token as one hex byte, treats it as signed and multiplies by 15, so the
        /// token counts quarter hours; the result is formatted as ±HH:mm. "16" is 22, giving 330
        /// minutes and "+05:30". "F6" is 246, which as a signed byte is -10, giving -150 and
        /// "-02:30". A token that is not hex, or does not fit a byte, makes Convert.ToByte throw.
        /// </summary>
        public static string GetTimeZone(string hex)
        {
            // Hex to signed byte
            int halfHourOffset = (sbyte)Convert.ToByte(hex, 16) * 15;

            // Determine sign
            string sign = halfHourOffset >= 0 ? "+" : "-";

            // Get absolute value
            int absOffset = Math.Abs(halfHourOffset);

            // Calculate hours and minutes
            int hours = absOffset / 60;
            // Because the offset is a multiple of 15, minutes are always 0, 15, 30 or 45.
            int minutes = absOffset % 60;

            // Format as HH:mm
            return $"{sign}{hours:00}:{minutes:00}";
        }

        /// <summary>
        /// Runs after a kind "0" message. It refreshes averaged weather for the boat only on the
        /// boat's first counted report of the UTC day, and only when stored weather is missing or
        /// not from today. Errors are logged, not rethrown.
        /// </summary>
        public async Task HandleKeepAliveOrSOS(string boatId)
        {
            try
            {
                // 1️⃣ Get Boat Details
                var boatdetails = await _boatModel
                    .Find(b => b.BoatID == boatId && b.IsActive)
                    .FirstOrDefaultAsync();

                // An inactive or unknown boat ends the check without logging.
                if (boatdetails == null)
                    return;

                // Day bounds use the UTC date; stored times are parsed without a zone and compared
                // as they stand.
                DateTime today = DateTime.UtcNow.Date;
                DateTime tomorrow = today.AddDays(1);

                // 2️⃣ Get KeepAlive count
                var keepAliveCount = await _KeepAlivedata.Find(x =>
                        x.BoatID == boatId &&
                        x.MAC == boatdetails.DeviceID &&
                        x.GPS.Contains("$A"))
                    .ToListAsync();

                // Timestamps are stored as strings, so the day filter runs in memory after the
                // server has matched the boat, the device MAC and GPS text containing "$A".
                // Records with unparseable times are skipped.
                keepAliveCount = keepAliveCount
                    .Where(x =>
                        DateTime.TryParse(x.CurrentTimeStamp, out var ts) &&
                        ts >= today && ts < tomorrow)
                    .ToList();

                // 3️⃣ Get SOS count
                var sosCount = await _SosNotification
                    .Find(x => x.BoatID == boatId && string.IsNullOrEmpty(x.AlertMessage))
                    .ToListAsync();

                // Records with an empty AlertMessage are stored kind "0" and "3" messages,
                // including the one Notificationdata has just inserted. The method goes on only
                // when today's keep-alive records and these records add up to exactly one. A
                // second report, or a report whose device time falls on another day, stops it.
                sosCount = sosCount
                    .Where(x =>
                        DateTime.TryParse(x.GeneratedDeviceTime, out var ts) &&
                        ts >= today && ts < tomorrow)
                    .ToList();

                // 4️⃣ Check if it's the first announce for today
                if (keepAliveCount.Count + sosCount.Count != 1)
                    return;

                // 5️⃣ Check stored weather data for this boat
                var existingWeather = await _weatherService.GetWeatherDatabyBoatID(boatId);

                // Weather is refreshed when none is stored, when UpdatedOn does not parse, or when
                // its date differs from today's UTC date.
                bool needsUpdate = false;

                if (existingWeather == null)
                {
                    // No weather data found → Needs Update
                    needsUpdate = true;
                }
                else if (!DateTime.TryParse(existingWeather.UpdatedOn, out var updatedOn))
                {
                    // Invalid date format → Needs Update
                    needsUpdate = true;
                }
                else if (updatedOn.Date != DateTime.UtcNow.Date)
                {
                    // Weather data was updated on another day → Needs Update
                    needsUpdate = true;
                }

                if (needsUpdate)
                {
                    // The refresh itself is left to the weather service; this method only decides
                    // when to call it.
                    await _weatherService.InsertAverageWeathermessage(boatId);
                }
            }
            catch (Exception ex)
            {
                Log.writelog($"HandleKeepAliveOrSOS Error : {ex}");
            }
        }

    }
}
