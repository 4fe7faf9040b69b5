/*
 * Registers a new boat and links its people to it. It filters the incoming crew list, allocates
 * one boat id and a running user id, then creates or updates the owner and each crew member in the
 * users collection. Finally it stores the boat and upserts a one-year subscription keyed by the
 * boat id. Owner handling must run before crew handling, because crew records take the owner's
 * user id as creator and owner reference. Existing users are matched by contact among active
 * records only. Any exception is written to the console and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDBContext;
using Models;
using MongoDB.Driver;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;

namespace BoatRepository.Service
{

    public partial class BoatService : IBoatService
    {
        /// <summary>
        /// Returns the new boat id. The Owner and Users objects of the input are filled in place
        /// (ids, dates, flags) and inserted as they are, while the boat itself is stored as a
        /// separate object.
        /// </summary>
        public async Task<string> InsertBoatAsync(BoatModel boatModel)
        {
            try
            {
                // ---------------- CLEAN USERS ----------------
                if (boatModel.Users != null && boatModel.Users.Any())
                {
                    // Keeps only entries with both a non-blank username and a non-blank contact;
                    // for example, three entries where one has an empty contact leave two.
                    boatModel.Users = boatModel.Users
                        .Where(u => !string.IsNullOrWhiteSpace(u.Username) && !string.IsNullOrWhiteSpace(u.Contact))
                        .ToList();

                    // An emptied list is set to null, so the crew section below is skipped
                    // entirely.
                    if (!boatModel.Users.Any())
                        boatModel.Users = null;
                }

                var newBoatId = await GetNextBoatIDAsync();
                string? ownerUserId = null;

                // single int, NOT a list
                var userIdStr = await GetNextUserIdAsync();
                // int.Parse throws if the returned string is not an integer, and the catch
                // rethrows that. The value is then handed out locally: if "41" comes back, a new
                // owner gets 41 and the first new crew member gets 42.
                int lastUserId = int.Parse(userIdStr);

                // ---------------- OWNER HANDLING ----------------
                if (boatModel.Owner != null)
                {
                    // Only active records match, so an inactive record with the same contact does
                    // not stop a fresh owner record from being inserted.
                    var existingOwner = await _usersCollection
                        .Find(u => u.Contact == boatModel.Owner.Contact && u.IsActive == true)
                        .FirstOrDefaultAsync();

                    if (existingOwner == null)
                    {
                        boatModel.Owner.UserId = lastUserId.ToString();
                        // The counter advances only when an id is actually given out, so existing
                        // users consume no numbers.
                        lastUserId++;  // increment

                        boatModel.Owner.BoatID = newBoatId;
                        boatModel.Owner.IsActive = true;
                        boatModel.Owner.CreatedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                        boatModel.Owner.OwnerID = new List<string>();

                        await _usersCollection.InsertOneAsync(boatModel.Owner);
                        // ownerUserId stays null when no Owner is supplied; new crew then get a
                        // null CreatedBy and an OwnerID list holding null.
                        ownerUserId = boatModel.Owner.UserId.ToString();
                    }
                    else
                    {
                        ownerUserId = existingOwner.UserId.ToString();

                        // BoatID is stored as a comma-separated string; parts are trimmed and
                        // blanks dropped, so "B1, ,B2" becomes [B1, B2] before the new id is
                        // appended once.
                        var ownerBoats =
                            string.IsNullOrEmpty(existingOwner.BoatID)
                            ? new List<string>()
                            : existingOwner.BoatID.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();

                        if (!ownerBoats.Contains(newBoatId))
                            ownerBoats.Add(newBoatId);

                        string joinedOwnerBoats = string.Join(",", ownerBoats);

                        // Username, Contact and Aadharno are overwritten with the incoming values
                        // even when empty, unlike the crew update below. Roles are merged with
                        // Union, so existing "1,2" and incoming "2,3" give "1,2,3".
                        var updateOwner = Builders<UserModels>.Update
                            .Set(u => u.BoatID, joinedOwnerBoats)
                            .Set(u => u.Username, boatModel.Owner.Username)
                            .Set(u => u.Contact, boatModel.Owner.Contact)
                            .Set(u => u.Aadharno, boatModel.Owner.Aadharno)
                            .Set(u => u.RoleId, string.Join(",",
                                (existingOwner.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                                .Union((boatModel.Owner.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))))
                            .Set(u => u.UpdatedBy, boatModel.Owner.UpdatedBy)
                            .Set(u => u.UpdatedDate, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));

                        await _usersCollection.UpdateOneAsync(u => u.Id == existingOwner.Id, updateOwner);
                    }
                }

                // ---------------- CREW/USER HANDLING ----------------
                if (boatModel.Users != null && boatModel.Users.Any())
                {
                    foreach (var crew in boatModel.Users)
                    {
                        // A crew entry sharing the owner's contact is skipped, so the owner's
                        // record is not written a second time. With no owner, every filtered entry
                        // has a non-blank contact, so none are skipped.
                        if (crew.Contact == boatModel.Owner?.Contact)
                            continue;

                        var existingUser = await _usersCollection
                            .Find(u => u.Contact == crew.Contact && u.IsActive == true)
                            .FirstOrDefaultAsync();

                        if (existingUser == null)
                        {
                            crew.UserId = lastUserId.ToString();
                            lastUserId++;

                            crew.BoatID = newBoatId;
                            crew.IsActive = true;
                            crew.CreatedBy = ownerUserId;
                            crew.OwnerID = new List<string> { ownerUserId };
                            crew.CreatedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");

                            await _usersCollection.InsertOneAsync(crew);
                        }
                        else
                        {
                            var existingBoats =
                                string.IsNullOrEmpty(existingUser.BoatID)
                                ? new List<string>()
                                : existingUser.BoatID.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();

                            if (!existingBoats.Contains(newBoatId))
                                existingBoats.Add(newBoatId);

                            string joinedBoats = string.Join(",", existingBoats);

                            // A missing OwnerID list is replaced by a new one, and the result is
                            // written back through the Set below in either case.
                            var updatedOwnerIDs = existingUser.OwnerID ?? new List<string>();
                            string ownerToAdd = ownerUserId;

                            if (!updatedOwnerIDs.Contains(ownerToAdd))
                                updatedOwnerIDs.Add(ownerToAdd);

                            // Each crew field falls back to the stored value when the incoming one
                            // is empty. UpdatedBy records the owner's user id, not the caller's.
                            var updateUser = Builders<UserModels>.Update
                                .Set(u => u.Username, !string.IsNullOrEmpty(crew.Username) ? crew.Username : existingUser.Username)
                                .Set(u => u.Contact, !string.IsNullOrEmpty(crew.Contact) ? crew.Contact : existingUser.Contact)
                                .Set(u => u.Aadharno, !string.IsNullOrEmpty(crew.Aadharno) ? crew.Aadharno : existingUser.Aadharno)
                                .Set(u => u.BoatID, joinedBoats)
                                .Set(u => u.RoleId, string.Join(",",
                                    (existingUser.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                                    .Union((crew.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))))
                                .Set(u => u.UpdatedBy, ownerUserId)
                                .Set(u => u.OwnerID, updatedOwnerIDs)
                                .Set(u => u.UpdatedDate, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));

                            await _usersCollection.UpdateOneAsync(u => u.Id == existingUser.Id, updateUser);
                        }
                    }
                }

                // ---------------- BOAT INSERTION ----------------
                DateTime purchaseDate;
                // An empty purchase date means today. Otherwise DateTime.Parse uses the current
                // culture and throws on text it cannot read.
                if (string.IsNullOrEmpty(boatModel.PurchaseDate))
                    purchaseDate = DateTime.Now;
                else
                    purchaseDate = DateTime.Parse(boatModel.PurchaseDate);

                // Building a fresh object means only the listed fields reach the boats collection,
                // with the owner id and the allocated boat id substituted in.
                var boat = new BoatModel
                {
                    BoatName = boatModel.BoatName,
                    RegistrationNo = boatModel.RegistrationNo,
                    PermitID = boatModel.PermitID,
                    BoatID = newBoatId,
                    State = boatModel.State,
                    Country = boatModel.Country,
                    Region = boatModel.Region,
                    DeviceID = boatModel.DeviceID,
                    DeviceSerialNo = boatModel.DeviceSerialNo,
                    PurchaseDate = purchaseDate.ToString("dd-MM-yyyy"),
                    OwnerId = ownerUserId,
                    IsActive = true,
                    CreatedBy = boatModel.CreatedBy,
                    CreatedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"),
                    SubscriptionStatus = "Active"
                };

                await _boatModel.InsertOneAsync(boat);

                // ---------------- SUBSCRIPTION INSERTION ----------------
                var SUBID = await GetNextSUBIdAsync();
                // The Set fields apply whether a record is matched or created, while SetOnInsert
                // fields are written only on creation. Validity is one year after the purchase
                // date, so 15-03-2024 gives 15-03-2025. The amount is read from the
                // "SubscriptionPlan" configuration key.
                var updateDef = Builders<SubscriptionModel>.Update
                    .Set(s => s.SubscriptionStatus, "Active")
                    .Set(s => s.SubscriptionAmount, _configuration["SubscriptionPlan"])
                    .Set(s => s.PurchaseDate, purchaseDate.ToString("dd-MM-yyyy"))
                    .Set(s => s.Validity, purchaseDate.AddYears(1).ToString("dd-MM-yyyy"))
                    .SetOnInsert(s => s.SubscriptionID, SUBID)
                    .SetOnInsert(s => s.BoatID, newBoatId);

                // The upsert is keyed by boat id. If a subscription with this id already exists,
                // only the Set fields change and its SubscriptionID is kept.
                await _Subscription.UpdateOneAsync(
                    s => s.BoatID == newBoatId,
                    updateDef,
                    new UpdateOptions { IsUpsert = true }
                );

                return newBoatId;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error inserting boat: {ex.Message}");
                // A bare throw rethrows the same exception with its stack trace intact. Writes
                // made before the failure are left in place.
                throw;
            }
        }
    }
}
