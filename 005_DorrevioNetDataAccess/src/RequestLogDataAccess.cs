/*
 * Fills in a request's missing site with the machine name and writes the request to the log4net
 * logger at Info level.
 */
using System;
using log4net;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess;

/// <summary>
/// Logs http requests through log4net
/// </summary>
public static class RequestLogDataAccess
{
    private static readonly ILog log = LogManager.GetLogger(typeof(RequestLogDataAccess));

    /// <summary>
    /// Sets the request's site if missing and logs the request
    /// </summary>
    /// <param name="requestLog">request delivered by application</param>
    /// <returns>Always 1</returns> 
    public static int LogWebRequest(RequestLog requestLog)
    {
        // A null or empty Site is overwritten on the caller's object.
        if (string.IsNullOrEmpty(requestLog.Site)) requestLog.Site = Environment.MachineName;
        log.Info(requestLog);
        return 1;
    }
}
