/*
 * Groups the Core database's daily and weekly cloud-report subscribers by cloud account id. Each
 * method runs a parameterless stored procedure and walks its reader, building a dictionary that
 * maps an account id to the list of email addresses found for it. A list is created the first time
 * an account appears. The two methods differ only in the procedure they call, and in that only the
 * daily one runs inside a ScopeLog.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess.CloudReporting
{
    public class CloudReportingDataAccess
    {
        #region Daily Cloud Reporting
        // accountid, emaillist
        public Dictionary<string, List<string>> GetDailyEmailSubscribers()
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                Dictionary<string, List<string>> cloudAccountsDictionary = new Dictionary<string, List<string>>();
                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    SqlDataReader reader = mySqlHelper.ExecuteReader("spGetEmailsForDailyCloudReporting");

                    while (reader.Read())
                    {
                        string accountId = reader["cloud_account_id"].ToString();
                        // Rows for the same account can arrive in any order. Each one is appended
                        // to that account's list. An address returned twice is listed twice.
                        if (!cloudAccountsDictionary.ContainsKey(accountId))
                        {
                            cloudAccountsDictionary.Add(accountId, new List<string>());
                        }
                        // Example: rows (7, a@x), (7, b@x), (9, c@x) give {"7": [a@x, b@x], "9":
                        // [c@x]}.
                        cloudAccountsDictionary[accountId].Add(reader["email_address"].ToString());
                    }
                    // The reader is closed inside the using block, before the helper is disposed.
                    reader.Close();
                }
                // A procedure that returns no rows yields an empty dictionary, never null.
                return cloudAccountsDictionary;
            }
        }
        #endregion
        #region Weekly Cloud Reporting
        public Dictionary<string, List<string>> GetWeeklyEmailSubscribers()
        {
            Dictionary<string, List<string>> cloudAccountsDictionary = new Dictionary<string, List<string>>();
            using (SqlHelper mySqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader reader = mySqlHelper.ExecuteReader("spGetEmailsForWeeklyCloudReporting");

                while (reader.Read())
                {
                    string accountId = reader["cloud_account_id"].ToString();
                    if (!cloudAccountsDictionary.ContainsKey(accountId))
                    {
                        cloudAccountsDictionary.Add(accountId, new List<string>());
                    }
                    cloudAccountsDictionary[accountId].Add(reader["email_address"].ToString());
                }
                // The weekly variant closes its reader the same way, and with no rows it also
                // returns an empty dictionary.
                reader.Close();
            }
            return cloudAccountsDictionary;
        }
        #endregion
    }
}
