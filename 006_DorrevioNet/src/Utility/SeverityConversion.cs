/*
 * Maps each error severity to a log4net level through a static dictionary, exposed as an extension
 * method that is used when logging wrapped exceptions.
 */
using System.Collections.Generic;
using log4net;
using log4net.Core;

namespace Dorrevio.Net.Utility
{
    using lvlmap = Dictionary<ERROR_SEVERITY, Level>;
    public static  class SeverityConversion
    {
        /// <summary>
        /// EXCEPTION and ERROR both map to Level.Error, and a severity not listed here makes the
        /// lookup throw.
        /// </summary>
        static lvlmap lvlmap = new lvlmap
        {
            { ERROR_SEVERITY.CRITICAL,  Level.Critical },
            { ERROR_SEVERITY.EXCEPTION, Level.Error },
            //there must be a reason why they're separate
            { ERROR_SEVERITY.ERROR,     Level.Error },
            { ERROR_SEVERITY.WARNING,   Level.Warn },
            { ERROR_SEVERITY.INFO,      Level.Info },
            { ERROR_SEVERITY.DEBUG,     Level.Debug },
        };
        public static Level ToLogLevel(this ERROR_SEVERITY severity)
        {
            return lvlmap[severity];
        }
    }
}
