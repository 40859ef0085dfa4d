using System.Collections.Generic;
using log4net.Core;

namespace Dorrevio.Net.Utility
{
    public static class SeverityConversion
    {

        static Dictionary<ERROR_SEVERITY, Level> lvlmap = new Dictionary<ERROR_SEVERITY, Level>() {
            { ERROR_SEVERITY.CRITICAL  , log4net.Core.Level.Critical},
            { ERROR_SEVERITY.EXCEPTION , log4net.Core.Level.Error},
            { ERROR_SEVERITY.ERROR     , log4net.Core.Level.Error},
            { ERROR_SEVERITY.WARNING   , log4net.Core.Level.Warn},
            { ERROR_SEVERITY.INFO      , log4net.Core.Level.Info},
            { ERROR_SEVERITY.DEBUG     , log4net.Core.Level.Debug},
        };

        public static log4net.Core.Level ToLogLevel(this ERROR_SEVERITY severity)
        {
            return lvlmap[severity];
        }
    }
}
