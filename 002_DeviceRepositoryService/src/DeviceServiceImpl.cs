/*
 * Records device keep-alive and telemetry documents in MongoDB, queues text messages for boats'
 * devices, and reads messages, alerts and events limited to the boats a user may see. GetUserBoats
 * chooses those boats by role, and the message, alert, event and export methods all filter by its
 * result. QueueMessageAsync is static and writes one identifier into both a forward-message
 * document and an outgoing-message log entry; GetMessages later joins the two on that identifier
 * to show the current send status. WeatherService also queues through QueueMessageAsync. Room and
 * weather readings come from the newest device data document of a boat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Models;
using MongoDB.Driver;
using MongoDBContext;

namespace DeviceRepository.Service
{
    public class DeviceService : IDeviceService
    {
        /// <summary>
        /// Static, so every DeviceService instance and the static QueueMessageAsync draw
        /// identifiers from this one generator; the identifier is the only link between a
        /// forward-message document and its outgoing log entry.
        /// </summary>
        private static readonly SequenceGenerator Sequence = new SequenceGenerator(1);

        /// <summary>
        /// Maps a message code to the alert text stored in the outgoing log; Insertforwardmessage
        /// falls back to the code itself for codes not listed.
        /// </summary>
        private static readonly Dictionary<string, string> SosAlertTexts = new Dictionary<string, string>
        {
            { "101", "OK,Message Received." }, { "102", "Port confirms your arrival schedule." },
            { "103", "MarketPrice Updated,Continue Fishing." }, { "104", "Fishing Quote Updated,Follow Limits." },
            { "105", "New Fishing coordinates shared." }, { "106", "Fish buyer waiting at Port." },
            { "107", "Medical Emergency at crew members home,return to shore." }, { "108", "Storm warning,stay alert." },
            { "109", "Cyclone alert,avoid danger Zone." }, { "110", "High waves expected,reduce speed." },
            { "111", "Weak tracking signal,check antenna." }, { "112", "Heavy winds approching your area." },
            { "113", "Rainfall expected,secure all equipment." }, { "114", "Return to harbour immediately." },
            { "115", "Stop fishing and standby for instructions." }, { "116", "Take shelter at nearest safe port." },
            { "117", "Begin return, inspection team waiting." }, { "118", "Reportfish catch status." },
            { "200", "Others." }
        };

        private readonly IMongoCollection<KeepAliveData> _KeepAlivedata;
        private readonly IMongoCollection<DeviceData> _devicedata;
        private readonly IMongoCollection<BoatModel> _boatModel;
        private readonly IMongoCollection<UserModels> _usersCollection;
        private readonly IMongoCollection<Group> _groupModel;
        private readonly IMongoCollection<AlertEventData> _Alertdata;
        private readonly IMongoCollection<EventData> _Eventdata;
        /// <summary>
        /// Holds messages received from devices; GetMessages reads them as the incoming side.
        /// </summary>
        private readonly IMongoCollection<TableReceivedMessage> _SosNotification;
        private readonly IMongoCollection<ForwardMessageData> _forwardMessages;
        private readonly IMongoCollection<OutgoingmessageData> _outgoingMessages;

        public DeviceService(MongoDbConnection mongoDbConnection)
        {
            _KeepAlivedata = mongoDbConnection.KeepAlivedata;
            _devicedata = mongoDbConnection.deviceData;
            _boatModel = mongoDbConnection.boatmodel;
            _usersCollection = mongoDbConnection._usersCollection;
            _groupModel = mongoDbConnection.Groups;
            _Alertdata = mongoDbConnection.Alertdata;
            _Eventdata = mongoDbConnection.Eventdata;
            _SosNotification = mongoDbConnection.sosNotification;
            _forwardMessages = mongoDbConnection.forwardMessageData;
            _outgoingMessages = mongoDbConnection.OutgoingMessages;
        }

        public async Task<KeepAliveData> InsertKeepAlivedata(KeepAliveData keepAliveData)
        {
            await _KeepAlivedata.InsertOneAsync(keepAliveData);
            return keepAliveData;
        }

        /// <summary>
        /// Replaces only the newest keep-alive record for the MAC, reusing its Id so the stored
        /// document keeps its identity. When no record exists it returns null and writes nothing;
        /// it never inserts.
        /// </summary>
        public KeepAliveData updateKeepalivedata(KeepAliveData keepAliveData, string mac)
        {
            var existing = GetKeepAliveDatabyMac(mac);
            if (existing == null)
                return null;
            keepAliveData.Id = existing.Id;
            _KeepAlivedata.ReplaceOne(k => k.Id == existing.Id, keepAliveData);
            return keepAliveData;
        }

        public KeepAliveData GetKeepAliveDatabyMac(string mac)
        {
            // Newest first by CurrentTimeStamp, so FirstOrDefault gives the latest record or null
            // when the MAC has none.
            return _KeepAlivedata.Find(k => k.MAC == mac).SortByDescending(k => k.CurrentTimeStamp).FirstOrDefault();
        }

        public async Task<DeviceData> Insertdevicedata(DeviceData deviceData)
        {
            await _devicedata.InsertOneAsync(deviceData);
            return deviceData;
        }

        public async Task<DeviceData> Updatedevicedata(DeviceData deviceData)
        {
            // Upsert keyed on MAC: replaces the matching document, or inserts this one when no
            // document has that MAC.
            await _devicedata.ReplaceOneAsync(d => d.MAC == deviceData.MAC, deviceData, new ReplaceOptions { IsUpsert = true });
            return deviceData;
        }

        /// <summary>
        /// One queued message per active boat among the serial numbers; the device receives the
        /// message type as its custom message on its next keep-alive.
        /// </summary>
        public async Task<List<ForwardMessageData>> Insertforwardmessage(List<string> DeviceserialNO, string MessageType)
        {
            // Only active boats are matched; serial numbers without an active boat are skipped
            // silently, and a serial number listed twice still yields its boat once. An empty list
            // returns an empty result.
            var boats = await _boatModel.Find(b => DeviceserialNO.Contains(b.DeviceSerialNo) && b.IsActive == true).ToListAsync();
            var inserted = new List<ForwardMessageData>();
            foreach (var boat in boats)
            {
                var owner = await _usersCollection.Find(u => u.UserId == boat.OwnerId).FirstOrDefaultAsync();
                // For example "108" becomes "Storm warning,stay alert.", while an unlisted "999"
                // is stored as "999".
                var alert = SosAlertTexts.TryGetValue(MessageType, out var text) ? text : MessageType;
                // The code is sent as the device's custom message and also stored as the message
                // type and code.
                var queued = await QueueMessageAsync(_forwardMessages, _outgoingMessages, boat, owner, MessageType, MessageType, alert);
                inserted.AddRange(queued.ForwardMessages);
            }
            return inserted;
        }

        /// <summary>
        /// Stores a message for the boat's device as "Queued" and logs it as an outgoing message.
        /// </summary>
        public static async Task<InsertMessageResponse> QueueMessageAsync(IMongoCollection<ForwardMessageData> forwardMessages,
            IMongoCollection<OutgoingmessageData> outgoingMessages, BoatModel boat, UserModels owner,
            string customMessage, string messageType, string alertMessage)
        {
            // The same identifier goes into both documents below so GetMessages can join them.
            var identifier = Sequence.nextId().ToString();
            // One UTC timestamp is shared so the forward document and the log entry carry the same
            // SendTime.
            var now = DateTime.UtcNow;
            var forward = new ForwardMessageData
            {
                ForwardMessageIdentifier = identifier,
                DeviceSerialNo = boat.DeviceSerialNo,
                CustomMessage = customMessage,
                MessageStatus = "Queued",
                SendTime = now
            };
            // Boat and owner details are copied into the log entry so reads need no join; a null
            // owner leaves name and contact null. SystemTime is the server's local clock as text,
            // unlike the UTC SendTime.
            var outgoing = new OutgoingmessageData
            {
                ForwardMessageIdentifier = identifier,
                DeviceSerialNo = boat.DeviceSerialNo,
                BoatID = boat.BoatID,
                Boatname = boat.BoatName,
                Ownername = owner?.Username,
                OwnerContact = owner?.Contact,
                MessageType = messageType,
                CustomMessage = customMessage,
                Code = messageType,
                AlertMessage = alertMessage,
                MessageStatus = "Queued",
                SendTime = now,
                SystemTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                IsActive = true
            };
            // The forward document is written first; if the second insert throws, it stays queued
            // without a matching log entry.
            await forwardMessages.InsertOneAsync(forward);
            await outgoingMessages.InsertOneAsync(outgoing);
            return new InsertMessageResponse
            {
                ForwardMessages = new List<ForwardMessageData> { forward },
                OutgoingMessages = new List<OutgoingmessageData> { outgoing }
            };
        }

        /// <summary>
        /// The active boats a user sees: role 2 without BoatID all of them, role 3 those in its
        /// groups' regions, anyone else those in its BoatID list.
        /// </summary>
        private List<BoatModel> GetUserBoats(string userId)
        {
            // A missing or inactive user sees no boats.
            var user = _usersCollection.Find(u => u.UserId == userId && u.IsActive == true).FirstOrDefault();
            if (user == null)
                return new List<BoatModel>();
            // A role "2" user with a BoatID list set falls through to the list handling at the
            // end.
            if (user.RoleId == "2" && string.IsNullOrEmpty(user.BoatID))
                return _boatModel.Find(b => b.IsActive == true).ToList();
            if (user.RoleId == "3")
            {
                // A role "3" user with no groups sees nothing.
                if (user.GroupIds == null || !user.GroupIds.Any())
                    return new List<BoatModel>();
                // Each active group may list several region ids, flattened here and matched
                // against the boat's Region; groups with a null list are ignored.
                var regionIds = _groupModel.Find(g => user.GroupIds.Contains(g.GroupId) && g.IsActive == true).ToList()
                    .Where(g => g.RegionID != null).SelectMany(g => g.RegionID).Distinct().ToList();
                return _boatModel.Find(b => b.IsActive == true && regionIds.Contains(b.Region)).ToList();
            }
            // BoatID is comma-separated: " B1, B2,,B3" gives B1, B2 and B3; a null or empty value
            // gives no boats.
            var boatIds = (user.BoatID ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).ToList();
            return _boatModel.Find(b => b.IsActive == true && boatIds.Contains(b.BoatID)).ToList();
        }

        /// <summary>
        /// With no boats the serial list is empty, nothing matches, and both lists come back empty.
        /// </summary>
        private async Task<IncomingOutgoing> GetMessages(List<BoatModel> boats)
        {
            var serialNos = boats.Select(b => b.DeviceSerialNo).ToList();
            // Only active received messages with a non-empty AlertMessage count as incoming,
            // newest first.
            var incoming = await _SosNotification
                .Find(m => serialNos.Contains(m.DeviceSerialNo) && m.IsActive == true && m.AlertMessage != null && m.AlertMessage != "")
                .SortByDescending(m => m.ReceivedTime).ToListAsync();
            var outgoing = await _outgoingMessages.Find(m => serialNos.Contains(m.DeviceSerialNo))
                .SortByDescending(m => m.SendTime).ToListAsync();
            var identifiers = outgoing.Select(m => m.ForwardMessageIdentifier).ToList();
            // ToDictionary throws if two forward documents share an identifier.
            var forwardStatus = (await _forwardMessages.Find(f => identifiers.Contains(f.ForwardMessageIdentifier)).ToListAsync())
                .ToDictionary(f => f.ForwardMessageIdentifier, f => f.MessageStatus);
            // The status from the forward queue overrides the logged status in memory only;
            // nothing is written back. Entries whose identifier has no forward document keep their
            // stored status.
            foreach (var message in outgoing)
                if (forwardStatus.TryGetValue(message.ForwardMessageIdentifier, out var status))
                    message.MessageStatus = status;
            return new IncomingOutgoing { Incomingdata = incoming, Outgoingdata = outgoing };
        }

        public Task<IncomingOutgoing> GetIncomingOutgoingMessages(string userId)
        {
            return GetMessages(GetUserBoats(userId));
        }

        public Task<IncomingOutgoing> GetSOSMessagesbyBoatID(string BoatID, string UserID)
        {
            // A boat the user may not see gives empty lists rather than an error.
            return GetMessages(GetUserBoats(UserID).Where(b => b.BoatID == BoatID).ToList());
        }

        public async Task<List<ExportSOSDatas>> ExportSOSDatas(string userId, string boatID, DateTime? fromDate, DateTime? toDate)
        {
            // An empty boatID or "0" exports every boat the user may see.
            var boats = GetUserBoats(userId).Where(b => string.IsNullOrEmpty(boatID) || boatID == "0" || b.BoatID == boatID).ToList();
            var messages = await GetMessages(boats);
            // An unparsable TriggeredDate leaves TriggerdTime null instead of failing the export.
            var rows = messages.Incomingdata.Select(m => new ExportSOSDatas
            {
                BoatID = m.BoatID,
                Boatname = m.Boatname,
                AlertMessage = m.AlertMessage,
                Code = m.Code,
                Latitude = m.Latitude,
                Longitude = m.Longitude,
                ReceivedTime = m.ReceivedTime,
                TriggerdTime = DateTime.TryParse(m.TriggeredDate, out var triggered) ? triggered : (DateTime?)null,
                DeviceSerialNo = m.DeviceSerialNo,
                MessageStatus = m.Status,
                Ownername = m.Ownername,
                OwnerContact = m.OwnerContact,
                Remarks = "Incoming"
            }).Concat(messages.Outgoingdata.Select(m => new ExportSOSDatas
            {
                BoatID = m.BoatID,
                Boatname = m.Boatname,
                AlertMessage = m.AlertMessage,
                Code = m.Code,
                SendTime = m.SendTime,
                DeviceSerialNo = m.DeviceSerialNo,
                MessageStatus = m.MessageStatus,
                Ownername = m.Ownername,
                OwnerContact = m.OwnerContact,
                Remarks = "Outgoing"
            }));
            // Incoming rows are dated by ReceivedTime, outgoing rows by SendTime. fromDate counts
            // from its midnight, and toDate is widened to the next midnight, so a toDate of 15:30
            // still includes messages from late that evening.
            return rows
                .Where(r => !fromDate.HasValue || (r.ReceivedTime ?? r.SendTime) >= fromDate.Value.Date)
                .Where(r => !toDate.HasValue || (r.ReceivedTime ?? r.SendTime) < toDate.Value.Date.AddDays(1))
                .OrderByDescending(r => r.ReceivedTime ?? r.SendTime)
                .ToList();
        }

        public async Task<List<AlertEventData>> GetAlertsByUserID(string UserID)
        {
            var boatIds = GetUserBoats(UserID).Select(b => b.BoatID).ToList();
            // Alerts of any boat outside the user's visible set are left out; newest first.
            return await _Alertdata.Find(a => boatIds.Contains(a.BoatID)).SortByDescending(a => a.CurrentTimeStamp).ToListAsync();
        }

        public async Task<List<EventData>> GetEventsByUserID(string UserID)
        {
            var boatIds = GetUserBoats(UserID).Select(b => b.BoatID).ToList();
            return await _Eventdata.Find(e => boatIds.Contains(e.BoatID)).SortByDescending(e => e.CurrentTimeStamp).ToListAsync();
        }

        private DeviceData GetLatestDeviceData(string boatId)
        {
            // Newest by CurrentTimeStamp, or null when the boat has no device data.
            return _devicedata.Find(d => d.BoatID == boatId).SortByDescending(d => d.CurrentTimeStamp).FirstOrDefault();
        }

        /// <summary>
        /// The readings of one room (EngineRoom, CaptionRoom, AccomadationRoom, ColdStorageRoom or
        /// DeepFreezerRoom) from the boat's latest device data.
        /// </summary>
        public object GetRoomData(string BoatID, string RoomValue)
        {
            var rooms = GetLatestDeviceData(BoatID)?.DATA?.SlaveBridgeUnit;
            if (rooms == null)
                return null;
            // The room is found by property name on SBU, ignoring case, so "engineroom" returns
            // the EngineRoom readings; an unknown name returns null.
            return typeof(SBU).GetProperty(RoomValue, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetValue(rooms);
        }

        public RoomStatus GetRoomStatus(string BoatID)
        {
            var rooms = GetLatestDeviceData(BoatID)?.DATA?.SlaveBridgeUnit;
            if (rooms == null)
                return null;
            // Only each room's communication value is reported; a missing room gives null for that
            // field.
            return new RoomStatus
            {
                BoatID = BoatID,
                EngineRoom = rooms.EngineRoom?.ENG_Communication,
                CaptionRoom = rooms.CaptionRoom?.CPR_Communication,
                AccomadationRoom = rooms.AccomadationRoom?.ACR_Communication,
                ColdStorageRoom = rooms.ColdStorageRoom?.CSR_Communication,
                DeepFreezerRoom = rooms.DeepFreezerRoom?.DFR_Communication
            };
        }

        public WST GetWeatherFromKeepAlive(string boatId)
        {
            // Null when the boat has no device data or the latest one has no weather station
            // block.
            return GetLatestDeviceData(boatId)?.DATA?.WeatherStation;
        }
    }
}
