/*
 * Declares BaseDB, which as shown holds only a public parameterless constructor with an empty
 * body.
 */
using System.Data.Common;
using static Dorrevio.Net.Utility.DorrevioUtil;
using Dorrevio.Net.DataAccessException;
using System.Data.SqlClient;

namespace Dorrevio.Net.Utility
{
    /// <summary>
    /// 提供DB連線使用的方法
    /// </summary>
    public class BaseDB
    {
        public BaseDB()
        {
        }
    }
}
