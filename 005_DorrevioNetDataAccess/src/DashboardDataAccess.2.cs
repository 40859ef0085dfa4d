/*
 * Reads dashboard URL rows from the "Auditing" and "Core" databases, writes dashboard status
 * records to "Auditing", and checks whether a named database can be opened. Each method opens its
 * own SqlHelper in a using block, so no connection or reader is shared between calls.
 * GetUrlsForDashboard sends the caller's location from DorrevioUtil.GetWhereAmI and adds a scheme
 * to bare host values, while GetStatusDashboardSubsystemURL returns stored values unchanged.
 * GetDbConnectionStatus reports a failure in its returned model instead of throwing.
 */
using Dorrevio.Net.Utility;
using Dorrevio.Net.Models.Dashboard;
using Dorrevio.Net.Models;
using System.Data.SqlClient;
using System.Collections.Generic;
using System;
using Dorrevio.Net.ExternalAPIs;

namespace Dorrevio.Net.DataAccess
{
    public class DashboardDataAccess
    {
        public List<DashboardUrl> GetStatusDashboardSubsystemURL(string env, string culture, string category)
        {
            List<DashboardUrl> ret = new List<DashboardUrl>();

            using (SqlHelper sqlHelper = new SqlHelper("Auditing"))
            {
                SqlDataReader dr = sqlHelper.ExecuteReader("spGetStatusDashboardSubSystem", new Object[] { env, culture, category });

                while (dr.Read())
                {
                    DashboardUrl dashboard = new DashboardUrl();
                    // the_value is copied as stored; no scheme is added here, unlike
                    // GetUrlsForDashboard.
                    dashboard.BaseUrl = dr["the_value"].ToString();
                    dashboard.Environment = dr["env"].ToString();
                    dashboard.Culture = dr["culture"].ToString();
                    ret.Add(dashboard);
                }
            }
            return ret;
        }

        public List<DashboardUrl> GetUrlsForDashboard(string the_key, string the_env)
        {
            using (ScopeLog scopelog = new ScopeLog())
            {
                List<DashboardUrl> ret = new List<DashboardUrl>();
                string baseUrl = string.Empty;

                SqlDataReader dr = null;

                string whereAmI = DorrevioUtil.GetWhereAmI();

                using (SqlHelper sqlHelper = new SqlHelper("Core"))
                {
                    // A null or empty the_env is not sent at all, so the procedure receives only
                    // the key and location.
                    if (string.IsNullOrEmpty(the_env))
                    {
                        dr = sqlHelper.ExecuteReader("[spGetUrlsForDashboard]", new object[] { the_key, whereAmI });
                    }
                    else
                    {
                        dr = sqlHelper.ExecuteReader("[spGetUrlsForDashboard]", new object[] { the_key, whereAmI, the_env });
                    }

                    while (dr.Read())
                    {
                        DashboardUrl dashboard = new DashboardUrl();
                        dashboard.Environment = dr["env"].ToString();
                        dashboard.Culture = dr["culture"].ToString();
                        baseUrl = dr["the_value"].ToString();

                        if (!baseUrl.StartsWith("http") && !baseUrl.StartsWith("https"))
                        {
                            baseUrl = "https://" + baseUrl;
                        }
                        
                        dashboard.BaseUrl = baseUrl;

                        ret.Add(dashboard);
                    }

                    dr.Close();
                }

                return ret;
            }
        }

        public void RecordCurrentDashboardStatus(DashboardModel model, string LUB)
        {
            using (SqlHelper sqlHelper = new SqlHelper("Auditing"))
            {
                // TimeStamp is converted to UTC before it is stored, and LUB is passed between
                // Culture and RunId in this argument list.
                sqlHelper.ExecuteNonQuery("spInsertStatusDashboard", new Object[] { model.SubSystem, model.Url, model.Status, model.TimeStamp.ToUniversalTime(), model.Environment, model.Culture, LUB, model.RunId, model.Errors });
            }
        }

        public DBHealthModel GetDbConnectionStatus(string dbName)
        {
            DBHealthModel model = new DBHealthModel();
            SqlHelper sqlHelper = null;

            if (!string.IsNullOrEmpty(dbName))
            {
                try
                {
                    using (sqlHelper = new SqlHelper(dbName))
                    {
                        //if we get here then DB connection exists if not, exception will be thrrown
                        model.Dbname = dbName;
                        model.Status = "OK";
                        model.Error = "No error";
                    };
                }
                catch(Exception ex)
                {
                    // Dbname is set here as well, so the caller can tell which database failed.
                    model.Dbname = dbName;
                    model.Status = "Error";
                    model.Error = ex.ToString();
                    // The full exception text, including the stack trace, goes into Error; the
                    // exception is logged at LOW severity and not rethrown.
                    DorrevioException.LogException("Get Db Connection Status", ERROR_CODE.GENERIC_ERROR, ERROR_SEVERITY.LOW,ex);
                }
            }

            // For a null or empty dbName no connection is tried, and Dbname, Status and Error keep
            // whatever defaults DBHealthModel has.
            return model;
        }
    }
}
