/*
 * Serves the user-account HTTP API over a MongoDB users collection and a boats collection. Some
 * work goes through IUserService and some queries the collections directly. Actions first check
 * their input (non-empty values, digits-only ids, phone numbers of 10 to 15 digits), then look up
 * active users by contact or id before inserting, editing or projecting data. Roles sit in a
 * comma-separated RoleId string and boat links in a comma-separated BoatID string, so several
 * actions split them and filter in memory after fetching. Most actions catch exceptions and answer
 * 400, while business refusals come back as 200 with a success flag of false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using Models;
using MongoDB.Bson;
using UserRepository.Service;
using MongoDBContext;
using System.IO;
using Microsoft.Extensions.Configuration;
using System.Text.RegularExpressions;
using Group = Models.Group;

namespace UserManagement.Controllers
{
    [Route("api/[controller]")]    
    [ApiController]
    public class UserManagementController : ControllerBase
    {
        /// <summary>
        /// Service layer for lookups and writes whose rules are not in this controller. Other
        /// actions skip it and query _usersCollection directly, so both paths must agree on fields
        /// such as Contact, IsActive and RoleId.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Raw collections taken from the injected connection in the constructor. The boats
        /// collection is only queried here, to resolve boat ids and their owners.
        /// </summary>
        private readonly IMongoCollection<UserModels> _usersCollection;
        private readonly IMongoCollection<BoatModel> _boatmodel;
        /// <summary>
        /// Read only by Imageupload, for the "APIURL" connection string that forms the base of
        /// image URLs.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Not readonly, and created with the controller. ASP.NET Core builds a controller per
        /// request, so each request gets its own Log object.
        /// </summary>
        Log Log = new Log();

        public UserManagementController(MongoDbConnection mongoDbConnection, IUserService userService,
            IConfiguration configuration)
        {
            _userService = userService;
            _usersCollection = mongoDbConnection._usersCollection;
            _boatmodel = mongoDbConnection.boatmodel;
            _configuration = configuration;
        }      

        /// <summary>
        /// Returns every active user document in full, straight from the collection. The IsActive
        /// filter leaves inactive users out, and any exception becomes an empty 400.
        /// </summary>
        [HttpGet("GetAllUsers")]
        public ActionResult<List<UserModels>> GetAllUsers()
        {
            try
            {
                var users = _usersCollection.Find(c => c.IsActive == true).ToList();
                return Ok(users);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllUsers: " + ex.Message);
                return BadRequest();
            }

        }

        [HttpGet("GetUserById")]
        public IActionResult GetUserById(string UserId)
        {
            try
            {
                // An empty id is refused with 400 before the pattern check, so Regex never sees
                // null.
                if (string.IsNullOrEmpty(UserId))
                {
                    Log.writelog("GetUserById - UserID is required");
                    return BadRequest("GetUserById - UserID is required");
                }
                // Digits only: "42" passes, while "4a", " 42" and "-1" do not.
                if (!Regex.IsMatch(UserId, @"^\d+$"))
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserId}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var user = _userService.GetUserById(UserId);
                // Missing and inactive users are reported as 200 with success false rather than
                // 404, so callers must check the success flag as well as the status code.
                if (user == null)
                    {
                        Log.writelog("User data not Found");
                    return Ok(new { success = false, message = "User data not Found" });
                    }
                if (user.IsActive == false)
                    {
                        Log.writelog("User Not Active");
                        return Ok(new { success = false, message = "User is Not Active" });
                    }
                return Ok(user);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetUserById: " + ex.Message);
                return BadRequest();
            }
        }
        
        /// <summary>
        /// Upsert keyed by Contact. If an active user holds the contact and has a RoleId, that
        /// record is overwritten field by field and saved through UpdateUser. If the holder has no
        /// RoleId, the request is refused. If nobody holds it, the body is inserted as a new user.
        /// </summary>
        [HttpPost("InsertUser")]
        public async Task<ActionResult<UserModels>> InsertUser([FromBody] UserModels user)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("InsertUser - ModelState is invalid.");
                    return BadRequest(ModelState);
                } 
                // Only active users count, so an inactive record with the same contact does not
                // block a new insert.
                var existingUser = _usersCollection.Find(u => u.Contact == user.Contact && u.IsActive == true).FirstOrDefault();

                if (existingUser != null)
                {
                    if (string.IsNullOrEmpty(existingUser.RoleId))
                    {

                        Log.writelog("Contact " + user.Contact + " already exists.");
                        return Ok(new { success = false, message = "Contact " + user.Contact + " already exists." });

                    }

                    else if (!string.IsNullOrEmpty(existingUser.RoleId))
                    {

                        // Each listed field is replaced by the request value, even when the
                        // request leaves it null. Password fields and IsActive included, so a
                        // partial body changes those on the stored user.
                        existingUser.Username = user.Username;
                        existingUser.Aadharno = user.Aadharno;
                        existingUser.EmailId = user.EmailId;
                        existingUser.State = user.State;
                        existingUser.Country = user.Country;
                        existingUser.Region = user.Region;
                        existingUser.Password = user.Password;
                        existingUser.NewPassword = user.NewPassword;
                        existingUser.ConfirmNewPassword = user.ConfirmNewPassword;
                        existingUser.MobileKey = user.MobileKey;
                        existingUser.IsActive = user.IsActive;
                        existingUser.Flag = user.Flag;
                        // Adds the request role to the comma list instead of replacing it: stored
                        // "3" plus request "5" gives "3,5", and a role already found in the stored
                        // text leaves it unchanged. An empty request RoleId keeps the stored
                        // roles.
                        if (!string.IsNullOrEmpty(user.RoleId))
                        {
                            if (string.IsNullOrEmpty(existingUser.RoleId))
                                existingUser.RoleId = user.RoleId;
                            else if (!existingUser.RoleId.Contains(user.RoleId))
                                existingUser.RoleId += "," + user.RoleId;
                        }
                        existingUser.BoatID = user.BoatID;
                        existingUser.GroupIds = user.GroupIds;
                        // OwnerID is replaced only when the request carries a non-empty value, so
                        // an update without owners keeps the existing ones. BoatID, GroupIds and
                        // PermitID are overwritten whatever the request holds.
                        if (user.OwnerID != null && user.OwnerID.Any())
                        {
                            existingUser.OwnerID = user.OwnerID;
                        }                        
                        existingUser.PermitID = user.PermitID;
                        existingUser.UpdatedBy = user.UpdatedBy;
                        // Timestamps are stored as local-time text in day-month-year order, the
                        // same format CreatedDate gets on the insert path below.
                        existingUser.UpdatedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                        var updateUser = await _userService.UpdateUser(existingUser);
                        return Ok(new { success = true, message = user.Username + " - User updated successfully" });
                    }
                }
                // CreatedDate is set only on this new-user path. The update path above leaves the
                // stored CreatedDate as it was.
                user.CreatedDate = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                var users = await _userService.InsertUser(user);
                return Ok(new { success = true, message = users.Username + " - User inserted successfully" });
            }
            catch (Exception ex)
            {
                Log.writelog("Error InsertUser: " + ex.Message);
                return BadRequest("An error occurred while processing the request.");
            }
        }

        /// <summary>
        /// Saves one profile image per request under UploadedImages/&lt;UserID&gt;/ below the
        /// process's current directory, then points the user's Image field at a URL for it. Checks
        /// run in order: id present, id all digits, file present and non-empty, size, extension.
        /// </summary>
        [HttpPost("Imageupload")]
        public async Task<ActionResult> Imageupload(string UserID, IFormFile Profileimage)
        {
            try
            {
                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("Imageupload - UserID is required");
                    return BadRequest("Imageupload - UserID is required");
                }
                if (!Regex.IsMatch(UserID, @"^\d+$"))
                {
                    Log.writelog($"Imageupload - Invalid UserID format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                if (Profileimage == null || Profileimage.Length == 0)
                {
                    Log.writelog("Profile image is required");
                    return Ok(new { success = false, message = "Profile image is required" });
                }
                // 10485760 bytes is 10 × 1024 × 1024, so a file of exactly that size is accepted
                // and one byte more is refused.
                if (Profileimage.Length > 10485760)
                {
                    Log.writelog("File size exceeds 10 MB limit");
                    return Ok(new { success = false, message = "File size should not exceed 10 MB." });
                }
                // ToLower makes the extension test case-insensitive: "Photo.JPG" gives ".jpg" and
                // passes. A name with no extension gives an empty string and is refused.
                var extension = Path.GetExtension(Profileimage.FileName).ToLower();
                var allowedExtensions = new[] { ".jpg", ".jpeg", ".png" };
                if (!allowedExtensions.Contains(extension))
                {
                    Log.writelog("Only .jpg, .jpeg and .png formats are allowed.");
                    return Ok(new { success = false, message = "Only .jpg, .jpeg and .png formats are allowed." });
                }
                string imagesFolder = Path.Combine(Directory.GetCurrentDirectory(), "UploadedImages");
                // UserID has already passed the digits-only check, so it becomes a single folder
                // name under UploadedImages.
                string userFolder = Path.Combine(imagesFolder, UserID);
                if (!Directory.Exists(userFolder))
                {
                    Directory.CreateDirectory(userFolder); 
                }                
                // Path.GetFileName drops any directory part the client sent with the name, so the
                // file lands directly in the user's folder. FileMode.Create overwrites an earlier
                // upload with the same name.
                string fileName = Path.GetFileName(Profileimage.FileName);
                string filePath = Path.Combine(userFolder, fileName);
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await Profileimage.CopyToAsync(stream);
                }
                // The stored URL repeats the folder and file name on disk. For UserID "42" and
                // file "a.png" it is the configured base followed by "/UploadedImages/42/a.png".
                string appurl = string.Format(_configuration.GetConnectionString("APIURL")); 
                string relativePath = appurl+ "/UploadedImages/" + UserID + "/" + fileName;
                // The filter matches on UserId alone, without IsActive, and the update sets only
                // Image. The file is written to disk before this update runs.
                var filter = Builders<UserModels>.Filter.Eq(u => u.UserId, UserID);
                var update = Builders<UserModels>.Update.Set(u => u.Image, relativePath);
                await _usersCollection.UpdateOneAsync(filter, update);
                return Ok(new { success = true, message = "Image updated successfully", imageUrl = relativePath });
            }
            catch (Exception ex)
            {
                // Unlike most actions here, failure returns 500 and puts the exception message in
                // the body.
                Log.writelog("Imageupload Error: " + ex.Message);
                return StatusCode(500, new { success = false, message = "An error occurred while uploading image", error = ex.Message });
            }
        }

        /// <summary>
        /// Updates a user by id after checking that no other active user holds the requested
        /// Contact. The u.UserId != UserId term lets a user keep their own number.
        /// </summary>
        [HttpPost("EditUser")]
        public async Task<IActionResult> EditUser(string UserId, [FromBody] UserModels userModel, string UpdatedUserId)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("EditUser - ModelState is invalid");
                    return BadRequest(ModelState);
                }
                if (string.IsNullOrEmpty(UserId))
                {
                    Log.writelog("GetUserById - UserID is required");
                    return BadRequest("GetUserById - UserID is required");
                }
                if (!Regex.IsMatch(UserId, @"^\d+$"))
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserId}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var contact = _usersCollection.Find(u => u.Contact == userModel.Contact && u.IsActive == true && u.UserId != UserId).FirstOrDefault();
                if (contact != null)
                {
                    Log.writelog("Contact " + contact.Contact  + " already exists.");
                    return Ok(new { success = false, message = "Contact "+ contact.Contact  + " already exists." });
                }
                // The target must exist and be active. Otherwise the reply is 200 with success
                // false, and the id is echoed in the message.
                var user = _userService.GetUserById(UserId);
                if (user == null || user.IsActive == false)
                {
                    Log.writelog(UserId + " - User Not Exists.....!");
                    return Ok(new { success = false, message = UserId + " - User Not Exists.....!" });
                }
                // The service result carries both the updated record and an Otp value, and both
                // are passed back to the caller. A null result is answered with "Update failed".
                var updatedUser = await _userService.EditUser(userModel, UserId, UpdatedUserId);
                if (updatedUser != null)
                {
                    return Ok(new { success = true, message = userModel.Username + " - User Updated Successfully", updatedUser = updatedUser.UpdatedUser,otp = updatedUser.Otp });
                }
                return Ok(new { success = false, message = "Update failed" });
            }
            catch (Exception ex)
            {
                Log.writelog("Error EditUser: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// The active lookup only decides the reply text and whether the service is called; the
        /// delete itself goes to the service by id.
        /// </summary>
        [HttpPost("DeleteUser")]
        public ActionResult DeleteUser(string UserId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Log.writelog("DeleteUser - UserId is required.");
                    return BadRequest("UserId is required.");
                }
                if(!Regex.IsMatch(UserId, @"^\d+$")) 
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserId}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var user = _usersCollection.Find(a => a.UserId == UserId && a.IsActive == true).FirstOrDefault(); 
                if (user == null)
                {
                    return Ok($"{UserId}-Failed to Delete");
                }
                _userService.DeleteUser(UserId);
                return Ok($"{user.Username}- Deleted Successfully");
            }
            catch (Exception ex)
            {
                // Unlike most actions, errors are printed to the console and rethrown. The
                // exception leaves the action, and the framework's error handling shapes the
                // response.
                Console.WriteLine("Error DeleteUser: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gives the mobile number a leading "+" (for example "9123" becomes "+9123"), the same
        /// form ForgetPassword, ResetPassword and PhoneVerification build before their lookups. The
        /// service then checks the credentials, and a null result is reported as 200 with success
        /// false.
        /// </summary>
        [HttpPost("Login")]
        public async Task<ActionResult<UserModels>> UserLogin([FromBody] UserLogin userLogin)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }               
                if (!string.IsNullOrEmpty(userLogin.Mobileno) && !userLogin.Mobileno.StartsWith("+"))
                {
                    userLogin.Mobileno = "+" + userLogin.Mobileno;
                }
                // MobileKey and OtpStatus are passed to the service unchanged along with the
                // number and password.
                var response = await _userService.UserLogin(userLogin.Mobileno, userLogin.Password, userLogin.MobileKey, userLogin.OtpStatus);
                if (response == null)
                {
                    return Ok(new { success = false, message = "Invalid credentials" });
                }
                return Ok(new { success = true, message = response });
            }
            catch (Exception ex)
            {
                Log.writelog("Error UserLogin: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpPost("ForgetPassword")]
        public async Task<IActionResult> ForgetPassword(string mobileNO)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(mobileNO))
                {
                    Log.writelog("ForgetPassword - mobileNO is required.");
                    return BadRequest("ForgetPassword - mobileNO is required.");
                }
                // Trim runs before the pattern, so surrounding spaces are accepted but inner
                // spaces are not.
                mobileNO = mobileNO.Trim();
                if (!Regex.IsMatch(mobileNO, @"^[0-9]{10,15}$"))
                {
                    Log.writelog($"ForgetPassword - Invalid mobile number: {mobileNO}");
                    return BadRequest("Invalid mobile number. Only digits allowed.");
                }
                // The digits-only pattern excludes "+", so every number that gets past it is
                // prefixed: "0123456789" becomes "+0123456789".
                if (!string.IsNullOrEmpty(mobileNO) && !mobileNO.StartsWith("+"))
                {
                    mobileNO = "+" + mobileNO.Trim();
                }
                var user = await _userService.GetUserForget(mobileNO);
                // The service decides success and message; this action only relays them.
                return Ok(new { success = user.Success, message = user.Message }); 
            }
            catch (Exception )
            {                
                // Exceptions are not logged here, and the reply is an empty 400.
                return BadRequest();
            }
        }

        /// <summary>
        /// Uses the same 10 to 15 digit rule as ForgetPassword, then always adds "+". The service
        /// gets both new-password fields and the OTP and returns one bool, so the caller gets the
        /// same "Password Reset Failed" reply whichever check fails.
        /// </summary>
        [HttpPost("ResetPassword")]  
        public ActionResult ResetPassword([FromBody] ResetPassword userModel)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("ResetPassword - ModelState is invalid");
                    return BadRequest(ModelState);
                }
                userModel.MobileNo = userModel.MobileNo.Trim();
                if (!Regex.IsMatch(userModel.MobileNo, (@"^[0-9]{10,15}$")))
                {
                    Log.writelog($"ForgetPassword - Invalid mobile number: {userModel.MobileNo}");
                    return BadRequest("Invalid mobile number. Only digits allowed. ");
                }
                userModel.MobileNo = "+" + userModel.MobileNo;
                var result = _userService.PasswordReset(userModel.MobileNo, userModel.NewPassword, userModel.ConfirmNewPassword, userModel.Otp);
                if (result)
                {
                    return Ok(new { success = true, message = "Password Reset Successfully" });
                }

                return Ok(new { success = false, message = "Password Reset Failed" });
            }
            catch (Exception ex)
            {
                Log.writelog("Error ResetPassword: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpPost("EmailandPhoneVerification")]
        public async Task<ActionResult> VerificationDetails([FromBody] VerificationRequest request)
        {
            // There is no try/catch in this action, so exceptions from the service leave the
            // action unhandled here.
            if (!ModelState.IsValid)
            {
                Log.writelog("EmailandPhoneVerification - ModelState is invalid");
                return BadRequest(ModelState);
            }
            // At least one of EmailId and Phone is required; either one alone is enough.
            if (string.IsNullOrEmpty(request.EmailId) && string.IsNullOrEmpty(request.Phone))
            {                
                return BadRequest("Email ID and Mobileno cannnot be empty.");
            }
            var result = await _userService.VerificationDetails(request.EmailId, request.Phone, request.Username);
            return Ok(result);

        }

        /// <summary>
        /// Checks whether any user returned by the service's GetAllUsers already has the prefixed
        /// number as Contact. Both outcomes return 200 and differ only in their text, so callers
        /// must read the message. There is no try/catch.
        /// </summary>
        [HttpPost("PhoneVerification")]
        public ActionResult PhoneVerification(string mobileno)
        {
            if (string.IsNullOrEmpty(mobileno))
            {
                Log.writelog("PhoneVerification - mobileno is required");
                return BadRequest("PhoneVerification - mobileno is required");
            }
            mobileno = mobileno.Trim();
            if(!Regex.IsMatch(mobileno, @"^[0-9]{10,15}$"))
            {
                Log.writelog($"ForgetPassword - Invalid mobile number: {mobileno}");
                return BadRequest("Invalid mobile number. Only digits allowed.");
            }
            var PhoneNo = _userService.GetAllUsers();            
            // The number is prefixed only after the pattern check, because the pattern allows
            // digits only.
            if (!string.IsNullOrEmpty(mobileno) && !mobileno.StartsWith("+"))
            {
                mobileno = "+" + mobileno; 
            }
            var phone = PhoneNo.Any(u => u.Contact == mobileno);
            if (phone == true )
            {
                Log.writelog("PhoneVerification - " + mobileno + " - Mobile number already exists");
                return Ok("PhoneVerification - " + mobileno + " - Mobile number already exists");
            }
            Log.writelog(mobileno + " - Mobile number does not exists");
            return Ok(mobileno + " - Mobile number does not exists");
        }        

        [HttpGet("GetAllOwners")]
        public ActionResult<List<UserModels>> GetAllOwners()
        {
            try
            {
                // Fetches every active user, then keeps those whose RoleId contains the exact
                // token "4"; a null RoleId counts as empty. Splitting means "3,4" matches and "14"
                // does not. The role test runs in memory, after ToList has fetched the documents.
                var agents = _usersCollection.Find(c => c.IsActive == true).ToList().Where(c => (c.RoleId ?? "").Split(',').Contains("4")).ToList();
                return Ok(agents);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllOwners: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// Matches the caller's RoleId against each token in memory, so the input must be a single
        /// role exactly as stored. An input like "3,4" matches nothing, because no token contains a
        /// comma.
        /// </summary>
        [HttpGet("GetUserbyRole")]
        public ActionResult<List<UserModels>> GetUserbyRole(string RoleId)
        {
            try
            {
                if (string.IsNullOrEmpty(RoleId))
                {
                    Log.writelog("GetUserbyRole - RoleId is required");
                    return BadRequest("GetUserbyRole - RoleId is required");
                }
                var agents = _usersCollection.Find(c => c.IsActive == true).ToList().Where(c => (c.RoleId ?? "").Split(',').Contains(RoleId)).ToList();
                return Ok(agents);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetUserbyRole: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpGet("GetAllAgents")]
        public ActionResult<List<UserModels>> GetAllAgents()
        {
            try
            {
                // Uses the same token match with "3", and returns only UserId, Username and
                // Contact instead of the full documents.
                var agents = _usersCollection.Find(c => c.IsActive == true).ToList()
                    .Where(c => (c.RoleId ?? "").Split(',').Contains("3"))
                    .Select(c => new
                    {
                        c.UserId,
                        c.Username,
                        c.Contact
                    })
                    .ToList();
                return Ok(agents);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllAgents: " + ex.Message);
                return BadRequest();
            }
        }
        
        /// <summary>
        /// Builds one row per user and boat pair. Users must be active, have OwnerID contain the
        /// owner's id and hold role token "5"; boats are the owner's active boats. A BoatID such as
        /// "B1, B2,B9" is split and trimmed, and each id is kept only if the owner has that boat.
        /// With owner boats B1 and B2, that user yields two rows and B9 is dropped.
        /// </summary>
        [HttpGet("GetAllappUsers")]
        public ActionResult GetAllappUsers(int OwnerID)
        {
            try
            {
                // Zero and negative ids are refused before any query runs.
                if (OwnerID <= 0)
                {                    
                    return BadRequest("Invalid OwnerID. OwnerID must be greater than 0.");
                }
                // The int is turned into text for both queries, because the stored owner fields
                // are compared as strings.
                var users = _usersCollection.Find(c => c.IsActive == true && c.OwnerID.Contains(OwnerID.ToString()))
                    .ToList().Where(c => (c.RoleId ?? "").Split(',').Contains("5"))
                    .ToList();

                var boats = _boatmodel
                    .Find(a => a.IsActive == true && a.OwnerId == OwnerID.ToString())
                    .ToList();

                // A user with a blank BoatID, or with no boat among the owner's, produces no rows
                // and is missing from the result entirely.
                var user = users.SelectMany(u =>
                    (string.IsNullOrWhiteSpace(u.BoatID)
                        ? new List<string>()
                        : u.BoatID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).ToList())
                    .Where(bid => boats.Any(b => b.BoatID == bid))
                    .Select(bid =>
                    {
                        var boat = boats.FirstOrDefault(b => b.BoatID == bid);
                        // Configuration is the user's BoatConfigurations entry for this boat, or
                        // null when the list is missing or has no entry for it.
                        var config = u.BoatConfigurations?.FirstOrDefault(c => c.BoatID == bid)?.Configuration;
                        return new
                        {
                            u.UserId,
                            u.Username,
                            u.State,
                            u.RoleId,
                            u.Region,
                            u.PermitID,
                            u.OwnerID,
                            u.MobileKey,
                            u.IsActive,
                            u.Contact,
                            Configuration = config,
                            BoatId = bid,
                            BoatName = boat?.BoatName ?? "N/A",
                            u.Aadharno,
                            u.Country, 
                            u.EmailId,
                            u.Flag,
                            u.GroupIds,
                            u.UpdatedBy,
                            u.UpdatedDate,
                            u.CreatedBy,
                            u.CreatedDate
                        };
                    })
                ).ToList();                

                return Ok(user);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllappUsers: " + ex.Message);
                return BadRequest();
            }
        }
        
        /// <summary>
        /// Same row shape as GetAllappUsers, for one active role-"5" user. Boats are looked up
        /// among all active boats, and a boat is skipped when its OwnerId equals this user's own
        /// id, so only boats owned by someone else appear.
        /// </summary>
        [HttpGet("GetAllappUsersbyUserID")]
        public ActionResult<List<UserModels>> GetAllappUsersbyUserID(string UserID)
        {
            try
            {
                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("GetUserById - UserID is required");
                    return BadRequest("GetUserById - UserID is required");
                }
                if (!Regex.IsMatch(UserID, @"^\d+$"))
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var users = _usersCollection.Find(c => c.IsActive == true && c.UserId == UserID)
                    .ToList().Where(c => (c.RoleId ?? "").Split(',').Contains("5"))
                    .ToList();

                // All active boats are loaded once and searched in memory for each boat id.
                var boats = _boatmodel.Find(a => a.IsActive == true).ToList();                

                var user = users
                    .SelectMany(u =>
                    {
                        var boatIds = string.IsNullOrWhiteSpace(u.BoatID)
                            ? new List<string>()
                            : u.BoatID.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(b => b.Trim()).ToList();

                        // Ids not found among the active boats are dropped too, so a link to an
                        // inactive or unknown boat yields no row.
                        var boatsToProcess = boatIds.Where(bid =>
                        {
                            var b = boats.FirstOrDefault(bm => bm.BoatID == bid);
                            return b != null && b.OwnerId != u.UserId;
                        });


                        return boatsToProcess.Select(bid =>
                        {
                            var boat = boats.FirstOrDefault(b => b.BoatID == bid);
                            var config = u.BoatConfigurations?.FirstOrDefault(c => c.BoatID == bid)?.Configuration;
                            return new
                            {
                                u.UserId,
                                u.Username,
                                u.State,
                                u.RoleId,
                                u.Region,
                                u.PermitID,
                                u.OwnerID,
                                u.MobileKey,
                                u.IsActive,
                                u.Contact,
                                Configuration = config,
                                BoatId = bid,
                                BoatName = boat?.BoatName ?? "N/A",
                                u.Aadharno,
                                u.Country,
                                u.EmailId,
                                u.Flag,
                                u.GroupIds,
                                u.UpdatedBy,
                                u.UpdatedDate,
                                u.CreatedBy,
                                u.CreatedDate
                            };
                        });
                    })
                    .ToList();

                return Ok(user);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllappUsers: " + ex.Message);
                return BadRequest();
            }
        }
        
        /// <summary>
        /// With [ApiController], the complex UserModels parameter is bound from the body and
        /// updatingUserId from the query string. The active holder of the contact decides the path,
        /// as the branches below show.
        /// </summary>
        [HttpPost("InsertAgents")]
        public async Task<ActionResult> InsertAgents(UserModels user, string updatingUserId)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                var existingUser = await _usersCollection.Find(a => a.Contact == user.Contact && a.IsActive == true).FirstOrDefaultAsync();
                // Exact string comparison: a holder with RoleId "3,5" falls through to the next
                // branch and gets "Mobile number already exists" instead.
                if (existingUser?.RoleId == "3")
                {
                    Log.writelog(user.Contact + " - Agent already exists for this number");
                    return Ok(new { success = false, message = user.Contact + " - Agent already exists for this number" });
                }
                else if (existingUser != null && !string.IsNullOrEmpty(existingUser.RoleId))
                {
                    Log.writelog(user.Contact + " - Mobile number already exists");
                    return Ok(new { success = false, message = user.Contact + " - Mobile number already exists" });
                }
                else if (existingUser != null && string.IsNullOrEmpty(existingUser.RoleId))
                {
                    var edituser = await _userService.EditAgent(user, existingUser.UserId, updatingUserId);
                    return Ok(new { success = true, message = user.Username + " - User updated successfully", userId = edituser.UserId });
                }
                // No active holder of the contact, so a new user is inserted and its
                // service-assigned UserId is returned.
                var users = await _userService.InsertUser(user);
                return Ok(new { success = true, message = user.Username + " - User inserted successfully", userId = users.UserId });
            }
            catch (Exception ex)
            {
                Log.writelog("Error InsertAgents: " + ex.Message);
                return BadRequest();
            }
        }
        
        /// <summary>
        /// Refuses when another active user holds the contact with a non-empty RoleId; a holder
        /// with no RoleId does not block the edit. The target must exist and be active before the
        /// service edit. A null service result gives an empty 200.
        /// </summary>
        [HttpPost("EditAgent")]
        public async Task<IActionResult> EditAgent(string UserId, [FromBody] UserModels userModel, string UpdatedUserId)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("EditAgent - ModelState is invalid");
                    return BadRequest(ModelState);
                }
                if (string.IsNullOrEmpty(UserId))
                {
                    Log.writelog("GetUserById - UserID is required");
                    return BadRequest("GetUserById - UserID is required");
                }
                if (!Regex.IsMatch(UserId, @"^\d+$"))
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserId}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var existingUser = await _usersCollection.Find(a => a.Contact == userModel.Contact && a.IsActive == true && a.UserId != UserId).FirstOrDefaultAsync();
                if (existingUser?.RoleId == "3")
                {
                    Log.writelog(userModel.Contact + " - Agent already exists for this number");
                    return Ok(new { success = false, message = userModel.Contact + " - Agent already exists for this number" });
                }
                else if (existingUser != null && !string.IsNullOrEmpty(existingUser.RoleId))
                {
                    Log.writelog(userModel.Contact + " - Mobile number already exists");
                    return Ok(new { success = false, message = userModel.Contact + " - Mobile number already exists" });
                }
                var user = _userService.GetUserById(UserId);
                if (user == null || user.IsActive == false)
                {
                    Log.writelog(UserId + " - User Not Exists.....!");
                    return Ok(new { success = false, message = userModel.Username + " - User Not Exists.....!" });
                }
                var updatedUser = await _userService.EditAgent(userModel, UserId, UpdatedUserId);
                if (updatedUser != null)
                {
                    return Ok(new { success = true, message = userModel.Username + " - User Updated Successfully" });
                }
                return Ok();
            }
            catch (Exception ex)
            {
                Log.writelog("Error EditAgent: " + ex.Message);
                return BadRequest();
            }
        }
        
        [HttpGet("GetRegions")]
        public async Task<ActionResult> GetRegions()
        {
            try
            {
                // Delegates entirely to the service and returns its result as is.
                var list = await _userService.GetPortsForActiveBoatRegions();
                return Ok(list);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetRegions: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpGet("getGroupdetails")]
        public ActionResult<List<Group>> getGroupdetails(string UserID)
        {
            try
            {
                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("getGroupdetails - UserID is required");
                    return BadRequest("getGroupdetails - UserID is required");
                }
                if (!Regex.IsMatch(UserID, @"^\d+$"))
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var groups = _userService.getGroupdetails(UserID).ToList();
                // Only GroupId and Groupname of each group reach the caller.
                var result = groups.Select(g => new {g.GroupId,  g.Groupname}).ToList();
                return Ok(result);
            }
            catch (Exception ex)
            {
                Log.writelog("Error getGroupdetails: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpGet("GetGroupCounts")]
        public async Task<ActionResult<List<Agentdata>>> GetGroupCounts(string GroupID) 
        {
            try
            {
                // GroupID is only checked for presence, not for digits, before it reaches the
                // service.
                if (string.IsNullOrEmpty(GroupID))
                {
                    Log.writelog("GetGroupCounts - GroupID is required");
                    return BadRequest("GetGroupCounts - GroupID is required");
                }
                var groups = await _userService.GetGroupCounts(GroupID);
                return Ok(groups);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetGroupCounts: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpGet("getboatbyregion")]
        public ActionResult<List<BoatWithOwnerDto>> Getboatbyregion(string RegionID)
        {
            try
            {
                // RegionID is only checked for presence. The service result is materialised with
                // ToList before it is returned.
                if (string.IsNullOrEmpty(RegionID))
                {
                    Log.writelog("getboatbyregion - RegionID is required");
                    return BadRequest("getboatbyregion - RegionID is required");
                }
                var boats = _userService.getBoatbyRegion(RegionID).ToList();                
                return Ok(boats);
            }
            catch (Exception ex)
            {
                Log.writelog("Error getboatbyregion: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// Upsert keyed by active Contact, without InsertUser's RoleId rules: an existing holder is
        /// edited through UserEdit, and otherwise a new user is inserted.
        /// </summary>
        [HttpPost("UserInsertion")]
        public async Task<ActionResult> UserInsertion([FromBody] UserModels user)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("UserInsertion - ModelState is invalid");
                    return BadRequest(ModelState);
                }
                var users = await _usersCollection.Find(a => a.Contact == user.Contact && a.IsActive == true).FirstOrDefaultAsync();
                if (users != null)
                {
                    if (!string.IsNullOrEmpty(user.BoatID))
                    {
                        // Blank entries are dropped after trimming, so "B1, ,B2," yields B1 and
                        // B2.
                        var boatIds = user.BoatID
                            .Split(',')
                            .Select(b => b.Trim())
                            .Where(b => !string.IsNullOrEmpty(b))
                            .ToList();

                        var invalidBoats = new List<string>();

                        // One query per boat id, with no IsActive filter on the boat. Any boat
                        // whose OwnerId equals the holder's UserId is collected. One such boat
                        // refuses the whole request and names them all, for example "User already
                        // owner of boats: B1,B3".
                        foreach (var boatId in boatIds)
                        {
                            var boat = await _boatmodel.Find(b => b.BoatID == boatId).FirstOrDefaultAsync();
                            if (boat != null && boat.OwnerId != null && boat.OwnerId == users.UserId)
                            {
                                invalidBoats.Add(boatId);
                            }
                        }
                        if (invalidBoats.Any())
                        {
                            return Ok(new
                            {
                                success = false,
                                message = "User already owner of boats: " + string.Join(",", invalidBoats)
                            });
                        }
                    }
                    var edituser = await _userService.UserEdit(user, users.UserId);
                    return Ok(new { success = true, message = user.Username + " - User updated successfully" });
                }
                var userss = await _userService.InsertUser(user);
                return Ok(new { success = true, message = userss.Username + " - User inserted successfully" });
            }
            catch (Exception ex)
            {
                Log.writelog("Error UserInsertion: " + ex.Message);
                return BadRequest();
            }
        }
        
        /// <summary>
        /// Runs the EditUser checks in the same order: digits-only id, contact unused by other
        /// active users, target exists and is active. It adds the boat ownership check from
        /// UserInsertion.
        /// </summary>
        [HttpPost("UserEdit")] 
        public async Task<IActionResult> UserEdit(string UserId, [FromBody] UserModels userModel)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("UserEdit - ModelState is invalid");
                    return BadRequest(ModelState);
                }
                if (string.IsNullOrEmpty(UserId))
                {
                    return BadRequest ("UserId Cannot be empty.");
                }
                if (!Regex.IsMatch(UserId, @"^\d+$"))
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserId}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var contact = _usersCollection.Find(a => a.Contact == userModel.Contact && a.IsActive == true && a.UserId != UserId).FirstOrDefault();
                if (contact != null)
                {
                    Log.writelog(userModel.Contact + " - Mobile number already exists");
                    return Ok(new { success = false, message = userModel.Contact + " - Mobile number already exists" });
                }
                var user = _userService.GetUserById(UserId);
                if (user == null || user.IsActive == false)
                {
                    Log.writelog(userModel.Username + " - User Not Exists.....!");
                    // This not-found reply is a plain string, not the success/message object the
                    // other branches use.
                    return Ok(userModel.Username + " - User Not Exists.....!");
                }
                if (user != null && !string.IsNullOrEmpty(userModel.BoatID))
                {
                    var boatIds = userModel.BoatID
                            .Split(',')
                            .Select(b => b.Trim())
                            .Where(b => !string.IsNullOrEmpty(b))
                            .ToList();

                    var invalidBoats = new List<string>();

                    foreach (var boatId in boatIds)
                    {
                        var boat = await _boatmodel.Find(b => b.BoatID == boatId).FirstOrDefaultAsync();
                        // Text containment rather than equality: any OwnerId whose text includes
                        // the UserId counts as owned by this user.
                        if (boat != null && boat.OwnerId != null && boat.OwnerId.Contains(UserId))
                        {
                            invalidBoats.Add(boatId);
                        }
                    }
                    if (invalidBoats.Any())
                    {
                        return Ok(new
                        {
                            success = false,
                            message = "User already owner of boats: " + string.Join(",", invalidBoats)
                        });
                    }
                }
                var updatedUser = await _userService.UserEdit(userModel, UserId);
                if (updatedUser != null)
                {
                    return Ok(new { success = true, message = userModel.Username + " - User Updated Successfully" });
                }
                // A null result from the service gives an empty 200.
                return Ok();
            }
            catch (Exception ex)
            {
                Log.writelog("Error UserEdit: " + ex.Message);
                return BadRequest();
            }
        }
        
        [HttpGet("GetRegionsforAgentID")]
        public async Task<ActionResult> GetRegionsforAgentID(string UserID)
        {
            try
            {
                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("GetRegionsforAgentID - UserID is required");
                    return BadRequest("UserID is required");
                }
                if (!Regex.IsMatch(UserID, @"^\d+$"))
                {
                    Log.writelog($"DeleteUser - Invalid boatId format: {UserID}");
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                // The digits-only id is passed to the service, and the service's result is
                // returned unchanged.
                var list = await _userService.GetRegionsforAgentID(UserID);                    
                return Ok(list);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetRegionsforAgentID: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpGet("AdminDashboard")]
        public ActionResult<BoatCount> GetBoatCount()
        {
            try
            {
                // Counts are computed for the first active user whose RoleId is exactly "2". That
                // user's id, not a caller-supplied one, goes to the service.
                var users = _usersCollection.Find(c => c.IsActive == true && c.RoleId == "2").FirstOrDefault();
                var count = _userService.GetBoatCount(users.UserId);
                return Ok(count);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllAgents: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpPost("UpdateDetailsOTP")]
        public async Task<ActionResult<string>> UpdateDetailsOTP()
        {
            try
            {
                // Picks the first active user with RoleId exactly "1" and asks the service to send
                // an OTP to that user's Contact under their Username. The OTP text is returned in
                // the body. No such user gives 404, and an empty OTP gives 400.
                var admin = _usersCollection.Find(c => c.IsActive == true && c.RoleId == "1").FirstOrDefault();                
                if (admin == null)
                {
                    return NotFound("No active admin user found.");
                }
                var otp = await _userService.UpdateDetailsOTP(admin.Contact, admin.Username);
                if (string.IsNullOrEmpty(otp))
                {
                    return BadRequest("Failed to send OTP.");
                }
                return Ok(new {otp = $"{otp}"});
                }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllAgents: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpPost("LogoutUser")]
        public ActionResult LogoutUser(string UserId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(UserId))
                {
                    Log.writelog("LogoutUser - UserId is required.");
                    return BadRequest("UserId is required.");
                }
                if (!Regex.IsMatch(UserId, @"^\d+$"))
                {
                    Log.writelog($"LogoutUser - Invalid UserId format: {UserId}");
                    return BadRequest("Invalid UserID.");
                }
                // Mirrors DeleteUser: the active lookup only chooses the reply text, the service's
                // LogoutUser does the work, and exceptions are printed and rethrown.
                var user = _usersCollection.Find(a => a.UserId == UserId && a.IsActive == true).FirstOrDefault();
                if (user == null)
                {
                    return Ok($"{UserId}-Failed to Clear");
                }
                _userService.LogoutUser(UserId);
                return Ok($"{user.Username}- Cleared Successfully");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error DeleteUser: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Checks Contact, Password and IsActive directly against the collection, not through the
        /// service that Login uses. The same "+" prefix rule is applied first, and userLogin is
        /// bound from the body by [ApiController] inference.
        /// </summary>
        [HttpPost("Autologin")]

        public async Task<ActionResult<UserModels>> Autologin(UserLogin userLogin)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                if (!string.IsNullOrEmpty(userLogin.Mobileno) && !userLogin.Mobileno.StartsWith("+"))
                {
                    userLogin.Mobileno = "+" + userLogin.Mobileno;
                }
                var users = await _usersCollection.Find(a => a.Contact == userLogin.Mobileno && a.Password == userLogin.Password && a.IsActive ==true ).FirstOrDefaultAsync();
                if (users == null)
                {
                    return Ok(new {success = false, message ="User not found"});
                }
                // A user whose RoleId is not exactly "1", "2" or "3" must have a non-blank BoatID.
                // A combined value like "3,5" is none of the three, so it needs a boat.
                if(users.RoleId != "1" && users.RoleId != "2" && users.RoleId != "3" && string.IsNullOrWhiteSpace(users.BoatID))
                {
                    return Ok(new { success = false, message = "Notvalid" });
                }
                // The filter is Contact plus IsActive, not the matched document's id.
                // UpdateOneAsync changes only the first matching document, replacing its MobileKey
                // with the one sent.
                var filter = Builders<UserModels>.Filter.Eq(u => u.Contact, userLogin.Mobileno) &
                     Builders<UserModels>.Filter.Eq(u => u.IsActive, true);
                var update = Builders<UserModels>.Update.Set(u => u.MobileKey, userLogin.MobileKey);
                await _usersCollection.UpdateOneAsync(filter, update);
                return Ok(new { success = true, message = "Valid" });
            }
            catch (Exception ex)
            {
                Log.writelog("Error UserLogin: " + ex.Message);
                return BadRequest();
            } 
        }

        [HttpGet("Dashbaorddata")]
        public ActionResult<Dashboardcounts> Dashbaorddata(string filter)
        {
            try
            {
                // Chooses the first active RoleId "2" user the same way as GetBoatCount. The
                // caller's filter text goes to the service unchecked.
                var users = _usersCollection.Find(c => c.IsActive == true && c.RoleId == "2").FirstOrDefault();
                var count = _userService.Dashbaorddata(users.UserId,filter);
                return Ok(count);
            }
            catch (Exception ex)
            {
                Log.writelog("Error GetAllAgents: " + ex.Message);
                return BadRequest();
            }
        }
    }
}
