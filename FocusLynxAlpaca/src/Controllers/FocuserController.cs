/*
 * Serves the Alpaca Focuser endpoints by sending every action through Process. Each action passes
 * a lambda that reads or calls the IFocuser and wraps the result in the matching Alpaca response
 * type, echoing ClientTransactionID. Process assigns the server transaction ID, logs the call,
 * rejects bad model state, looks up the focuser through DeviceManager and runs the lambda. Because
 * the driver is touched only inside the lambda, any exception it throws is caught by Process and
 * returned as an error response, not as a failed HTTP request. The transaction counter is static,
 * so all requests share it.
 */
using ASCOM;
using ASCOM.Common.Alpaca;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Route = Microsoft.AspNetCore.Mvc.RouteAttribute;

using Jalrobex.Interfaces;

using System;
using System.Collections.Generic;

namespace FocusLynx.Alpaca.Controllers
{
    /// <summary>
    /// Provides a RESTful JSON based Astronomy Standards (ASCOM) Alpaca implementation of the Focuser
    /// interface for each focuser, device number = hub * 2 + 0 / 1.
    /// 
    /// A driver failure comes back as HTTP 200 with the Alpaca ErrorNumber and ErrorMessage. An unknown
    /// device number or a missing or malformed parameter is HTTP 400.
    /// </summary>
    [ServiceFilter(typeof(AuthorizationFilter))]
    [Route("api/v1/focuser/{DeviceNumber}")]
    public class FocuserController : Controller
    {
        /// <summary>
        /// The monotonically increasing server transaction ID.
        /// </summary>
        static uint transactionID;

        /// <summary>
        /// Logs the call, then runs the request on the focuser and answers with its response.
        /// </summary>
        private IActionResult Process(int DeviceNumber, uint ClientID, uint ClientTransactionID, Func<IFocuser, uint, Response> request, string payload = "")
        {
            // Interlocked.Increment returns the new value, so subtracting one gives the value
            // before the increment. With the counter at 0, this request gets ID 0 and the next
            // gets 1, and each ID stays unique when requests run at the same time.
            uint serverTransactionID = System.Threading.Interlocked.Increment(ref transactionID) - 1;
            // Logging comes before validation, so rejected requests are also logged and still use
            // up a transaction ID.
            AlpacaController.LogAPICall(HttpContext.Connection.RemoteIpAddress, HttpContext.Request.Path.ToString(), ClientID, ClientTransactionID, serverTransactionID, payload);

            // Model state is invalid when a [BindRequired] parameter is missing or a value cannot
            // be converted to its type, such as Position=abc. The answer is then HTTP 400, before
            // any device lookup.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            IFocuser focuser;
            try
            {
                // DeviceManager reports an unknown device number with KeyNotFoundException, which
                // becomes HTTP 400 and not an Alpaca error.
                focuser = DeviceManager.GetFocuser(DeviceNumber);
            }
            catch (KeyNotFoundException)
            {
                return BadRequest("Device " + DeviceNumber + " is not configured.");
            }

            try
            {
                // The lambda receives the server transaction ID so that the response carries both
                // IDs. Ok serialises it with the controller JSON options, which keep PascalCase
                // names.
                return Ok(request(focuser, serverTransactionID));
            }
            catch (Exception ex)
            {
                // Errors that carry no Alpaca number are unspecified driver errors.
                return Ok(new MethodResponse(ClientTransactionID, serverTransactionID) { ErrorNumber = (ex as DriverException)?.Number ?? 0x500, ErrorMessage = ex.Message });
            }
        }

        /// <summary>
        /// Every GET below has the same shape. The property is read inside the lambda, so a
        /// NotConnectedException or any other driver error comes back as an Alpaca error with HTTP
        /// 200. ClientID and ClientTransactionID default to 0 when the query leaves them out.
        /// </summary>
        [HttpGet("absolute")]
        public IActionResult Absolute(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new BoolResponse(ClientTransactionID, id, f.Absolute));

        [HttpGet("ismoving")]
        public IActionResult IsMoving(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new BoolResponse(ClientTransactionID, id, f.IsMoving));

        [HttpGet("maxincrement")]
        public IActionResult MaxIncrement(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new IntResponse(ClientTransactionID, id, f.MaxIncrement));

        [HttpGet("maxstep")]
        public IActionResult MaxStep(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new IntResponse(ClientTransactionID, id, f.MaxStep));

        [HttpGet("position")]
        public IActionResult Position(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new IntResponse(ClientTransactionID, id, f.Position));

        [HttpGet("stepsize")]
        public IActionResult StepSize(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new DoubleResponse(ClientTransactionID, id, f.StepSize));

        [HttpGet("tempcomp")]
        public IActionResult TempComp(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new BoolResponse(ClientTransactionID, id, f.TempComp));

        [HttpGet("tempcompavailable")]
        public IActionResult TempCompAvailable(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new BoolResponse(ClientTransactionID, id, f.TempCompAvailable));

