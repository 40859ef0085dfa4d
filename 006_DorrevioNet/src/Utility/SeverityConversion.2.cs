/*
 * Maps every ERROR_SEVERITY spelling to one of five log4net levels through a fixed dictionary.
 * ToLogLevel reads this map for DorrevioException.LogException.
 */
using System.Collections.Generic;
using log4net.Core;

namespace Dorrevio.Net.Utility
{
    public static class SeverityConversion
    {

        /// <summary>
        /// Several spellings share a level. Critical gets CRITICAL, Critical, ENTERPRISE_BREAKING
        /// and Severe. Error gets EXCEPTION, ERROR, HIGH, MAJOR, Error, FEATURE_BREAKING and Logic.
        /// Warn gets the warning spellings, MEDIUM, Moderate and ANTICIPATED_EXCEPTION. Debug gets
        /// DEBUG, Debug and NONE. A repeated key would make type initialization throw.
        /// </summary>
        static Dictionary<ERROR_SEVERITY, Level> lvlmap = new Dictionary<ERROR_SEVERITY, Level>() {
            { ERROR_SEVERITY.CRITICAL  , log4net.Core.Level.Critical},
            { ERROR_SEVERITY.EXCEPTION , log4net.Core.Level.Error},
            { ERROR_SEVERITY.ERROR     , log4net.Core.Level.Error},
            { ERROR_SEVERITY.WARNING   , log4net.Core.Level.Warn},
            { ERROR_SEVERITY.INFO      , log4net.Core.Level.Info},
            { ERROR_SEVERITY.DEBUG     , log4net.Core.Level.Debug},
            { ERROR_SEVERITY.Critical, Level.Critical }, { ERROR_SEVERITY.ENTERPRISE_BREAKING, Level.Critical }, { ERROR_SEVERITY.Severe, Level.Critical },
            { ERROR_SEVERITY.HIGH, Level.Error }, { ERROR_SEVERITY.MAJOR, Level.Error }, { ERROR_SEVERITY.Error, Level.Error },
            { ERROR_SEVERITY.FEATURE_BREAKING, Level.Error }, { ERROR_SEVERITY.Logic, Level.Error },
            { ERROR_SEVERITY.MEDIUM, Level.Warn }, { ERROR_SEVERITY.Moderate, Level.Warn }, { ERROR_SEVERITY.WARN, Level.Warn },
            { ERROR_SEVERITY.Warn, Level.Warn }, { ERROR_SEVERITY.Warning, Level.Warn }, { ERROR_SEVERITY.ANTICIPATED_EXCEPTION, Level.Warn },
            { ERROR_SEVERITY.LOW, Level.Info }, { ERROR_SEVERITY.Low, Level.Info }, { ERROR_SEVERITY.Minor, Level.Info },
            { ERROR_SEVERITY.Info, Level.Info }, { ERROR_SEVERITY.NONE, Level.Debug }, { ERROR_SEVERITY.Debug, Level.Debug },
        };

        public static log4net.Core.Level ToLogLevel(this ERROR_SEVERITY severity)
        {
            // Indexes the map directly, so a severity missing from it throws KeyNotFoundException.
            return lvlmap[severity];
        }
    }
}
