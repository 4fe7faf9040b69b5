 /*
  * Manages boat records in MongoDB: it builds sequential IDs for boats, users, subscriptions and
  * region-history rows, assembles boat views joined with owner, port, GPS and status data, and
  * edits or soft-deletes boats. The constructor copies every collection handle once from the
  * injected MongoDbConnection, so calls share only those handles and no other state. The fuller
  * read methods load the active user list and the port list into memory and match them to each
  * boat, while GPS and status come from one helper call per boat. Edits write region-history rows
  * before updating the boat, and deletes strip the boat from users' comma-separated BoatID lists.
  */
 using MongoDB.Driver;
using Microsoft.Extensions.Configuration;
using Models;
using MongoDBContext;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using System.Linq;

namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {
        /// <summary>
        /// Collection handles used by the methods below; readonly, so each keeps the handle the
        /// constructor assigns.
        /// </summary>
        private readonly IMongoCollection<BoatModel> _boatModel;
        private readonly IMongoCollection<UserModels> _usersCollection;
        private readonly IMongoCollection<Country> _countries;
        private readonly IMongoCollection<State> _states;
        private readonly IMongoCollection<Port> _ports;
        private readonly IMongoCollection<DeviceData> _devicedata;
        private readonly IMongoCollection<TableReceivedMessage> _SosNotification;
        private readonly IMongoCollection<AlertEventData> _Alertdata;
        private readonly IMongoCollection<EventData> _Eventdata;
        private readonly IMongoCollection<Group> _groupModel;
        private readonly IMongoCollection<SubscriptionModel> _Subscription;
        private readonly IMongoCollection<KeepAliveData> _KeepAlivedata;
        private readonly IMongoCollection<RegionBoatModel> _regionBoat;
        private readonly IMongoCollection<FleetModel> _fleetModel;
        private readonly IMongoCollection<BoatRelation> _boatrelation;
        private readonly IMongoCollection<TimelineSavedData> _TimelineSave;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Copies the collection handles from the connection object; the IConfiguration is stored
        /// but not read in this part of the class.
        /// </summary>
        public BoatService(MongoDbConnection mongoDbConnection, IConfiguration configuration)
        {
            _configuration = configuration;
            _usersCollection = mongoDbConnection._usersCollection;
            _boatModel = mongoDbConnection.boatmodel;
            _countries = mongoDbConnection.Countries;
            _states = mongoDbConnection.States;
            _ports = mongoDbConnection.Ports;
            _groupModel = mongoDbConnection.Groups;
            _devicedata = mongoDbConnection.deviceData;
            _SosNotification = mongoDbConnection.sosNotification;
            _Alertdata = mongoDbConnection.Alertdata;
            _Eventdata = mongoDbConnection.Eventdata;
            _KeepAlivedata = mongoDbConnection.KeepAlivedata;
            _Subscription = mongoDbConnection.Subscriptiondata;
            _regionBoat = mongoDbConnection.RegionBoat;
            _fleetModel = mongoDbConnection.Fleets;
            _boatrelation = mongoDbConnection.BoatRelations;
            _TimelineSave = mongoDbConnection.TimelineSave;
        }

       

            /// <summary>
            /// Checks the owner before returning the boat's ID. It throws when no user has a UserId
            /// equal to OwnerId, and also when that user exists but IsActive is false.
            /// </summary>
            public async Task<string> InsertBoat(BoatModel boatModel)
            {
                // Fetch owner details
                var owner = await _usersCollection.Find(u => u.UserId == boatModel.OwnerId && u.IsActive).FirstOrDefaultAsync();
                if (owner == null)
                    throw new InvalidOperationException($"Owner with ID '{boatModel.OwnerId}' not found or not active.");

                // No ID is generated or changed here; the BoatID supplied by the caller is
                // returned as given.
                return boatModel.BoatID;
            }

        public async Task<string> GetNextBoatIDAsync()
        {
            // Projects only BoatID from every boat, active or not, so IDs of soft-deleted boats
            // still count and are not handed out again.
            var existingIds = await _boatModel.Find(FilterDefinition<BoatModel>.Empty).Project(b => b.BoatID).ToListAsync();
            int maxNum = 0;
            if (existingIds.Any())
            {
                // Only IDs of the form "BT" plus an integer count. For example, "BT007", "BT012"
                // and "X1" give the numbers 7 and 12, "X1" being dropped by the prefix check, so
                // maxNum becomes 12.
                var numbers = existingIds
                    .Where(id => !string.IsNullOrEmpty(id) && id.StartsWith("BT"))
                    .Select(id => id.Substring(2))
                    .Where(num => int.TryParse(num, out _))
                    .Select(int.Parse);
                if (numbers.Any())
                    maxNum = numbers.Max();
            }
            // D3 pads to at least three digits: maxNum 12 gives "BT013", an empty collection gives
            // "BT001", and maxNum 999 gives "BT1000".
            return "BT" + (maxNum + 1).ToString("D3");
        }

        public async Task<string> GetNextUserIdAsync()
        {
            // Non-numeric UserIds are skipped. For example, IDs "1", "5" and "admin" leave 1 and
            // 5.
            var ids = (await _usersCollection.Find(FilterDefinition<UserModels>.Empty).Project(u => u.UserId).ToListAsync())
                      .Where(id => int.TryParse(id, out _))
                      .Select(int.Parse);

            // With the example above the result is "6"; with no numeric IDs maxNum is 0 and the
            // first ID is "1".
            int maxNum = ids.Any() ? ids.Max() : 0;
            return (maxNum + 1).ToString();
        }
        public async Task<string> GetNextSUBIdAsync()
        {
            // Same largest-plus-one scheme as user IDs, applied to SubscriptionID; "3" and "10"
            // give "11".
            var ids = (await _Subscription.Find(FilterDefinition<SubscriptionModel>.Empty).Project(u => u.SubscriptionID).ToListAsync())
                      .Where(id => int.TryParse(id, out _))
                      .Select(int.Parse);

            int maxNum = ids.Any() ? ids.Max() : 0;
            return (maxNum + 1).ToString();
        }
        /// <summary>
        /// Same scheme for region-history rows: the largest numeric RegionTransID plus one.
        /// </summary>
        public async Task<string> GetNextTransIdAsync()
        {
            var ids = (await _regionBoat.Find(FilterDefinition<RegionBoatModel>.Empty).Project(r => r.RegionTransID).ToListAsync())
                      .Where(id => int.TryParse(id, out _))
                      .Select(int.Parse);

            // With no numeric RegionTransID yet, the first value returned is "1".
            int maxNum = ids.Any() ? ids.Max() : 0;
            return (maxNum + 1).ToString();
        }
        /// <summary>
        /// Builds the full view of every active boat. Users and ports are each fetched once and
        /// searched in memory per boat, while GPS and status take one helper call per boat.
        /// </summary>
        public List<BoatWithOwnerDto> GetAllBoats()
        {
            try
            {
                var boats = _boatModel.Find(Boat => Boat.IsActive == true).ToList();
                var users = _usersCollection.Find(a => a.IsActive == true).ToList();
                var ports = _ports.Find(p => true).ToList();


                var result = new List<BoatWithOwnerDto>();
                foreach (var boat in boats)
                {
                    // Only active users were loaded, so a boat whose owner is inactive or missing
                    // gets null OwnerName and OwnerContact.
                    var owner = users.FirstOrDefault(u => u.UserId == boat.OwnerId);


                    var latestgps = GetLatestActiveGPS(boat.BoatID);
                    // The boat's Region holds a port ID. It is copied to RegionID, and the
                    // matching PortName goes into Region, which is null when no port matches.
                    var portName = ports.FirstOrDefault(p => p.PortId == boat.Region)?.PortName;
                    var statusInfo = GetBoatStatus(boat.BoatID);
                    var BoatStatus = statusInfo.BoatStatus;
                    var CellularStatus = statusInfo.CellularStatus;
                    var SatelliteStatus = statusInfo.SatelliteStatus;
                    var liveStatus = statusInfo.liveStatus;
                    // A boat with no GPS record reports "0.0" for both coordinates.
                    var latitude = latestgps?.Latitude.ToString() ?? "0.0";
                    var longitude = latestgps?.Longitude.ToString() ?? "0.0";
                    // GpsTime stays null when there is no GPS record, unlike the coordinates,
                    // which get a default.
                    var gpsTime = latestgps?.ReceivedTime.ToString("yyyy-MM-dd HH:mm:ss");
                    result.Add(new BoatWithOwnerDto
                    {
                        
                        BoatName = boat.BoatName,
                        RegistrationNo = boat.RegistrationNo,
                        PermitID = boat.PermitID,
                        BoatID = boat.BoatID,
                        State = boat.State,
                        Country = boat.Country,
                        RegionID = boat.Region,
                        Region = portName,
                        DeviceID = boat.DeviceID,
                        DeviceSerialNo = boat.DeviceSerialNo,
                        OwnerId = boat.OwnerId,
                        IsActive = boat.IsActive,
                        CreatedBy = boat.CreatedBy,
                        CreatedDate = boat.CreatedDate,
                        UpdatedBy = boat.UpdatedBy,
                        UpdatedDate = boat.UpdatedDate,
                        SubscriptionStatus = boat.SubscriptionStatus,
                        CellularStatus = CellularStatus,
                        SatelliteStatus = SatelliteStatus,
                        liveStatus = liveStatus,
                        Latitude = latitude,
                        Longitude = longitude,
                        BoatStatus = BoatStatus,
                        GpsTime = gpsTime,
                        BoatImage = boat.BoatImage,
                        OwnerName = owner?.Username,
                        OwnerContact = owner?.Contact,

                    });
                }
                return result;
            }
            catch (Exception ex)
            {
                // Logs only the message and rethrows with the stack intact, so callers still see
                // the exception.
                Console.WriteLine("Error GetAllBoats: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns one active boat with its owner, its co-owners, region, GPS and status, or null
        /// when no active boat has this ID.
        /// </summary>
        public BoatWithOwnerDto GetBoatById(string BoatID)
        {
            try
            {
                // Get boat details
                var boatdetails = _boatModel.Find(boat => boat.BoatID == BoatID && boat.IsActive == true).FirstOrDefault();
                // An inactive boat is treated the same as a missing one: the result is null, not
                // an exception.
                if (boatdetails == null) return null;

                // Get list of active users
                var userList = _usersCollection.Find(a => a.IsActive == true).ToList();
                // The active users loaded above are matched in memory. Owner becomes null when no
                // active user has the boat's OwnerId. Users lists other active users whose
                // comma-separated RoleId contains "5" and whose comma-separated BoatID contains
                // this ID once trimmed. For example, RoleId "3, 5" with BoatID "BT001, BT002"
                // matches BT002.
                var ports = _ports.Find(p => true).ToList();

                // Safely get the main owner
                var owner = userList.FirstOrDefault(u => u.UserId == boatdetails.OwnerId && u.IsActive) == null
                    ? null
                    : new OwnerDto
                    {
                        UserID = userList.FirstOrDefault(u => u.UserId == boatdetails.OwnerId && u.IsActive).UserId,
                        Username = userList.FirstOrDefault(u => u.UserId == boatdetails.OwnerId && u.IsActive).Username,
                        Contact = userList.FirstOrDefault(u => u.UserId == boatdetails.OwnerId && u.IsActive).Contact,
                        Aadharno = userList.FirstOrDefault(u => u.UserId == boatdetails.OwnerId && u.IsActive).Aadharno,
                        RoleId = userList.FirstOrDefault(u => u.UserId == boatdetails.OwnerId && u.IsActive).RoleId
                    };

                // Fetch users (RoleId = 5) who have this boatId in their BoatID list
               var IndividualOwners = userList
           .Where(u =>
               u.UserId != boatdetails.OwnerId &&       
               u.RoleId.Split(',').Select(r => r.Trim()).Contains("5") &&
               u.IsActive &&
               !string.IsNullOrEmpty(u.BoatID) &&
               u.BoatID.Split(',').Select(b => b.Trim()).Contains(BoatID) 

              

           )
           .Select(u => new OwnerDto
           {
               UserID = u.UserId,
               Username = u.Username,
               Contact = u.Contact,
               Aadharno = u.Aadharno,
               RoleId = u.RoleId.ToString()
           })
           .ToList();
                var latestgps = GetLatestActiveGPS(BoatID);
                // Latitude and Longitude are read through ?. here, so a missing GPS record or a
                // null coordinate gives "0.0".
                var latitude = latestgps?.Latitude?.ToString() ?? "0.0";
                var longitude = latestgps?.Longitude?.ToString() ?? "0.0";
                var gpsTime = latestgps?.ReceivedTime.ToString("yyyy-MM-dd HH:mm:ss");
                var portName = ports.FirstOrDefault(p => p.PortId == boatdetails.Region)?.PortName;
                // Status here comes from GetBoatStatusInfo, while GetAllBoats calls GetBoatStatus.
                var statusInfo = GetBoatStatusInfo(BoatID);
                var BoatStatus = statusInfo.BoatStatus;
                var CellularStatus = statusInfo.CellularStatus;
                var SatelliteStatus = statusInfo.SatelliteStatus;

                // Final result
                return new BoatWithOwnerDto
                {
                    BoatID = boatdetails.BoatID,
                    BoatName = boatdetails.BoatName,
                    RegistrationNo = boatdetails.RegistrationNo,
                    PermitID = boatdetails.PermitID,
                    State = boatdetails.State,
                    Country = boatdetails.Country,
                    RegionID = boatdetails.Region,
                    Region = portName,
                    DeviceID = boatdetails.DeviceID,
                    DeviceSerialNo = boatdetails.DeviceSerialNo,
                    OwnerId = boatdetails.OwnerId,
                    IsActive = boatdetails.IsActive,
                    CreatedBy = boatdetails.CreatedBy,
                    CreatedDate = boatdetails.CreatedDate,
                    UpdatedBy = boatdetails.UpdatedBy,
                    UpdatedDate = boatdetails.UpdatedDate,
                    SubscriptionStatus = boatdetails.SubscriptionStatus,
                    Latitude = latitude,
                    Longitude = longitude,
                    BoatStatus = BoatStatus,
                    CellularStatus = CellularStatus,
                    SatelliteStatus = SatelliteStatus,
                    GpsTime = gpsTime,
                    Owner = owner,
                    Users = IndividualOwners
                };
            }
            catch (Exception ex)
            {
                // Logs and rethrows; the not-found case does not reach here because it returns
                // null.
                Console.WriteLine("Error GetBoatById: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Updates a boat and, when its region changes, records the move in the region-history
        /// collection. It returns the boatModel passed in, not a value reloaded from the database.
        /// </summary>
        public async Task<BoatModel> EditBoat(BoatModel boatModel, string boatId, string updatedUserId)
        {

            // The lookup ignores IsActive, so a soft-deleted boat is found and can be reported as
            // deleted instead of not found.
            var existingBoat = _boatModel.Find(ob => ob.BoatID == boatId).FirstOrDefault();

            if (existingBoat == null)
            {
                throw new InvalidOperationException($"Boat with Boat ID '{boatId}' not found.");
            }

            if (existingBoat.IsActive == false)
            {
                throw new InvalidOperationException($"Boat with Boat ID '{boatId}' deleted.");
            }

            

            // The device check runs only when a new, non-empty DeviceID differs from the stored
            // one. An unchanged or empty DeviceID skips it.
            if (!string.IsNullOrEmpty(boatModel.DeviceID) && existingBoat.DeviceID != boatModel.DeviceID)
            {
                // Only active boats count as holders of a device. The boat being edited cannot
                // match, because its stored DeviceID differs from the requested one.
                var assignedBoat = _boatModel.Find(b => b.DeviceID == boatModel.DeviceID && b.IsActive)
                                             .FirstOrDefault();

                if (assignedBoat != null)
                {
                    throw new InvalidOperationException(
                        $"Device Id '{boatModel.DeviceID}' is already assigned to Boat Id '{assignedBoat.BoatID}'.");
                }
            }

            var currentRegion = existingBoat.Region;
            var newRegion = boatModel.Region;

            

            // The comparison ignores case, so "p01" to "P01" is not a region change and writes no
            // history. A null region compared with a non-empty one is a change.
            bool regionChanged = !string.Equals(currentRegion, newRegion, StringComparison.OrdinalIgnoreCase);

            // The update runs only when the body's BoatID equals the stored one. Otherwise nothing
            // is written and boatModel is returned unchanged.
            if (existingBoat.BoatID == boatModel.BoatID)
            {
                var boatupdate = Builders<BoatModel>.Update
                    .Set(x => x.BoatName, boatModel.BoatName)
                    .Set(x => x.RegistrationNo, boatModel.RegistrationNo)
                    .Set(x => x.PermitID, boatModel.PermitID)
                    .Set(x => x.State, boatModel.State)
                    .Set(x => x.Country, boatModel.Country)
                    .Set(x => x.DeviceID, boatModel.DeviceID)
                    .Set(x => x.Region, boatModel.Region)
                    .Set(x => x.SubscriptionStatus, boatModel.SubscriptionStatus)
                    .Set(x => x.DeviceSerialNo, boatModel.DeviceSerialNo)
                    .Set(x => x.UpdatedBy, updatedUserId)
                    .Set(x => x.UpdatedDate, DateTime.UtcNow.ToIST())
                    .Set(x => x.OwnerId, boatModel.OwnerId)
                    .Set(x => x.BoatImage, boatModel.BoatImage);

                if (regionChanged)
                {
                    // GetNextTransIdAsync runs inside the initializer, so the ID is taken before
                    // the row is inserted.
                    var regionBoatInsert = new RegionBoatModel
                    {
                        RegionTransID = await GetNextTransIdAsync(),
                        BoatID = boatModel.BoatID,
                        AssignedFromDatetime = DateTime.UtcNow.ToIST(),
                        UnAssignedFromDatetime = null,
                        OldRegionID = currentRegion,
                        NewRegionID = newRegion,
                        CreatedUserID = updatedUserId,
                        CreatedDate = DateTime.UtcNow.ToIST(),
                        IsActive = true
                    };

                    await _regionBoat.InsertOneAsync(regionBoatInsert);

                    // The previous history row is closed only when the boat had a region. A first
                    // assignment from a blank region just inserts the new row.
                    if (!string.IsNullOrWhiteSpace(currentRegion))
                    {
                        // Matches the open row that moved the boat into currentRegion. The row
                        // inserted just above cannot match, because its NewRegionID differs from
                        // currentRegion even ignoring case.
                        var filter = Builders<RegionBoatModel>.Filter.Where(x => 
                        x.BoatID == boatModel.BoatID && 
                        x.NewRegionID == currentRegion &&
                        x.UnAssignedFromDatetime == null);

                        var updatePrevMap = Builders<RegionBoatModel>.Update
                            .Set(x => x.UnAssignedFromDatetime, DateTime.UtcNow.ToIST())
                            .Set(x => x.IsActive, false)
                            .Set(x => x.ModifiedDate, DateTime.UtcNow.ToIST())
                            .Set(x => x.ModifiedUserId, updatedUserId);

                        // UpdateOneAsync closes at most one matching open row.
                        await _regionBoat.UpdateOneAsync(filter, updatePrevMap);
                    }
                }

                // Region-history writes above are already stored when this update runs, so they
                // stay in place even if the check below throws.
                var result = await _boatModel.UpdateOneAsync(x => x.BoatID == boatId, boatupdate);

                // ModifiedCount counts only documents whose stored values changed. Zero raises the
                // "No changes detected" error.
                if (result.ModifiedCount == 0)
                {
                    throw new InvalidOperationException($"No changes detected.");
                }
            }
            return boatModel;
        }

        /// <summary>
        /// Soft-deletes a boat and removes its ID from every user's BoatID list.
        /// </summary>
        public void DeleteBoat(string BoatId)
        {
            try
            {
                var Delete = _boatModel.Find(boat => boat.BoatID == BoatId && boat.IsActive == true).FirstOrDefault();
                // Only an active boat is flagged; if the boat is missing or already inactive, the
                // user cleanup below still runs.
                if (Delete != null)
                {
                    var update = Builders<BoatModel>.Update.Set(b => b.IsActive, false);
                    _boatModel.UpdateOne(b => b.BoatID == BoatId, update);
                }

                // The server-side Contains is a substring match, so deleting "BT01" also returns
                // users holding "BT012". The exact comparison below keeps such IDs.
                var users = _usersCollection
                    .Find(u => u.BoatID != null && u.BoatID.Contains(BoatId))
                    .ToList();

                foreach (var user in users)
                {
                    if (!string.IsNullOrEmpty(user.BoatID))
                    {
                        // Splits on commas without trimming and drops only exact matches. For
                        // example, "BT001,BT002" minus BT001 leaves "BT002".
                        var boatIds = user.BoatID
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Where(b => b != BoatId)
                            .ToArray();

                        // An emptied list is stored as null, not as an empty string.
                        string newBoatID = boatIds.Length > 0 ? string.Join(",", boatIds) : null;

                        // Removes the deleted boat's OwnerId from the user's OwnerID list. When no
                        // active boat was found, Delete is null and no non-null entry is removed.
                        var ownerIDs = (user.OwnerID ?? new List<string>())
                            .Where(o => o.ToString() != Delete?.OwnerId)
                            .ToList();

                        var userUpdate = Builders<UserModels>.Update
                            .Set(u => u.BoatID, newBoatID)
                            .Set(u => u.OwnerID, ownerIDs);

                        // Each user is written separately, so an exception part way through leaves
                        // earlier users already updated before it is logged and rethrown.
                        _usersCollection.UpdateOne(u => u.UserId == user.UserId, userUpdate);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteBoat : " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns a short list of the owner's active boats, holding only BoatName and BoatID for
        /// each.
        /// </summary>
        public List<BoatWithOwnerDto> GetBoatByOwnerId(string OwnerID)
        {
            try
            {

                // Find(...).ToList() yields an empty list, not null, when the owner has no active
                // boats.
                var boat = _boatModel.Find(boat => boat.OwnerId == OwnerID && boat.IsActive == true).ToList();
                if (boat == null) return null;
                var users = _usersCollection.Find(a => a.IsActive == true && a.UserId == OwnerID).ToList();
                var ports = _ports.Find(p => true).ToList();
                return boat.Select(boat => new BoatWithOwnerDto
                {
                    
                    BoatName = boat.BoatName,
                    
                    BoatID = boat.BoatID,
                }).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatById: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same full view as GetAllBoats, but limited to active boats of one owner.
        /// </summary>
        public List<BoatWithOwnerDto> GetAllBoatsbyOwnerID(string OwnerID)
        {
            try
            {
                var boats = _boatModel.Find(Boat => Boat.IsActive == true && Boat.OwnerId == OwnerID).ToList();
                // Only the owner's own active record is loaded, so OwnerName and OwnerContact are
                // null when that user is inactive.
                var users = _usersCollection.Find(a => a.IsActive == true && a.UserId == OwnerID).ToList();
                var ports = _ports.Find(p => true).ToList();


                var result = new List<BoatWithOwnerDto>();
                foreach (var boat in boats)
                {
                    var owner = users.FirstOrDefault(u => u.UserId == boat.OwnerId);


                    

                    var portName = ports.FirstOrDefault(p => p.PortId == boat.Region)?.PortName;
                    // Status is taken per boat from GetBoatStatusInfo, as in GetBoatById.
                    var statusInfo = GetBoatStatusInfo(boat.BoatID);
                    var BoatStatus = statusInfo.BoatStatus;
                    var CellularStatus = statusInfo.CellularStatus;
                    var SatelliteStatus = statusInfo.SatelliteStatus;
                    // As in GetBoatById, a missing GPS record or a null coordinate gives "0.0",
                    // and GpsTime stays null when there is no record.
                    var latestgps = GetLatestActiveGPS(boat.BoatID);
                    var latitude = latestgps?.Latitude?.ToString() ?? "0.0";
                    var longitude = latestgps?.Longitude?.ToString() ?? "0.0";
                    var gpsTime = latestgps?.ReceivedTime.ToString("yyyy-MM-dd HH:mm:ss");
                   
                    result.Add(new BoatWithOwnerDto
                    {

                        BoatName = boat.BoatName,
                        RegistrationNo = boat.RegistrationNo,
                        PermitID = boat.PermitID,
                        BoatID = boat.BoatID,
                        State = boat.State,
                        Country = boat.Country,
                        RegionID = boat.Region,
                        Region = portName,
                        DeviceID = boat.DeviceID,
                        OwnerId = boat.OwnerId,
                        IsActive = boat.IsActive,
                        CreatedBy = boat.CreatedBy,
                        CreatedDate = boat.CreatedDate,
                        UpdatedBy = boat.UpdatedBy,
                        UpdatedDate = boat.UpdatedDate,
                        SubscriptionStatus = boat.SubscriptionStatus,
                        DeviceSerialNo = boat.DeviceSerialNo,
                        BoatStatus = BoatStatus,
                        CellularStatus = CellularStatus,
                        SatelliteStatus = SatelliteStatus,
                        Latitude = latitude,
                        Longitude = longitude,
                        GpsTime = gpsTime,
                        BoatImage = boat.BoatImage,
                        OwnerName = owner?.Username,
                        OwnerContact = owner?.Contact,

                    });
                }
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllBoats: " + ex.Message);
                throw;
            }
        }
    }
}
