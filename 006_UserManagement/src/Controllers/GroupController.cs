/*
 * Exposes HTTP endpoints that create, edit, delete, list and read groups, assign users and regions
 * to a group, and return counts, all by delegating to IUserService. Each action first validates
 * its input, then makes one or two service calls and turns the result into an HTTP response. The
 * list and edit paths filter the service's groups to IsActive entries in memory. The actions share
 * only the injected service and a Log instance, which records some validation failures and every
 * caught exception. Every action except DeleteGroup answers an exception with a 400; DeleteGroup
 * logs it and rethrows.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using Models;
using MongoDBContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UserRepository.Service;

namespace UserManagement.Controllers
{
    /// <summary>
    /// The routes resolve to api/Group/&lt;action name&gt;, for example api/Group/InsertGroup,
    /// because [controller] drops the Controller suffix.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class GroupController : ControllerBase
    {
        private readonly IUserService _userService;
        private readonly IMongoCollection<UserModels> _usersCollection;
        /// <summary>
        /// ASP.NET Core creates a controller per request, so each request gets its own Log
        /// instance.
        /// </summary>
        Log Log = new Log();

        public GroupController(MongoDbConnection mongoDbConnection ,IUserService userService)
        {
            _userService = userService;
            _usersCollection = mongoDbConnection._usersCollection;
        }

        [HttpPost("InsertGroup")]
        public async Task<ActionResult<Group>> InsertGroup(Group Group)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    Log.writelog("InsertGroup - ModelState is invalid.");
                    return BadRequest(ModelState);
                }
                // A null result from the service is treated as a failed insert.
                var createdGroup = await _userService.InsertGroup(Group);

                if (createdGroup == null)
                {
                    Log.writelog("InsertGroup - Failed to insert group.");
                    return BadRequest("Failed to insert group. Please try again.");
                }
                else
                {
                    // The success body is plain text built from the stored group's Groupname, not
                    // the group object.
                    var response = $"{createdGroup.Groupname} - Group inserted successfully";
                    return Ok(response);
               }

                
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the caller receives a 400 with no
                // body.
                Log.writelog("Error InsertGroup: " + ex.Message);   
                return BadRequest();
            }
        }

        [HttpPost("EditGroup")]
        public ActionResult EditGroup(string GroupId, [FromBody] Group GroupModel)
        {
            try
            {
                // Validate ModelState
                if (!ModelState.IsValid)
                {
                    Log.writelog("EditGroup - ModelState is invalid.");
                    return BadRequest(ModelState);
                }

                // Check the required fields
                if (string.IsNullOrWhiteSpace(GroupId))
                {
                    return BadRequest("GroupId Cannot be empty."); // Return 400 Bad Request if GroupId is not provided
                }
                // A null request body makes this line throw, and the catch below then returns an
                // empty 400.
                if (string.IsNullOrWhiteSpace(GroupModel.Groupname))
                {
                    return BadRequest("Groupname Cannot be empty."); // Return 400 Bad Request if Groupname is not provided
                }

                // Every group is loaded and then filtered to active ones in memory, so an inactive
                // group counts as missing and cannot be edited through this endpoint.
                var allgroups = _userService.GetAllGroup().Where(c => c.IsActive == true).ToList();

                // Check if the group exists
                var groupexists = allgroups.Any(u => u.GroupId == GroupId);
                if (!groupexists)
                {
                    Log.writelog($"{GroupId} - Group Not Exists.....!");
                    // A missing group still returns 200, with a message that names the Groupname
                    // from the request body, while the log line names the GroupId.
                    return Ok($"{GroupModel.Groupname} - Group Not Exists.....!");
                }

                // Update the group in the database
                var existingGroup = _userService.EditGroup(GroupModel, GroupId);
            
                
                       
                // A non-null result is echoed back with Status true; a null result yields an empty
                // 200, so callers must check the body to tell the two apart.
                if (existingGroup != null)
                {
                    // Return 200 OK with the updated group
                    return Ok(new { Status = true, Message = $"{GroupModel.Groupname} - Group Updated Successfully", existingGroup });
                }
                else
                {
                    // Return 200 OK without content
                    return Ok();
                }


            }
            catch (Exception ex)
            {
                Log.writelog("Error EditGroup: " + ex.Message);
                
                return BadRequest();
            }
        }

        [HttpPost("DeleteGroup")]
        public ActionResult DeleteGroup(string GroupId)
        {
            try
            {
                // IsNullOrEmpty lets a whitespace-only GroupId pass to the lookup, where it would
                // fail as not found.
                if(String.IsNullOrEmpty(GroupId))
                {
                    Log.writelog("DeleteGroup - GroupId is required");
                    return BadRequest("DeleteGroup - GroupId is required");
                }

                // Fetch the group details before deletion
                var group = _userService.GetGroupById(GroupId);
                // The lookup runs before the delete so that an unknown id gets a 404 and no delete
                // is attempted.
                if (group == null)
                {
                    Log.writelog("DeleteGroup - Group not found");
                    return NotFound("Group not found");
                }
                // The name is captured before the delete so that the success message can still
                // show it once the record is gone.
                var groupname = group.Groupname;
                _userService.DeleteGroup(GroupId);
                return Ok($"{groupname}- Deleted Successfully");
            }
            catch (Exception ex)
            {
                Log.writelog("Error DeleteGroup: " + ex.Message);
                // Rethrowing sends the exception to the ASP.NET Core pipeline, which gives a 500,
                // or the developer exception page in Development.
                throw;
            }

        }

        [HttpGet("GetAllGroups")]
        public ActionResult<List<Group>> GetAllGroups()
        {
            try
            {
                // This uses the same in-memory IsActive filter as EditGroup, so inactive groups
                // never appear in this list.
                var Groups = _userService.GetAllGroup().Where(c => c.IsActive == true).ToList();
                return Ok(Groups);
            }

            catch (Exception ex)
            {
                Log.writelog("Error GetAllGroups: " + ex.Message);
                // Handle generic exceptions
                return BadRequest();
            }
        }

        [HttpGet("GetGroupById")]
        public IActionResult GetGroupById(string GroupId)
        {
            try
            {
                if (string.IsNullOrEmpty(GroupId))
                {
                    Log.writelog("GetGroupById - GroupId is required");
                    return BadRequest("GetGroupById - GroupId is required");

                }
                var group = _userService.GetGroupById(GroupId);
                // A null lookup returns 200 with a text message instead of 404, so callers must
                // check whether the body is a group or a string.
                if (group == null)
                {
                    Log.writelog("Group is not Active or Not Found");
                    return Ok("Group is not Active or Not Found");
                }

                return Ok(group);

            }
            catch (Exception ex)
            {
                Log.writelog("Error GetGroupById: " + ex.Message);
                return BadRequest();
            }
        }


        [HttpPost("AssignAgentsandRegions")]
        public async Task<ActionResult> AssignAgentsandRegions(AssignGroupRequest assignGroupRequest)
        {
            try
            {
                // Validate ModelState
                if (!ModelState.IsValid)
                {
                    Log.writelog("AssignAgentsandRegions - ModelState is invalid.");
                    
                    return BadRequest(ModelState);
                }

                // Check the required GroupId
                if (string.IsNullOrWhiteSpace(assignGroupRequest.GroupId))
                {
                    return BadRequest("GroupId Cannot be empty."); // Return 400 Bad Request if GroupId is not provided
                }

                

                // UserIds and RegionIds go to the service unchanged, so null or empty lists are
                // left for the service to handle.
                await _userService.AssignAgentsAndRegions(assignGroupRequest.GroupId, assignGroupRequest.UserIds, assignGroupRequest.RegionIds);

                return Ok(new { Response=$"Users and Regions assigned to Group successfully" });
            }
            catch (Exception ex)
            {
                Log.writelog("Error InsertGroup: " + ex.Message);
                return BadRequest();
            }
        }

        /// <summary>
        /// The route name differs from the method name, so clients call
        /// api/Group/Countsbasedongroup.
        /// </summary>
        [HttpGet("Countsbasedongroup")]
        public async Task<ActionResult> GetCounts()
        {
            try
            {
                // Get counts from the service
                var counts = await _userService.GetCounts();
                // Return counts as JSON
                return Ok(counts);
            }
            catch (Exception ex)
            {
                Log.writelog("Error in GetCounts: " + ex.Message);
                // Unlike the other actions, this 400 carries a fixed message for the caller.
                return BadRequest("An error occurred while fetching counts.");
            }
        }
    }
}
