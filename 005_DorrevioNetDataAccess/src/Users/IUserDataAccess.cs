using System.Data.SqlClient;
using Dorrevio.Net.Models;

namespace Dorrevio.Net.DataAccess.Users
{
	public interface IUserDataAccess
	{
        User GetUser( int userDomainId );
        User GetUserByUserName(string username);
        /// <summary>
        /// Mark record for deleted record to signal other processes to delete user/server/backups
        /// </summary>
        /// <param name="userDomainId"></param>
        void UpdateActive( int userDomainId, bool isActive );
        /// <summary>
        /// Mark record for deleted record to signal other processes to delete user/server/backups
        /// </summary>
        /// <param name="cloudAccountId"></param>
        void UpdateCloudAccountActive( int cloudAccountId, bool isActive );
	}
}
