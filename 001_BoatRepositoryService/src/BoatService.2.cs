/*
 * Reads boats from MongoDB collections and shapes them into BoatWithOwnerDto lists, chosen by who
 * is asking. The choice can come from a user's comma-separated BoatID list, a role that sees every
 * active boat, an agent's groups and their regions, or one region with a subscription filter. Each
 * reader loads the whole ports collection once and resolves each boat's Region id to a PortName in
 * memory. Two methods compare each boat's subscription Validity, parsed as dd-MM-yyyy, with today,
 * and write Inactive to both the boat and its subscription once it has passed. Every reader logs
 * and rethrows on error, while UpdateSubscriptionStatus returns an empty string instead, and the
 * last three methods insert single country, state and port documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Models;
using MongoDB.Driver;
using MongoDBContext;
using System.Globalization;
using System.Security.Cryptography;

namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {
        /// <summary>
        /// Returns the boats in an active user's BoatID list only when that user's RoleId is
        /// exactly "5", so a RoleId such as "2,5" does not match here. All active users are loaded
        /// and filtered in memory. Boats are fetched without an IsActive filter. Each DTO carries
        /// the same one-element Users list describing the requesting user, and Owner is left null.
        /// </summary>
        public List<BoatWithOwnerDto> _GetBoatByUserId(string UserID)
        {
            try
            {
                var users = _usersCollection.Find(a=>a.IsActive==true).ToList();
                var ports = _ports.Find(p => true).ToList();

                var user = users.FirstOrDefault(u => u.UserId == UserID&&u.RoleId=="5");
                // An unknown, inactive or non-"5" user, or one with a null or empty BoatID, gets
                // an empty list rather than null, so callers can always enumerate the result.
                if (user == null || string.IsNullOrEmpty(user.BoatID))
                {
                    return new List<BoatWithOwnerDto>();
                }

                // BoatID holds comma-separated ids, so " B1, ,B2" becomes ["B1", "B2"] after
                // trimming and dropping blanks. The list feeds a single Contains query instead of
                // one query per id.
                var boatIds = user.BoatID.Split(',').Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                var boatQuery = _boatModel.Find(boat => boatIds.Contains(boat.BoatID)).ToList();

                // Built once and shared by reference across every returned DTO, so changing one
                // DTO's Users list changes it for all of them.
                var ownerDto = new List<OwnerDto>
                {
                    new OwnerDto
                    {
                        Username = user.Username,
                        Contact = user.Contact,
                        Aadharno=user.Aadharno,
                        RoleId=user.RoleId,
                    }
                };
                // Region is looked up in the preloaded ports. A boat whose Region matches no
                // PortId gets a null Region name, while RegionID keeps the raw id.
                return boatQuery.Select(b => new BoatWithOwnerDto
                {
                    BoatID = b.BoatID,
                    BoatName = b.BoatName,
                    RegistrationNo = b.RegistrationNo,
                    PermitID = b.PermitID,
                    State = b.State,
                    Country = b.Country,
                    RegionID = b.Region,
                    Region = ports.FirstOrDefault(p => p.PortId == b.Region)?.PortName,
                    DeviceID = b.DeviceID,
                    OwnerId = b.OwnerId,
                    IsActive = b.IsActive,
                    CreatedBy = b.CreatedBy,
                    CreatedDate = b.CreatedDate,
                    UpdatedBy = b.UpdatedBy,
                    UpdatedDate = b.UpdatedDate,
                    SubscriptionStatus = b.SubscriptionStatus,
                    Owner = null,
                    Users = ownerDto

                }).ToList();
            }
            catch (Exception ex)
            {
                // The message is logged and the exception rethrown with a bare throw, so the
                // caller still sees the original stack trace.
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Same as _GetBoatByUserId, except that a user with RoleId "2" and no BoatID gets every
        /// active boat. Any other role with no BoatID gets an empty list, as does an inactive or
        /// unknown UserID.
        /// </summary>
        public List<BoatWithOwnerDto> GetBoatByUser(string UserID)
        {
            try
            {
                var users = _usersCollection.Find(a => a.IsActive == true).ToList();
                var ports = _ports.Find(p => true).ToList();
                // Unlike _GetBoatByUserId there is no role filter on this lookup, so any active
                // user's BoatID list is honoured.
                var user = users.FirstOrDefault(u => u.UserId == UserID);
                if (user == null)
                {
                    return new List<BoatWithOwnerDto>();
                }

                List<BoatModel> boatdata;
                // Role "2" reaches the all-boats branch only when BoatID is empty. A role "2" user
                // with a BoatID list gets just those boats through the else branch.
                if (string.IsNullOrEmpty(user.BoatID) && user.RoleId == "2")
                {
                    // Only this branch filters on IsActive; boats found by id are returned whether
                    // active or not.
                    boatdata = _boatModel.Find(a => a.IsActive == true).ToList();
                }
                else if (string.IsNullOrEmpty(user.BoatID))
                {
                    return new List<BoatWithOwnerDto>();
                }
                else
                {
                    var boatIds = user.BoatID.Split(',').Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                    boatdata = _boatModel.Find(boat => boatIds.Contains(boat.BoatID)).ToList();
                }

                var ownerDto = new List<OwnerDto>
                {
                    new OwnerDto
                    {
                        Username = user.Username,
                        Contact = user.Contact,
                        Aadharno=user.Aadharno,
                        RoleId=user.RoleId,
                    }
                };
                return boatdata.Select(b => new BoatWithOwnerDto
                {
                    BoatID = b.BoatID,
                    BoatName = b.BoatName,
                    RegistrationNo = b.RegistrationNo,
                    PermitID = b.PermitID,
                    State = b.State,
                    Country = b.Country,
                    RegionID = b.Region,
                    Region = ports.FirstOrDefault(p => p.PortId == b.Region)?.PortName,
                    DeviceID = b.DeviceID,
                    OwnerId = b.OwnerId,
                    IsActive = b.IsActive,
                    CreatedBy = b.CreatedBy,
                    CreatedDate = b.CreatedDate,
                    UpdatedBy = b.UpdatedBy,
                    UpdatedDate = b.UpdatedDate,
                    SubscriptionStatus = b.SubscriptionStatus,
                    Owner = null,
                    Users = ownerDto
                }).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Treats RoleId as a comma-separated role list. Boats are returned only for a user holding
        /// role "5" with a BoatID list, and then only those boats whose OwnerId differs from the
        /// user's own UserId. The user comes from one filtered query rather than from loading all
        /// active users.
        /// </summary>
        public List<BoatWithOwnerDto> GetBoatByUserId(string UserID)
        {
            try
            {
                var user = _usersCollection.Find(u => u.UserId == UserID && u.IsActive).FirstOrDefault();
                if (user == null)
                {
                    return new List<BoatWithOwnerDto>();
                }

                var ports = _ports.Find(p => true).ToList();
                // A RoleId of "2, 5" becomes ["2", "5"], so role "5" is found even inside a
                // combined list.
                var roles = user.RoleId?.Split(',').Select(r => r.Trim()).Where(r => !string.IsNullOrEmpty(r)).ToList();

                var allAssociatedBoats = new List<BoatModel>();

                if (roles.Contains("5") && !string.IsNullOrEmpty(user.BoatID))
                {
                    var boatIds = user.BoatID.Split(',').Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                    // Excluding OwnerId == UserId drops boats the user owns. With BoatID "B1,B2"
                    // where B1 is owned by the user, only B2 is kept.
                    var ownedBoats = _boatModel.Find(b => boatIds.Contains(b.BoatID) && b.OwnerId != user.UserId).ToList();
                    allAssociatedBoats.AddRange(ownedBoats);
                }
                // Keeps the first document per BoatID, so two stored documents sharing a BoatID
                // produce a single DTO.
                allAssociatedBoats = allAssociatedBoats.GroupBy(b => b.BoatID).Select(g => g.First()).ToList();

                // Nothing left after filtering returns a fresh empty list, the same shape as the
                // unknown-user case.
                if (!allAssociatedBoats.Any())
                {
                    return new List<BoatWithOwnerDto>();
                }

                var ownerDto = new List<OwnerDto>
        {
            new OwnerDto
            {
                Username = user.Username,
                Contact = user.Contact,
                Aadharno = user.Aadharno,
                RoleId = user.RoleId
            }
        };

                return allAssociatedBoats.Select(b => new BoatWithOwnerDto
                {
                    BoatID = b.BoatID,
                    BoatName = b.BoatName,
                    RegistrationNo = b.RegistrationNo,
                    PermitID = b.PermitID,
                    State = b.State,
                    Country = b.Country,
                    RegionID = b.Region,
                    Region = ports.FirstOrDefault(p => p.PortId == b.Region)?.PortName,
                    DeviceID = b.DeviceID,
                    OwnerId = b.OwnerId,
                    IsActive = b.IsActive,
                    CreatedBy = b.CreatedBy,
                    CreatedDate = b.CreatedDate,
                    UpdatedBy = b.UpdatedBy,
                    UpdatedDate = b.UpdatedDate,
                    SubscriptionStatus = b.SubscriptionStatus,
                    Owner = null,
                    Users = ownerDto
                }).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns boats in the regions covered by an active agent's groups. The agent must have
        /// RoleId exactly "3" and a non-empty GroupIds list. Each DTO sets Owner to the agent and
        /// Users to the active users linked to that boat.
        /// </summary>
        public List<BoatWithOwnerDto> GetBoatByAgentID(string AgentID)
        {
            try
            {
                // The full active-user list is kept because it is reused below to find each boat's
                // linked users without further queries.
                var users = _usersCollection.Find(a => a.IsActive == true).ToList();
                var Agent = users.FirstOrDefault(u => u.UserId == AgentID && u.RoleId == "3");

                if (Agent == null || Agent.GroupIds == null || !Agent.GroupIds.Any())
                {
                    return new List<BoatWithOwnerDto>();
                }

                var ports = _ports.Find(p => true).ToList();


                var assignedGroups = _groupModel.Find(a => Agent.GroupIds.Contains(a.GroupId)).ToList();
                // Each group carries a collection of region ids. Groups with a null collection are
                // skipped, blank ids are removed and duplicates collapsed, so groups covering {R1,
                // R2} and {R2} give [R1, R2].
                var regionIds = assignedGroups.Where(g => g.RegionID != null).SelectMany(g => g.RegionID).Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();

                // With no region ids, the Contains query below could match nothing, so an empty
                // list is returned early without querying boats.
                if (!regionIds.Any())
                {
                    return new List<BoatWithOwnerDto>();
                }
                // No IsActive filter is applied, so inactive boats in those regions are included.
                var regionBasedBoats = _boatModel.Find(b => regionIds.Contains(b.Region)).ToList();
                var agentDto = new OwnerDto
                {
                    Username = Agent.Username,
                    Contact = Agent.Contact,
                    Aadharno = Agent.Aadharno,
                    RoleId = Agent.RoleId
                };

                // Users holds active users whose comma-separated BoatID contains this boat's id
                // after trimming, excluding users whose RoleId is exactly "5". A user with RoleId
                // "2,5" is still included because the whole string is compared. The scan walks all
                // active users once per boat.
                return regionBasedBoats.Select(b => new BoatWithOwnerDto
                {
                    BoatID = b.BoatID,
                    BoatName = b.BoatName,
                    RegistrationNo = b.RegistrationNo,
                    PermitID = b.PermitID,
                    State = b.State,
                    Country = b.Country,
                    RegionID = b.Region,
                    Region = ports.FirstOrDefault(p => p.PortId == b.Region)?.PortName,
                    DeviceID = b.DeviceID,
                    OwnerId = b.OwnerId,
                    IsActive = b.IsActive,
                    CreatedBy = b.CreatedBy,
                    CreatedDate = b.CreatedDate,
                    UpdatedBy = b.UpdatedBy,
                    UpdatedDate = b.UpdatedDate,
                    SubscriptionStatus = b.SubscriptionStatus,
                    Owner = agentDto,
                    Users = users
                        .Where(u => u.BoatID != null &&
                                    u.BoatID.Split(',').Select(id => id.Trim()).Contains(b.BoatID) &&
                                    u.RoleId != "5")
                        .Select(u => new OwnerDto
                        {
                            Username = u.Username,
                            Contact = u.Contact,
                            Aadharno = u.Aadharno,
                            RoleId = u.RoleId
                        }).ToList()
                }).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns active boats in one region, narrowed to an exact, case-sensitive
        /// SubscriptionStatus match unless status is "All". Owner details go into OwnerName and
        /// OwnerContact rather than into Owner or Users.
        /// </summary>
        public List<BoatWithOwnerDto> GetBoatdataByRegions(string regionID,string status)
        {
            try
            {
                var queryBoat = _boatModel.Find(Boat => Boat.IsActive==true && Boat.Region==regionID).ToList();

                // Filtering happens in memory after the database query, so every active boat in
                // the region is read regardless of status.
                if(status!="All")
                {
                    queryBoat = queryBoat.Where(a => a.SubscriptionStatus == status).ToList();
                }
                var boats = queryBoat.ToList();

                var ports = _ports.Find(p => true).ToList();
                return boats.Select(boat =>
                {
                    // One user query runs per boat, with no IsActive condition, so an inactive
                    // owner's name and contact are still shown. A boat with no matching owner
                    // leaves both fields null.
                    var owner = _usersCollection.Find(u => u.UserId == boat.OwnerId).FirstOrDefault();
                    var regionName = ports.FirstOrDefault(p => p.PortId == boat.Region)?.PortName;

                    return new BoatWithOwnerDto
                    {
                        BoatName = boat.BoatName,
                        RegistrationNo = boat.RegistrationNo,
                        PermitID = boat.PermitID,
                        BoatID = boat.BoatID,
                        State = boat.State,
                        Country = boat.Country,
                        Region = regionName,
                        DeviceID = boat.DeviceID,
                        OwnerId = boat.OwnerId,
                        IsActive = boat.IsActive,
                        CreatedBy = boat.CreatedBy,
                        CreatedDate = boat.CreatedDate,
                        UpdatedBy = boat.UpdatedBy,
                        UpdatedDate = boat.UpdatedDate,
                        SubscriptionStatus = boat.SubscriptionStatus,
                        OwnerName = owner?.Username,
                        OwnerContact = owner?.Contact
                    };
                }).ToList();

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetAllBoats: " + ex.Message);
                throw;
            }

        }
        /// <summary>
        /// Selects boats like GetallBoatByUserID, then checks each boat's subscription in two
        /// passes. The first pass writes Inactive for every expired boat. The second builds the
        /// DTOs and reports Inactive for expired boats, because boatdata was read before those
        /// writes.
        /// </summary>
        public async Task<List<BoatWithOwnerDto>> _GetallBoatByUserID(string UserID)
        {
            try
            {
                var user = await _usersCollection.Find(u => u.UserId == UserID && u.IsActive == true).FirstOrDefaultAsync();
                var ports = await _ports.Find(p => true).ToListAsync();
                List<BoatModel> boatdata;

                // An inactive or unknown UserID gets an empty list. Role "2" sees every active
                // boat, ignoring BoatID.
                if (user == null)
                {
                    return new List<BoatWithOwnerDto>();
                }
                if (user.RoleId == "2")
                {
                    boatdata = await _boatModel.Find(a => a.IsActive == true).ToListAsync();
                }
                else
                {
                    // IsNullOrWhiteSpace also treats a BoatID made only of spaces as having no
                    // boats.
                    if (string.IsNullOrWhiteSpace(user.BoatID))
                    {
                        return new List<BoatWithOwnerDto>();
                    }

                    var boatIds = user.BoatID.Split(',').Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                    boatdata = await _boatModel.Find(boat => boatIds.Contains(boat.BoatID)).ToListAsync();
                }

                
                var boatWithOwners = new List<BoatWithOwnerDto>();

                foreach (var boat in boatdata)
                {
                    // Only the first subscription found for a boat is checked. A boat with no
                    // subscription, or one with a blank Validity, is left untouched.
                    var subscription = await _Subscription.Find(a => a.BoatID == boat.BoatID).FirstOrDefaultAsync();

                    if (subscription != null && !string.IsNullOrWhiteSpace(subscription.Validity))
                    {
                        // Validity must be a two-digit day, two-digit month and four-digit year
                        // separated by hyphens, or parsing fails and the boat is skipped. The
                        // parsed value is midnight, and Today > expiryDate is false when Validity
                        // is today, so a subscription lapses only from the following day.
                        if (DateTime.TryParseExact(subscription.Validity.Trim(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiryDate) &&
                            DateTime.Today > expiryDate)
                        {
                            // The boat is written first, then the first subscription document with
                            // the same BoatID. Each UpdateOneAsync changes at most one document.
                            var boatUpdate = Builders<BoatModel>.Update.Set(b => b.SubscriptionStatus, "Inactive");
                            await _boatModel.UpdateOneAsync(b => b.BoatID == boat.BoatID, boatUpdate);

                            var subUpdate = Builders<SubscriptionModel>.Update.Set(s => s.SubscriptionStatus, "Inactive");
                            await _Subscription.UpdateOneAsync(s => s.BoatID == boat.BoatID, subUpdate);
                        }
                    }
                }

                var ownerDto = new OwnerDto
                {
                    Username = user.Username,
                    Contact = user.Contact,
                    Aadharno = user.Aadharno,
                    RoleId = user.RoleId,
                };

                foreach (var b in boatdata)
                {
                    // The subscription is read again rather than reusing the first pass's result,
                    // and the same date rule decides expiry.
                    var subscription = await _Subscription.Find(a => a.BoatID == b.BoatID).FirstOrDefaultAsync();

                    bool isSubscriptionExpired = false;
                    if (subscription != null && !string.IsNullOrWhiteSpace(subscription.Validity))
                    {
                        // Validity is trimmed as in the first loop.
                        if (DateTime.TryParseExact(subscription.Validity.Trim(), "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiryDate))
                        {
                            if (DateTime.Today > expiryDate)
                            {
                                isSubscriptionExpired = true;
                            }
                        }
                    }

                    // The local boatdata still holds the status read before the first pass, so an
                    // expired boat's value is replaced here. Unexpired boats report whatever
                    // status is stored, which may already be Inactive.
                    string finalStatus = isSubscriptionExpired ? "Inactive" : b.SubscriptionStatus;

                    boatWithOwners.Add(new BoatWithOwnerDto
                    {
                        BoatID = b.BoatID,
                        BoatName = b.BoatName,
                        RegistrationNo = b.RegistrationNo,
                        PermitID = b.PermitID,
                        State = b.State,
                        Country = b.Country,
                        RegionID = b.Region, 
                        Region = ports.FirstOrDefault(p => p.PortId == b.Region)?.PortName,
                        DeviceID = b.DeviceID,
                        OwnerId = b.OwnerId,
                        IsActive = b.IsActive,
                        CreatedBy = b.CreatedBy,
                        CreatedDate = b.CreatedDate,
                        UpdatedBy = b.UpdatedBy,
                        UpdatedDate = b.UpdatedDate,
                        SubscriptionStatus = finalStatus,
                        Owner = null,
                        Users = new List<OwnerDto> { ownerDto }
                    });
                }

                return boatWithOwners;
            }
            catch (Exception ex)
            {    
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Runs the same expiry pass as _GetallBoatByUserID without building DTOs and returns how
        /// many boats were marked Inactive as a string, for example "3". A user whose RoleId is not
        /// "2" and whose BoatID is blank gets a message instead of a count.
        /// </summary>
        public async Task<string> UpdateSubscriptionStatus(string UserID)
        {
            try
            {
                var user = await _usersCollection.Find(u => u.UserId == UserID && u.IsActive == true)
                                                 .FirstOrDefaultAsync();

                var ports = _ports.Find(p => true).ToList();

                List<BoatModel> boatdata;

                if (user.RoleId == "2")
                {
                    boatdata = _boatModel.Find(a => a.IsActive == true).ToList();
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(user.BoatID))
                        return "No boats assigned to this user";

                    var boatIds = user.BoatID.Split(',').Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                    boatdata = await _boatModel.Find(boat => boatIds.Contains(boat.BoatID)).ToListAsync();
                }

                int updatedCount = 0;
                var today = DateTime.Today;

                foreach (var boat in boatdata)
                {
                    var subscription = _Subscription.Find(a => a.BoatID == boat.BoatID)
                                                    .FirstOrDefault();

                    if (subscription != null && !string.IsNullOrWhiteSpace(subscription.Validity))
                    {
                        if (DateTime.TryParseExact(subscription.Validity.Trim(), "dd-MM-yyyy",
                                                   CultureInfo.InvariantCulture,
                                                   DateTimeStyles.None, out var expiryDate))
                        {
                            if (today > expiryDate)
                            {
                                var boatUpdate = Builders<BoatModel>.Update
                                    .Set(b => b.SubscriptionStatus, "Inactive");

                                await _boatModel.UpdateOneAsync(b => b.BoatID == boat.BoatID, boatUpdate);

                                var subUpdate = Builders<SubscriptionModel>.Update
                                    .Set(s => s.SubscriptionStatus, "Inactive");

                                await _Subscription.UpdateOneAsync(s => s.BoatID == boat.BoatID, subUpdate);

                                // Counted per boat even when that boat was already Inactive,
                                // because the check looks only at Validity.
                                updatedCount++;
                            }
                        }
                    }
                }

                return $"{updatedCount}"; 
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error UpdateSubscriptionStatus: {ex.Message}");
                // Any exception ends in an empty string, which callers can tell apart from a
                // numeric count or the no-boats message.
                return $"";
            }
        }

        /// <summary>
        /// Same selection as _GetallBoatByUserID but with no subscription checks or writes, so each
        /// DTO shows the stored SubscriptionStatus. Role "2" returns every active boat, even when
        /// the user also has a BoatID list. Other roles get their listed boats whether active or
        /// not.
        /// </summary>
        public async Task<List<BoatWithOwnerDto>> GetallBoatByUserID(string UserID)
        {
            try
            {
                var user = await _usersCollection.Find(u => u.UserId == UserID && u.IsActive == true).FirstOrDefaultAsync();
                var ports = await _ports.Find(p => true).ToListAsync();
                List<BoatModel> boatdata;

                if (user == null)
                {
                    return new List<BoatWithOwnerDto>();
                }
                if (user.RoleId == "2")
                {
                    boatdata = await _boatModel.Find(a => a.IsActive == true).ToListAsync();
                }
                else
                {
                if (string.IsNullOrWhiteSpace(user.BoatID))
                {
                    return new List<BoatWithOwnerDto>();
                }

                    var boatIds = user.BoatID.Split(',').Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                    boatdata = await _boatModel.Find(boat => boatIds.Contains(boat.BoatID)).ToListAsync();
                }
                // One OwnerDto instance is shared by every returned DTO, each wrapping it in its
                // own one-element list.
                var ownerDto = new OwnerDto
                {
                    Username = user.Username,
                    Contact = user.Contact,
                    Aadharno = user.Aadharno,
                    RoleId = user.RoleId,
                };
                return boatdata.Select(b => new BoatWithOwnerDto
                {
                    BoatID = b.BoatID,
                    BoatName = b.BoatName,
                    RegistrationNo = b.RegistrationNo,
                    PermitID = b.PermitID,
                    State = b.State,
                    Country = b.Country,
                    RegionID=b.Region,
                    Region = ports.FirstOrDefault(p => p.PortId == b.Region)?.PortName,
                    DeviceID = b.DeviceID,
                    OwnerId = b.OwnerId,
                    IsActive = b.IsActive,
                    CreatedBy = b.CreatedBy,
                    CreatedDate = b.CreatedDate,
                    UpdatedBy = b.UpdatedBy,
                    UpdatedDate = b.UpdatedDate,
                    SubscriptionStatus = b.SubscriptionStatus,
                    Owner = null,
                    Users = new List<OwnerDto> { ownerDto }
                }).ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Inserts a single document. There is no try block here, so any driver exception reaches
        /// the caller without being logged.
        /// </summary>
        public async Task InsertCountry(Country country)
        {
            await _countries.InsertOneAsync(country);
        }

      
        public async Task InsertState(State state)
        {
            await _states.InsertOneAsync(state);
        }

       
        /// <summary>
        /// Ports inserted here are the documents the readers above match against a boat's Region by
        /// PortId to fill the Region name.
        /// </summary>
        public async Task InsertPort(Port port)
        {
            await _ports.InsertOneAsync(port);
        }
    }
}
