/*
 * Reads location lookup data, works out which boats and subscriptions a user may see, and renews
 * subscriptions after a payment. The boat and subscription reads start from the active user
 * record. Its comma-separated RoleId decides whether boats come from every active boat, from the
 * regions of the user's groups, or from the comma-separated BoatID on the user.
 * GetBoatdataByUserID turns those boats into map entries with port name, latest GPS fix and live
 * status, while GetSubscriptionDetails left-joins them to subscription records.
 * UpdateSubscriptiondetails writes the payment outcome and new validity to the subscription, then
 * sets the linked boat's status. Each method logs and rethrows any exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BoatRepository.Service;
using MongoDB.Driver;
using Models;
using MongoDBContext;
using System;

namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {
        /// <summary>
        /// Returns every state whose CountryId equals the argument; an unknown id gives an empty
        /// list rather than an error.
        /// </summary>
        public List<State> GetStatebycountryID(string countryId)
        {
            try
            {
                return _states
                    .Find(boat => boat.CountryId == countryId) // Filter by CountryId
                    .ToList();
            }
            catch (Exception ex)
            {
                // The message goes to the console and `throw;` rethrows the same exception with
                // its stack trace, so callers still see the failure; the other methods follow this
                // pattern.
                Console.WriteLine("Error GetStatebycountryID: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns all ports whose StateId equals the argument, or an empty list when none match.
        /// </summary>
        public List<Port> GetPortbyStateID(string stateID)
        {
            try
            {
                return _ports
                    .Find(boat => boat.StateId == stateID)
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetPortbyStateID: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// An empty filter matches every document, so the whole country collection is returned.
        /// </summary>
        public List<Country> GetAllCountry()
        {
            try
            {
                return _countries
                    .Find(FilterDefinition<Country>.Empty)
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetPortbyStateID: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds the map list for a user; an unknown or inactive user yields an empty list.
        /// </summary>
        public List<BoatWithOwnerDto> GetBoatdataByUserID(string UserID)
        {
            try
            {
                var users = _usersCollection
                    .Find(a => a.IsActive == true && a.UserId == UserID)
                    .FirstOrDefault();

                // All ports are loaded once up front so each boat's Region can be turned into a
                // port name in memory.
                var ports = _ports.Find<Port>(p => true).ToList();

                if (users == null)
                {
                    return new List<BoatWithOwnerDto>();
                }

                // Example: RoleId "2, 3," becomes ["2", "3"]. A null RoleId gives an empty list
                // and so falls through to the owner/user branch.
                var roleIds = users.RoleId?
                    .Split(',')
                    .Select(r => r.Trim())
                    .Where(r => !string.IsNullOrEmpty(r))
                    .ToList() ?? new List<string>();

                List<BoatModel> boats;
                // Role checks run in this order, so a user holding both "2" and "3" is treated as
                // admin.
                if (roleIds.Contains("2"))   // Admin → all boats
                {
                    boats = _boatModel.Find(boat => boat.IsActive == true).ToList();
                }
                else if (roleIds.Contains("3")) // Agent → boats from regions
                {
                    // An agent with no groups sees nothing; the check also keeps the Contains
                    // filter below from running on a null list.
                    if (users.GroupIds == null || !users.GroupIds.Any())
                        return new List<BoatWithOwnerDto>();

                    var agentGroups = _groupModel
                        .Find(a => users.GroupIds.Contains(a.GroupId))
                        .ToList();

                    // Region ids from all the agent's groups are flattened and de-duplicated,
                    // skipping null or empty entries; groups with ["R1","R2"] and ["R2"] give
                    // ["R1","R2"].
                    var regionIds = agentGroups
                        .Where(g => g.RegionID != null && g.RegionID.Any())
                        .SelectMany(g => g.RegionID.Where(r => !string.IsNullOrEmpty(r)))
                        .Distinct()
                        .ToList();

                    if (!regionIds.Any())
                        return new List<BoatWithOwnerDto>();

                    // Boat.Region is compared with these ids here and later looked up as a port
                    // id, so the same values serve both purposes.
                    boats = _boatModel.Find(b => b.IsActive && regionIds.Contains(b.Region)).ToList();
                }
                else // Owner / User
                {
                    if (string.IsNullOrEmpty(users.BoatID))
                        return new List<BoatWithOwnerDto>();

                    // Example: "B1, ,B2" becomes ["B1", "B2"].
                    var boatIds = users.BoatID
                        .Split(',')
                        .Select(b => b.Trim())
                        .Where(b => !string.IsNullOrEmpty(b))
                        .ToList();

                    // Only active boats with SubscriptionStatus "Active" that appear in the user's
                    // list are considered; _boats narrows them further to those the user owns.
                    var _boat = _boatModel.Find(b => boatIds.Contains(b.BoatID) && b.IsActive && b.SubscriptionStatus == "Active").ToList();

                    var _boats = _boat.Where(b => b.OwnerId == UserID).ToList();

                    bool isOwner = roleIds.Contains("4");    // 4 = Owner
                    bool isUser = roleIds.Contains("5");     // 5 = User

                    if (isOwner && isUser)
                    {
                        var boatConfigs = users.BoatConfigurations ?? new List<UserBoatConfig>();
                        // With both roles, a boat without a matching config is kept. A boat with a
                        // config is kept only when a '#'-separated part equals "1": "0#1" passes,
                        // while "0#0" and a null Configuration do not.
                        boats = _boat.Where(b =>
                        {
                            var config = boatConfigs.FirstOrDefault(c => c.BoatID == b.BoatID);
                            if (config == null) return true;
                            return config.Configuration != null && config.Configuration.Split('#').Contains("1");
                        }).ToList();
                    }
                    else if (isOwner)
                    {
                        boats = _boats;
                    }
                    else
                    {
                        // Role "5" alone, or neither "4" nor "5", shows every listed subscribed
                        // boat whoever owns it.
                        boats = _boat;
                    }
                }

                // ✅ Map boats with owner
                var results = boats.Select(boat =>
                {
                    // GPS and live status are each fetched by a separate call for every boat.
                    var gps = GetLatestActiveGPS(boat.BoatID);
                    // Without a GPS fix the coordinates default to "0.0" and GpsTime stays null;
                    // Region is null when no port id matches.
                    return new BoatWithOwnerDto
                    {
                        BoatID = boat.BoatID,
                        BoatName = boat.BoatName,
                        BoatImage = boat.BoatImage,
                        Region = ports.FirstOrDefault(p => p.PortId == boat.Region)?.PortName,
                        Latitude = gps?.Latitude?.ToString() ?? "0.0",
                        Longitude = gps?.Longitude?.ToString() ?? "0.0",
                        GpsTime = gps?.ReceivedTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        liveStatus = GetBoatStatus(boat.BoatID)?.liveStatus
                    };
                }).ToList();

                return results;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Lists each of the user's boats with its subscription and the role the user holds for it.
        /// Role precedence per row is "4" only when the user also owns that boat, otherwise "5",
        /// "3", then "2". For example, roles ["4","5"] on someone else's boat give "5" and "User".
        /// </summary>
        public List<SubscriptionDetails> GetSubscriptionDetails(string UserID)
        {
            try
            {
                List<string> boatIds;
                var users = _usersCollection
                    .Find(a => a.IsActive == true && a.UserId == UserID)
                    .FirstOrDefault();

                var ports = _ports.Find<Port>(p => true).ToList();

                // The branch tests below compare the raw RoleId string, so this parsed list only
                // feeds the RoleID and Rolename mapping.
                var roleIds = users?.RoleId?
                   .Split(',')
                   .Select(r => r.Trim())
                   .Where(r => !string.IsNullOrEmpty(r))
                   .ToList() ?? new List<string>();


                if (users == null)
                {
                    return new List<SubscriptionDetails>();
                }

                // The admin branch needs RoleId to be exactly "2" with no BoatID. An admin with
                // BoatID set takes the owner/user branch, and a combined value such as "2,3"
                // matches neither role test.
                if (users.RoleId == "2" && string.IsNullOrEmpty(users.BoatID)) // Admin
                {
                    boatIds = _boatModel
                        .Find(a => a.IsActive == true)
                        .Project(b => b.BoatID)
                        .ToList();
                }
                else if (users.RoleId == "3") // Agent
                {
                    if (users.GroupIds == null || !users.GroupIds.Any())
                        return new List<SubscriptionDetails>();

                    var agentGroups = _groupModel
                        .Find(a => users.GroupIds.Contains(a.GroupId))
                        .ToList();

                    var regionIds = agentGroups
                        .Where(g => g.RegionID != null && g.RegionID.Any())
                        .SelectMany(g => g.RegionID.Where(r => !string.IsNullOrEmpty(r)))
                        .Distinct()
                        .ToList();

                    if (!regionIds.Any())
                        return new List<SubscriptionDetails>();

                    // Only boat ids are projected, and they are reused in the boat and
                    // subscription queries below.
                    boatIds = _boatModel
                        .Find(b => b.IsActive && regionIds.Contains(b.Region))
                        .Project(a => a.BoatID)
                        .ToList();
                }
                else if (!string.IsNullOrEmpty(users.BoatID)) // Owner / User
                {
                    boatIds = users.BoatID
                        .Split(',')
                        .Select(b => b.Trim())
                        .Where(b => !string.IsNullOrEmpty(b))
                        .ToList();
                }
                else
                {
                    return new List<SubscriptionDetails>();
                }

                // 3. Fetch boats and subscriptions
                var boats = _boatModel
                    .Find(b => boatIds.Contains(b.BoatID) && b.IsActive == true)
                    .Project(b => new { b.BoatID, b.BoatName, b.BoatImage, b.OwnerId })
                    .ToList();

                // Subscriptions are matched on boat id only, with no status filter. In the join, a
                // boat with no subscription still yields one row with SubscriptionStatus set to
                // the text "null" and Validity null, and a boat with two subscriptions yields two
                // rows.
                var subscriptions = _Subscription
                    .Find(s => boatIds.Contains(s.BoatID))
                    .ToList();

                // LINQ Left Join to ensure Inactive if no subscription
                return boats
                    .GroupJoin(
                        subscriptions,
                        boat => boat.BoatID,
                        sub => sub.BoatID,
                        (boat, boatSubs) => new { boat, boatSubs })
                    .SelectMany(
                        a => a.boatSubs.DefaultIfEmpty(), // <- this is the LEFT JOIN
                        (a, sub) => new SubscriptionDetails
                        {
                            BoatID = a.boat.BoatID,
                            BoatName = a.boat.BoatName,
                            BoatImage = a.boat.BoatImage,
                            SubscriptionStatus = sub != null ? sub.SubscriptionStatus : "null",
                            Validity = sub?.Validity, // <- sub will be null if no match
                            RoleID = roleIds.Contains("4") && a.boat.OwnerId == UserID
                                ? "4"
                                : roleIds.Contains("5") ? "5"
                                : roleIds.Contains("3") ? "3"
                                : roleIds.Contains("2") ? "2"
                                : null,
                            Rolename = roleIds.Contains("4") && a.boat.OwnerId == UserID
                                ? "Owner"
                                : roleIds.Contains("5") ? "User"
                                : roleIds.Contains("3") ? "Agent"
                                : roleIds.Contains("2") ? "Admin"
                                : "Unknown"
                        })
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Returns the first subscription for the boat, or null when the boat is missing, inactive,
        /// or has no subscription.
        /// </summary>
        public SubscriptionModel GetSubscriptionPlan(string BoatID)
        {
            try
            {
                var boatIds = _boatModel
                    .Find(a => a.IsActive == true && a.BoatID == BoatID)
                    .FirstOrDefault();

                if (boatIds == null)
                    return null;

                var subscriptions = _Subscription
                    .Find(s => s.BoatID == boatIds.BoatID)
                    .FirstOrDefault();

                return subscriptions;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error GetBoatByUserId: " + ex.Message);
                throw;
            }
        }
        /// <summary>
        /// When no subscription has the given id, nothing is written and the input model is
        /// returned unchanged.
        /// </summary>
        public async Task<SubscriptionModel> UpdateSubscriptiondetails(string subscriptionID, SubscriptionModel subscriptionModel)
        {
            try
            {
                var status = string.Empty;
                var existingsubscription = await _Subscription.Find(a => a.SubscriptionID == subscriptionID).FirstOrDefaultAsync();
                if (existingsubscription != null)
                {
                    if (subscriptionModel.TransactionStatus == "Success")
                    {
                        // TransactionDate is parsed with the current culture, while the stored
                        // Validity must be exactly dd-MM-yyyy; a stored value in another format,
                        // or a null one, makes ParseExact throw.
                        var currentDate = DateTime.Parse(subscriptionModel.TransactionDate);
                        var existingValidity = DateTime.ParseExact(existingsubscription.Validity, "dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);        // Validity from DB

                        DateTime validity;

                        // The year is added to whichever date is later. A renewal paid before
                        // expiry keeps the remaining time, and one paid after expiry starts from
                        // the payment date.
                        if (currentDate > existingValidity)
                        {
                            // Validity expired → Extend 1 year from current date
                            validity = currentDate.AddYears(1); // e.g., 15-10-2026
                            status = "Active";
                        }
                        else
                        {
                            // Validity still valid → Extend 1 year from existing validity
                            validity = existingValidity.AddYears(1); // e.g., 20-09-2026
                            status = "Active";
                        }
                        // Stored as dd-MM-yyyy so ParseExact can read it on the next renewal.
                        subscriptionModel.Validity = validity.ToString("dd-MM-yyyy");

                    }
                    // A failed payment keeps the stored validity and marks the subscription
                    // Inactive. Any other TransactionStatus besides Success leaves status empty
                    // and writes the caller's Validity as given.
                    if (subscriptionModel.TransactionStatus == "Failed")
                    {
                        subscriptionModel.Validity = existingsubscription.Validity;
                        status = "Inactive";
                    }

                    var filter = Builders<SubscriptionModel>.Filter.Eq(a => a.SubscriptionID, subscriptionID);
                    // Only these fields are overwritten. BoatID comes from the incoming model, so
                    // it may differ from the stored one.
                    var update = Builders<SubscriptionModel>.Update
                        .Set(a => a.TransactionID, subscriptionModel.TransactionID)
                        .Set(a => a.TransactionStatus, subscriptionModel.TransactionStatus)
                        .Set(a => a.TransactionDate, subscriptionModel.TransactionDate)
                        .Set(a => a.Validity, subscriptionModel.Validity)
                        .Set(a => a.SubscriptionStatus, status)
                        .Set(a => a.PaymentStatus, subscriptionModel.PaymentStatus)
                        .Set(a => a.BoatID, subscriptionModel.BoatID);
                    await _Subscription.UpdateOneAsync(filter, update);


                    // The boat is located by the BoatID stored before this update, and its
                    // SubscriptionStatus is set to "Active" whatever status was just written to
                    // the subscription.
                    var boatfilter = Builders<BoatModel>.Filter.Eq(u => u.BoatID, existingsubscription.BoatID);
                    var boatupdate = Builders<BoatModel>.Update.Set(u => u.SubscriptionStatus, "Active");

                    await _boatModel.UpdateOneAsync(boatfilter, boatupdate);
                }

                // The returned model carries the computed Validity but not the SubscriptionStatus
                // written to the database.
                return subscriptionModel;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error inserting user: " + ex.Message);
                throw;
            }
        }
    }
}
