/*
 * Serves HTTP endpoints that create, edit, delete and read owner records through the injected
 * IUserService, which does all storage work. Each action wraps its work in try/catch and logs the
 * exception message to the console. On failure, all actions except DeleteOwner return 400, while
 * DeleteOwner rethrows. Reads and edits ignore records whose IsActive is false. InsertOwner's 201
 * response points its Location at GetOwnerById.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using UserRepository.Service;
using Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using Hangfire;

namespace UserManagement.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class OwnerManagementController : ControllerBase
    {
        /// <summary>
        /// Supplies all user data; the controller keeps no state of its own between requests.
        /// </summary>
        private readonly IUserService _userService;
        public OwnerManagementController(IUserService userService)
        {
            _userService = userService;
        }

        [HttpPost("InsertOwner")]
        public async Task<ActionResult> InsertOwner(UserModels Owner)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                else
                {
                   
                    // The duplicate check scans every user, inactive ones included, so a contact
                    // or email held by an inactive record still blocks the insert. Contact is
                    // tested before EmailId, so when both clash only the mobile-number message is
                    // returned. A duplicate gets 200 OK with a message, not an error status.
                    var UsersData = _userService.GetAllUsers();
                    if (UsersData.Any(u => u.Contact == Owner.Contact))
                    {
                        return Ok(Owner.Contact + " - Mobile number already exists");
                    }
                    else
                    {
                        if (UsersData.Any(u => u.EmailId == Owner.EmailId))
                        {
                            return Ok(Owner.EmailId + " - Email ID already exists");
                        }
                        else
                        {
                            await _userService.InsertUser(Owner);
                            // Builds the Location header from GetOwnerById with an OwnerId route
                            // value; UserId is read only after InsertUser has completed.
                            return CreatedAtAction("GetOwnerById", new { OwnerId = Owner.UserId }, Owner.UserId + " - Owner inserted successfully");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error InsertOwner: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpPost("EditOwner")]
        public async Task<IActionResult> EditOwner(string OwnerId, [FromBody] UserModels OwnerModel,string UpdatedUserId)
        {
            try
            {

                if (!ModelState.IsValid && OwnerId != null)
                {
                    return BadRequest(ModelState);
                }
                else
                {
                    // Only active users count here, so an inactive owner gets 200 with the "Not
                    // Exists" message and EditUser is never called.
                    var UserData = _userService.GetAllUsers().Where(c => c.IsActive).ToList();
                    if (!UserData.Any(u => u.UserId == OwnerId))
                    {
                        return Ok(OwnerId + " - Owner Not Exists.....!");
                    }
                    else
                    {
                        var updatedOwner = await _userService.EditUser(OwnerModel, OwnerId, UpdatedUserId);
                        if (updatedOwner != null)
                        {
                            // Returns the updated user and the Otp that EditUser produced
                            // alongside the message.
                            return Ok(new { message = OwnerId + " - Owner Updated Successfully", User = updatedOwner.UpdatedUser, Otp = updatedOwner.Otp });
                        }
                        else
                        {
                            // A null result from EditUser yields an empty 200.
                            return Ok();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error EditOwner: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpPost("DeleteOwner")]
        public ActionResult DeleteOwner(string OwnerId)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }
                else
                {
                    // Called without first checking that the owner exists; the success message
                    // does not depend on what DeleteUser does.
                    _userService.DeleteUser(OwnerId);
                    return Ok(OwnerId + "- Deleted Successfully");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error DeleteOwner: " + ex.Message);
                // Rethrows after logging, so the failure reaches ASP.NET Core's exception handling
                // instead of becoming a 400 like in the other actions.
                throw;
            }
        }
        [HttpGet("GetAllOwners")]
        public ActionResult<List<UserModels>> GetAllOwners()
        {
            try
            {
                // Inactive users are filtered in memory after GetAllUsers returns the full set.
                var UserData = _userService.GetAllUsers().Where(c => c.IsActive).ToList();
                return Ok(UserData);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error GetAllOwners: " + ex.Message);
                return BadRequest();
            }
        }

        [HttpGet("GetOwnerById")]
        public IActionResult GetOwnerById(string OwnerId)
        {
            try
            {
                var Owner = _userService.GetUserById(OwnerId);
                // An inactive owner is reported as 404, the same as a missing one, which matches
                // the filtering in GetAllOwners and EditOwner.
                if (Owner == null || Owner.IsActive == false)
                {
                    return NotFound();
                }
                else
                {
                    return Ok(Owner);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error GetOwnerById: " + ex.Message);
                return BadRequest();
            }
        }

    }
}
