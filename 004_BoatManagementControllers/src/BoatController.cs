/*
 * Serves HTTP endpoints for adding, editing, listing and deleting boats, for their subscriptions
 * and images, and for two Excel report downloads. Most actions first check their string inputs
 * with regular expressions and then hand the work to IBoatService. Some also query the MongoDB
 * collections taken from MongoDbConnection directly, for the duplicate checks, the role-based boat
 * choice in the boat report, the delete lookup and the image path update. Errors are written
 * through the shared Log instance and turned into responses here. Many business outcomes, such as
 * duplicates or missing boats, come back as 200 with a success flag or a plain message instead of
 * an error status.
 */
using Microsoft.AspNetCore.Mvc;
using BoatRepository.Service;
using Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OfficeOpenXml;
using System.Drawing;
using MongoDB.Driver;
using Microsoft.AspNetCore.Http;
using System.IO;
using MongoDBContext;
using Microsoft.Extensions.Configuration;
namespace BoatManagement.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name without its "Controller" suffix, so every
    /// action below is reached under api/Boat/ followed by the route name in its own attribute.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class BoatController : ControllerBase
    {
        /// <summary>
        /// Service layer that most reads and writes go through; the controller adds input checks
        /// and active-only filtering around its results.
        /// </summary>
        private readonly IBoatService _boatService;
        /// <summary>
        /// Boat collection queried directly for the duplicate checks, the delete lookup, the
        /// report's boat-id selection and the image path update.
        /// </summary>
        private readonly IMongoCollection<BoatModel> _boatModel;
        /// <summary>
        /// User collection, read only by the boat report to get a user's roles, boat list and
        /// groups.
        /// </summary>
        private readonly IMongoCollection<UserModels> _userModels;
        /// <summary>
        /// State and country lookups turn each boat's stored ids into readable names in the boat
        /// report.
        /// </summary>
        private readonly IMongoCollection<State> _states;
        private readonly IMongoCollection<Country> _country;
        /// <summary>
        /// Group collection, used by the boat report to turn a user's group ids into region ids.
        /// </summary>
        private readonly IMongoCollection<Group> _groupModel;
        /// <summary>
        /// Supplies the "APIURL" setting that prefixes stored image paths.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// One Log per controller instance; every action writes its rejections and exceptions
        /// through it.
        /// </summary>
        Log Log = new Log();

        /// <summary>
        /// Dependencies come from dependency injection; the collection references are copied into
        /// fields so each action reads them without going back through the connection object.
        /// </summary>
        public BoatController(IBoatService boatService, MongoDbConnection mongoDbConnection, IConfiguration configuration)
        {
            _boatService = boatService;
            _boatModel = mongoDbConnection.boatmodel;
            _userModels = mongoDbConnection._usersCollection;
            _states = mongoDbConnection.States;
            _country = mongoDbConnection.Countries;
            _groupModel = mongoDbConnection.Groups;
            _configuration = configuration;


        }


        /// <summary>
        /// Runs three duplicate lookups against active boats, in the order registration number,
        /// device serial number, device id, and stops at the first hit with a 200 carrying
        /// success=false. Example: if an active boat already has RegistrationNo "R1", a request
        /// with "R1" returns "R1 - RegistrationNo already exists" and the later lookups are
        /// skipped. Inactive boats are not matched, so their values can be reused by a new boat.
        /// </summary>
        [HttpPost("InsertBoat")]
        public async Task<ActionResult> InsertBoat(BoatModel boatModel)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // ToList pulls every matching document only so the count can be checked; any count
                // above zero counts as a duplicate.
                var RegisrationCheck = _boatModel.Find(a => a.IsActive == true && a.RegistrationNo == boatModel.RegistrationNo).ToList();
                if (RegisrationCheck.Count > 0)
                {
                    Log.writelog(boatModel.RegistrationNo + " - RegistrationNo already exists");
                    return Ok(new { success = false, message = boatModel.RegistrationNo + " - RegistrationNo already exists" });
                }
                var DeviceNoCheck = _boatModel.Find(a => a.IsActive == true && a.DeviceSerialNo == boatModel.DeviceSerialNo).ToList();

                if (DeviceNoCheck.Count > 0)
                {
                    Log.writelog(boatModel.DeviceSerialNo + " - DeviceSerialNo already exists");
                    return Ok(new { success = false, message = boatModel.DeviceSerialNo + " - DeviceSerialNo already exists" });
                }

                var DeviceIDCheck = _boatModel.Find(a => a.IsActive == true && a.DeviceID == boatModel.DeviceID).ToList();

                if (DeviceIDCheck.Count > 0)
                {
                    Log.writelog(boatModel.DeviceID + " - MAC ID already exists");
                    return Ok(new { success = false, message = boatModel.DeviceID + " - MAC ID already exists" });
                }
                // A null or empty DeviceID stops the insert here, after the three lookups have
                // already run.
                if (string.IsNullOrEmpty(boatModel.DeviceID))
                {
                    Log.writelog(boatModel.DeviceID + " - MAC ID cannot be Empty");
                    return Ok(new { success = false, message = boatModel.DeviceID + " - MAC ID cannot be Empty" });
                }
                // The service's return value goes into the log, while the response message is
                // built from the request's BoatName.
                var BoatName = await _boatService.InsertBoatAsync(boatModel);
                Log.writelog(BoatName + " - Boat inserted successfully");
                return Ok(new { success = true, message = boatModel.BoatName + " - Boat inserted successfully" });
            }
            catch (System.Exception ex)
            {
                // Any exception, including database failures, becomes a 400 with generic text; the
                // detail is kept only in the log.
                Log.writelog("Error InsertBoat: " + ex.Message);
                return BadRequest("Failed to insert boat.");
            }


        }
        [HttpGet("GetAllBoats")]
        public ActionResult<List<BoatModel>> GetAllBoats()
        {
            try
            {
                // The service returns every boat and the active filter runs in memory, so the
                // whole set is loaded on each call; with no active boats the result is an empty
                // JSON array.
                var boats = _boatService.GetAllBoats().Where(c => c.IsActive == true).ToList();
                return Ok(boats);
            }
            catch (System.Exception ex)
            {

                Log.writelog("Error GetAllBoats: " + ex.Message);
                return BadRequest();
            }
        }


        /// <summary>
        /// BoatID must be non-empty and made only of ASCII letters and digits: "B12" passes, "B-12"
        /// or "B 12" get a 400. A missing or inactive boat is reported as 200 with a text message,
        /// not as 404.
        /// </summary>
        [HttpGet("GetBoatById")]
        public IActionResult GetBoatById(string BoatID)
        {
            try
            {
                if (string.IsNullOrEmpty(BoatID))
                {
                    Log.writelog("GetBoatById - BoatID is required");
                    return BadRequest("GetBoatById - BoatID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(BoatID, "^[a-zA-Z0-9]+$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + BoatID);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (A-Z, a-z, 0-9) are allowed.");
                }
                // Confirms an active boat with this id exists by scanning the full list before the
                // single-record lookup is made.
                var boattrue = _boatService.GetAllBoats().Where(c => c.IsActive == true && c.BoatID == BoatID).ToList();
                if (boattrue.Count == 0)
                {
                    Log.writelog("Boat data not Found");
                    return Ok("Boat data not Found");
                }
                var boat = _boatService.GetBoatById(BoatID);

                // Second guard for the case where the direct lookup returns null or an inactive
                // record even though the list scan matched.
                if (boat == null || boat.IsActive == false)
                {
                    Log.writelog("Boat data not Found or IsActive");
                    return Ok("Boat data not Found or IsActive");
                }

                return Ok(boat);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatById: " + ex.Message);
                return BadRequest();
            }
        }
        /// <summary>
        /// BoatId and UpdatedUserId bind from the query string, and the boat fields bind from the
        /// JSON body. The same duplicate checks as InsertBoat run, each one excluding the boat
        /// being edited.
        /// </summary>
        [HttpPost("EditBoat")]
        public async Task<ActionResult> EditBoat(string BoatId, [FromBody] BoatModel boatModel, string UpdatedUserId)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("Invalid input data");
                    return BadRequest("Invalid input data.");
                }
                if (string.IsNullOrEmpty(BoatId))
                {
                    Log.writelog("EditBoat - BoatID is required");
                    return BadRequest("EditBoat - BoatID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(BoatId, "^[a-zA-Z0-9]+$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + BoatId);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (A-Z, a-z, 0-9) are allowed.");
                }
                // The BoatID != BoatId term lets a boat keep its own values. Example: editing B1
                // while keeping its RegistrationNo "R1" finds no other active holder and passes,
                // but if active boat B2 also has "R1" the edit is rejected.
                var RegisrationCheck = _boatModel.Find(a => a.IsActive == true && a.RegistrationNo == boatModel.RegistrationNo && a.BoatID != BoatId).ToList();
                if (RegisrationCheck.Count > 0)
                {
                    Log.writelog(boatModel.RegistrationNo + " - RegistrationNo already exists");
                    return Ok(new { success = false, message = boatModel.RegistrationNo + " - RegistrationNo already exists" });
                }
                var DeviceNoCheck = _boatModel.Find(a => a.IsActive == true && a.DeviceSerialNo == boatModel.DeviceSerialNo && a.BoatID != BoatId).ToList();

                if (DeviceNoCheck.Count > 0)
                {
                    Log.writelog(boatModel.DeviceSerialNo + " - DeviceSerialNo already exists");
                    return Ok(new { success = false, message = boatModel.DeviceSerialNo + " - DeviceSerialNo already exists" });
                }

                var DeviceIDCheck = _boatModel.Find(a => a.IsActive == true && a.DeviceID == boatModel.DeviceID && a.BoatID != BoatId).ToList();

                if (DeviceIDCheck.Count > 0)
                {
                    Log.writelog(boatModel.DeviceID + " - MAC ID already exists");
                    return Ok(new { success = false, message = boatModel.DeviceID + " - MAC ID already exists" });
                }

                // The existence check comes after the duplicate checks, so a request for an
                // unknown boat with a clashing value gets the duplicate message first.
                var boattrue = _boatService.GetBoatById(BoatId);
                if (boattrue == null || boattrue.IsActive == false)
                {
                    Log.writelog(BoatId + " - Boat does not exist or is inactive.");
                    return Ok(new { success = false, message = boatModel.BoatName + " - Boat does not exist or is inactive." });
                }
                // A null result from the service is reported as a failed update with 200 and
                // success=false.
                var boat = await _boatService.EditBoat(boatModel, BoatId, UpdatedUserId);
                if (boat != null)
                {
                    Log.writelog(BoatId + " - Boat updated successfully");
                    return Ok(new { success = true, message = boatModel.BoatName + " - Boat updated successfully" });

                }
                else
                {
                    Log.writelog("Boat  update failed");
                    return Ok(new { success = false, message = "Boat update failed." });
                }
            }

            catch (System.Exception ex)
            {
                Log.writelog("Error EditBoat: " + ex.Message);
                // Unlike most actions here, an exception during editing becomes a 500 and not a
                // 400.
                return StatusCode(500, "An error occurred while updating the boat.");
            }
        }
        /// <summary>
        /// Marks a boat deleted through the service after confirming in the collection that an
        /// active boat with this id exists. A missing or already inactive boat gets 200 with
        /// "&lt;id&gt;-Failed to Delete".
        /// </summary>
        [HttpPost("Deleteboat")]
        public ActionResult Deleteboat(string boatId)
        {
            try
            {
                if (string.IsNullOrEmpty(boatId))
                {
                    Log.writelog("Deleteboat - boatId is required");
                    return BadRequest("Deleteboat - boatId is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(boatId, "^[a-zA-Z0-9]+$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + boatId);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (A-Z, a-z, 0-9) are allowed.");
                }
                // The lookup needs IsActive, so deleting the same boat twice reaches the failure
                // branch on the second call.
                var boat = _boatModel.Find<BoatModel>(a => a.BoatID == boatId && a.IsActive == true).FirstOrDefault();
                if (boat == null)
                {
                    return Ok(boatId + "-Failed to Delete");
                }
                else
                {
                    // The service result is not inspected; the success message uses the BoatName
                    // read by the lookup above.
                    _boatService.DeleteBoat(boatId);
                    Log.writelog(boat.BoatName + "- Deleted Successfully");
                    return Ok(boat.BoatName + "- Deleted Successfully");
                }

            }

            catch (System.Exception ex)
            {
                Log.writelog("Error Deleteboat: " + ex.Message);
                // The exception is logged and then rethrown, so it reaches the ASP.NET Core
                // pipeline instead of becoming a response here.
                throw;
            }
        }

        /// <summary>
        /// Returns only id and name pairs for an owner's boats, e.g. for a picker. A null service
        /// result gives 200 with a message, and an empty list gives [].
        /// </summary>
        [HttpGet("GetBoatByOwnerId")]
        public IActionResult GetBoatByOwnerId(string OwnerID)
        {
            try
            {
                if (string.IsNullOrEmpty(OwnerID))
                {
                    Log.writelog("GetBoatByOwnerId - OwnerID is required");
                    return BadRequest("GetBoatByOwnerId - OwnerID is required");
                }
                // This pattern needs a first digit from 1 to 9: "12" passes, while "0" and "012"
                // are rejected. The other user-id actions use ^\d+$, which accepts both.
                if (!System.Text.RegularExpressions.Regex.IsMatch(OwnerID, "^[1-9][0-9]*$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + OwnerID);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (1-9) are allowed.");
                }
                var boattrue = _boatService.GetBoatByOwnerId(OwnerID);
                if (boattrue == null)
                {
                    Log.writelog("Boat data not Found under this owner or IsActive");
                    return Ok("Boat data not Found under this owner or IsActive");
                }
                // Projecting to anonymous objects keeps the JSON to the two fields BoatID and
                // BoatName.
                var Nameid = boattrue.Select(b => new { BoatID = b.BoatID, BoatName = b.BoatName }).ToList();
                return Ok(Nameid);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatByOwnerId: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// Returns full boat records for an owner, with the active filter applied here on the
        /// service result.
        /// </summary>
        [HttpGet("GetAllBoatsbyOwnerID")]
        public ActionResult<List<BoatModel>> GetAllBoatsbyOwnerID(string OwnerID)
        {
            try
            {
                if (string.IsNullOrEmpty(OwnerID))
                {
                    Log.writelog("GetAllBoatsbyOwnerID - OwnerID is required");
                    return BadRequest("GetAllBoatsbyOwnerID - OwnerID is required");
                }
                // In .NET, \d matches any Unicode decimal digit, not only 0 to 9, and leading
                // zeros pass as well.
                if (!System.Text.RegularExpressions.Regex.IsMatch(OwnerID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid boatId format: " + OwnerID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var boats = _boatService.GetAllBoatsbyOwnerID(OwnerID).Where(c => c.IsActive == true).ToList();
                return Ok(boats);
            }
            catch (System.Exception ex)
            {

                Log.writelog("Error GetAllBoatsbyOwnerID: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// The service result is returned as it is; this action applies no active filter of its
        /// own. Null gives 200 with a text message.
        /// </summary>
        [HttpGet("GetBoatByUserId")]
        public ActionResult<List<BoatModel>> GetBoatByUserId(string UserID)
        {
            try
            {

                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("GetBoatByUserId - UserID is required");
                    return BadRequest("GetBoatByUserId - UserID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid boatId format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var boattrue = _boatService.GetBoatByUserId(UserID);
                if (boattrue == null)
                {
                    return Ok("Boat data not Found under this owner ");
                }
                
                return Ok(boattrue);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatByUserId: " + ex.Message);
                return BadRequest();
            }
        }
        /// <summary>
        /// Same validation and null handling as GetBoatByUserId, but it calls a different service
        /// method.
        /// </summary>
        [HttpGet("GetBoatByUser")]
        public ActionResult<List<BoatModel>> GetBoatByUser(string UserID)
        {
            try
            {

                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("GetBoatByUser - UserID is required");
                    return BadRequest("GetBoatByUser - UserID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid boatId format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var boattrue = _boatService.GetBoatByUser(UserID);
                if (boattrue == null)
                {
                    return Ok("Boat data not Found under this owner ");
                }
               
                return Ok(boattrue);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatByUser: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// Same digit-only check and null handling as the user-id actions, applied to an agent id.
        /// </summary>
        [HttpGet("GetBoatByAgentID")]
        public ActionResult<List<BoatModel>> GetBoatByAgentID(string AgentID)
        {
            try
            {

                if (string.IsNullOrEmpty(AgentID))
                {
                    Log.writelog("GetBoatByAgentID - AgentID is required");
                    return BadRequest("GetBoatByAgentID - AgentID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(AgentID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid AgentID format: " + AgentID);
                    return BadRequest("Invalid AgentID. Only alphanumeric characters (1-9) are allowed.");
                }
                var boattrue = _boatService.GetBoatByAgentID(AgentID);
                if (boattrue == null)
                {
                    return Ok("Boat data not Found under this owner ");
                }
               
                return Ok(boattrue);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatByAgentID: " + ex.Message);
                return BadRequest();
            }
        }
        /// <summary>
        /// Awaits the asynchronous service call; a null result becomes 200 with a message, while
        /// any other result, including an empty list, is returned unchanged.
        /// </summary>
        [HttpGet("GetallBoatByUserID")]
        public async Task<ActionResult<List<BoatWithOwnerDto>>> GetallBoatByUserID(string UserID)
        {
            try
            {

                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("GetallBoatByUserID - UserID is required");
                    return BadRequest("GetallBoatByUserID - UserID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid boatId format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var boattrue = await _boatService._GetallBoatByUserID(UserID);
                if (boattrue == null)
                {
                    Log.writelog("Boat data not Found");
                    return Ok("Boat data not Found under this owner ");
                }
                
                return Ok(boattrue);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetallBoatByUserID: " + ex.Message);
                return BadRequest();
            }
        }


        /// <summary>
        /// Chooses a set of boat ids from the requesting user's roles, loads the active boats among
        /// them and returns them as an .xlsx download. [Obsolete] only affects compile-time
        /// warnings for callers; the route still serves requests.
        /// </summary>
        [HttpGet("ExportBoatReport")]
        [Obsolete]
        public IActionResult ExportBoatReport(string UserID)
        {
            try
            {
                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("ExportBoatReport - UserID is required");
                    return BadRequest("ExportBoatReport - UserID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid boatId format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }

                // A missing or inactive user gets 404, which is the only 404 this report returns.
                var user = _userModels.Find(a => a.UserId == UserID && a.IsActive == true).FirstOrDefault();
                if (user == null)
                {
                    return NotFound("No data available for users.");
                }


                // Splits the comma-separated RoleId into trimmed, non-empty ids; a null RoleId
                // gives an empty list. Example: "3, 4," becomes ["3","4"].
                var roleIds = user.RoleId?
                    .Split(',')
                    .Select(r => r.Trim())
                    .Where(r => !string.IsNullOrEmpty(r))
                    .ToList() ?? new List<string>();

                // If no branch below assigns boatIds, the list stays empty and the report ends
                // with "No Record Found.".
                var boatIds = new List<string>();
                // Compares the whole RoleId string, not the parsed list, so "2" matches here but
                // "2,3" does not. A match with an empty BoatID selects every active boat.
                if (user.RoleId == "2" && string.IsNullOrEmpty(user.BoatID))
                {
                    boatIds = _boatModel.Find(a => a.IsActive == true).Project(b => b.BoatID).ToList();
                }


                // Applies when the roles include "4" and BoatID is non-empty. It selects the
                // active boats whose OwnerId equals the requested UserID and replaces any earlier
                // choice; the content of BoatID itself is not used.
                if (roleIds.Contains("4") && !string.IsNullOrEmpty(user.BoatID))
                {

                    boatIds = _boatModel.Find(a => a.IsActive == true && a.OwnerId == UserID).Project(b => b.BoatID).ToList();
                }

                // Checked after the branches above and replaces their result when the roles
                // include "3". Such a user needs at least one group id, or the action stops with
                // "No data available.".
                if (roleIds.Contains("3"))
                {
                    if (user.GroupIds == null || !user.GroupIds.Any())
                    {
                        return Ok("No data available.");
                    }

                    // Loads every group whose GroupId appears in the user's GroupIds.
                    var groups = _groupModel.Find(a => user.GroupIds.Contains(a.GroupId)).ToList();

                    // Flattens the groups' region lists, drops null or empty entries and removes
                    // repeats. Example: groups with ["R1","R2"] and ["R2"] give ["R1","R2"].
                    var regionIds = groups
                        .Where(g => g.RegionID != null)
                        .SelectMany(g => g.RegionID)
                        .Where(r => !string.IsNullOrEmpty(r))
                        .Distinct()
                        .ToList();

                    if (!regionIds.Any())
                    {
                        return Ok("No data available.");
                    }

                    // Selects active boats whose Region is one of the collected region ids.
                    boatIds = _boatModel.Find(b => b.IsActive && regionIds.Contains(b.Region)).Project(b => b.BoatID).ToList();
                }
                else if (!roleIds.Contains("4") && !string.IsNullOrEmpty(user.BoatID))
                {
                    // For users without role "3" or "4", a non-empty BoatID is read as a comma
                    // list. Example: "B1, B2," becomes ["B1","B2"].
                    boatIds = user.BoatID.Split(',').Select(b => b.Trim()).Where(b => !string.IsNullOrEmpty(b)).ToList();
                }

                // Loads all boats and keeps the active ones whose id is in boatIds. ToList never
                // returns null, so emptiness is what ends the report here.
                var data = _boatService.GetAllBoats().Where(c => c.IsActive == true && boatIds.Contains(c.BoatID)).ToList();
                if (data == null || !data.Any())
                {
                    Log.writelog("No data available to export.");
                    return Ok("No Record Found.");
                }

                // The using declaration disposes the package when the method returns, which is
                // after its bytes have been copied out below.
                using var package = new ExcelPackage();
                var worksheet = package.Workbook.Worksheets.Add("Boats Report");

                // Report Header
                worksheet.Cells["A1:J1"].Merge = true;
                // Rows 1 to 3 are merged across A:J to span the ten data columns; styles are set
                // on A1 because it holds the content of each merged row.
                worksheet.Cells["A1"].Value = "DORREVIO-TECH INTERNATIONAL";
                worksheet.Cells["A1"].Style.Font.Bold = true;
                worksheet.Cells["A1"].Style.Font.Size = 18;
                worksheet.Cells["A1"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                worksheet.Cells["A1"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells["A1"].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(31, 78, 121));
                worksheet.Cells["A1"].Style.Font.Color.SetColor(System.Drawing.Color.White);

                worksheet.Cells["A2:J2"].Merge = true;
                worksheet.Cells["A2"].Value = "BOAT REPORT";
                worksheet.Cells["A2"].Style.Font.Bold = true;
                worksheet.Cells["A2"].Style.Font.Size = 14;
                worksheet.Cells["A2"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                worksheet.Cells["A2"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                worksheet.Cells["A2"].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightSteelBlue);

                worksheet.Cells["A3:J3"].Merge = true;
                // The timestamp uses the server's local clock.
                worksheet.Cells["A3"].Value = $"Generated On : {DateTime.Now:dd-MMM-yyyy hh:mm:ss tt}";
                worksheet.Cells["A3"].Style.Font.Bold = true;
                worksheet.Cells["A3"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

                // Header Row
                int headerRow = 5;
                // Row 4 stays empty as a gap. The ten headers here must stay in the same order as
                // the cells the data loop writes.
                worksheet.Cells[headerRow, 1].Value = "Boat ID";
                worksheet.Cells[headerRow, 2].Value = "Boat Name";
                worksheet.Cells[headerRow, 3].Value = "Registration No";
                worksheet.Cells[headerRow, 4].Value = "Permit ID";
                worksheet.Cells[headerRow, 5].Value = "State";
                worksheet.Cells[headerRow, 6].Value = "Country";
                worksheet.Cells[headerRow, 7].Value = "Region";
                worksheet.Cells[headerRow, 8].Value = "Device ID";
                worksheet.Cells[headerRow, 9].Value = "Owner Name";
                worksheet.Cells[headerRow, 10].Value = "Owner Contact";
                // Styling is applied to the whole header range at once; the using block disposes
                // the range object.
                using (var range = worksheet.Cells[headerRow, 1, headerRow, 10])
                {
                    range.Style.Font.Bold = true;
                    range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    range.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(31, 78, 121));
                    range.Style.Font.Color.SetColor(Color.White);
                    range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                }

                // Data Rows
                int row = headerRow + 1;
                // Each boat costs two extra queries, one for its state and one for its country, so
                // N boats mean 2N lookups. An id with no match leaves that cell empty through the
                // ?. operator.
                foreach (var boat in data)
                {
                    var stateall = _states.Find(s => s.StateId == boat.State).FirstOrDefault();
                    var countryall = _country.Find(s => s.CountryId == boat.Country).FirstOrDefault();
                    worksheet.Cells[row, 1].Value = boat.BoatID;
                    worksheet.Cells[row, 2].Value = boat.BoatName;
                    worksheet.Cells[row, 3].Value = boat.RegistrationNo;
                    worksheet.Cells[row, 4].Value = boat.PermitID;
                    worksheet.Cells[row, 5].Value = stateall?.StateName;
                    worksheet.Cells[row, 6].Value = countryall?.CountryName;
                    worksheet.Cells[row, 7].Value = boat.Region;
                    worksheet.Cells[row, 8].Value = boat.DeviceID;
                    worksheet.Cells[row, 9].Value = boat.OwnerName;
                    worksheet.Cells[row, 10].Value = boat.OwnerContact;
                    // After the loop, row is one past the last data row.
                    row++;
                }

                // The table spans the header to the last data row, hence row - 1. Example: three
                // boats fill rows 6 to 8, row ends at 9, and the table covers rows 5 to 8. The
                // empty-data return above means the table always has at least one data row.
                var table = worksheet.Tables.Add(worksheet.Cells[headerRow, 1, row - 1, 10], "BoatsTable");
                table.TableStyle = OfficeOpenXml.Table.TableStyles.Medium9;
                // Dimension covers every used cell, title rows included, so autofitting also
                // weighs the merged title text.
                worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

                var fileContents = package.GetAsByteArray();
                // The file name carries the server's local time down to the second.
                var fileName = $"BoatsReport_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                return File(fileContents, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
            }
            catch (Exception ex)
            {
                Log.writelog("Error generating Excel report: " + ex.Message);
                return StatusCode(500, "Internal server error");
            }
        }


        /// <summary>
        /// Both values are only checked for emptiness, with no format check, and are passed to the
        /// service unchanged.
        /// </summary>
        [HttpGet("GetBoatdataByRegions")]
        public ActionResult<List<BoatModel>> GetBoatdataByRegions(string regionID, string status)
        {
            try
            {
                if (string.IsNullOrEmpty(regionID))
                {
                    Log.writelog("GetBoatdataByRegions - regionID is required");
                    return BadRequest("GetBoatdataByRegions - regionID is required");
                }
                if (string.IsNullOrEmpty(status))
                {
                    Log.writelog("GetBoatdataByRegions - status is required");
                    return BadRequest("GetBoatdataByRegions - status is required");
                }
                var boats = _boatService.GetBoatdataByRegions(regionID, status).ToList();
                return Ok(boats);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatdataByRegions: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// A null service result becomes 200 with a message; otherwise each boat is cut down to
        /// name, id, region, position, GPS time and live status.
        /// </summary>
        [HttpGet("GetBoatdataByUserID")]
        public ActionResult<List<BoatWithOwnerDto>> GetBoatdataByUserID(string UserID)
        {
            try
            {
                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("GetBoatdataByUserID - UserID is required");
                    return BadRequest("GetBoatdataByUserID - UserID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid boatId format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var boat = _boatService.GetBoatdataByUserID(UserID);
                if (boat == null)
                {
                    Log.writelog("Boat data not Found under this owner");
                    return Ok("Boat data not Found under this owner ");
                }
                var Nameid = boat.Select(b => new { b.BoatName, b.BoatID, b.Region, b.Latitude, b.Longitude, b.GpsTime, b.liveStatus }).ToList();
                return Ok(Nameid);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatdataByUserID: " + ex.Message);

                return BadRequest();
            }
        }


        /// <summary>
        /// Returns the service's subscription rows for a user as they are; a null result becomes
        /// 200 with a message.
        /// </summary>
        [HttpGet("GetSubscriptionDetails")]
        public ActionResult<List<SubscriptionDetails>> GetSubscriptionDetails(string UserID)
        {
            try
            {

                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("Subscription Details - UserID is required");
                    return BadRequest("Subscription Details - UserID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid boatId format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var GetSubscription = _boatService.GetSubscriptionDetails(UserID);
                if (GetSubscription == null)
                {
                    return Ok("Boat data not Found under this owner ");
                }
                return Ok(GetSubscription);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error Subscription Details: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// BoatID here is only checked for emptiness, without the alphanumeric pattern the other
        /// boat-id actions use.
        /// </summary>
        [HttpGet("GetSubscriptionPlan")]
        public ActionResult<List<SubscriptionModel>> GetSubscriptionPlan(string BoatID)
        {
            try
            {

                if (string.IsNullOrEmpty(BoatID))
                {
                    Log.writelog("Subscription Details - BoatID is required");
                    return BadRequest("Subscription Details - BoatID is required");
                }

                var GetSubscription = _boatService.GetSubscriptionPlan(BoatID);
                if (GetSubscription == null)
                {
                    return Ok("Boat Subscription not Found under this owner ");
                }
                return Ok(GetSubscription);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error Subscription Details: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// Builds a four-column subscription sheet for a user's boats. A boatID of "0" keeps all of
        /// the user's rows; any other value keeps only that boat. Example: boatID "B7" keeps the
        /// rows whose BoatID is "B7".
        /// </summary>
        [HttpGet("ExportSubscriptionReport")]
        [Obsolete]
        public IActionResult ExportSubscriptionReport(string UserID, string boatID)
        {
            try
            {
                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("ExportSubscriptionReport - UserID is required");
                    return BadRequest("ExportSubscriptionReport - UserID is required");
                }
                if (string.IsNullOrEmpty(boatID))
                {
                    Log.writelog("ExportSubscriptionReport - BoatID is required");
                    return BadRequest("ExportSubscriptionReport - BoatID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("DeleteUser - Invalid UserID format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(boatID, "^[a-zA-Z0-9]+$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + boatID);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (A-Z, a-z, 0-9) are allowed.");
                }
                // The user's subscription rows are loaded first and narrowed by boat afterwards,
                // in memory.
                var data = _boatService.GetSubscriptionDetails(UserID).ToList();

                if (boatID != "0")
                {
                    data = data.Where(a => a.BoatID == boatID).ToList();
                }
                if (data == null || !data.Any())
                {
                    Log.writelog("No data available to export.");
                    return Ok("No Record Found.");
                }

                using (var package = new ExcelPackage())
                {
                    var worksheet = package.Workbook.Worksheets.Add("Subscription Report");

                    // Report Header
                    worksheet.Cells["A1:D1"].Merge = true;
                    // This sheet has four columns, so its title rows merge across A:D instead of
                    // A:J.
                    worksheet.Cells["A1"].Value = "DORREVIO-TECH INTERNATIONAL";
                    worksheet.Cells["A1"].Style.Font.Bold = true;
                    worksheet.Cells["A1"].Style.Font.Size = 18;
                    worksheet.Cells["A1"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    worksheet.Cells["A1"].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    worksheet.Cells["A1"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells["A1"].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(31, 78, 121));
                    worksheet.Cells["A1"].Style.Font.Color.SetColor(System.Drawing.Color.White);

                    worksheet.Cells["A2:D2"].Merge = true;
                    worksheet.Cells["A2"].Value = "SUBSCRIPTION REPORT";
                    worksheet.Cells["A2"].Style.Font.Bold = true;
                    worksheet.Cells["A2"].Style.Font.Size = 14;
                    worksheet.Cells["A2"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    worksheet.Cells["A2"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells["A2"].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightSteelBlue);

                    worksheet.Cells["A3:D3"].Merge = true;
                    worksheet.Cells["A3"].Value = $"Generated On : {DateTime.Now:dd-MMM-yyyy hh:mm:ss tt}";
                    worksheet.Cells["A3"].Style.Font.Bold = true;
                    worksheet.Cells["A3"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
                    // Row 4 is shrunk to 8 points as a thin spacer above the header.
                    worksheet.Row(4).Height = 8;

                    int headerRow = 5;
                    worksheet.Cells[headerRow, 1].Value = "Boat ID";
                    worksheet.Cells[headerRow, 2].Value = "Boat Name";
                    worksheet.Cells[headerRow, 3].Value = "Subscription Status";
                    worksheet.Cells[headerRow, 4].Value = "Validity";

                    using (var range = worksheet.Cells[headerRow, 1, headerRow, 4])
                    {
                        range.Style.Font.Bold = true;
                        range.Style.Font.Color.SetColor(System.Drawing.Color.White);
                        range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        // This header fill differs from the boat report's header colour.
                        range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
                        range.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        range.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    }
                    int row = headerRow + 1;
                    foreach (var boat in data)
                    {
                        worksheet.Cells[row, 1].Value = boat.BoatID;
                        worksheet.Cells[row, 2].Value = boat.BoatName;
                        worksheet.Cells[row, 3].Value = boat.SubscriptionStatus;
                        worksheet.Cells[row, 4].Value = boat.Validity;

                        row++;
                    }

                    // Add Table and Borders
                    var table = worksheet.Tables.Add(worksheet.Cells[headerRow, 1, row - 1, 4], "SubscriptionTable");
                    // The table again spans rows headerRow to row - 1, and non-empty data
                    // guarantees at least one body row.
                    table.TableStyle = OfficeOpenXml.Table.TableStyles.Medium9;
                    // Thin borders on all four sides of every cell in the table range.
                    using (var range = worksheet.Cells[headerRow, 1, row - 1, 4])
                    {
                        range.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        range.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        range.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        range.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    }

                    // FreezePanes(6, 1) freezes the rows above row 6, so the title rows and the
                    // header stay in view while scrolling; no columns are frozen.
                    worksheet.View.FreezePanes(headerRow + 1, 1);
                    worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
                    // Landscape and fit to one page wide; FitToHeight = 0 lets the sheet run onto
                    // as many pages as it needs vertically.
                    worksheet.PrinterSettings.Orientation = eOrientation.Landscape;
                    worksheet.PrinterSettings.FitToPage = true;
                    worksheet.PrinterSettings.FitToWidth = 1;
                    worksheet.PrinterSettings.FitToHeight = 0;

                    var fileContents = package.GetAsByteArray();
                    var fileName = $"SubscriptionReport_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
                    return File(fileContents, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
                }
            }
            catch (Exception ex)
            {
                Log.writelog("Error generating Excel report: " + ex.Message);
                return StatusCode(500, "Internal server error");
            }
        }

        [HttpPost("BoatImageupload")]
        public async Task<ActionResult> BoatImageupload(string BoatID, IFormFile Profileimage)
        {
            try
            {
                if (string.IsNullOrEmpty(BoatID))
                {
                    Log.writelog("BoatID is required");
                    return BadRequest("BoatID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(BoatID, "^[a-zA-Z0-9]+$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + BoatID);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (A-Z, a-z, 0-9) are allowed.");
                }

                // A missing or zero-length file is reported as 200 with success=false, not as 400.
                if (Profileimage == null || Profileimage.Length == 0)
                {
                    Log.writelog("Boat image is required");
                    return Ok(new { success = false, message = "Boat image is required" });
                }

                // 10 * 1024 * 1024 = 10,485,760 bytes; one byte more is rejected.
                if (Profileimage.Length > 10 * 1024 * 1024)
                {
                    Log.writelog("File size exceeds 10 MB limit");
                    return Ok(new { success = false, message = "File size should not exceed 10 MB." });
                }
                // The extension is lower-cased, so ".JPG" passes. Only the last extension counts,
                // so "a.png.jpg" is taken as ".jpg". Only the name is checked, not the file's
                // contents.
                string extension = Path.GetExtension(Profileimage.FileName).ToLower();
                string[] allowedExtensions = { ".jpg", ".jpeg", ".png" };
                if (!allowedExtensions.Contains(extension))
                {
                    Log.writelog("Only .jpg, .jpeg and .png formats are allowed.");
                    return Ok(new { success = false, message = "Only .jpg, .jpeg and .png formats are allowed." });
                }
                // Folder path
                string basePath = Path.Combine(Directory.GetCurrentDirectory(), "UploadedImages");
                // BoatID has already passed the letters-and-digits check before it is used as a
                // folder name.
                string userFolder = Path.Combine(basePath, BoatID);

                // Create folders if not exist
                if (!Directory.Exists(userFolder))
                    Directory.CreateDirectory(userFolder);

                // Original filename
                string fileName = Path.GetFileName(Profileimage.FileName);
                // GetFileName drops any directory part in the client's file name. A second upload
                // with the same name replaces the first, because FileMode.Create truncates an
                // existing file.
                string filePath = Path.Combine(userFolder, fileName);

                // Save original image
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    // The stream is closed when the using block ends, before the database update
                    // runs.
                    await Profileimage.CopyToAsync(stream);
                }

                // Build relative API path
                var APIURL = _configuration["APIURL"];
                // Example: with APIURL "X" and boat B1, the stored value is
                // "X/UploadedImages/B1/photo.png". A missing setting is null, which concatenates
                // as an empty string.
                string relativePath = APIURL + $"/UploadedImages/{BoatID}/{fileName}";

                // Update MongoDB
                var filter = Builders<BoatModel>.Filter.Eq(u => u.BoatID, BoatID);
                var update = Builders<BoatModel>.Update.Set(u => u.BoatImage, relativePath);

                // Matches on BoatID alone, inactive boats included. The update result is not
                // inspected, so the response reports success even when no boat matched.
                await _boatModel.UpdateOneAsync(filter, update);

                // Return only relative path
                return Ok(new { success = true, message = "Image updated successfully", path = relativePath });
            }
            catch (Exception ex)
            {
                Log.writelog("Imageupload Error: " + ex.Message);
                // The 500 body includes the exception message along with the generic text.
                return StatusCode(500, new
                {
                    success = false,
                    message = "An error occurred while uploading image",
                    error = ex.Message
                });
            }
        }

        /// <summary>
        /// SubscriptionID comes from the query string and the model from the JSON body. The boat is
        /// read first only to name it in the messages.
        /// </summary>
        [HttpPost("UpdateSubscriptiondetails")]
        public async Task<ActionResult> UpdateSubscriptiondetails(string SubscriptionID, [FromBody] SubscriptionModel subscriptionModel)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("Invalid input data");
                    return BadRequest("Invalid input data.");
                }
                if (string.IsNullOrEmpty(SubscriptionID))
                {
                    Log.writelog("UpdateSubscriptiondetails - SubscriptionID is required");
                    return BadRequest("UpdateSubscriptiondetails - SubscriptionID is required");
                }
                // A missing boat leaves boatdata null, and boatdata?.BoatName then adds nothing,
                // so the message starts with " - Subscription".
                var boatdata = _boatModel.Find(a => a.BoatID == subscriptionModel.BoatID).FirstOrDefault();

                var updatedUsers = await _boatService.UpdateSubscriptiondetails(SubscriptionID, subscriptionModel);
                // A null result from the service means the update failed; it is reported as 200
                // with success=false.
                if (updatedUsers != null)
                {
                    Log.writelog(boatdata?.BoatName + " - Subscription updated successfully");
                    return Ok(new { success = true, message = boatdata?.BoatName + " - Subscription updated successfully" });
                }
                else
                {
                    Log.writelog("Subscription  update failed");
                    return Ok(new { success = false, message = "Subscription update failed." });
                }
            }
            catch (Exception ex)
            {
                Log.writelog("Error UpdateSubscriptiondetails: " + ex.Message);
                return StatusCode(500, "An error occurred while updating the Subscription.");
            }
        }


        /// <summary>
        /// Routed as DeleteBoatFromUser. Neither id is checked before the service call, a false
        /// result becomes 404, and exceptions become 500 with their message without being logged.
        /// </summary>
        [HttpPost("DeleteBoatFromUser")]
        public IActionResult RemoveBoat(string boatId, string userId)
        {
            try
            {
                var result = _boatService.DeleteBoatFromUser(boatId, userId);

                if (!result)
                {
                    return NotFound("User or Boat not found");
                }

                return Ok("Boat removed successfully");
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same id checks and active-boat existence scan as GetBoatById, then returns what the
        /// service's GetBoatlist gives.
        /// </summary>
        [HttpGet("GetBoatList")]
        public IActionResult GetBoatList(string BoatID)
        {
            try
            {
                if (string.IsNullOrEmpty(BoatID))
                {
                    Log.writelog("GetBoatById - BoatID is required");
                    return BadRequest("GetBoatById - BoatID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(BoatID, "^[a-zA-Z0-9]+$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + BoatID);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (A-Z, a-z, 0-9) are allowed.");
                }
                var boattrue = _boatService.GetAllBoats().Where(c => c.IsActive == true && c.BoatID == BoatID).ToList();
                if (boattrue.Count == 0)
                {
                    Log.writelog("Boat data not Found");
                    return Ok("Boat data not Found");
                }
                var boat = _boatService.GetBoatlist(BoatID);

                if (boat == null)
                {
                    Log.writelog("Boat data not Found or IsActive");
                    return Ok("Boat data not Found or IsActive");
                }

                return Ok(boat);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatById: " + ex.Message);
                return BadRequest();
            }
        }
        /// <summary>
        /// A null result becomes 200 with a message; otherwise each boat is cut down to name, id
        /// and device serial number.
        /// </summary>
        [HttpGet("GetallBoatlistByUserID")]
        public async Task<ActionResult<List<BoatWithOwnerDto>>> GetallBoatlistByUserID(string UserID)
        {
            try
            {

                if (string.IsNullOrEmpty(UserID))
                {
                    Log.writelog("GetallBoatlistByUserID - UserID is required");
                    return BadRequest("GetallBoatlistByUserID - UserID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(UserID, "^\\d+$"))
                {
                    Log.writelog("GetallBoatlistByUserID - Invalid boatId format: " + UserID);
                    return BadRequest("Invalid UserID. Only alphanumeric characters (1-9) are allowed.");
                }
                var boattrue = await _boatService.GetallBoatlistByUserID(UserID);
                if (boattrue == null)
                {
                    Log.writelog("Boat data not Found");
                    return Ok("Boat data not Found under this owner ");
                }
                 var boatdata = boattrue.Select(c => new { c.BoatName, c.BoatID,c.DeviceSerialNo }).ToList();
                return Ok(boatdata);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetallBoatlistByUserID: " + ex.Message);
                return BadRequest();
            }
        }
        
/// <summary>
/// Same checks and existence scan as GetBoatById, then returns the service's status record for the
/// boat, or a text message when it is null.
/// </summary>
[HttpGet("GetBoatStatusInfo")]
        public IActionResult GetBoatStatusInfo(string BoatID)
        {
            try
            {
                if (string.IsNullOrEmpty(BoatID))
                {
                    Log.writelog("GetBoatById - BoatID is required");
                    return BadRequest("GetBoatById - BoatID is required");
                }
                if (!System.Text.RegularExpressions.Regex.IsMatch(BoatID, "^[a-zA-Z0-9]+$"))
                {
                    Log.writelog("Deleteboat - Invalid boatId format: " + BoatID);
                    return BadRequest("Invalid boatId. Only alphanumeric characters (A-Z, a-z, 0-9) are allowed.");
                }
                var boattrue = _boatService.GetAllBoats().Where(c => c.IsActive == true && c.BoatID == BoatID).ToList();
                if (boattrue.Count == 0)
                {
                    Log.writelog("Boat data not Found");
                    return Ok("Boat data not Found");
                }
                var boat = _boatService.GetBoatStatus(BoatID);

                if (boat == null)
                {
                    Log.writelog("Boat data not Found or IsActive");
                    return Ok("Boat data not Found or IsActive");
                }

                return Ok(boat);
            }
            catch (System.Exception ex)
            {
                Log.writelog("Error GetBoatById: " + ex.Message);
                return BadRequest();
            }
        }
    }
}
