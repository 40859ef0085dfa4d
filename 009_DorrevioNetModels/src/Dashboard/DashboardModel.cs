/*
 * Carries subsystem health readings for a dashboard. DashboardModel is one subsystem's full
 * status, including its per-database health rows. CriticalDashboardModel is a reduced copy made
 * through its explicit conversion. DashboardUrl holds the parts of a dashboard address next to a
 * separately set FullUrl.
 */
using System;
using System.Collections.Generic;

namespace Dorrevio.Net.Models.Dashboard
{
    public class DashboardModel
    {
        public string SubSystem { get; set; }
        public string Status { get; set; }
        public string Url { get; set; }
        public System.DateTime TimeStamp { get; set; }
        public string Environment { get; set; }
        public string Culture { get; set; }
        public string RunId { get; set; }
        public string Errors { get; set; }
        public List<DBHealthModel> DBHealthInfo { get; set; }
    }

    public class DBHealthModel
    {
        public string Dbname { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
    }

    public class CriticalDashboardModel
    {
        public string Subsystem;
        public string Status;
        public string Url;
        public string Errors;
        public List<DBHealthModel> DBHealthInfo;

        /// <summary>
        /// Explicit because Environment, Culture, RunId and TimeStamp are dropped. The DB health
        /// list is shared, not copied.
        /// </summary>
        public static explicit operator CriticalDashboardModel(DashboardModel dashModel)
        {
            // A null dashModel throws NullReferenceException on the first property read. Example:
            // a model with SubSystem "db" and Status "OK" converts through
            // (CriticalDashboardModel)model into Subsystem "db" and Status "OK". Url and Errors
            // are carried over in the same way.
            return new CriticalDashboardModel() { Subsystem = dashModel.SubSystem,
                                                    Status = dashModel.Status,
                                                    Url = dashModel.Url,
                                                    Errors = dashModel.Errors,
                                                    DBHealthInfo = dashModel.DBHealthInfo
            };
        }
    }

    public class DashboardUrl
    {
        public string BaseUrl { get; set; }
        public string Path { get; set; }
        public string Parameters { get; set; }
        public string Environment { get; set; }
        public string Culture { get; set; }
        public string FullUrl { get; set; } 
    }
}
