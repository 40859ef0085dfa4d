/*
 * Writes each web request record to the class's log4net logger at Info level, stamping it with the
 * machine name when no site is set.
 */
using log4net;
using Dorrevio.Net.Models;
using System;

namespace Dorrevio.Net.DataAccess
{
	public static class RequestLogDataAccess
	{
		private static readonly ILog log = LogManager.GetLogger( typeof( RequestLogDataAccess ) );

		public static int LogWebRequest( RequestLog requestLog )
		{
			if ( string.IsNullOrEmpty( requestLog.Site ) )
			{
				requestLog.Site = Environment.MachineName;
			}
			log.Info( requestLog );
			// The result is the constant 1 whatever the logger does, so callers cannot use it to
			// detect a failed write.
			return 1;
		}
	}
}
