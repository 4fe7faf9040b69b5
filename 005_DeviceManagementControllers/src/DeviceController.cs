/*
 * Receives JSON packets from boat devices over HTTP POST, stores them in MongoDB and answers each
 * device with a queued outgoing message or "0". It also serves read endpoints over the stored
 * alerts, events, room and weather data. Each POST handler reads PKT, MAC, GPS, CTS and CTZ,
 * checks the packet id and looks up the active boat whose DeviceID equals the MAC. It then writes
 * its own collection and stamps LastCommunicationTime on the matching DeviceData document.
 * Keep-alives also feed SaveDevicedata, which decodes the $-separated MBU, SBU and WST strings
 * through the room parsers and code-to-text helpers, and HandleKeepAliveOrSOS, which seeds a daily
 * weather message. Alerts and SOS messages go out through pushNotification, and new sequential
 * string ids are one past the current maximum.
 */
using DeviceRepository.Service;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using MongoDBContext;
using Models;
using System;




using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using UserRepository.Service;




namespace DeviceManagement.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class DeviceController : ControllerBase
    {
        /// <summary>
        /// Injected services used for keep-alive storage, room and alert queries, owner lookup,
        /// push delivery and weather messages; everything else in this controller talks straight to
        /// the MongoDB collections below.
        /// </summary>
        private readonly IDeviceService _deviceService;
        private readonly IUserService _userService;
        private readonly IWeatherService _weatherService;


        /// <summary>
        /// Collection handles copied from the shared MongoDbConnection in the constructor.
        /// _SosNotification holds both SOS messages and on-demand weather requests.
        /// _forwardessagedata holds the outgoing messages that a device collects in its keep-alive
        /// reply.
        /// </summary>
        private readonly IMongoCollection<KeepAliveData> _KeepAlivedataCollection;
        private readonly IMongoCollection<BoatModel> _boatModel;
        private readonly IMongoCollection<DeviceData> _devicedata;
        private readonly IMongoCollection<AlertEventData> _Alertdata;
        private readonly IMongoCollection<EventData> _Eventdata;
        private readonly IMongoCollection<NotificationData> _notification;
        private readonly IMongoCollection<TableReceivedMessage> _SosNotification;
        private readonly IMongoCollection<OutgoingmessageData> _SOSOutgoingmessages;


        private readonly IMongoCollection<UserModels> _usersCollection;
        private readonly IMongoCollection<ForwardMessageData> _forwardessagedata;



        /// <summary>
        /// Logger owned by this controller instance; every handler writes progress and errors
        /// through it, while a few catch blocks write to the console instead.
        /// </summary>
        Models.Log Log = new Models.Log();

        /// <summary>
        /// Copies each collection reference out of the injected connection once, so every handler
        /// works on the same collection objects for the lifetime of this controller.
        /// </summary>
        public DeviceController(MongoDbConnection mongoDbConnection, IDeviceService deviceService,IUserService userService,IWeatherService weatherService)
        {
            _deviceService = deviceService;
            _KeepAlivedataCollection = mongoDbConnection.KeepAlivedata;
            _boatModel = mongoDbConnection.boatmodel;
            _devicedata = mongoDbConnection.deviceData;
            _Alertdata = mongoDbConnection.Alertdata;
            _Eventdata = mongoDbConnection.Eventdata;
            _notification = mongoDbConnection.NotificationData;
            _SosNotification = mongoDbConnection.sosNotification;
            _usersCollection = mongoDbConnection._usersCollection;
            _SOSOutgoingmessages = mongoDbConnection.OutgoingMessages;
            _forwardessagedata = mongoDbConnection.forwardMessageData;
            _userService = userService;
            _weatherService = weatherService;

        }

        /// <summary>
        /// Handles packet 001. For a known active boat the raw keep-alive is stored, the DeviceData
        /// snapshot for the MAC is refreshed and the first-message-of-the-day weather check runs.
        /// The reply carries the next queued outgoing message for that boat, or "0" when there is
        /// none. With any other PKT nothing is stored and Boatid stays empty for the queue lookup.
        /// </summary>
        [HttpPost("KeepAliveData")]
        public async Task<IActionResult> KeepAliveData([FromBody] JsonElement keepAliveJson)
        {
            try
            {
                string currentLatitude = string.Empty;
                string currentLongitude = string.Empty;
                string gpsStatus = string.Empty;
                string islocationchange = string.Empty;
                string Boatid = string.Empty;
                int intvalue = 0;
                Log.writelog("Data Receiving....");
                // GetProperty throws KeyNotFoundException when PKT, MAC, GPS, CTS or CTZ is
                // missing, and GetString throws when the value is not a JSON string; either way
                // the catch answers 500 with the exception message.
                string pkt = keepAliveJson.GetProperty("PKT").GetString();
                string mac = keepAliveJson.GetProperty("MAC").GetString();
                string gps = keepAliveJson.GetProperty("GPS").GetString();
                string CTS = keepAliveJson.GetProperty("CTS").GetString();
                string cts = keepAliveJson.GetProperty("CTS").GetString();
                string CTZ = keepAliveJson.GetProperty("CTZ").GetString();
                // CTZ arrives as one hex byte of signed quarter hours; GetTimeZone turns it into
                // offset text such as +05:30, and only that converted form is stored.
                string ctzconvert = GetTimeZone(CTZ);
                Log.writelog("Packet  Receiving UTC Time...." + cts + "-" + mac);
                if (pkt == "001")
                {
                    Log.writelog("Packet ID Receiving...." + pkt);
                    // DATA is kept verbatim as a BsonDocument parsed from the raw JSON text, so
                    // SaveDevicedata can read its MBU, SBU and WST sub-documents later.
                    // LastCommunicationTime is the server's local clock, not the device time in
                    // CTS.
                    var data = new KeepAliveData
                    {
                        MAC = mac,
                        GPS = gps,
                        CurrentTimeStamp = CTS,
                        CurrentTimeZone = ctzconvert,

                        DATA = BsonDocument.Parse(keepAliveJson.GetProperty("DATA").GetRawText()),
                        LastCommunicationTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")

                    };

                    Log.writelog($"keepAliveData Receiving....{data}");

                    // Only an active boat whose DeviceID equals the packet MAC is accepted. An
                    // unknown or inactive device gets 404 here, while the other packet handlers
                    // answer 200 with the same message.
                    var boatData = _boatModel.Find(a => a.DeviceID == data.MAC && a.IsActive == true).FirstOrDefault();
                    Log.writelog($"boatData Receiving....{boatData}");
                    if (boatData == null)
                    {
                        return NotFound(new { Message = "Boat not found" });
                    }
                    // The BoatID is stamped on the document and also kept in Boatid, which later
                    // gates the weather check and drives the queue lookup.
                    data.BoatID = boatData?.BoatID;
                    Boatid = boatData?.BoatID;


                    // The raw keep-alive is stored first, then SaveDevicedata decodes the same
                    // object into the single DeviceData document kept per MAC.
                    var result = _deviceService.InsertKeepAlivedata(data);
                    SaveDevicedata(data);


                    Log.writelog("Data Inserted successfully");
                }


                // Weather seeding runs only when a boat was resolved, which happens only in the
                // 001 branch above.
                if (!string.IsNullOrEmpty(Boatid))
                {
                    await HandleKeepAliveOrSOS(Boatid);
                }

                // Yields the CustomMessage of the queued forward message it has just marked as
                // sent. It yields null when the boat is offline, has nothing queued or the lookup
                // fails, and null becomes the string "0" in the reply.
                var outgoingmessages = await QueuedOutgoingMessageAsync(Boatid);

                var message = outgoingmessages;
                string safeMessage = message != null ? (string)message : "0";

                return Ok(new
                {
                    message = safeMessage
                });
            }
            catch (Exception ex)
            {


                return StatusCode(500, new { message = "Error inserting data", error = ex.Message });
            }
        }

        /// <summary>
        /// Handles packet 002, one SOS message. The first DATA.Msg object must have exactly three
        /// properties: tps, tts and sos. The sos code becomes alert text, and a
        /// TableReceivedMessage is stored with owner, position and timing. Eligible users get an
        /// SOS push and the device's LastCommunicationTime is refreshed. On success the reply is
        /// "0". An unknown boat gets 200 with a Boat not found message, and an exception becomes
        /// 500 with its message.
        /// </summary>
        [HttpPost("SOSData")]
        public async Task<IActionResult> SOSData([FromBody] JsonElement keepAliveJson)
            {
            try
            {
                string Uname = string.Empty;
                string ucontact = string.Empty;
                string tstatus = string.Empty;
                string SOSValue = string.Empty;
                int intvalue = 0;
                Log.writelog("Data Receiving....");
                string pkt = keepAliveJson.GetProperty("PKT").GetString();
                string mac = keepAliveJson.GetProperty("MAC").GetString();
                string gps = keepAliveJson.GetProperty("GPS").GetString();
                string CTS = keepAliveJson.GetProperty("CTS").GetString();
                string ctz = keepAliveJson.GetProperty("CTZ").GetString();
                // CTZ is converted once here. The raw CTS is stored twice: parsed as ReceivedTime
                // and verbatim as GeneratedDeviceTime, which HandleKeepAliveOrSOS later filters by
                // day.
                string CTZ = GetTimeZone(ctz);

               

                Log.writelog("Packet  Receiving UTC Time...." + CTS + "-" + mac);
               


                


                if (pkt == "002")
                {
                    Log.writelog("Packet ID Receiving...." + pkt);
                    Log.writelog("UTC Time-" + CTS);
                    Log.writelog("Packet  Receiving Converted Time...." + CTS);
                    string currentLatitude = null;
                    string currentLongitude = null;
                    string Locationstatus = null;
                    // GPS is lat$lon$fix. Once a $ is present, three parts are indexed, so a value
                    // such as 12.3$45.6 without the fix part throws and the request ends in 500. A
                    // fix flag of A is stored as Active; any other flag is stored as Invalid.
                    if (!string.IsNullOrEmpty(gps) && gps.Contains("$"))
                    {
                        string[] parts = gps.Split('$');
               
                        currentLatitude = parts[0];
                        currentLongitude = parts[1];
                        Locationstatus = parts[2] == "A" ? "Active" : "Invalid";
                    }
                    string triggeredLat = null;
                    string triggeredLong = null;
                    // A missing Msg or a non-array value skips straight to the "0" reply. An empty
                    // array makes msgArray[0] throw, which the catch turns into 500.
                    if (keepAliveJson.GetProperty("DATA").TryGetProperty("Msg", out var msgArray) &&
     msgArray.ValueKind == JsonValueKind.Array)
                    {
                        // Count properties
                        int msgCount = msgArray[0].EnumerateObject().Count();
                        Log.writelog($"SOSData Count-{msgCount}");
                        var firstMsgObject = msgArray[0];
                        Log.writelog($"SOSData-{firstMsgObject}");
                        // Exactly three properties are required; a first message with more or
                        // fewer is logged and ignored, and nothing is stored for it.
                        if (pkt == "002" && msgCount == 3)
                        {
                            var tps = firstMsgObject.GetProperty("tps").GetString();

                            // expected format: "latitude$longitude"
                            if (!string.IsNullOrEmpty(tps) && tps.Contains("$"))
                            {
                                string[] parts = tps.Split('$');
                                triggeredLat = parts[0];
                                triggeredLong = parts[1];
                            }
                            // tts is stored unparsed as TriggeredDate, so its format is whatever
                            // the device sends.
                            var tts = firstMsgObject.GetProperty("tts").GetString();


                            var boatDetails = _boatModel.Find(a => a.DeviceID == mac && a.IsActive==true).FirstOrDefault();

                            if (boatDetails == null)
                            {
                                return Ok(new { Message = "Boat not found" });
                            }



                            // sos is kind$payload. Kind 1 carries a predefined code in hex: 1$0A
                            // parses to 10, is padded to "10" and looked up in GetSosAlerts. Kind
                            // 2 carries free text that is used as is. Any other kind, or a value
                            // without $, leaves SOSValue empty. Code stays "00" whenever the kind
                            // is not 1.
                            string data = firstMsgObject.GetProperty("sos").GetString();
                            if (!string.IsNullOrEmpty(data) && data.Contains("$"))
                            {
                                string[] result = data.Split('$');

                                if (result[0] == "1")
                                {

                                    string predefined = result[1].Trim();
                                    intvalue = Convert.ToInt32(predefined, 16);
                                    SOSValue = GetSosAlerts(intvalue.ToString("D2"));
                                }
                                else if (result[0] == "2")
                                {
                                    SOSValue = result[1].Trim();
                                }
                            }

                            // Get user details from Users collection
                            var userDetails = _userService.GetUserById(boatDetails.OwnerId);
                            // A missing owner record does not block the alert; placeholder name
                            // and contact are stored instead.
                            var username = userDetails?.Username ?? "Unknown Owner";
                            var usercontact = userDetails?.Contact ?? "N/A";


                            // ReceiverID is taken from the current maximum before the insert.
                            // ReceivedTime uses Convert.ToDateTime on CTS, so text the server
                            // culture cannot parse throws and the request ends in 500.
                            var objchat = new TableReceivedMessage
                            {

                                Ownername = username,
                                OwnerContact = usercontact,
                                ReceiverID = await GetNextReceiverIDAsync(),
                                BoatID = boatDetails.BoatID,
                                Boatname = boatDetails.BoatName,
                                AlertMessage = SOSValue,
                                IsActive = true,
                                ReceivedTime = Convert.ToDateTime(CTS),
                                Status = "1",
                                Latitude = currentLatitude,
                                Longitude = currentLongitude,
                                DeviceSerialNo = boatDetails.DeviceSerialNo,
                                MessageType = data,
                                
                                Code = intvalue.ToString("D2"),
                                SystemTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                locationstatus= Locationstatus,
                                GeneratedDeviceTime=CTS,
                                TimeZone = CTZ,
                                TriggeredLatitude = triggeredLat,
                                TriggeredLongitude = triggeredLong,
                                TriggeredDate = tts,

                            };

                            // The title must stay exactly "SOS Alerts": pushNotification compares
                            // against this text to choose the SOS recipient rule instead of the
                            // subscription-based alert rule.
                            var title = "SOS Alerts";
                            var body = SOSValue + " from " + boatDetails.BoatName + " \n at  "+ currentLatitude+','+currentLongitude;
                            // pushNotification is started before the message is inserted and
                            // catches and logs its own exceptions, so a delivery problem does not
                            // prevent the insert below.
                            pushNotification(boatDetails, title, body, CTS);


                            _SosNotification.InsertOne(objchat);


                            // UpdateOneAsync without upsert changes nothing when no DeviceData
                            // document exists yet for this MAC; that document is created only by
                            // SaveDevicedata from a keep-alive.
                            var filter = Builders<DeviceData>.Filter.Eq(u => u.MAC, mac);
                            var update = Builders<DeviceData>.Update.Set(u => u.LastCommunicationTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                            await _devicedata.UpdateOneAsync(filter, update);
                        }
                    }
                      
                }

                return Ok(new { message = "0" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error inserting data", error = ex.Message });
            }
        }



            /// <summary>
            /// Handles two packet ids on one route. 003 stores an AlertEventData and pushes an
            /// alert notification; 004 stores an EventData without a notification. Both need an
            /// exact property count on the first DATA.Msg object, require an active boat matching
            /// the MAC and refresh LastCommunicationTime. Other packet ids fall through to the "0"
            /// reply.
            /// </summary>
            [HttpPost("AlertsAndEvents")]
        public async Task<IActionResult> AlertEventdata([FromBody] JsonElement keepAliveJson)
        {
            try
            {
                string title = string.Empty;
                string body = string.Empty;

                Log.writelog($"AlertEventdata-{keepAliveJson}");
                Log.writelog("Data Receiving....");
                string pkt = keepAliveJson.GetProperty("PKT").GetString();
                string mac = keepAliveJson.GetProperty("MAC").GetString();
                string GPS = keepAliveJson.GetProperty("GPS").GetString();
                string CTS = keepAliveJson.GetProperty("CTS").GetString();
                string cts = keepAliveJson.GetProperty("CTS").GetString();
                string ctz = keepAliveJson.GetProperty("CTZ").GetString();
                string CTZ = GetTimeZone(ctz);




                Log.writelog("Packet  Receiving UTC Time...." + cts + "-" + mac);

                if (pkt == "003")
                {
                    Log.writelog("Packet ID Receiving...." + pkt);
                    Log.writelog("UTC Time-" + cts);
                    
                    string currentLatitude = null;
                    string currentLongitude = null;
                    string Locationstatus = null;
                    // Same three-part GPS rule as SOSData: a $ with fewer than three parts throws
                    // and yields 500.
                    if (!string.IsNullOrEmpty(GPS) && GPS.Contains("$"))
                    {
                        string[] parts = GPS.Split('$');
                        currentLatitude = parts[0];
                        currentLongitude = parts[1];
                        Locationstatus = parts[2] == "A" ? "Active" : "Invalid";
                    }
                    string triggeredLat = null;
                    string triggeredLong = null;
                    if (keepAliveJson.GetProperty("DATA").TryGetProperty("Msg", out var msgArray) &&
     msgArray.ValueKind == JsonValueKind.Array)
                    {
                        // Count properties
                        int msgCount = msgArray[0].EnumerateObject().Count();
                        Log.writelog($"AlertEventdata Count-{msgCount}");
                        var firstMsgObject = msgArray[0];
                        Log.writelog($"AlertEventdata-{firstMsgObject}");
                        // Five properties are expected: tps, tts, ttp, tnm and tpr are all read
                        // below, and a missing one makes GetProperty throw.
                        if (pkt == "003" && msgCount == 5)
                        {
                            var tps = firstMsgObject.GetProperty("tps").GetString();

                            // expected format: "latitude$longitude"
                            if (!string.IsNullOrEmpty(tps) && tps.Contains("$"))
                            {
                                string[] parts = tps.Split('$');
                                triggeredLat = parts[0];
                                triggeredLong = parts[1];
                            }
                            var boat = _boatModel.Find(a => a.DeviceID == mac && a.IsActive == true).FirstOrDefault();

                            if (boat == null)
                            {
                                return Ok(new { Message = "Boat not found" });
                            }
                            var tts = firstMsgObject.GetProperty("tts").GetString();
                            // ttp, tnm and tpr become AlertType, AlertName and AlertRoom.
                            // AlertName also forms the notification title and AlertRoom goes into
                            // its body.
                            var data = new AlertEventData
                            {
                                MAC = mac,
                                CurrentLatitude = currentLatitude,
                                CurrentLongitude = currentLongitude,
                                CurrentTimeStamp = CTS,
                                CurrentTimeZone = CTZ,
                               
                                LastCommunicationTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                TriggeredLatitude = triggeredLat,
                                TriggeredLongitude = triggeredLong,
                                TriggeredDate = tts,

                                AlertType = firstMsgObject.GetProperty("ttp").GetString(),
                                AlertName = firstMsgObject.GetProperty("tnm").GetString(),
                                AlertRoom = firstMsgObject.GetProperty("tpr").GetString(),
                                locationstatus= Locationstatus,
                                BoatID = boat?.BoatID ?? "0"

                            };

                            Log.writelog($"AlertEventdata -{data}");
                            await _Alertdata.InsertOneAsync(data);


                            var filter = Builders<DeviceData>.Filter.Eq(u => u.MAC, mac);
                            var update = Builders<DeviceData>.Update.Set(u => u.LastCommunicationTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                            await _devicedata.UpdateOneAsync(filter, update);

                            // The title starts with "Alert: " rather than "SOS Alerts", so
                            // pushNotification takes its subscription and role path and also
                            // stores NotificationData rows. The device-side tts, not CTS, is
                            // passed on as the received time.
                            title = "Alert: " + data.AlertName;
                            body = "Boat '" + boat.BoatName + "' triggered  in " + data.AlertRoom + " at --'" + data.TriggeredDate + "'";

                            pushNotification(boat, title, body,tts);
                            Log.writelog($"LastCommunicationTime updated for MAC {mac} after alert");
                        }
                    }
                }
                else if (pkt == "004")
                {
                    Log.writelog("Packet ID Receiving...." + pkt);
                    Log.writelog("UTC Time-" + cts);
                    Log.writelog("Packet  Receiving Converted Time...." + CTS);
                    string currentLatitude = null;
                    string currentLongitude = null;
                    string Locationstatus = null;
                    if (!string.IsNullOrEmpty(GPS) && GPS.Contains("$"))
                    {
                        string[] parts = GPS.Split('$');
                        currentLatitude = parts[0];
                        currentLongitude = parts[1];
                        Locationstatus = parts[2] == "A" ? "Active" : "Invalid";
                    }
                    string triggeredLat = null;
                    string triggeredLong = null;
                    if (keepAliveJson.GetProperty("DATA").TryGetProperty("Msg", out var msgArray) &&
     msgArray.ValueKind == JsonValueKind.Array)
                    {
                        // Count properties
                        int msgCount = msgArray[0].EnumerateObject().Count();
                        Log.writelog($"AlertEventdata Count-{msgCount}");
                        var firstMsgObject = msgArray[0];
                        Log.writelog($"AlertEventdata-{firstMsgObject}");
                        // Four properties are expected: tps, tts, ttp and tpr. No notification is
                        // sent for events in this branch.
                        if (pkt == "004" && msgCount == 4)
                        {
                            var tps = firstMsgObject.GetProperty("tps").GetString();

                            // expected format: "latitude$longitude"
                            if (!string.IsNullOrEmpty(tps) && tps.Contains("$"))
                            {
                                string[] parts = tps.Split('$');
                                triggeredLat = parts[0];
                                triggeredLong = parts[1];
                            }

                            var boat = _boatModel.Find(a => a.DeviceID == mac && a.IsActive == true).FirstOrDefault();
                            if (boat == null)
                            {
                                return Ok(new { Message = "Boat not found" });
                            }
                            var tts = firstMsgObject.GetProperty("tts").GetString();
                            var data = new EventData
                            {
                                MAC = mac,
                                CurrentLatitude = currentLatitude,
                                CurrentLongitude = currentLongitude,
                                CurrentTimeStamp = CTS,
                                CurrentTimeZone = CTZ,
                               
                                LastCommunicationTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                TriggeredLatitude = triggeredLat,
                                TriggeredLongitude = triggeredLong,
                                TriggeredDate = tts,
                                EventType = firstMsgObject.GetProperty("ttp").GetString(),

                                EventRoom = firstMsgObject.GetProperty("tpr").GetString(),

                                BoatID = boat?.BoatID ?? "0",
                                locationstatus = Locationstatus,

                            };

                            Log.writelog($"AlertEventdata -{data}");
                            await _Eventdata.InsertOneAsync(data);

                            var filter = Builders<DeviceData>.Filter.Eq(u => u.MAC, mac);
                            var update = Builders<DeviceData>.Update.Set(u => u.LastCommunicationTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                            await _devicedata.UpdateOneAsync(filter, update);
                            Log.writelog($"LastCommunicationTime updated for MAC {mac} after alert");

                        }
                    }
                }



                return Ok(new { message = "0" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error inserting data", error = ex.Message });
            }
        }



        /// <summary>
        /// Handles packet 005, a weather request. The request is stored as a TableReceivedMessage
        /// with an empty AlertMessage, and the weather service is asked to build a weather message
        /// for the boat. The first returned forward message is marked as sent and its CustomMessage
        /// becomes the reply, or "0" when there is none.
        /// </summary>
        [HttpPost("OnDemandWeatherdata")]
        public async Task<IActionResult> OnDemandWeatherdata([FromBody] JsonElement keepAliveJson)
        {
            try
            {
                int intvalue = 0;
                string customMessage = null;
                Log.writelog("Data Receiving....");
                string pkt = keepAliveJson.GetProperty("PKT").GetString();
                string mac = keepAliveJson.GetProperty("MAC").GetString();
                string gps = keepAliveJson.GetProperty("GPS").GetString();
                string CTS = keepAliveJson.GetProperty("CTS").GetString();
                string cts = keepAliveJson.GetProperty("CTS").GetString();
                string ctz = keepAliveJson.GetProperty("CTZ").GetString();
                string CTZ = GetTimeZone(ctz);
              
                Log.writelog("Packet  Receiving UTC Time...." + CTS + "-" + mac);
 
                string currentLatitude = null;
                string currentLongitude = null;
                string Locationstatus = null;
                string triggeredLat = null;
                string triggeredLong = null;
                if (pkt == "005")
                {
                    Log.writelog("Packet ID Receiving...." + pkt);
                    Log.writelog("UTC Time-" + cts);
                    Log.writelog("Packet  Receiving Converted Time...." + CTS);

                    if (!string.IsNullOrEmpty(gps) && gps.Contains("$"))
                    {
                        string[] parts = gps.Split('$');
                        currentLatitude = parts[0];
                        currentLongitude = parts[1];
                        Locationstatus = parts[2] == "A" ? "Active" : "Invalid";
                    }

                    if (keepAliveJson.GetProperty("DATA").TryGetProperty("Msg", out var msgArray) &&
     msgArray.ValueKind == JsonValueKind.Array)
                    {
                        // Count properties
                        int msgCount = msgArray[0].EnumerateObject().Count();
                        Log.writelog($"OnDemandWeatherdata Count-{msgCount}");
                        var firstMsgObject = msgArray[0];
                        Log.writelog($"OnDemandWeatherdata-{firstMsgObject}");
                        // Three properties are expected: tps, tts and RQD.
                        if (pkt == "005" && msgCount == 3)
                        {
                            var tps = firstMsgObject.GetProperty("tps").GetString();

                            // expected format: "latitude$longitude"
                            if (!string.IsNullOrEmpty(tps) && tps.Contains("$"))
                            {
                                string[] parts = tps.Split('$');
                                triggeredLat = parts[0];
                                triggeredLong = parts[1];
                            }
                            var tts = firstMsgObject.GetProperty("tts").GetString();


                            var boatDetails = _boatModel.Find(a => a.DeviceID == mac && a.IsActive == true).FirstOrDefault();

                            if (boatDetails == null)
                            {
                                return Ok(new { Message = "Boat not found" });
                            }
                            // RQD must be yyyyMMdd. It is stored raw as MessageType and
                            // reformatted to dd-MM-yyyy as WeatherRequestedDate. Any other shape
                            // makes ParseExact throw and the request ends in 500.
                            String reqType = firstMsgObject.GetProperty("RQD").GetString();
                            var userDetails = _userService.GetUserById(boatDetails.OwnerId);
                            var username = userDetails?.Username ?? "Unknown Owner";
                            var usercontact = userDetails?.Contact ?? "N/A";

                            // Save chat to MongoDB
                            var objchat = new TableReceivedMessage
                            {

                                Ownername = username,
                                OwnerContact = usercontact,
                                ReceiverID = await GetNextReceiverIDAsync(),
                                BoatID = boatDetails.BoatID,
                                Boatname = boatDetails.BoatName,
                                WeatherRequestedDate = DateTime.ParseExact(reqType, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture).ToString("dd-MM-yyyy"),
                                IsActive = true,
                                ReceivedTime = Convert.ToDateTime(CTS),
                                Status = "1",
                                Latitude = currentLatitude,
                                Longitude = currentLongitude,
                                DeviceSerialNo = boatDetails.DeviceSerialNo,
                                MessageType = reqType,
                                AlertMessage = string.Empty,
                                Code = intvalue.ToString("D2"),
                                SystemTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                locationstatus = Locationstatus,
                                GeneratedDeviceTime = cts,
                                TimeZone = CTZ,
                                TriggeredLatitude = triggeredLat,
                                TriggeredLongitude = triggeredLong,
                                TriggeredDate = tts,

                            };
                            // The empty AlertMessage matters: HandleKeepAliveOrSOS counts today's
                            // records with an empty AlertMessage when deciding whether a message
                            // is the boat's first of the day. Code is "00" because intvalue is
                            // never set in this handler.
                            _SosNotification.InsertOne(objchat);
                            // Only the first ForwardMessages entry of the first returned item is
                            // used. It is marked with status "1", the current UTC time and its
                            // identifier copied into ForwardMessageID, the same marking
                            // QueuedOutgoingMessageAsync applies.
                            var result = await _weatherService.InsertWeathermessage(boatDetails.BoatID);
                            if (result != null && result.Any() && result.First().ForwardMessages != null &&result.First().ForwardMessages.Any())
                            {
                                var customMessageObject = result.FirstOrDefault();
                                var singleMessage = customMessageObject?.ForwardMessages?.FirstOrDefault();
                                if (singleMessage != null)
                                {
                                    customMessage = singleMessage.CustomMessage;
                                   
                                    await _forwardessagedata.UpdateOneAsync(
                           Builders<ForwardMessageData>.Filter.Eq(x => x.ForwardMessageIdentifier, singleMessage.ForwardMessageIdentifier),
                           Builders<ForwardMessageData>.Update
                               .Set(x => x.MessageStatus, "1")
                               .Set(x => x.SendTime, DateTime.UtcNow)
                               .Set(x => x.ForwardMessageID, singleMessage.ForwardMessageIdentifier)
                              
                       );
                                   
                                }
                            }

                            var filter = Builders<DeviceData>.Filter.Eq(u => u.MAC, mac);
                            var update = Builders<DeviceData>.Update.Set(u => u.LastCommunicationTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                            await _devicedata.UpdateOneAsync(filter, update);
                        }
                    }
                }



                // customMessage stays null unless the weather service returned a forward message,
                // in which case the device receives that message text instead of "0".
                return Ok(new { message = customMessage ?? "0" });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Error inserting data", error = ex.Message });
            }
        }

        /// <summary>
        /// Projects a keep-alive into the single DeviceData document kept per MAC. MBU, SBU and WST
        /// are decoded, then the existing document is updated field by field or, when none exists,
        /// a full document is inserted. DATA must hold all three keys as sub-documents; a missing
        /// key or non-document value throws. Every exception is written to the console and
        /// swallowed, leaving DeviceData unchanged.
        /// </summary>
        public async Task SaveDevicedata(KeepAliveData keepAliveData)
        {
            try
            {
                // Check if the document exists and has valid DATA content
                if (keepAliveData.DATA != null)
                {
                    Log.writelog($"keepAliveData  Room data{keepAliveData.DATA}");
                    var mbuDoc = keepAliveData.DATA["MBU"].AsBsonDocument;
                    var sbuDoc = keepAliveData.DATA["SBU"].AsBsonDocument;
                    var wstDoc = keepAliveData.DATA["WST"].AsBsonDocument;

                    

                    // Assuming 'deviceData' contains the complete message payload with "DATA"
                    var filter = Builders<DeviceData>.Filter.Eq(u => u.MAC, keepAliveData.MAC);

                    // Construct the DeviceData object using the fetched keepAliveData and filtered DATA
                    var deviceData = new DeviceData
                    {
                        BoatID = keepAliveData.BoatID,
                        MAC = keepAliveData.MAC,
                        GPS = keepAliveData.GPS,
                        CurrentTimeStamp = keepAliveData.CurrentTimeStamp,
                        CurrentTimeZone = keepAliveData.CurrentTimeZone,
                        CurrentWeekOfDay = keepAliveData.CurrentWeekOfDay,
                        DATA = new DATA
                        {
                            MasterBridgeUnit = SaveMBU(mbuDoc),
                            SlaveBridgeUnit = SaveSBU(sbuDoc),
                            WeatherStation = SaveWST(wstDoc)
                        },
                        LastCommunicationTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")

                    };

                    Log.writelog($"DeviceData  Room data{keepAliveData.DATA}");

                    // deviceData above is used only on the insert path. When a document exists,
                    // the three DATA sub-objects are set one by one, so other fields stored under
                    // DATA survive, and MBU, SBU and WST are decoded a second time for the update.
                    var roomdata = await _devicedata.Find(filter).FirstOrDefaultAsync();
                    if (roomdata != null)
                    {
                        var updatedevice = Builders<DeviceData>.Update
                       .Set(d => d.GPS, keepAliveData.GPS)
                       .Set(d => d.CurrentTimeStamp, keepAliveData.CurrentTimeStamp)
                       .Set(d => d.CurrentTimeZone, keepAliveData.CurrentTimeZone)
                       .Set(d => d.CurrentWeekOfDay, keepAliveData.CurrentWeekOfDay)
                       .Set(d => d.BoatID, keepAliveData.BoatID)
                       .Set(d => d.DATA.MasterBridgeUnit, SaveMBU(mbuDoc))
                       .Set(d => d.DATA.SlaveBridgeUnit, SaveSBU(sbuDoc))
                       .Set(d => d.DATA.WeatherStation, SaveWST(wstDoc))
                       .Set(d => d.LastCommunicationTime, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        await _devicedata.UpdateOneAsync(filter, updatedevice);
                    }


                    // Insert the constructed device data document
                    else
                    {

                        await _devicedata.InsertOneAsync(deviceData);
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in SaveDevicedata: " + ex.Message);
            }
            return;
        }

        /// <summary>
        /// Checks both query values, then returns whatever the device service finds for that boat
        /// and room. A null result still answers 200, with an explanatory string instead of an
        /// object, and an exception becomes an empty 400.
        /// </summary>
        [HttpGet("GetRoomData")]
        public IActionResult GetRoomData(string BoatID, string RoomValue)
        {

            try
            {
                if (string.IsNullOrEmpty(BoatID))
                {
                    Log.writelog("Validation failed: BoatID is null or empty.");
                    return BadRequest(new { Status = "Error", Message = "BoatID cannot be null or empty." });
                }
                if (string.IsNullOrEmpty(RoomValue))
                {
                    Log.writelog("Validation failed: RoomValue is null or empty.");
                    return BadRequest(new { Status = "Error", Message = "RoomValue cannot be null or empty." });
                }

                var response = _deviceService.GetRoomData(BoatID, RoomValue);
                
                if (response == null)
                {
                    Log.writelog($"Room data-{response}");
                    return Ok("Room data not Found under this owner or IsActive");
                }
                return Ok(response);
            }

            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatById: " + ex.Message);
                Log.writelog("Error-" + ex.Message);
                return BadRequest();
            }

        }


        /// <summary>
        /// Decodes the master bridge unit key by key, in the order Boat, Ecu, Ble, Cel, Sat, Blr,
        /// Nlr, Hmi. A present key fills one section and an absent key leaves that section at its
        /// default. Values are $-separated strings read by position. An exception is logged and the
        /// object comes back with only the sections decoded before it.
        /// </summary>
        private MBU SaveMBU(BsonDocument mbudata)
        {
            string status=null;
            MBU savembu = new MBU();
            try
            {
                // A null or empty document returns a blank MBU instead of throwing.
                if (mbudata == null || !mbudata.Any())
                {
                    Log.writelog("SaveMBU: Invalid or empty MBU data received.");
                    return savembu;
                }

                if (mbudata.Contains("Boat"))
                {
                    // Boat is state$signal. State 0 reads Disarm, 1 reads Arm and any other value,
                    // including an empty one, reads Voyage. The signal part is stored untouched,
                    // and a value without $ throws on the missing index.
                    var boatArr = mbudata["Boat"].AsString.Split('$');
                    if (boatArr[0] == "0")
                    {
                        status = "Disarm";
                    }
                    else if (boatArr[0] == "1")
                    {
                        status = "Arm";
                    }
                    else
                    {
                        status = "Voyage";
                    }
                    savembu.Boat = new Boat
                    {
                        BoatStatus = status,
                        BoatSignalStatus = boatArr[1],
                    };
                }

                if (mbudata.Contains("Ecu"))
                {

                    // Ecu is tamper$inputs$onboard$extended. Inputs need eight flag characters,
                    // onboard four and extended eight, each decoded separately.
                    // 0$01000000$1100$00000000 gives tamper Normal, input 2 Alert, onboard 1 and 2
                    // ON and all extended outputs OFF. A shorter part makes Substring throw.
                    var ecuArr = mbudata["Ecu"].AsString.Split('$');

                    string secondValue = ecuArr[1];
                    string thirdValue = ecuArr[2];
                    string fourthValue = ecuArr[3];

                    savembu.EmergencyUnit = new EmergencyUnit
                    {
                        EmergencyTamper = getStatus(ecuArr[0]),
                        EmergencyInput1 = getStatus(secondValue.Substring(0, 1)),
                        EmergencyInput2 = getStatus(secondValue.Substring(1, 1)),
                        EmergencyInput3 = getStatus(secondValue.Substring(2, 1)),
                        EmergencyInput4 = getStatus(secondValue.Substring(3, 1)),
                        EmergencyInput5 = getStatus(secondValue.Substring(4, 1)),
                        EmergencyInput6 = getStatus(secondValue.Substring(5, 1)),
                        EmergencyInput7 = getStatus(secondValue.Substring(6, 1)),
                        EmergencyInput8 = getStatus(secondValue.Substring(7, 1)),
                        OnboardOutput1 = getoutputStatus(thirdValue.Substring(0, 1)),
                        OnboardOutput2 = getoutputStatus(thirdValue.Substring(1, 1)),
                        OnboardOutput3 = getoutputStatus(thirdValue.Substring(2, 1)),
                        OnboardOutput4 = getoutputStatus(thirdValue.Substring(3, 1)),
                        ExtendedOutput1 = getoutputStatus(fourthValue.Substring(0, 1)),
                        ExtendedOutput2 = getoutputStatus(fourthValue.Substring(1, 1)),
                        ExtendedOutput3 = getoutputStatus(fourthValue.Substring(2, 1)),
                        ExtendedOutput4 = getoutputStatus(fourthValue.Substring(3, 1)),
                        ExtendedOutput5 = getoutputStatus(fourthValue.Substring(4, 1)),
                        ExtendedOutput6 = getoutputStatus(fourthValue.Substring(5, 1)),
                        ExtendedOutput7 = getoutputStatus(fourthValue.Substring(6, 1)),
                        ExtendedOutput8 = getoutputStatus(fourthValue.Substring(7, 1)),
                    };
                }
                if (mbudata.Contains("Ble"))
                {
                    // Ble is status$total$unhealthy$panic$tags; only the status is translated, and
                    // the four counts are kept as received text.
                    var bleArr = mbudata["Ble"].AsString.Split('$');
                    savembu.Bluetooth = new Bluetooth
                    {
                        BluetoothStatus = getOnOFFStatus(bleArr[0]),
                        TotalVoyagersCount = bleArr[1],
                        VoyagersunHealthCount = bleArr[2],
                        PanicVoyagersCount = bleArr[3],
                        VoyagersTagsStatus = bleArr[4],
                    };
                }
                if (mbudata.Contains("Cel"))
                {

                    // Cel is strength$mode, mapped through getSignalStrenght and NetworkMode;
                    // codes outside their ranges become empty text.
                    var celArr = mbudata["Cel"].AsString.Split('$');
                    savembu.Cellular = new Cellular
                    {
                        CellularSignalStrength = getSignalStrenght(celArr[0]),
                        CellularNetMode = NetworkMode(celArr[1])
                    };
                }
                // Sat, Blr and Hmi are single codes read through getOnOFFStatus, so only 0 and 1
                // produce a status.
                if (mbudata.Contains("Sat"))
                    savembu.Satellite = new Satellite
                    {
                        SatelliteStatus = getOnOFFStatus(mbudata["Sat"].AsString),
                    };
                if (mbudata.Contains("Blr"))
                    savembu.BoatLocator = new Boatlocator
                    {
                        BoatLocatorStatus = getOnOFFStatus(mbudata["Blr"].AsString),
                    };
                if (mbudata.Contains("Nlr"))
                {
                    // Nlr is total$unhealthy$locator, stored as three raw strings.
                    var nlrdata = mbudata["Nlr"].AsString.Split('$');
                    savembu.Netlocator = new Netlocator
                    {
                        TotalNetLocator = nlrdata[0],
                        NetLocatorunHealthy = nlrdata[1],
                        NetLocator = nlrdata[2],
                    };
                }
                if (mbudata.Contains("Hmi"))
                {
                    savembu.Hmi = new Hmi
                    {
                        HMIStatus = getOnOFFStatus(mbudata["Hmi"].AsString)
                    };
                }
            }
            catch (Exception ex)
            {
                Log.writelog("Error in SaveMBU: " + ex.Message);
            }
            return savembu;
        }

        /// <summary>
        /// Builds the slave bridge unit from up to five room strings keyed Enr, Cpr, Acr, Csr and
        /// Dfr. An absent key leaves that room null. A present but malformed string comes back as
        /// an empty room object from its parser. A null document makes Contains throw, which is
        /// logged and yields an empty SBU.
        /// </summary>
        private SBU SaveSBU(BsonDocument sbuDoc)
        {
            SBU sbu = new SBU();
            try
            {
                

                // Map each room type from its respective section in SBU
                sbu.EngineRoom = sbuDoc.Contains("Enr")
                        ? Engineroomdata(sbuDoc["Enr"].AsString)
                        : null;

                sbu.CaptionRoom = sbuDoc.Contains("Cpr")
                        ? CaptionRoomdata(sbuDoc["Cpr"].AsString)
                        : null;

                sbu.AccomadationRoom = sbuDoc.Contains("Acr")
                        ? AccomadationRoomdata(sbuDoc["Acr"].AsString)
                        : null;

                sbu.ColdStorageRoom = sbuDoc.Contains("Csr")
                        ? ColdStorageRoomdata(sbuDoc["Csr"].AsString)
                        : null;

                sbu.DeepFreezerRoom = sbuDoc.Contains("Dfr")
                        ? DeepFreezerRoomdata(sbuDoc["Dfr"].AsString)
                        : null;
            }
            catch (Exception ex)
            {
                Log.writelog("Error in SaveSBU: " + ex.Message);
            }
            return sbu;
        }
        /// <summary>
        /// Decodes the weather station document. Wst is the status code, Wtp the position text, Wdt
        /// the last update text and Wda the $-separated readings handed to weatherdata. Missing
        /// keys give Unknown status and null fields rather than errors.
        /// </summary>
        private WST SaveWST(BsonDocument wstDoc)
        {
            WST savewst = new WST();
            try
            {

                string status = wstDoc.Contains("Wst") ? wstDoc["Wst"].ToString() : "";
                // ToUpper lets a lowercase d also map to Disable. A missing Wst becomes empty text
                // and so falls to Unknown.
                switch (status.ToUpper())
                {
                    case "0":
                        savewst.Status = "Online";
                        break;
                    case "1":
                        savewst.Status = "Offline";
                        break;
                    case "2":
                        savewst.Status = "Processing";
                        break;
                    case "D":
                        savewst.Status = "Disable";
                        break;
                    default:
                        savewst.Status = "Unknown";
                        break;
                }
                savewst.GPS = wstDoc.Contains("Wtp") ? wstDoc["Wtp"].ToString() : null;
                savewst.LastUpdatedTime = wstDoc.Contains("Wdt") ? wstDoc["Wdt"].ToString() : null;
                savewst.WeatherData = weatherdata(wstDoc.Contains("Wda") ? wstDoc["Wda"].ToString() : null);
                
            }
            catch (Exception ex)
            {
                Log.writelog("Error in SaveSBU: " + ex.Message);
            }
            return savewst;
        }

        /// <summary>
        /// Decodes an engine room string by position: 0 communication, 1 tamper, 2 eight input
        /// flags, 3 smoke, 4 six output flags. Parts 5 to 9 are temperature, humidity, coolant
        /// temperature, oil pressure and RPM as raw text. At least ten parts and those flag lengths
        /// are required; anything shorter throws, and the catch returns a blank EngineRoom.
        /// </summary>
        private EngineRoom Engineroomdata(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Log.writelog("Engineroomdata: Input raw string is null or empty.");
                    return new EngineRoom();
                }

                var enrArr = raw.Split('$');

                // secondValue and fifthValue are the flag strings at indexes 2 and 4; each
                // character stands for one input or output.
                string secondValue = enrArr[2];
                string fifthValue = enrArr[4];


                return new EngineRoom
                {
                    ENG_Communication = RoomcomStatus(enrArr[0]),
                    ENG_Tamper = getStatus(enrArr[1]),
                    ENG_Panic = getStatus(secondValue.Substring(0, 1)),
                    ENG_Help = getStatus(secondValue.Substring(1, 1)),
                    ENG_ACKInput = getStatus(secondValue.Substring(2, 1)),
                    ENG_PIR = getStatus(secondValue.Substring(3, 1)),
                    ENG_DoorSensor = getStatus(secondValue.Substring(4, 1)),
                    ENG_Spare1IN = getStatus(secondValue.Substring(5, 1)),
                    ENG_Bilgesensor1 = getStatus(secondValue.Substring(6, 1)),
                    ENG_Bilgesensor2 = getStatus(secondValue.Substring(7, 1)),
                    ENG_Smoke = roomsmokeStatus(enrArr[3]),
                    ENG_Light1 = getoutputStatus(fifthValue.Substring(0, 1)),
                    ENG_Light2 = getoutputStatus(fifthValue.Substring(1, 1)),
                    ENG_Fan1 = getoutputStatus(fifthValue.Substring(2, 1)),
                    ENG_Fan2 = getoutputStatus(fifthValue.Substring(3, 1)),
                    ENG_Spare1 = getoutputStatus(fifthValue.Substring(4, 1)),
                    ENG_BilgePump = getoutputStatus(fifthValue.Substring(5, 1)),
                    ENG_InternalTemperature = enrArr[5],
                    ENG_InternalHumidity = enrArr[6],
                    ENG_CoolantTemp = enrArr[7],
                    ENG_OilPressure = enrArr[8],
                    ENG_RPM = enrArr[9],
                };
            }
            catch (Exception ex)
            {
                Log.writelog("Engineroomdata: Exception - " + ex.Message);
                // Return a default instance on any unhandled error
                return new EngineRoom();
            }
        }

        /// <summary>
        /// Same positional layout as the engine room, but only seven parts are read, ending with
        /// temperature and humidity, and the last three input flags are spare inputs. A malformed
        /// string yields a blank CaptionRoom, and the empty-input log line reuses the engine room
        /// wording.
        /// </summary>
        private CaptionRoom CaptionRoomdata(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Log.writelog("Engineroomdata: Input raw string is null or empty.");
                    return new CaptionRoom();
                }

                var cprArr = raw.Split('$');

                string secondValue = cprArr[2];
                string fifthValue = cprArr[4];

                return new CaptionRoom
                {
                    CPR_Communication = RoomcomStatus(cprArr[0]),
                    CPR_Tamper = getStatus(cprArr[1]),
                    CPR_Panic = getStatus(secondValue.Substring(0, 1)),
                    CPR_Help = getStatus(secondValue.Substring(1, 1)),
                    CPR_ACKInput = getStatus(secondValue.Substring(2, 1)),
                    CPR_PIR = getStatus(secondValue.Substring(3, 1)),
                    CPR_DoorSensor = getStatus(secondValue.Substring(4, 1)),
                    CPR_Spare1IN = getStatus(secondValue.Substring(5, 1)),
                    CPR_Spare2IN = getStatus(secondValue.Substring(6, 1)),
                    CPR_Spare3IN = getStatus(secondValue.Substring(7, 1)),
                    CPR_Smoke = roomsmokeStatus(cprArr[3]),
                    CPR_Light1 = getoutputStatus(fifthValue.Substring(0, 1)),
                    CPR_Light2 = getoutputStatus(fifthValue.Substring(1, 1)),
                    CPR_Fan1 = getoutputStatus(fifthValue.Substring(2, 1)),
                    CPR_Fan2 = getoutputStatus(fifthValue.Substring(3, 1)),
                    CPR_Spare1 = getoutputStatus(fifthValue.Substring(4, 1)),
                    CPR_Spare2 = getoutputStatus(fifthValue.Substring(5, 1)),
                    CPR_InternalTemperature = cprArr[5],
                    CPR_InternalHumidity = cprArr[6]
                };
            }
            catch (Exception ex)
            {
                Log.writelog("CaptionRoom: Exception - " + ex.Message);
                // Return a default instance on any unhandled error
                return new CaptionRoom();
            }
        }

        /// <summary>
        /// Same seven-part layout and flag lengths as CaptionRoomdata, written to the ACR_ fields;
        /// a blank or malformed string yields an empty object.
        /// </summary>
        private AccomadationRoom AccomadationRoomdata(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Log.writelog("Engineroomdata: Input raw string is null or empty.");
                    return new AccomadationRoom();
                }

                var acrArr = raw.Split('$');


                string secondValue = acrArr[2];
                string fifthValue = acrArr[4];


                return new AccomadationRoom
                {
                    ACR_Communication = RoomcomStatus(acrArr[0]),
                    ACR_Tamper = getStatus(acrArr[1]),
                    ACR_Panic = getStatus(secondValue.Substring(0, 1)),
                    ACR_Help = getStatus(secondValue.Substring(1, 1)),
                    ACR_ACKInput = getStatus(secondValue.Substring(2, 1)),
                    ACR_PIR = getStatus(secondValue.Substring(3, 1)),
                    ACR_DoorSensor = getStatus(secondValue.Substring(4, 1)),
                    ACR_Spare1IN = getStatus(secondValue.Substring(5, 1)),
                    ACR_Spare2IN = getStatus(secondValue.Substring(6, 1)),
                    ACR_Spare3IN = getStatus(secondValue.Substring(7, 1)),
                    ACR_Smoke = roomsmokeStatus(acrArr[3]),
                    ACR_Light1 = getoutputStatus(fifthValue.Substring(0, 1)),
                    ACR_Light2 = getoutputStatus(fifthValue.Substring(1, 1)),
                    ACR_Fan1 = getoutputStatus(fifthValue.Substring(2, 1)),
                    ACR_Fan2 = getoutputStatus(fifthValue.Substring(3, 1)),
                    ACR_Spare1 = getoutputStatus(fifthValue.Substring(4, 1)),
                    ACR_Spare2 = getoutputStatus(fifthValue.Substring(5, 1)),
                    ACR_InternalTemperature = acrArr[5],
                    ACR_InternalHumidity = acrArr[6]
                };
            }
            catch (Exception ex)
            {
                Log.writelog("AccomadationRoom: Exception - " + ex.Message);
                // Return a default instance on any unhandled error
                return new AccomadationRoom();
            }
        }
        /// <summary>
        /// Same seven-part layout as CaptionRoomdata, written to the CSR_ fields; malformed input
        /// is logged and returns a blank ColdStorageRoom.
        /// </summary>
        private ColdStorageRoom ColdStorageRoomdata(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Log.writelog("Engineroomdata: Input raw string is null or empty.");
                    return new ColdStorageRoom();
                }

                var csrArr = raw.Split('$');


                string secondValue = csrArr[2];
                string fifthValue = csrArr[4];


                return new ColdStorageRoom
                {
                    CSR_Communication = RoomcomStatus(csrArr[0]),
                    CSR_Tamper = getStatus(csrArr[1]),
                    CSR_Panic = getStatus(secondValue.Substring(0, 1)),
                    CSR_Help = getStatus(secondValue.Substring(1, 1)),
                    CSR_ACKInput = getStatus(secondValue.Substring(2, 1)),
                    CSR_PIR = getStatus(secondValue.Substring(3, 1)),
                    CSR_DoorSensor = getStatus(secondValue.Substring(4, 1)),
                    CSR_Spare1IN = getStatus(secondValue.Substring(5, 1)),
                    CSR_Spare2IN = getStatus(secondValue.Substring(6, 1)),
                    CSR_Spare3IN = getStatus(secondValue.Substring(7, 1)),
                    CSR_Smoke = roomsmokeStatus(csrArr[3]),
                    CSR_Light1 = getoutputStatus(fifthValue.Substring(0, 1)),
                    CSR_Light2 = getoutputStatus(fifthValue.Substring(1, 1)),
                    CSR_Fan1 = getoutputStatus(fifthValue.Substring(2, 1)),
                    CSR_Fan2 = getoutputStatus(fifthValue.Substring(3, 1)),
                    CSR_Spare1 = getoutputStatus(fifthValue.Substring(4, 1)),
                    CSR_Spare2 = getoutputStatus(fifthValue.Substring(5, 1)),
                    CSR_InternalTemperature = csrArr[5],
                    CSR_InternalHumidity = csrArr[6]
                };
            }
            catch (Exception ex)
            {
                Log.writelog("ColdStorageRoom: Exception - " + ex.Message);
                // Return a default instance on any unhandled error
                return new ColdStorageRoom();
            }
        }
        /// <summary>
        /// Same seven-part layout as CaptionRoomdata, written to the DFR_ fields; malformed input
        /// is logged and returns a blank DeepFreezerRoom.
        /// </summary>
        private DeepFreezerRoom DeepFreezerRoomdata(string raw)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    Log.writelog("Engineroomdata: Input raw string is null or empty.");
                    return new DeepFreezerRoom();
                }

                var dfrArr = raw.Split('$');


                string secondValue = dfrArr[2];
                string fifthValue = dfrArr[4];

                return new DeepFreezerRoom
                {
                    DFR_Communication = RoomcomStatus(dfrArr[0]),
                    DFR_Tamper = getStatus(dfrArr[1]),
                    DFR_Panic = getStatus(secondValue.Substring(0, 1)),
                    DFR_Help = getStatus(secondValue.Substring(1, 1)),
                    DFR_ACKInput = getStatus(secondValue.Substring(2, 1)),
                    DFR_PIR = getStatus(secondValue.Substring(3, 1)),
                    DFR_DoorSensor = getStatus(secondValue.Substring(4, 1)),
                    DFR_Spare1IN = getStatus(secondValue.Substring(5, 1)),
                    DFR_Spare2IN = getStatus(secondValue.Substring(6, 1)),
                    DFR_Spare3IN = getStatus(secondValue.Substring(7, 1)),
                    DFR_Smoke = roomsmokeStatus(dfrArr[3]),
                    DFR_Light1 = getoutputStatus(fifthValue.Substring(0, 1)),
                    DFR_Light2 = getoutputStatus(fifthValue.Substring(1, 1)),
                    DFR_Fan1 = getoutputStatus(fifthValue.Substring(2, 1)),
                    DFR_Fan2 = getoutputStatus(fifthValue.Substring(3, 1)),
                    DFR_Spare1 = getoutputStatus(fifthValue.Substring(4, 1)),
                    DFR_Spare2 = getoutputStatus(fifthValue.Substring(5, 1)),
                    DFR_InternalTemperature = dfrArr[5],
                    DFR_InternalHumidity = dfrArr[6]
                };
            }
            catch (Exception ex)
            {
                Log.writelog("DeepFreezerRoom: Exception - " + ex.Message);
                // Return a default instance on any unhandled error
                return new DeepFreezerRoom();
            }
        }

        /// <summary>
        /// Maps a one-character input flag: D Disable, 0 Normal, 1 Alert. Any other value,
        /// including null, returns empty text, so an unexpected code shows up as a blank status
        /// instead of an error.
        /// </summary>
        private string getStatus(string val)
        {
            string status = "";
            if (val == "D")
            {
                status = "Disable";
            }
            else if (val == "0")
            {
                status = "Normal";
            }
            else if (val == "1")
            {
                status = "Alert";
            }
            return status;
        }
        /// <summary>
        /// Output flags add 9 for Load Failure on top of D Disable, 0 OFF and 1 ON; unknown codes
        /// give empty text.
        /// </summary>
        private string getoutputStatus(string val)
        {
            string status = "";
            if (val == "D")
            {
                status = "Disable";
            }
            else if (val == "0")
            {
                status = "OFF";
            }
            else if (val == "1")
            {
                status = "ON";
            }
            else if (val == "9")
            {
                status = "Load Failure";
            }
            return status;
        }
        /// <summary>
        /// Two-state mapping used for Ble, Sat, Blr and Hmi: 0 Online, 1 Offline, anything else
        /// empty.
        /// </summary>
        private string getOnOFFStatus(string val)
        {
            string status = "";
            if (val == "0")
            {
                status = "Online";
            }
            else if (val == "1")
            {
                status = "Offline";
            }
            return status;
        }
        /// <summary>
        /// Five-level cellular strength from 0 No Signal to 4 Excellent; values outside 0 to 4 give
        /// empty text.
        /// </summary>
        private string getSignalStrenght(string val)
        {
            string status = "";
            if (val == "0")
            {
                status = "No Signal";
            }
            else if (val == "1")
            {
                status = "Marginal";
            }
            else if (val == "2")
            {
                status = "Ok";
            }
            else if (val == "3")
            {
                status = "Good";
            }
            else if (val == "4")
            {
                status = "Excellent";
            }
            return status;
        }
        /// <summary>
        /// Cellular mode code: 0 Auto, 1 GSM, 2 LTE, otherwise empty.
        /// </summary>
        private string NetworkMode(string val)
        {
            string status = "";
            if (val == "0")
            {
                status = "Auto";
            }
            else if (val == "1")
            {
                status = "GSM";
            }
            else if (val == "2")
            {
                status = "LTE";
            }
            return status;
        }

        /// <summary>
        /// Room link status uses the same codes as the weather station status in SaveWST, but an
        /// unknown code gives empty text here instead of Unknown.
        /// </summary>
        private string RoomcomStatus(string val)
        {
            string status = "";
            if (val == "D")
            {
                status = "Disable";
            }
            else if (val == "2")
            {
                status = "Processing";
            }
            else if (val == "0")
            {
                status = "Online";
            }
            else if (val == "1")
            {
                status = "Offline";
            }
            return status;
        }
        /// <summary>
        /// Smoke sensor code, which unlike the other inputs can also be N for Not Connected.
        /// </summary>
        private string roomsmokeStatus(string val)
        {
            string status = "";
            if (val == "D")
            {
                status = "Disable";
            }
            else if (val == "N")
            {
                status = "Not Connected";
            }
            else if (val == "0")
            {
                status = "Normal";
            }
            else if (val == "1")
            {
                status = "Alert";
            }
            return status;
        }
        /// <summary>
        /// Splits the Wda readings into wind speed, wind direction, humidity, temperature and
        /// rainfall, in that order. With fewer than five parts every field stays at its default;
        /// parts beyond the fifth are ignored.
        /// </summary>
        private WeatherStationData weatherdata(string wstDoc)
        {
            WeatherStationData weatherdata = new WeatherStationData();
            try
            {
                if (!string.IsNullOrWhiteSpace(wstDoc))
                {
                    var weatherArr = wstDoc.Split('$');
                    if (weatherArr.Length >= 5)
                    {
                        weatherdata.WindSpeed = weatherArr[0];
                        weatherdata.WindDirection = weatherArr[1];
                        weatherdata.Humidity = weatherArr[2];
                        weatherdata.Temperature = weatherArr[3];
                        weatherdata.Rainfall = weatherArr[4];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.writelog("Error in SaveWST: " + ex.Message);
            }
            return weatherdata;

        }

        /// <summary>
        /// Looks up the text for the two-digit decimal code produced in SOSData from the device's
        /// hex code, so a device code of 19 arrives here as "25". Codes outside 00 to 25 get the
        /// fallback text, and the table is rebuilt on each call.
        /// </summary>
        private string GetSosAlerts(string value)
        {
            var sosMessages = new Dictionary<string, string>
            {
                {"00", "Crew member overboard,need rescue now!" },
                {"01", "Caught in storm,losing control of fishing vessel!" },
                {"02", "Vessel capsized, crew in sea water!" },
                {"03", "Heavy waves hitting vessel,risk of sinking!"  },
                {"04", "Rudder stuck, unable to steer!" },
                {"05", "Vessel sinking, all crew abandoning vessel!" },
                {"06", "Fire in engine area, flames spreading!" },
                {"07", "Crew injured,medical emergency aboard." },
                {"08", "SOS / Distress." },
                {"09", "Water entering vessel/flooding,need assistance. " },
                {"10", "Lost all lights and power, need support." },
                {"11", "Lost communication with shore, need help." },
                {"12", "Engine failure in rough sea, require towing." },
                {"13", "Fuel leak detected, risk of fire." },
                {"14", "Anchor stuck, cannot free the boat ." },
                {"15", "Vessel grounded near reef, need help." },
                {"16", "Pumps not working,water level rising." },
                {"17", "Unknown vessel approaching, possible threat." },
                {"18", "Severe weather alert:storm/cyclone/tsunami." },
                {"19", "Critical fuel shortage." },
                {"20", "Ok, Message received." },
                {"21", "Fish catching is good" },
                {"22", "Fish catching is moderate." },
                {"23", "Fish catching is bad" },
                {"24", "Fishing stopped." },
                {"25", "Call me" },
            };

            return sosMessages.TryGetValue(value, out var msg) ? msg : "Unknown alert code.";

        }

        /// <summary>
        /// Sends push messages for one boat using one of two recipient rules, chosen by the title.
        /// For "SOS Alerts" it notifies active users who hold role 2, own the boat, or list the
        /// boat with configuration option 3, and stores nothing. For any other title the boat must
        /// be active with an Active subscription, and each matching user gets a NotificationData
        /// row. Every exception is logged and swallowed.
        /// </summary>
        public async Task pushNotification(BoatModel boat, string title, string body, string triggeredIst)
        {
            try
            {

            // Push Notification To All Matching Users
            if (title == "SOS Alerts")
            {
                    // All active users are loaded and filtered in memory. RoleId and BoatID are
                    // comma-separated lists and Configuration is #-separated, compared without
                    // trimming, so a RoleId of 1,2 matches but 1, 2 does not.
                    var mappedUsers = _usersCollection.Find(u => u.IsActive)
                    .ToList()   // fetch everything
                    .Where(u =>
                        u.RoleId.Split(',').Contains("2")                                          // SuperUser
                        || u.UserId == boat.OwnerId                             // Boat Owner
                        || (                                                    // Boat Admin (dynamic)
                            !string.IsNullOrWhiteSpace(u.BoatID) &&
                            u.BoatID.Split(',').Contains(boat.BoatID) &&
                            u.BoatConfigurations != null &&
                            u.BoatConfigurations.Any(b =>
                                b.BoatID == boat.BoatID &&
                                b.Configuration.Split('#').Contains("3")    // check inside config
                            )
                        )
                    )
                    .ToList();

                if (mappedUsers == null)
                {
                    Log.writelog("No users mapped to BoatID " + boat.BoatID);
                    return;
                }



                foreach (var user in mappedUsers)
                {

                    // Users without a MobileKey are logged and skipped. The data payload tags the
                    // push with type and route SOS plus the user's RoleId and the BoatID.
                    if (!string.IsNullOrEmpty(user.MobileKey))
                    {


                        var Data = new Dictionary<string, string>
                    {
                    { "type", "SOS" },
                    { "RoleID", user.RoleId.ToString() },
                    { "BoatID", boat.BoatID },
                    { "click_action", "FLUTTER_NOTIFICATION_CLICK" },
                    { "route", "SOS" }
                    };
                        await _userService.SendNotification(user.MobileKey, title, body, Data);


                        Log.writelog("Notification sent to UserID " + user.UserId + " (" + user.Username + ") for BoatID " + boat.BoatID);
                    }
                    else
                    {
                        Log.writelog("User " + user.UserId + " (" + user.Username + ") has no MobileKey — skipping notification.");
                    }

                }

            }
            else
            {

                // Non-SOS alerts go out only when the boat is active and its SubscriptionStatus is
                // exactly Active; otherwise nothing is sent or stored.
                var boatidAvailable = _boatModel.Find(a => a.BoatID == boat.BoatID && a.IsActive == true && a.SubscriptionStatus == "Active").FirstOrDefault();

                    if (boatidAvailable == null)
                    {
                      
                        return;
                    }
                    // Recipients must be active, list role 4 or 5 and list this boat, with entries
                    // trimmed before comparison. Configuration is checked only when the user has a
                    // configuration entry for this boat. With none, or with no configurations at
                    // all, the user qualifies; with one, it must include option 4, so 1#4 passes
                    // and 1#3 does not.
                    var mappedUsers = _userService.GetAllUsers()
   .Where(u =>
       u.IsActive &&
       !string.IsNullOrWhiteSpace(u.RoleId) &&
       // Check if user has RoleId 4 or 5
       u.RoleId.Split(',').Any(r => r.Trim() == "4" || r.Trim() == "5") &&
       // Check if current boat is mapped in user.BoatID
       !string.IsNullOrWhiteSpace(u.BoatID) &&
       u.BoatID.Split(',').Any(b => b.Trim() == boatidAvailable.BoatID) &&
        // Check that Configuration has '4' for this boat
        (u.BoatConfigurations == null ||  // no BoatConfiguration for RoleId 5
         !u.BoatConfigurations.Any(b => b.BoatID == boatidAvailable.BoatID) ||
         u.BoatConfigurations.Any(b =>
             b.BoatID == boatidAvailable.BoatID &&
             !string.IsNullOrWhiteSpace(b.Configuration) &&
             b.Configuration.Split('#').Contains("4")
        ))
   )
   .ToList();

                    if (mappedUsers == null || !mappedUsers.Any())
                {
                    Log.writelog("No users mapped to BoatID " + boatidAvailable.BoatID);
                    return;
                }
                foreach (var user in mappedUsers)
                {
                    if (user.RoleId !="2")
                    {
                            if (!string.IsNullOrEmpty(user.MobileKey))
                            {
                                var Data = new Dictionary<string, string>
                            {
                            { "type", "Alert" },
                            { "RoleID", user.RoleId.ToString() },
                            { "BoatID", boatidAvailable.BoatID },
                            { "click_action", "FLUTTER_NOTIFICATION_CLICK" },
                            { "route", "Alert" }
                            };
                                await _userService.SendNotification(user.MobileKey, title, body, Data);




                                // A fresh id is computed for each user, so each stored row takes
                                // the number after the largest NotificationID present at that
                                // moment.
                                var id = await GetNextNotificationIDAsync();
                                var serno = id;
                                var usernotification = new NotificationData
                                {

                                    NotificationID = serno,
                                    BoatID = boat.BoatID,
                                    BoatName = boat.BoatName,
                                    AlertName = title,
                                    ReceivedTime = triggeredIst,

                                    MobileKey = user.MobileKey,
                                    UserID = user.UserId,
                                    Isactive = true,
                                    Status = "1",
                                    NotificationType = "1"

                                };

                            _notification.InsertOne(usernotification);

                            Log.writelog("Notification sent to UserID " + user.UserId + " (" + user.Username + ") for BoatID " + boatidAvailable.BoatID);

                        }
                        else
                        {
                                // A user without a MobileKey still gets a stored NotificationData
                                // row, so the alert is recorded for them even though no push was
                                // sent.
                                var id = await GetNextNotificationIDAsync();
                                var serno = id;
                                var usernotification = new NotificationData
                                {

                                    NotificationID = serno,
                                    BoatID = boat.BoatID,
                                    BoatName = boat.BoatName,
                                    AlertName = title,
                                    ReceivedTime = triggeredIst,

                                    MobileKey = user.MobileKey,
                                    UserID = user.UserId,
                                    Isactive = true,
                                    Status = "1",
                                    NotificationType = "1"

                                };
                                _notification.InsertOne(usernotification);
                                Log.writelog("User " + user.UserId + " (" + user.Username+ ") has no MobileKey — skipping notification.");
                            }

                        }
                        else
                        {
                                Log.writelog(" notification for UserID " + user.UserId + " (" + user.Username + ") — RoleID " + user.RoleId + " skipping notification.");
                            }

                    }

                }

            }
            catch (Exception ex)
            {
                Log.writelog("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads every NotificationID, drops values that are not integers and returns one more than
        /// the largest. Ids 3, 7 and x give 8, and an empty collection gives 1.
        /// </summary>
        public async Task<string> GetNextNotificationIDAsync()
        {
            var ids = await _notification
                                   .Find(Builders<NotificationData>.Filter.Empty)
                                   .Project(g => g.NotificationID)
                                   .ToListAsync();

            var numericIds = ids
                .Where(id => int.TryParse(id, out _)) // only keep valid numbers
                .Select(int.Parse);

            int maxId = numericIds.Any() ? numericIds.Max() : 0;

            return (maxId + 1).ToString();
        }



        /// <summary>
        /// Parses a UTC timestamp written with dashes or colons between the time parts and returns
        /// it in India Standard Time as yyyy-MM-dd HH:mm:ss. Blank input gives null and any other
        /// shape throws FormatException. FindSystemTimeZoneById throws when the host does not know
        /// that zone id.
        /// </summary>
        private static string ConvertUtcToIst(string utcDateTimeStr)
        {
            // Check if the datetime string is empty or null
            if (string.IsNullOrWhiteSpace(utcDateTimeStr))
            {
                return null;
            }

            // Try parsing with either hyphen or colon between time components
            string[] formats = { "yyyy-MM-dd HH-mm-ss", "yyyy-MM-dd HH:mm:ss" };

            DateTime parsedDateTime;
            if (!DateTime.TryParseExact(utcDateTimeStr, formats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out parsedDateTime))
            {
                throw new FormatException("Invalid UTC datetime received: " + utcDateTimeStr);
            }

            // Treat parsed time as UTC
            parsedDateTime = DateTime.SpecifyKind(parsedDateTime, DateTimeKind.Utc);

            // Convert to IST (UTC+5:30)
            TimeZoneInfo istZone = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");
            DateTime istDateTime = TimeZoneInfo.ConvertTimeFromUtc(parsedDateTime, istZone);

            // Return formatted IST time
            return istDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }


        /// <summary>
        /// Returns every stored alert, newest first, ordered by CurrentTimeStamp parsed as UTC.
        /// Alerts with an empty or unparseable timestamp get DateTime.MinValue and so sort last;
        /// the documents themselves are returned unchanged.
        /// </summary>
        [HttpGet("GetAlert")]
        public ActionResult<List<AlertEventData>> GetAlert()
        {
            try
            {
                // The whole collection is read and sorted in memory because CurrentTimeStamp is a
                // string that has to be normalized before it can be ordered.
                var alert = _Alertdata.Find(c => true).ToList();
                // Parse strings to DateTime for correct sorting, handle null as min date
                var sortedAlerts = alert
                    .Select(a =>
                    {
                        if (string.IsNullOrEmpty(a.CurrentTimeStamp))
                            return new { Alert = a, AlertTime = DateTime.MinValue };

                        // Replace "W0T" with space, remove "Z00"
                        string normalized = a.CurrentTimeStamp.Replace("W0T", " ").Replace("Z00", "");

                        // Convert hyphens between time components into colons
                        var lastSpace = normalized.IndexOf(' ');
                        // The first space splits date from time, and only the time part has its
                        // dashes turned into colons. A value shaped like yyyy-MM-ddW0THH-mm-ssZ00
                        // becomes yyyy-MM-dd HH:mm:ss while the date dashes stay.
                        if (lastSpace > 0)
                        {
                            string datePart = normalized.Substring(0, lastSpace);
                            string timePart = normalized.Substring(lastSpace + 1).Replace("-", ":");
                            normalized = datePart + " " + timePart;
                        }

                        // Parse as UTC
                        if (DateTime.TryParseExact(normalized, "yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal,
                            out var dt))
                        {
                            return new
                            {
                                Alert = a,
                                AlertTime = dt
                            };
                        }
                        else
                        {
                            return new { Alert = a, AlertTime = DateTime.MinValue };
                        }
                    })
                    .OrderByDescending(x => x.AlertTime)
                    .Select(x => x.Alert)
                    .ToList();

                return Ok(sortedAlerts);
            }

            catch (Exception ex)
            {
                Console.WriteLine("Error GetAlert: " + ex.Message);
                return BadRequest();
            }
        }


        /// <summary>
        /// Delegates to the device service. An empty or missing result still answers 200 but with a
        /// plain message string, so callers must accept either a list or a string body; exceptions
        /// become 400 with a generic text.
        /// </summary>
        [HttpGet("GetAlertByUserID")]
        public async Task<ActionResult<List<AlertEventData>>> GetAlertsByUserID(string UserID)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserID))
                {
                    Log.writelog("Validation failed: UserID is null or empty.");
                    return BadRequest(new { Status = "Error", Message = "UserID cannot be null or empty." });
                }
                var alerts = await _deviceService.GetAlertsByUserID(UserID);
                if (alerts == null || !alerts.Any())
                {
                    Log.writelog("No alerts found for this user.");
                    return Ok("No alerts found for this user.");
                }

                return Ok(alerts);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAlertsByUserID: " + ex.Message);
                return BadRequest("An error occurred while fetching alerts.");
            }
        }
        /// <summary>
        /// Counterpart of GetAlertsByUserID for events, including the 200 string reply when nothing
        /// is found; its error text still mentions alerts.
        /// </summary>
        [HttpGet("GetEventByUserID")]
        public async Task<ActionResult<List<EventData>>> GetEventsByUserID(string UserID)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserID))
                {
                    Log.writelog("Validation failed: UserID is null or empty.");
                    return BadRequest(new { Status = "Error", Message = "UserID cannot be null or empty." });
                }
                var Events = await _deviceService.GetEventsByUserID(UserID);
                if (Events == null || !Events.Any())
                {
                    Log.writelog("No Events found for this user.");
                    return Ok("No Events found for this user.");
                }

                return Ok(Events);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetEventsByUserID: " + ex.Message);
                return BadRequest("An error occurred while fetching alerts.");
            }
        }



         /// <summary>
         /// Same max-plus-one scheme as GetNextNotificationIDAsync, over the ReceiverID values of
         /// the SOS message collection. That collection also holds weather requests, so SOS and
         /// weather records share one number sequence.
         /// </summary>
         public async Task<string> GetNextReceiverIDAsync()
        {
            var ids = await _SosNotification
                                   .Find(Builders<TableReceivedMessage>.Filter.Empty)
                                   .Project(g => g.ReceiverID)
                                   .ToListAsync();

            var numericIds = ids
                .Where(id => int.TryParse(id, out _)) // only keep valid numbers
                .Select(int.Parse);

            int maxId = numericIds.Any() ? numericIds.Max() : 0;

            return (maxId + 1).ToString();
        }

        /// <summary>
        /// Single-parameter counterpart of GetRoomData with the same replies: 400 for a blank
        /// BoatID, 200 with a text message for a null result, and an empty 400 on exception.
        /// </summary>
        [HttpGet("GetRoomStatus")]
        public IActionResult GetRoomStatus(string BoatID)
        {

            try
            {

                if (string.IsNullOrEmpty(BoatID))
                {
                    Log.writelog("Validation failed: BoatID is null or empty.");
                    return BadRequest(new { Status = "Error", Message = "BoatID cannot be null or empty." });
                }

                var response = _deviceService.GetRoomStatus(BoatID);
                if (response == null)
                {
                    Log.writelog($"Room data-{response}");
                    return Ok("Room data not Found under this owner or IsActive");
                }
                return Ok(response);
            }

            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatById: " + ex.Message);
                Log.writelog("Error-" + ex.Message);
                return BadRequest();
            }

        }
        /// <summary>
        /// Reads CTZ as one hex byte, reinterprets it as signed and multiplies by 15 minutes. 16 is
        /// 22, giving 330 minutes and +05:30. EC is 236, which as a signed byte is -20, giving -300
        /// minutes and -05:00. Text that is not a one- or two-digit hex value makes Convert.ToByte
        /// throw.
        /// </summary>
        public static string GetTimeZone(string hex)
        {
            byte b = Convert.ToByte(hex, 16);
            sbyte signed = unchecked((sbyte)b);
            int offsetMinutes = signed * 15;
            string sign = offsetMinutes >= 0 ? "+" : "-";
            offsetMinutes = Math.Abs(offsetMinutes);
            int hours = offsetMinutes / 60;      // 5
            int minutes = offsetMinutes % 60;    // 30
            return $"{sign}{hours:00}:{minutes:00}"; // "+05:30"
        }
       
        /// <summary>
        /// Picks at most one queued forward message for the boat's device serial number and marks
        /// it sent. The boat counts as online only when its newest valid-fix keep-alive is at most
        /// two minutes old; otherwise every Queued message for that device becomes pending and null
        /// is returned. Online, messages whose CustomMessage contains 1 or 2 go first, then those
        /// containing 3, then any other, each tier oldest SendTime first.
        /// </summary>
        private async Task<string> QueuedOutgoingMessageAsync(string Boatid)
        {
            try
            {
                bool isOnline = false;
                var boatdetails = await _boatModel.Find(a => a.BoatID == Boatid && a.IsActive == true).FirstOrDefaultAsync();
                if (boatdetails == null)
                {

                    return null;
                }

                // Only keep-alives whose GPS contains $A count, and the newest is chosen by
                // sorting CurrentTimeStamp as stored. The parsed value is subtracted from UtcNow
                // directly, so CTS is treated as UTC. An unparseable timestamp leaves the boat
                // offline.
                var deviceKeepAlive = await _KeepAlivedataCollection.Find(x => x.BoatID == Boatid && x.GPS.Contains("$A")).SortByDescending(x => x.CurrentTimeStamp).FirstOrDefaultAsync();
                if (deviceKeepAlive != null)
                {
                    var date = deviceKeepAlive?.CurrentTimeStamp;

                    if (DateTime.TryParse(date, out var TimestampData))
                    {
                        isOnline = (DateTime.UtcNow - TimestampData).TotalMinutes <= 2;
                    }
                }
                // If not online → mark all as pending and return null
                if (!isOnline)
                {
                    // The lowercase pending status does not match any of the Queued lookups below,
                    // so this method does not offer those messages again.
                    var updatePendingFilter = Builders<ForwardMessageData>.Filter.And(
                        Builders<ForwardMessageData>.Filter.Eq(x => x.DeviceSerialNo, boatdetails.DeviceSerialNo),
                        Builders<ForwardMessageData>.Filter.Eq(x => x.MessageStatus, "Queued"));

                    var updateDefinition = Builders<ForwardMessageData>.Update
                        .Set(x => x.MessageStatus, "pending");

                    await _forwardessagedata.UpdateManyAsync(updatePendingFilter, updateDefinition);

                    return null;
                }
                // Contains matches the digit anywhere in CustomMessage, so any text containing a 1
                // or 2, such as 12 or 31, falls into the first tier.
                var result = await _forwardessagedata
      .Find(x => x.MessageStatus == "Queued" && (x.CustomMessage.Contains("1") ||x.CustomMessage.Contains("2")) && x.DeviceSerialNo == boatdetails.DeviceSerialNo)
      .SortBy(x => x.SendTime)
      .FirstOrDefaultAsync();

                if (result == null)
                {
                    result = await _forwardessagedata
         .Find(x => x.MessageStatus == "Queued" && x.CustomMessage.Contains("3") && x.DeviceSerialNo == boatdetails.DeviceSerialNo)
         .SortBy(x => x.SendTime)
         .FirstOrDefaultAsync();
                }

                if (result == null)
                {
                    result = await _forwardessagedata
        .Find(x => x.MessageStatus == "Queued" && x.DeviceSerialNo == boatdetails.DeviceSerialNo)
        .SortBy(x => x.SendTime)
        .FirstOrDefaultAsync();
                }
                if (result == null)
                {
                    return null;
                }
                // The chosen message is updated through its ForwardMessageIdentifier with status
                // 1, the current UTC send time and the identifier copied into ForwardMessageID,
                // the same marking used in OnDemandWeatherdata.
                var filter = Builders<ForwardMessageData>.Filter.Eq(x => x.ForwardMessageIdentifier, result.ForwardMessageIdentifier);


                var updatetrans = Builders<ForwardMessageData>.Update
                     .Set(x => x.MessageStatus, "1")
                     .Set(x => x.SendTime, DateTime.UtcNow)
                      .Set(x => x.ForwardMessageID, result.ForwardMessageIdentifier);
                await _forwardessagedata.UpdateOneAsync(filter, updatetrans);
                result.MessageStatus = "1";


                return result.CustomMessage;
            }
            catch (Exception ex)
            {
                Log.writelog("Error retrieving queued outgoing message: " + ex.Message);
            }

            return null;
        }


        /// <summary>
        /// Asks the weather service for an average weather message when a boat's counted messages
        /// for the UTC day total exactly one. It counts today's valid-fix keep-alives from the
        /// boat's current device plus today's received messages with an empty AlertMessage. It then
        /// inserts weather unless the stored weather was updated on today's UTC date. Errors are
        /// logged and swallowed so the keep-alive reply still goes out.
        /// </summary>
        public async Task HandleKeepAliveOrSOS(string boatId)
        {
            try
            {
       
                var boatdetails = await _boatModel.Find(b => b.BoatID == boatId && b.IsActive).FirstOrDefaultAsync();
                if (boatdetails == null)
                {
              
                    return;
                }
                // Get start and end of today (UTC)
                var today = DateTime.UtcNow.Date;
                var tomorrow = today.AddDays(1);

                // Fetch TimeStamp of KeepAlive
                var keepAliveCount = await _KeepAlivedataCollection.Find(x => x.BoatID == boatId && x.MAC == boatdetails.DeviceID && x.GPS.Contains("$A")).ToListAsync();

                // Day filtering happens in memory because CurrentTimeStamp is a string; records
                // whose timestamp does not parse are left out of the count.
                keepAliveCount = keepAliveCount
                                    .Where(x => DateTime.TryParse(x.CurrentTimeStamp, out var dt) &&
                                        dt >= today && dt < tomorrow)
                                    .ToList();

                // Fetch SOS button messages
                var microsatlist = await _SosNotification
    .Find(x => x.BoatID == boatId && string.IsNullOrEmpty(x.AlertMessage)).ToListAsync();


               
                // GeneratedDeviceTime holds the raw device CTS, so this window applies to device
                // time. Weather requests from OnDemandWeatherdata, and SOS messages whose code
                // produced no text, both have an empty AlertMessage and are counted here.
                microsatlist = microsatlist
    .Where(x => DateTime.TryParse(x.GeneratedDeviceTime, out var dt) && dt >= today && dt < tomorrow)
    .ToList();



                var serialNo = keepAliveCount.Count + microsatlist.Count;


                // Any total other than exactly one, including zero, returns without touching
                // weather.
                if (serialNo != 1)
                    return; // only 1st message

                // Fetch weather data
                var weatherResult = await _weatherService.GetWeatherDatabyBoatID(boatId);
                bool shouldInsertWeather = false;

                // Weather is refreshed when nothing is stored, when UpdatedOn does not parse, or
                // when its date differs from today's UTC date.
                if (weatherResult == null)
                {
                    shouldInsertWeather = true;
                }
                else if (!DateTime.TryParse(weatherResult.UpdatedOn, out var lastUpdatedDate))
                {
                    shouldInsertWeather = true; // invalid format
                }
                else if (lastUpdatedDate.Date != DateTime.UtcNow.Date)
                {
                    shouldInsertWeather = true; // not today
                }

                if (shouldInsertWeather)
                {
                    await _weatherService.InsertAverageWeathermessage(boatId);
                }

            }
            catch(Exception ex )
            {
                Log.writelog($"HandleKeepAliveOrSOS Error : {ex}");
            }

        }

        /// <summary>
        /// Returns the device service's weather view for a boat: 400 for a blank id, 404 when the
        /// service returns null, otherwise 200 with the result. Exceptions become an empty 400.
        /// </summary>
        [HttpGet("GetWeatherFromKeepAlive")]
        public IActionResult GetWeatherFromKeepAlive(string boatId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(boatId))
                    return BadRequest("BoatID is required.");

                var result = _deviceService.GetWeatherFromKeepAlive(boatId);

                if (result == null)
                    return NotFound();

                return Ok(result);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetWeatherFromKeepAlive: " + ex.Message);
                return BadRequest();
            }
        }
    }
}
