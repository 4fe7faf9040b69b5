/*
 * Exposes HTTP endpoints for boat SOS messaging: a fixed catalogue of alert codes, message
 * listings per user or per boat, sending one alert type to a list of device serial numbers, and
 * exporting SOS records as a styled Excel workbook. Each data endpoint hands its query or insert
 * to the injected device service and only shapes the HTTP response. Validation failures and empty
 * results come back as 200 responses whose body is a plain text string instead of the usual
 * object, so clients have to check what kind of body they received. The export builds the whole
 * worksheet in memory and returns it as a file download.
 */
using DeviceRepository.Service;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDBContext;
using Models;
using UserRepository.Service;
using System.ComponentModel;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using MongoDB.Bson.IO;
using Microsoft.AspNetCore.Http;
using System.IO;
using DeviceRepository;
using System.Text.Json;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Cors;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using System.Net.Mail;
using System.Drawing;

namespace DeviceManagement.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class SOSController : ControllerBase
    {
        private readonly IMongoCollection<BoatModel> _boatModel;
        private readonly IDeviceService _deviceService;
        private readonly IUserService _userService;
        /// <summary>
        /// A fresh Log is created with each controller instance, and ASP.NET Core creates a
        /// controller per request, so nothing logged here is shared state between requests.
        /// </summary>
        private Log Log = new Log();

        /// <summary>
        /// All three dependencies come from dependency injection; the boat collection is read from
        /// the connection object's boatmodel property once, at construction.
        /// </summary>
        public SOSController(MongoDbConnection mongoDbConnection, IUserService userService, IDeviceService deviceService)
        {
            _boatModel = mongoDbConnection.boatmodel;
            _deviceService = deviceService;
            _userService = userService;
          

        }

      


        /// <summary>
        /// The catalogue is hard-coded rather than read from storage, so adding or renaming an
        /// alert means editing this list. Codes 101 to 118 run consecutively, and 200 is the
        /// catch-all Others entry.
        /// </summary>
        [HttpGet("SosAlerts")]
        public IActionResult GetSosAlerts()
        {
            var alerts = new List<SosAlerts>
            {
                new SosAlerts { Code = 101, Alert = "OK,Message Received." },
                new SosAlerts { Code = 102, Alert = "Port confirms your arrival schedule." },
                new SosAlerts { Code = 103, Alert = "MarketPrice Updated,Continue Fishing." },
                new SosAlerts { Code = 104, Alert = "Fishing Quote Updated,Follow Limits." },
                new SosAlerts { Code = 105, Alert = "New Fishing coordinates shared." },
                new SosAlerts { Code = 106, Alert = "Fish buyer waiting at Port." },
                new SosAlerts { Code = 107, Alert = "Medical Emergency at crew members home,return to shore." },
                new SosAlerts { Code = 108, Alert = "Storm warning,stay alert." },
                new SosAlerts { Code = 109, Alert = "Cyclone alert,avoid danger Zone." },
                new SosAlerts { Code = 110, Alert = "High waves expected,reduce speed." },
                new SosAlerts { Code = 111, Alert = "Weak tracking signal,check antenna." },
                new SosAlerts { Code = 112, Alert = "Heavy winds approching your area." },
                new SosAlerts { Code = 113, Alert = "Rainfall expected,secure all equipment." },
                new SosAlerts { Code = 114, Alert = "Return to harbour immediately." },
                new SosAlerts { Code = 115, Alert = "Stop fishing and standby for instructions." },
                new SosAlerts { Code = 116, Alert = "Take shelter at nearest safe port." },
                new SosAlerts { Code = 117, Alert = "Begin return, inspection team waiting." },
                new SosAlerts { Code = 118, Alert = "Reportfish catch status." },
                new SosAlerts { Code = 200, Alert = "Others." }

            };

            return Ok(alerts);
        }
        [HttpGet("GetIncomingOutgoingMessages")]
        public async Task<IActionResult> GetIncomingOutgoingMessages(string userId)
        {
            // The device service gathers both directions of messages for userId; a null or empty
            // userId is passed through without a check here.
            var result = await _deviceService.GetIncomingOutgoingMessages(userId);

            // The fallback text is sent only when both lists are null or empty. If either list has
            // items, the whole result is returned, null or empty partner list included; for
            // example, 3 incoming and 0 outgoing still returns the object.
            if (result == null ||
               ((result.Incomingdata == null || !result.Incomingdata.Any()) &&
             (result.Outgoingdata == null || !result.Outgoingdata.Any())))
            {
                return Ok("No messages found for the user’s boats.");
            }

            return Ok(result);
        }

        /// <summary>
        /// Fans one message type out to several devices: the request carries the target serial
        /// numbers and the type, and the service inserts the forward records and returns those it
        /// inserted.
        /// </summary>
        [HttpPost("PostSosAlerts")]
        public async Task<IActionResult> PostSOSAlerts(PostOutgoingRequest postOutgoingRequest)

        {
            try
            {
                // Both checks run before any storage call, so an incomplete request never reaches
                // the service; they answer with status 200 and a text message.
                if (postOutgoingRequest.DeviceSerialNo == null || postOutgoingRequest.DeviceSerialNo.Count == 0)
                {
                    return Ok("DeviceSerialNo list cannot be null or empty.");
                }
                if (string.IsNullOrWhiteSpace(postOutgoingRequest.Messagetype))
                {
                    return Ok("MessageType is required.");
                }

                var result = await _deviceService.Insertforwardmessage(postOutgoingRequest.DeviceSerialNo, postOutgoingRequest.Messagetype);

                // A null or empty list from the service is reported as nothing inserted, not as an
                // error.
                if (result == null || result.Count == 0)
                {
                    return Ok("No records were inserted.");
                }

                // The inserted records are echoed back so the caller can see which devices got an
                // alert.
                return Ok(new
                {
                    message = "SOS alerts created successfully.",
                    insertedRecords = result
                });
            }
            catch (Exception ex)
            {
                // Any exception from validation or the insert lands here; its message is written
                // to the console and also returned to the caller in the error field with status
                // 400.
                Console.WriteLine("[PostSosAlerts] Error: " + ex.Message);
                return BadRequest(new
                {
                    message = "An error occurred while creating SOS alerts.",
                    error = ex.Message
                });
            }

        }

        //GetMessagesBasedonBoatID   
        [HttpGet("GetSOSMessagesbyBoatID")]
        public async Task<IActionResult> GetSOSMessagesbyBoatID(string BoatID,string UserID)
        {
            // Same emptiness rule as GetIncomingOutgoingMessages; both the boat id and the user id
            // are handed to the service unchanged.
            var result = await _deviceService.GetSOSMessagesbyBoatID(BoatID, UserID);

            if (result == null ||
               ((result.Incomingdata == null || !result.Incomingdata.Any()) &&
             (result.Outgoingdata == null || !result.Outgoingdata.Any())))
            {
                return Ok("No messages found for the user’s boats.");
            }

            return Ok(result);
        }


        /// <summary>
        /// Flow: fetch records for the user, boat and optional date range, optionally filter by
        /// boat, then write a title block in rows 1 to 4, a spacer in row 5, a 14-column header in
        /// row 6 and one data row per record from row 7, and return the bytes as an .xlsx file.
        /// </summary>
        [HttpGet("ExportSOSReport")]
        [Obsolete]
        public async Task<IActionResult> ExportSOSReport(string UserID ,string boatID, DateTime? fromDate, DateTime? toDate)
        {

            try
            {
                var message = await _deviceService.ExportSOSDatas(UserID,boatID,fromDate, toDate);

                // A boatID that is null, empty or "0" skips this filter and keeps every boat; any
                // other value keeps only records whose BoatID is exactly equal, using an ordinal,
                // case-sensitive comparison.
                if (!string.IsNullOrEmpty(boatID) && boatID != "0")
                {
                    message = message?.Where(a => a.BoatID == boatID).ToList();
                }

                // Returning before the workbook is created guarantees at least one data row below,
                // which the table range and Dimension rely on; the caller gets a 200 with text
                // instead of a file.
                if (message == null || !message.Any())
                {
                    Log.writelog("No data available to export.");

                    return Ok("No data available to export.");
                }


                // The package is disposed when the using block ends, after GetAsByteArray has
                // produced the byte array that is returned.
                using (ExcelPackage package = new ExcelPackage())
                {
                    var worksheet = package.Workbook.Worksheets.Add("SOS Report");

                    // -------------------------------
                    // HEADER DESIGN
                    // -------------------------------

                    worksheet.Cells["A1:N1"].Merge = true;
                    // Rows 1 to 4 each merge columns A to N to match the 14 table columns, so
                    // titles span the full table width; their value and style are set on the
                    // top-left cell of each merge.
                    worksheet.Cells["A1"].Value = "DORREVIO-TECH INTERNATIONAL";
                    worksheet.Cells["A1"].Style.Font.Size = 18;
                    worksheet.Cells["A1"].Style.Font.Bold = true;
                    worksheet.Cells["A1"].Style.Font.Color.SetColor(Color.White);
                    worksheet.Cells["A1"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    worksheet.Cells["A1"].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    worksheet.Cells["A1"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells["A1"].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(31, 78, 121));

                    worksheet.Cells["A2:N2"].Merge = true;
                    worksheet.Cells["A2"].Value = "SOS REPORT";
                    worksheet.Cells["A2"].Style.Font.Size = 14;
                    worksheet.Cells["A2"].Style.Font.Bold = true;
                    worksheet.Cells["A2"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    worksheet.Cells["A2"].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells["A2"].Style.Fill.BackgroundColor.SetColor(Color.LightSteelBlue);

                    worksheet.Cells["A3:N3"].Merge = true;
                    // Uses server local time in dd-MMM-yyyy hh:mm:ss tt form, a 12-hour clock with
                    // an AM/PM marker.
                    worksheet.Cells["A3"].Value = $"Generated On : {DateTime.Now:dd-MMM-yyyy hh:mm:ss tt}";
                    worksheet.Cells["A3"].Style.Font.Bold = true;
                    worksheet.Cells["A3"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;

                    worksheet.Cells["A4:N4"].Merge = true;
                    // A missing bound prints All, so with only toDate set the line reads Report
                    // Period : All To followed by that date. These dates are only displayed here;
                    // the filtering is whatever the service call above applied.
                    worksheet.Cells["A4"].Value = "Report Period : " +
                        (fromDate.HasValue ? fromDate.Value.ToString("dd-MMM-yyyy") : "All") +
                        "  To  " +
                        (toDate.HasValue ? toDate.Value.ToString("dd-MMM-yyyy") : "All");
                    worksheet.Cells["A4"].Style.Font.Bold = true;
                    worksheet.Cells["A4"].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Left;
                    // Row 5 is left empty and shortened to act as a spacer between the title block
                    // and the table.
                    worksheet.Row(5).Height = 8;

                    // -------------------------------
                    // TABLE HEADER
                    // -------------------------------
                    int tableHeaderRow = 6;
                    // Header positions must stay in step with the data loop below, which writes
                    // the same 14 columns by index.
                    worksheet.Cells[tableHeaderRow, 1].Value = "BoatID";
                    worksheet.Cells[tableHeaderRow, 2].Value = "BoatName";
                    worksheet.Cells[tableHeaderRow, 3].Value = "SOS Name";
                    worksheet.Cells[tableHeaderRow, 4].Value = "Code";
                    worksheet.Cells[tableHeaderRow, 5].Value = "Latitude";
                    worksheet.Cells[tableHeaderRow, 6].Value = "Longitude";
                    worksheet.Cells[tableHeaderRow, 7].Value = "Received Time";
                    worksheet.Cells[tableHeaderRow, 8].Value = "Send Time";
                    worksheet.Cells[tableHeaderRow, 9].Value = "Triggered Time";
                    worksheet.Cells[tableHeaderRow, 10].Value = "Device Serial No";
                    worksheet.Cells[tableHeaderRow, 11].Value = "Message Status";
                    worksheet.Cells[tableHeaderRow, 12].Value = "Owner Username";
                    worksheet.Cells[tableHeaderRow, 13].Value = "Owner Contact";
                    worksheet.Cells[tableHeaderRow, 14].Value = "Remarks";
                    

                    using (var headerRange = worksheet.Cells[tableHeaderRow, 1, tableHeaderRow, 14])
                    {
                        headerRange.Style.Font.Bold = true;
                        headerRange.Style.Font.Color.SetColor(Color.White);
                        headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                        headerRange.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(68, 114, 196));
                        headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    }

                    // -------------------------------
                    // TABLE DATA
                    // -------------------------------
                    int row = tableHeaderRow + 1;
                    // Each record fills one row starting at 7, and row ends one past the last data
                    // row, so row - 1 is the last written row. Example: 3 records fill rows 7 to 9
                    // and leave row at 10.
                    foreach (var gpsDataItem in message)
                    {
                        worksheet.Cells[row, 1].Value = gpsDataItem.BoatID;
                        worksheet.Cells[row, 2].Value = gpsDataItem.Boatname;
                        worksheet.Cells[row, 3].Value = gpsDataItem.AlertMessage;
                        worksheet.Cells[row, 4].Value = gpsDataItem.Code;
                        worksheet.Cells[row, 5].Value = gpsDataItem.Latitude;
                        worksheet.Cells[row, 6].Value = gpsDataItem.Longitude;
                        worksheet.Cells[row, 7].Value = gpsDataItem.ReceivedTime;
                        // The number format only changes how Excel displays the value and takes
                        // effect for date values. In this format, mm after yyyy is read as month
                        // and mm after hh as minutes.
                        worksheet.Cells[row, 7].Style.Numberformat.Format = "yyyy-mm-dd hh:mm:ss";
                        worksheet.Cells[row, 8].Value = gpsDataItem.SendTime;
                        worksheet.Cells[row, 8].Style.Numberformat.Format = "yyyy-mm-dd hh:mm:ss";
                        worksheet.Cells[row, 9].Value = gpsDataItem.TriggerdTime;
                        worksheet.Cells[row, 9].Style.Numberformat.Format = "yyyy-mm-dd hh:mm:ss";
                        worksheet.Cells[row, 10].Value = gpsDataItem.DeviceSerialNo;
                        // Status "1" is shown as Success; any other status text, null included, is
                        // written unchanged.
                        worksheet.Cells[row, 11].Value = gpsDataItem.MessageStatus == "1" ? "Success" : gpsDataItem.MessageStatus;
                        worksheet.Cells[row, 12].Value = gpsDataItem.Ownername;
                        worksheet.Cells[row, 13].Value = gpsDataItem.OwnerContact;
                        worksheet.Cells[row, 14].Value = gpsDataItem.Remarks;
                        
                        row++;
                    }

                    // Convert range to table
                    var tbl = worksheet.Tables.Add(worksheet.Cells[tableHeaderRow, 1, row - 1, 14], "SOSReportTable");
                    // The table spans header row 6 through the last data row, and Medium2 supplies
                    // banded shading for alternate rows.
                    tbl.TableStyle = OfficeOpenXml.Table.TableStyles.Medium2; // colorful alternate rows

                    // Banded rows (alternate row color)
                    tbl.TableStyle = OfficeOpenXml.Table.TableStyles.Medium2;

                    // Thin borders are drawn on all four sides of every cell in the header and
                    // data rows.
                    using (var dataRange = worksheet.Cells[tableHeaderRow, 1, row - 1, 14])
                    {
                        dataRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        dataRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        dataRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                        dataRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    }
                    // Apply formatting
                    worksheet.View.FreezePanes(tableHeaderRow + 1, 1);
                    // Dimension is the used range from A1 to the last written cell; because the
                    // empty case returned earlier, it is never null at this point.
                    worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();

                    // Set print settings
                    worksheet.PrinterSettings.Orientation = OfficeOpenXml.eOrientation.Landscape;
                    worksheet.PrinterSettings.FitToPage = true;
                    // FitToWidth 1 with FitToHeight 0 scales printing to one page wide while
                    // letting the table run over as many pages down as needed.
                    worksheet.PrinterSettings.FitToWidth = 1;
                    worksheet.PrinterSettings.FitToHeight = 0;

                    var excelData = package.GetAsByteArray();
                    // The name is stamped with server local time to the second, so two exports in
                    // the same second get the same file name.
                    var fileName = $"SOSReport_{DateTime.Now:yyyyMMddHHmmss}.xlsx";

                    // The standard spreadsheet MIME type plus a file name makes the response a
                    // download with that name.
                    return File(excelData, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the caller gets a generic 500 text
                // with no details.
                Log.writelog("Error generating Excel report: " + ex.Message);
                return StatusCode(500, "Internal server error");
            }
        }
    }
}
