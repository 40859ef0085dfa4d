/*
 * Reads and writes the current user's cloud-reporting email preference in the Core database. Both
 * methods key the stored procedure by the login ticket's UserDomainID, never by an id from the
 * caller. Setting converts the two subscription flags to 1 or 0 and stamps the ticket's audit
 * name. Getting starts from a new CloudReportingPreference and copies the row's values onto it.
 */
using Dorrevio.Net.Core.Security.LoginTicket;
using Dorrevio.Net.Models;
using Dorrevio.Net.Utility;
using System;
using System.Data.SqlClient;

namespace Dorrevio.Net.DataAccess
{
    public class SettingsDataAccess
    {
        #region Cloud Reporting
        public void SetEmailReportingPreference(CloudReportingPreference crp)
        {
            using (ScopeLog scopeLog = new ScopeLog())
            {
                using (SqlHelper mySqlHelper = new SqlHelper("Core"))
                {
                    // GetCurrent is called twice, once for the user id and once for the audit
                    // name. Both values come from the same current ticket.
                    mySqlHelper.ExecuteNonQuery("spSetEmailReportingPreference",
                        LoginTicketDataAccess.GetCurrent().UserDomainID,
                        crp.IsSubscribedDaily ? 1 : 0,
                        crp.IsSubscribedWeekly ? 1 : 0,
                        crp.EmailAddress,
                        LoginTicketDataAccess.GetCurrent().AuditName);
                }
            }
        }

        public CloudReportingPreference GetEmailReportingPreference()
        {
            CloudReportingPreference crp = new CloudReportingPreference();
            using (SqlHelper mySqlHelper = new SqlHelper("Core"))
            {
                using (SqlDataReader reader = mySqlHelper.ExecuteReader("spGetEmailReportingPreference",
                    LoginTicketDataAccess.GetCurrent().UserDomainID))
                {
                    // With no row, the object keeps its default values. With several rows, each
                    // overwrites the last, so the final row wins.
                    while (reader.Read())
                    {
                        // The flag is parsed from its text form, which for a bit column is "True"
                        // or "False". A NULL column would make Convert.ToBoolean throw
                        // FormatException.
                        crp.IsSubscribedDaily = Convert.ToBoolean(reader["is_subscribed_daily"].ToString());
                        crp.IsSubscribedWeekly = Convert.ToBoolean(reader["is_subscribed_weekly"].ToString());
                        crp.EmailAddress = reader["email_address"].ToString();
                    }
                }
            }
            return crp;
        }
        #endregion Cloud Reporting
    }
}
