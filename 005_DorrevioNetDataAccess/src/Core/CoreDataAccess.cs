/*
 * Loads every data center code with its suffix from the Core database into a dictionary keyed by
 * code. NULL codes or suffixes become empty strings.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.DataAccess.Core
{
    public class CoreDataAccess
    {
        public Dictionary<string, string> GetAllDCWithSuffix()
        {
            Dictionary<string, string> cloudDetailsDictionary = new Dictionary<string, string>();
            using (SqlHelper mySqlHelper = new SqlHelper("Core"))
            {
                SqlDataReader reader = mySqlHelper.ExecuteReader("[spGetAllDCwithSuffix]");
                string code = string.Empty;
                while (reader.Read())
                    {
                        code = reader["code"] != System.DBNull.Value ? reader["code"].ToString() : string.Empty;
                        string suffix = reader["dcSuffix"] != System.DBNull.Value ? reader["dcSuffix"].ToString() : string.Empty;
                        // Dictionary.Add throws ArgumentException on a repeated key. Two rows with
                        // the same code, or two NULL codes that both become empty, make the whole
                        // call fail.
                        cloudDetailsDictionary.Add(code, suffix);
                    }
                    // The reader is closed inside the using block, before the helper is disposed.
                    reader.Close();
                
            }
            return cloudDetailsDictionary;
        }
    }
}
