/*
 * Updates one boat document in MongoDB and brings the user records linked to it into line.
 * EditBoat first patches the boat's own fields. When an owner is supplied, it finds or creates
 * that owner by contact, takes the boat out of the previous owner's comma-separated BoatID list
 * and points the boat's OwnerId at the result. It then detaches linked users missing from the
 * incoming list, and inserts or merges each incoming crew member under that owner. New users take
 * consecutive numeric ids counted up locally from one value returned by GetNextUserIdAsync, and
 * the boat is read back at the end.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Models;

namespace BoatRepository.Service
{
    public partial class BoatService : IBoatService
    {
        // Edit an existing boat
        public async Task<BoatModel?> EditBoat(string boatId, BoatModel boatModel, string updatedUserId)
        {
            try
            {
                // Starts as the stored boat's owner and is replaced by the found or created owner;
                // later used to spare the owner from detachment and to link crew.
                string? ownerUserId = null;

                // Get next userId
                var nextUserIdStr = await GetNextUserIdAsync();
                // A non-numeric value throws here and is rethrown by the catch; ids are then
                // handed out with newUserId++, so with 100 returned, a new owner and two new crew
                // get 100, 101 and 102.
                int newUserId = int.Parse(nextUserIdStr);

                // An unknown boat returns null before any write is made.
                var existingBoat = GetBoatById(boatId);
                if (existingBoat is null)
                    return null;
                ownerUserId = existingBoat.OwnerId;

                // The ?? fallbacks mean a null field in the request keeps the stored value, while
                // an empty string still overwrites it; the timestamp is a local-time formatted
                // string, not a date type.
                var boatUpdate = Builders<BoatModel>.Update
                    .Set(a => a.BoatName, boatModel.BoatName ?? existingBoat.BoatName)
                    .Set(a => a.RegistrationNo, boatModel.RegistrationNo ?? existingBoat.RegistrationNo)
                    .Set(a => a.PermitID, boatModel.PermitID ?? existingBoat.PermitID)
                    .Set(a => a.State, boatModel.State ?? existingBoat.State)
                    .Set(a => a.Country, boatModel.Country ?? existingBoat.Country)
                    .Set(a => a.Region, boatModel.Region ?? existingBoat.Region)
                    .Set(a => a.DeviceID, boatModel.DeviceID ?? existingBoat.DeviceID)
                    .Set(a => a.DeviceSerialNo, boatModel.DeviceSerialNo ?? existingBoat.DeviceSerialNo)
                    .Set(a => a.UpdatedDate, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"))
                    .Set(a => a.UpdatedBy, updatedUserId);

                // The filter matches on BoatID only, but the final read also requires IsActive, so
                // an inactive boat is updated and the method still returns null.
                await _boatModel.UpdateOneAsync(b => b.BoatID == boatId, boatUpdate);

                if (boatModel.Owner != null)
                {
                    // The owner is matched by contact among active users only, not by UserId.
                    var contactOwner = await _usersCollection.Find(u => u.Contact == boatModel.Owner.Contact && u.IsActive == true).FirstOrDefaultAsync();

                    if (contactOwner == null)
                    {
                        // Post-increment assigns the current id and advances the counter, so crew
                        // created later continue from the next number.
                        boatModel.Owner.UserId = (newUserId++).ToString(); // convert int to string
                        boatModel.Owner.BoatID = boatId;
                        boatModel.Owner.IsActive = true;
                        boatModel.Owner.CreatedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                        boatModel.Owner.CreatedBy = updatedUserId;
                        // The owner's own record starts with an empty OwnerID list, unlike crew
                        // records, which list their owner.
                        boatModel.Owner.OwnerID = new List<string>();
                        await _usersCollection.InsertOneAsync(boatModel.Owner);
                        ownerUserId = boatModel.Owner.UserId;
                    }
                    else
                    {
                        ownerUserId = contactOwner.UserId.ToString();

                        // BoatID is a comma-separated string; parsing trims entries and drops
                        // empties, so "B1, B2,," becomes [B1, B2].
                        var ownerBoatList = string.IsNullOrEmpty(contactOwner.BoatID)
                            ? new List<string>()
                            : contactOwner.BoatID.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();

                        if (!ownerBoatList.Contains(boatId))
                            ownerBoatList.Add(boatId);

                        string mergedBoatIds = string.Join(",", ownerBoatList);
                        // Union drops duplicates and keeps first-seen order: stored "1,2" and
                        // incoming "2,3" give "1,2,3".
                        string mergedRoles = string.Join(",", (contactOwner.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                            .Union((boatModel.Owner.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)));

                        // Username, Contact and Aadharno are overwritten from the request even
                        // when null, unlike the boat fields above.
                        var ownerUpdateDef = Builders<UserModels>.Update
                            .Set(u => u.BoatID, mergedBoatIds)
                            .Set(u => u.Username, boatModel.Owner.Username)
                            .Set(u => u.Contact, boatModel.Owner.Contact)
                            .Set(u => u.Aadharno, boatModel.Owner.Aadharno)
                            .Set(u => u.RoleId, mergedRoles)
                            .Set(u => u.UpdatedBy, updatedUserId)
                            .Set(u => u.UpdatedDate, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));

                        await _usersCollection.UpdateOneAsync(u => u.Id == contactOwner.Id, ownerUpdateDef);
                    }

                    // Runs only when the boat had an owner and the owner has now changed.
                    if (!string.IsNullOrEmpty(existingBoat.OwnerId) && existingBoat.OwnerId != ownerUserId)
                    {
                        var oldOwner = await _usersCollection.Find(u => u.UserId == existingBoat.OwnerId && u.IsActive)
                            .FirstOrDefaultAsync();

                        if (oldOwner != null)
                        {
                            var oldBoatList = string.IsNullOrEmpty(oldOwner.BoatID)
                            ? new List<string>()
                            : oldOwner.BoatID.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();

                            // Remove deletes only the first matching entry from the parsed list.
                            if (oldBoatList.Contains(boatId))
                            {
                                oldBoatList.Remove(boatId);

                                string updatedOldBoatIds = string.Join(",", oldBoatList);

                                var removeBoatFromOldOwner = Builders<UserModels>.Update
                                    .Set(u => u.BoatID, updatedOldBoatIds)
                                    .Set(u => u.UpdatedBy, updatedUserId)
                                    .Set(u => u.UpdatedDate, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));

                                await _usersCollection.UpdateOneAsync(u => u.Id == oldOwner.Id, removeBoatFromOldOwner);
                            }
                        }
                    }

                    // OwnerId is written in a second update, after the owner record exists and its
                    // id is known.
                    var boatOwnerUpdate = Builders<BoatModel>.Update.Set(b => b.OwnerId, ownerUserId);
                    await _boatModel.UpdateOneAsync(b => b.BoatID == boatId, boatOwnerUpdate);
                }

                // Entries lacking a UserId, Username or Contact are ignored, both for keeping
                // users attached and for adding them.
                var incomingUsers = boatModel.Users?
                    .Where(u => !string.IsNullOrWhiteSpace(u.UserId)
                             && !string.IsNullOrWhiteSpace(u.Username)
                             && !string.IsNullOrWhiteSpace(u.Contact))
                    .ToList() ?? new List<UserModels>();

                var incomingUserIds = incomingUsers.Select(u => u.UserId).ToList();

                // Loads every active user that has a BoatID into memory, then filters with a
                // substring match on the raw BoatID string rather than on its parsed list.
                var allActiveUsers = _usersCollection.Find(u => u.IsActive && u.BoatID != null).ToList()
                    .Where(u => u.BoatID.Contains(boatId)).ToList();

                // The owner is excluded so the owner never loses the link here.
                var removedUsers = allActiveUsers.Where(u => !incomingUserIds.Contains(u.UserId) && u.UserId != ownerUserId).ToList();

                foreach (var removedUser in removedUsers)
                {
                    // Each dropped user is detached through DeleteBoatFromUser, which is called
                    // without await.
                    DeleteBoatFromUser(boatId, removedUser.UserId);
                }

                // With an empty or missing Users list no crew is added, but the detachment above
                // has already removed every non-owner linked user.
                if (boatModel.Users != null && boatModel.Users.Any())
                {
                    foreach (var crew in incomingUsers)
                    {
                        // Crew are matched by contact among active users, so the incoming UserId
                        // is not used for lookup.
                        var existingUser = await _usersCollection.Find(u => u.Contact == crew.Contact && u.IsActive).FirstOrDefaultAsync();

                        // Skips the owner's own contact and any existing user whose OwnerID
                        // already holds this owner, so such users are left fully unchanged.
                        if (crew.Contact != (boatModel.Owner?.Contact) && !(existingUser?.OwnerID?.Contains(ownerUserId) == true))
                        {
                            if (existingUser == null)
                            {
                                // A new crew member's incoming UserId is replaced by the next
                                // generated id.
                                crew.UserId = (newUserId++).ToString();
                                crew.BoatID = boatId;
                                crew.IsActive = true;
                                crew.CreatedBy = updatedUserId;
                                // Holds ownerUserId, which is null when neither the stored boat
                                // nor the request names an owner.
                                crew.OwnerID = new List<string> { ownerUserId };
                                crew.CreatedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                                await _usersCollection.InsertOneAsync(crew);
                            }

                            // existingUser is unchanged after an insert, so each crew member goes
                            // through at most one of these two branches.
                            if (existingUser != null)
                            {
                                var existingBoatList = string.IsNullOrEmpty(existingUser.BoatID)
                                        ? new List<string>()
                                        : existingUser.BoatID.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();

                                if (!existingBoatList.Contains(boatId))
                                    existingBoatList.Add(boatId);

                                string mergedBoatIds = string.Join(",", existingBoatList);

                                // Appends the owner to the fetched list and writes the whole list
                                // back below.
                                var existingOwnerList = existingUser.OwnerID ?? new List<string>();
                                var incomingOwnerId = ownerUserId;
                                if (!existingOwnerList.Contains(incomingOwnerId))
                                    existingOwnerList.Add(incomingOwnerId);

                                string mergedRoles = string.Join(",", (existingUser.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                                    .Union((crew.RoleId ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)));

                                // Blank incoming values keep stored ones; since the filter
                                // requires Username and Contact, only Aadharno can actually fall
                                // back.
                                var userUpdateDef = Builders<UserModels>.Update
                                    .Set(u => u.Username, !string.IsNullOrEmpty(crew.Username) ? crew.Username : existingUser.Username)
                                    .Set(u => u.Contact, !string.IsNullOrEmpty(crew.Contact) ? crew.Contact : existingUser.Contact)
                                    .Set(u => u.Aadharno, !string.IsNullOrEmpty(crew.Aadharno) ? crew.Aadharno : existingUser.Aadharno)
                                    .Set(u => u.RoleId, mergedRoles)
                                    .Set(u => u.BoatID, mergedBoatIds)
                                    .Set(u => u.UpdatedBy, updatedUserId)
                                    .Set(u => u.OwnerID, existingOwnerList)
                                    .Set(u => u.UpdatedDate, DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss"));

                                await _usersCollection.UpdateOneAsync(u => u.Id == existingUser.Id, userUpdateDef);
                            }
                        }
                    }
                }

                // Returns the boat as stored after all writes, or null if it is inactive.
                return await _boatModel.Find(b => b.BoatID == boatId && b.IsActive).FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                // Logs only the message and rethrows with the original stack; writes already made
                // are not undone.
                Console.WriteLine($"Error EditBoat : {ex.Message}");
                throw;
            }
        }
    }
}