        /// <summary>
        /// The shown driver throws here when no probe is attached, and the client receives that as
        /// an Alpaca error response.
        /// </summary>
        [HttpGet("temperature")]
        public IActionResult Temperature(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new DoubleResponse(ClientTransactionID, id, f.Temperature));

        /// <summary>
        /// This GET and the PUT further down share the name Connected and are told apart only by
        /// the HTTP verb, as are the two TempComp actions.
        /// </summary>
        [HttpGet("connected")]
        public IActionResult Connected(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new BoolResponse(ClientTransactionID, id, f.Connected));

        [HttpGet("description")]
        public IActionResult Description(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new StringResponse(ClientTransactionID, id, f.Description));

        [HttpGet("driverinfo")]
        public IActionResult DriverInfo(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new StringResponse(ClientTransactionID, id, f.DriverInfo));

        [HttpGet("driverversion")]
        public IActionResult DriverVersion(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new StringResponse(ClientTransactionID, id, f.DriverVersion));

        [HttpGet("interfaceversion")]
        public IActionResult InterfaceVersion(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new IntResponse(ClientTransactionID, id, f.InterfaceVersion));

        [HttpGet("name")]
        public IActionResult Name(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new StringResponse(ClientTransactionID, id, f.Name));

        [HttpGet("supportedactions")]
        public IActionResult SupportedActions(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new StringListResponse(ClientTransactionID, id, f.SupportedActions));

        /// <summary>
        /// [BindRequired] turns a missing TempComp form value into invalid model state, so Process
        /// answers 400. The new value is added to the logged payload.
        /// </summary>
        [HttpPut("tempcomp")]
        public IActionResult TempComp(int DeviceNumber, [BindRequired] bool TempComp, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) =>
            {
                f.TempComp = TempComp;
                // Write actions return a MethodResponse holding only the two transaction IDs and
                // no value.
                return new MethodResponse(ClientTransactionID, id);
            }, "TempComp=" + TempComp);

        /// <summary>
        /// Halt passes no payload, so its log line ends after the request path.
        /// </summary>
        [HttpPut("halt")]
        public IActionResult Halt(int DeviceNumber, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) =>
            {
                f.Halt();
                return new MethodResponse(ClientTransactionID, id);
            });

        /// <summary>
        /// Position goes straight to the driver, which checks it against 0..MaxStep. An
        /// out-of-range value therefore comes back as an Alpaca error with HTTP 200, not as 400.
        /// </summary>
        [HttpPut("move")]
        public IActionResult Move(int DeviceNumber, [BindRequired] int Position, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) =>
            {
                f.Move(Position);
                return new MethodResponse(ClientTransactionID, id);
            }, "Position=" + Position);

        /// <summary>
        /// A disconnect is ignored while the settings prevent disconnects, so that one client cannot
        /// drop the hub from under the others.
        /// </summary>
        [HttpPut("connected")]
        public IActionResult Connected(int DeviceNumber, [BindRequired] bool Connected, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) =>
            {
                // Example: Connected=false while PreventDisconnects() is true skips the assignment
                // yet still returns success, so the client sees no error. Connected=true always
                // reaches the driver.
                if (Connected || !DeviceManager.PreventDisconnects())
                {
                    f.Connected = Connected;
                }
                return new MethodResponse(ClientTransactionID, id);
            }, "Connected=" + Connected);

        /// <summary>
        /// Only the action name goes into the log, not Parameters. With the shown Focuser driver,
        /// every action name throws and produces an error response.
        /// </summary>
        [HttpPut("action")]
        public IActionResult Action(int DeviceNumber, [BindRequired] string Action, [BindRequired] string Parameters, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new StringResponse(ClientTransactionID, id, f.Action(Action, Parameters)), "Action=" + Action);

        /// <summary>
        /// Raw is required for binding but is not logged; the payload shows only Command.
        /// </summary>
        [HttpPut("commandblind")]
        public IActionResult CommandBlind(int DeviceNumber, [BindRequired] string Command, [BindRequired] bool Raw, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) =>
            {
                f.CommandBlind(Command, Raw);
                return new MethodResponse(ClientTransactionID, id);
            }, "Command=" + Command);

        /// <summary>
        /// Uses the same binding and logging as commandblind. The driver's bool reply is wrapped in
        /// a BoolResponse, and commandstring below does the same with a string.
        /// </summary>
        [HttpPut("commandbool")]
        public IActionResult CommandBool(int DeviceNumber, [BindRequired] string Command, [BindRequired] bool Raw, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new BoolResponse(ClientTransactionID, id, f.CommandBool(Command, Raw)), "Command=" + Command);

        [HttpPut("commandstring")]
        public IActionResult CommandString(int DeviceNumber, [BindRequired] string Command, [BindRequired] bool Raw, uint ClientID = 0, uint ClientTransactionID = 0) =>
            Process(DeviceNumber, ClientID, ClientTransactionID, (f, id) => new StringResponse(ClientTransactionID, id, f.CommandString(Command, Raw)), "Command=" + Command);
    }
}
