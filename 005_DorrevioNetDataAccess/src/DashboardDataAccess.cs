/*
 * Reads status-dashboard base URLs from two databases, writes one status-check record per call,
 * and reports whether a helper for a named database can be created and disposed without error.
 * Each method opens its own SqlHelper in a using block, so the methods share no connection or
 * state and can be called in any order.
 */
using Dorrevio.Net.Models.Dashboard;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Dorrevio.Net.DataAccess
{
    /// <summary>
    /// DataAccess class for all Dashboard - Summary
    /// </summary>
    public class DashboardDataAccess
    {
        #region Status Dashboard
        /// <summary>
        /// Get dashboard urls.
        /// </summary>
        public List<DashboardUrl> GetStatusDashboardSubsystemURL(string env, string culture, string category)
        {
            // Each row of the "Auditing" procedure becomes one entry, in row order, with the
            // value, environment and culture columns taken as text; a procedure that returns no
            // rows gives an empty list.
            var list = new List<DashboardUrl>();
            using (var sqlHelper = new SqlHelper("Auditing"))
            {
                var reader = sqlHelper.ExecuteReader("spGetStatusDashboardSubSystem", env, culture, category);

                while (reader.Read())
                {
                    DashboardUrl obj = new DashboardUrl();
                    obj.BaseUrl = reader["the_value"].ToString();
                    obj.Environment = reader["env"].ToString();
                    obj.Culture = reader["culture"].ToString();
                    list.Add(obj);
                }
            }
            return list;
        }

        public List<DashboardUrl> GetUrlsForDashboard(string the_key, string the_env)
        {
            using (var scope = new ScopeLog())
            {
                List<DashboardUrl> list = new List<DashboardUrl>();
                String url = String.Empty;
                SqlDataReader reader = null;
                // The caller's location from DorrevioUtil is passed as the second procedure
                // argument, after the key, in both calls below.
                var WhereAmI = DorrevioUtil.GetWhereAmI();
                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    // A null or empty environment leaves out the third argument rather than
                    // passing it empty, so in that case the procedure receives two parameters.
                    if (String.IsNullOrEmpty(the_env))
                        reader = sqlHelper.ExecuteReader("[spGetUrlsForDashboard]", the_key, WhereAmI);
                    else
                        reader = sqlHelper.ExecuteReader("[spGetUrlsForDashboard]", the_key, WhereAmI, the_env);

                    while (reader.Read())
                    {
                        DashboardUrl obj = new DashboardUrl();
                        obj.Environment = reader["env"].ToString();
                        obj.Culture = reader["culture"].ToString();
                        url = reader["the_value"].ToString();
                        if (!url.StartsWith("http") && !url.StartsWith("https")) url = "https://" + url;
                        obj.BaseUrl = url;
                        list.Add(obj);
                    }
                    reader.Close();
                }
                return list;
            }
        }
        #endregion

        public void RecordCurrentDashboardStatus(DashboardModel model, string LUB)
        {
            using (var sqlHelper = new SqlHelper("Auditing"))
            {
                // The timestamp is converted to UTC before it is stored, and ToUniversalTime
                // treats a DateTime of unspecified kind as local time.
                sqlHelper.ExecuteNonQuery("spInsertStatusDashboard", model.SubSystem, model.Url, model.Status, model.TimeStamp.ToUniversalTime(), model.Environment, model.Culture, LUB, model.RunId, model.Errors);
            };
        }

        public DBHealthModel GetDbConnectionStatus(string dbName)
        {
            SqlHelper helper;
            var model = new DBHealthModel();
            // A null or empty name skips the check and returns a model with none of its fields
            // set.
            if (!string.IsNullOrEmpty(dbName))
            {
                try
                {
                    // The status is "OK" when constructing and disposing a helper for this name
                    // throws nothing. Any exception from either step is caught below, stored in
                    // full text on the model and logged at debug severity instead of propagating.
                    using (helper = new SqlHelper(dbName))
                    {
                        model.Dbname = dbName;
                        model.Status = "OK";
                        model.Error = "No error";
                    }
                }
                catch(Exception ex)
                {
                    model.Dbname = dbName;
                    model.Status = "Error";
                    model.Error = ex.ToString();
                    DorrevioException.LogException("Get Db Connection Status", ERROR_CODE.GENERAL_EXCEPTION, ERROR_SEVERITY.DEBUG, ex);
                }
            }
            return model;
        }

    }
}
