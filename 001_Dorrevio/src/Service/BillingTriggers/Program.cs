/*
 * Entry point for the billing-triggers command-line service. It parses options, sets up logging
 * and an application lock, loads the YAML configuration, and runs one billing scan with the chosen
 * date and dry-run flag. The parser callback copies the options into static fields that Main reads
 * afterwards, so argument parsing must come first. The finally block sets the shared release flag
 * and then waits for the lock thread, whether the scan finished or threw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommandLine;
using log4net;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.BillingTriggers;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Utility;

namespace Dorrevio.Service.BillingTriggers
{
    class Options
    {
        /// <summary>
        /// Parsed with DateTime.TryParse, so any format the current culture accepts works, not only
        /// the one in the help text.
        /// </summary>
        [Option('d', "date", Required = false,
        HelpText = "Billing date. ISO 8601 format. Default today. YYYY-mm-dd.")]
        public string BillingDate { get; set; }

        [Option('c', "conf", Required = false,
        HelpText = "Configuration file path (default ~/.config/cbu/btriggers.yaml).")]
        public string ConfigName { get; set; }

        /// <summary>
        /// Passed to RunScan, which then logs each event and the summary instead of queuing or
        /// emailing them.
        /// </summary>
        [Option('n', "dryrun", Required = false, Default = false,
        HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun { get; set; }

        [Option('v', "verbose", Required = false, Default = false,
        HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public bool Verbose { get; set; }

        [Option('D', "debug", Required = false, Default = false,
        HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public bool Debug { get; set; }
    }

    class Program
    {
        private static Options _mOptions;
        private static DateTime _mBillingDate;
        private static string _mConfigName;
        private static bool _mVerbose;
        private static bool _mDebug;
        private static bool _mDryRun;
        /// <summary>
        /// Kept static so the finally block in Main can join the lock thread after the scan.
        /// </summary>
        public static Thread singleton;

        private static void ParseOptions(Options _opts)
        {
            _mOptions = _opts;

            // With no date given, today's UTC date is used as text with no time part, so the
            // parsed value falls at midnight.
            var arg = _opts.BillingDate ?? DateTime.UtcNow.ToString("yyyy-MM-dd");
            // An unparsable date ends the process with exit code 1 before logging is set up.
            if (!DateTime.TryParse(arg, out _mBillingDate))
            {
                DorrevioLog.Fatal("Parsing billing date " + arg);
                Environment.Exit(1);
            }

            _mConfigName = _opts.ConfigName ?? null;
            // An empty or absent path passes, leaving Main to use the default config. A named path
            // that does not exist ends the process.
            if (!string.IsNullOrEmpty(_mConfigName) && !File.Exists(_mConfigName))
            {
                DorrevioLog.Fatal("No such file exists " + _mConfigName);
                Environment.Exit(1);
            }

            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;
            _mDryRun = _opts.DryRun;

            // Writes to the console directly because the logger has not been set up when this
            // runs.
            if (_mDebug)
            {
                Console.WriteLine(
                    $"Date: {_mBillingDate} Config Name: {_mConfigName} " +
                    $"Verbose: {_mVerbose} Debug: {_mDebug} Dry Run: {_mDryRun}");
            }
        }

        private static void ParseError(IEnumerable<Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }

        /// <summary>
        /// ParseOptions runs only when parsing succeeds and ParseError only when it fails. Exactly
        /// one of them sees the result.
        /// </summary>
        private static void ParseArguments(string[] _args)
        {
            Parser
                .Default.ParseArguments<Options>(_args)
                .WithParsed(ParseOptions)
                .WithNotParsed(ParseError);
        }
        static void Main(string[] _args)
        {
            try
            {
                // The one name is used for log setup, the application lock, the default config
                // lookup and the logging context.
                var serviceName = $"qbilling";
                ParseArguments(_args);

                // Must follow ParseArguments, since the debug and verbose flags it uses are only
                // set by the parse callback.
                DorrevioLog.Setup(serviceName, _mDebug, _mVerbose);
                (singleton = DorrevioUtil.ApplicationLock(serviceName)).Start();

                // An empty or absent config name falls back to the service's default config.
                var configFile = !string.IsNullOrEmpty(_mConfigName) ? _mConfigName :
                    DorrevioUtil.GetAppConfig(serviceName);
                // Must run before anything reads configuration: the environment lookup below, and
                // the recipient and environment lookups in the summary email.
                YamlConfManager.LoadYamlConfiguration(configFile);

                // Create a scalar context variable to use for capturing environment from the configuration
                // in logging datasources (ex. like log4net). 
                GlobalContext.Properties["_ServiceName"] = serviceName;
                // Log4net global context values are available to every logger in the process.
                GlobalContext.Properties["_Environment"] = YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv");

                IAuthenticationManager _authenticationManager = new AuthenticationManager();
                IBillingTriggersManager _billingManager = new BillingTriggersManager();
                var billingTriggers = new BillingTriggers(_authenticationManager, _billingManager);
                // The parsed billing date is always passed as a value here, so RunScan never
                // receives null from this entry point.
                billingTriggers.RunScan(_mBillingDate, _mDryRun);
            }
            finally
            {
                // The flag is set before Join, and Join blocks until the lock thread ends. The
                // null-conditional covers a failure thrown before the thread was created.
                DorrevioUtil._mSingletonRelease = true;
                singleton?.Join();
            }
        }
    }
}
