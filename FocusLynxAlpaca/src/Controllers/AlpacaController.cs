using Serilog;
using System.Net;

namespace FocusLynx.Alpaca.Controllers
{
    /// <summary>
    /// Shared parts of the Alpaca controllers.
    /// </summary>
    public static class AlpacaController
    {
        /// <summary>
        /// Writes one line per API call to the log.
        /// </summary>
        public static void LogAPICall(IPAddress remoteIpAddress, string request, uint clientID, uint clientTransactionID, uint transactionID, string payload)
        {
            Log.Information($"Transaction: {transactionID} - {remoteIpAddress} ({clientID}, {clientTransactionID}) requested {request} {payload}");
        }
    }
}
