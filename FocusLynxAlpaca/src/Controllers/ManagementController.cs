using ASCOM.Common.Alpaca;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Route = Microsoft.AspNetCore.Mvc.RouteAttribute;

using Jalrobex.FocuserManager;

using System;
using System.Collections.Generic;
using System.Linq;

namespace FocusLynx.Alpaca.Controllers
{
    /// <summary>
    /// Provides a RESTful JSON based Astronomy Standards (ASCOM) Alpaca implementation for Management access.
    /// 
    /// Management requests can always be accessed anonymously.
    /// The Server Transaction ID increments normally.
    /// </summary>
    [ApiController]
    [ServiceFilter(typeof(AuthorizationFilter))]
    public class ManagementController : Controller
    {
        /// <summary>
        /// The monotonically increasing server transaction ID.
        /// </summary>
        static uint transactionID;
        static uint TransactionID
        {
            get
            {
                // Each read returns the current value and then advances it atomically, so every
                // access, on any thread, consumes its own ID. It wraps to zero after uint.MaxValue.
                return System.Threading.Interlocked.Increment(ref transactionID) - 1;
            }
        }

        /// <summary>
        /// Returns the list of supported Alpaca API versions. Currently, only version 1 is supported.
        /// </summary>
        /// <returns>list of supported Alpaca versions, e.g. [1,2,3]</returns>
        [HttpGet]
        [AllowAnonymous]
        [Route("management/apiversions")]
        public IntListResponse ApiVersions(uint ClientID = 0, uint ClientTransactionID = 0)
        {
            // Logging reads TransactionID before the response does, so the logged ID is one less
            // than the ID returned to the client.
            AlpacaController.LogAPICall(HttpContext.Connection.RemoteIpAddress, HttpContext.Request.Path.ToString(), ClientID, ClientTransactionID, TransactionID, "");

            return new IntListResponse(ClientTransactionID, TransactionID, new int[] { 1 });
        }


        /// <summary>
        /// Returns configuration and version information about this server. This information is
        /// is used to describe it so that clients may discover it.
        /// 
        /// This information is NOT included in the description of a device.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("management/v1/description")]
        public AlpacaDescriptionResponse Description(uint ClientID = 0, uint ClientTransactionID = 0)
        {
            string ServerName = "FocusLynx Server";
            string Manufacturer = "Jalrobex, Inc.";

            AlpacaController.LogAPICall(HttpContext.Connection.RemoteIpAddress, HttpContext.Request.Path.ToString(), ClientID, ClientTransactionID, TransactionID, "");

            string Location = DeviceManager.GetLocation();

            return new AlpacaDescriptionResponse(ClientTransactionID, TransactionID, new(ServerName, Manufacturer, ServerSettings.ServerVersion, Location));
        }

        /// <summary>
        /// Only null or empty falls back to alt; a whitespace nickname is kept as it is.
        /// </summary>
        private static string GetNickName(string nickname, string alt)
        {
            if (nickname == null || nickname == string.Empty)
            {
                nickname = alt;
            }
            return nickname;
        }

        /// <summary>
        /// Returns a list of the devices configured on this server.
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("management/v1/configureddevices")]
        public AlpacaConfiguredDevicesResponse ConfiguredDevices(uint ClientID = 0, uint ClientTransactionID = 0)
        {
            List<AlpacaConfiguredDevice> devices = new List<AlpacaConfiguredDevice>();

            foreach (KeyValuePair<int, Jalrobex.Interfaces.IDeviceHub> hub in DeviceInstanceManager.Hubs)
            {
                // A hub that throws is logged and skipped, but any device added before the throw
                // stays in the list.
                try
                {
                    string name = GetNickName(hub.Value.Focuser1.Nickname, hub.Value.Focuser1.Name);
                    // A name already listed gets the hub key appended, e.g. "Focuser" on hub 3
                    // becomes "Focuser - 3". The result is not checked again.
                    if (devices.Any(d => d.DeviceName == name))
                    {
                        name = name + " - " + hub.Key.ToString();
                    }
                    // Each hub takes two device numbers, key*2 and key*2+1, so hub 3 yields
                    // numbers 6 and 7.
                    devices.Add(new AlpacaConfiguredDevice(name, "Focuser", hub.Key*2, hub.Value.Focuser1.InstanceUUID.ToString()));

                    if (hub.Value.HubController.SupportsFocuser2)
                    {
                        name = GetNickName(hub.Value.Focuser2.Nickname, hub.Value.Focuser2.Name);
                        if (devices.Any(d => d.DeviceName == name)) 
                        { 
                            name = name + " - " + hub.Key.ToString();
                        }
                        devices.Add(new AlpacaConfiguredDevice(name, "Focuser", hub.Key*2 + 1, hub.Value.Focuser2.InstanceUUID.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    // Logging errors are swallowed so that one failing hub never fails the whole
                    // response.
                    try
                    {
                        Jalrobex.FocusLynx.Logging.LogMessage(ex);
                    }
                    catch { }
                }
            }

            AlpacaController.LogAPICall(HttpContext.Connection.RemoteIpAddress, HttpContext.Request.Path.ToString(), ClientID, ClientTransactionID, TransactionID, "");

            return new AlpacaConfiguredDevicesResponse(ClientTransactionID, TransactionID, devices);
        }
    }
}
