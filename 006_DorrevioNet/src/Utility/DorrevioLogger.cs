using System;
using System.IO;
using System.Linq;
using System.Configuration;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using log4net;
using log4net.Config;
using log4net.Util;
using log4net.Core;
using log4net.Appender;
using log4net.Util.TypeConverters;
using log4net.ObjectRenderer;
using log4net.Layout.Pattern;

namespace Dorrevio.Net.Utility
{
    public static class DorrevioLog
    {
        //this filters framework assemblies and their likely auto-versioned
        //dependencies out of the list of dependencies logged at debug level by
        //InitConsole().  There isn't really an exhaustive list of likely
        //suspects, so this may need extending.

        static private readonly ILog log = LogManager.GetLogger(typeof(DorrevioLog));
        static List<string> ms_assembly_names = new List<string> {
            "Anonymously Hosted DynamicMethods Assembly",
        };
        static List<string> ms_assembly_tokens = new List<string> {
            "7CEC85D7BEA7798E", //Microsoft Visual Studio
            "ADB9793829DDAE60", //Microsoft ASP.NET MVC
            "B77A5C561934E089", //Microsoft (.NET Core or .NET Framework 4)
            "CC7B13FFCD2DDD51", //Microsoft Windows Compatibility Pack
            "B03F5F7F11D50A3A", //Microsoft ASP.NET Core
        };

        private static bool IsDependency(this Assembly a)
        {
            string short_name = a.GetName().Name;
            string ptoken = Convert.ToHexString(a.GetName().GetPublicKeyToken());

            return a != Assembly.GetEntryAssembly()
                && !short_name.StartsWith("Dorrevio.")
                && !ms_assembly_names.Contains(short_name)
                && !ms_assembly_tokens.Contains(ptoken);
        }

        public static void InitLog(string path)
        {
            var fi = new FileInfo(path);
            XmlConfigurator.Configure(fi);

            var global = GlobalContext.Properties;
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            global["host"] = Environment.MachineName;
            global["_Version"] = version;
            global["_ServiceName"] = Assembly.GetEntryAssembly().GetName()
                .Name.Split(".").Last();

            //checks to make sure assumptions behind log output are
            //still accurate (this could be a problem if e.g. someone makes a
            //deployment and accidentally doesn't tag it with the env variable)
            var envname = "COMPlus_JITMinOpts";
            var envvalue = Environment.GetEnvironmentVariable(envname) ?? "(null)";
            if (envvalue != "1")
            {
                log.Info($"Envvar {envname}={envvalue}, not 1; log location data "
                    + $"may be unreliable. Consider setting {envname}=1.");
            }

            log.Debug("Logging initialized from " + path);
        }

        public static void InitConsole(Level level)
        {
            var appenders = LogManager.GetRepository().GetAppenders().ToList();
            var console_appender = (ConsoleAppender)appenders.FirstOrDefault(a => a.Name.ToLower() == "console");
            if (console_appender == null)
                throw new ConfigurationErrorsException("can't set console loglevel (console appender missing)");
            console_appender.Threshold = level;

            Version version = Assembly.GetEntryAssembly().GetName().Version;
            AppDomain currentDomain = AppDomain.CurrentDomain;

            string framework = RuntimeInformation.FrameworkDescription;
            log.Debug("Running under " + framework);

            foreach (Assembly assembly in currentDomain.GetAssemblies())
                if (IsDependency(assembly))
                    log.Debug($"Dependency loaded: {assembly}");
            currentDomain.AssemblyLoad += LogAssemblyOnLoad;
        }

        private static bool ms_setup;

        /// <summary>
        /// Logs to stderr through an appender named "console", at DEBUG with debug, INFO with
        /// verbose and WARN otherwise, with the service's name on each line.
        /// </summary>
        public static void Setup(string serviceName, bool debug, bool verbose)
        {
            var layout = new log4net.Layout.PatternLayout("%date{yyyy-MM-dd HH:mm:ss} %-5level %property{_ServiceName}: %message%newline");
            layout.ActivateOptions();
            var console = new ConsoleAppender { Name = "console", Target = ConsoleAppender.ConsoleError, Layout = layout };
            console.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(), console);
            GlobalContext.Properties["_ServiceName"] = serviceName;
            InitConsole(debug ? Level.Debug : verbose ? Level.Info : Level.Warn);
            ms_setup = true;
        }

        public static void Debug(string message) => log.Debug(message);

        public static void Info(string message) => log.Info(message);

        public static void Error(string message) => log.Error(message);

        /// <summary>Goes straight to stderr while Setup has not run yet, as when the arguments are refused.</summary>
        public static void Fatal(string message)
        {
            if (ms_setup) log.Fatal(message);
            else Console.Error.WriteLine("FATAL " + message);
        }

        public static void Exception(string message, ERROR_CODE code, ERROR_SEVERITY severity, Exception ex) =>
            DorrevioException.LogException(message, code, severity, ex);

        //these must happen after the above method has been called:
        private static void LogAssemblyOnLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (IsDependency(args.LoadedAssembly))
                log.Debug($"Dependency loaded: {args.LoadedAssembly}");
        }

        //LOGLEVEL METHOD EXTENSIONS: Used to add additional log methods to ILog

        //see https://logging.apache.org/log4net/release/sdk/log4net.ILog.html
        //    https://logging.apache.org/log4net/release/sdk/log4net.Core.Level.html
        //    https://logging.apache.org/log4net/release/sdk/log4net.Core.ILoggerWrapper.html

        public static void Trace(this ILog log, object message, Exception ex = null)
        {
            log.Logger.Log(typeof(DorrevioLog), log4net.Core.Level.Trace, message, ex);
        }

        //(this information must be extracted before stack unwinds, so this doesn't
        //make sense as a converter or renderer since the ex has already been caught
        //and there's no good way to get it back in Convert())
        public static StackTrace UpperTrace(this Exception ex)
        {
            var fcmp = new Func<StackFrame, StackFrame, bool>((f1, f2) =>
                //"If there is an uninlining in the runtime JIT then both these
                //offsets can be Native." So not listing them mght turn into a bug:
                ReferenceEquals(f1, f2)
                || (f1.GetMethod() == f2.GetMethod()
                    && f1.GetNativeOffset() == f2.GetNativeOffset()));

            StackTrace exstack = new StackTrace(ex);
            if (exstack.FrameCount == 0) //traceless exception
            {
                log.Debug($"Traceless exception generated by {ex.TargetSite} "
                    + $"with message '{ex.Message}'");
                return null;
            }

            StackFrame top = exstack.GetFrame(exstack.FrameCount - 1); //bucket bottom

            int trimcount = Array.FindIndex(new StackTrace().GetFrames(), frame =>
                fcmp(frame, top));
            return trimcount < 0 ? null : new StackTrace(trimcount+1, fNeedFileInfo: true);
        }
    }

    public class YamlRenderer : IObjectRenderer
    {
        public void RenderObject(RendererMap rmap, object obj, TextWriter writer)
        {
            writer.Write(DorrevioUtil.ToYaml(obj));
        }
    }

    public class FullTraceRenderer : IObjectRenderer
    {
        //this is annoying when you're debugging an API (which wants
        //_Middlewares frames), but vital when you're not

        public int? keep_sysframes = 0;

        private readonly List<string> sys_namespaces = new List<string>
        {
            "System.",
            "Microsoft.",
            "lambda_method",
            "API.Middlewares.", //...for backwards compatibility (netcore apis)
        };

        private string StripTrailingSysframes(string trace)
        {
            if (keep_sysframes == null)
                return trace; //print everythin'

            var lines = trace.TrimEnd().SplitLines();

            // find the index of the last line containing an app module:
            string pattern = "   at (" + string.Join('|', sys_namespaces) + ")";
            int lastAppMethodIdx = Array.FindLastIndex(lines, line =>
                !Regex.IsMatch(line, pattern));

            if (lastAppMethodIdx < 0) //no app routines in trace
                return trace;

            int last_keep_idx = lastAppMethodIdx + 1 + keep_sysframes.Value;
            int omitted = lines.Count() - last_keep_idx;

            if (omitted <= 0)
                return trace; //keep everything

            string footer = $"   --- End of application stack trace "
                + $"({omitted} system frames omitted) ---";
            if (last_keep_idx <= 0)
                return footer; //discard everything

            trace = string.Join(Environment.NewLine, lines.Take(last_keep_idx));

            return trace + '\n' + footer;
        }

        //renders the exception followed by the frames above the point where it
        //was caught, or an "at ???" frame if those can't be found
        public void RenderObject(RendererMap rmap, object obj, TextWriter writer)
        {
            var ex = obj as Exception;
            string ex_footer = "   --- End of exception stack trace ---";

            StackTrace headtrace = ex.UpperTrace();

            string headframe = headtrace?.ToString()
                ?? "   at ??? (can't find trace head in current stack; check previous method for brain damage)";

            headframe = StripTrailingSysframes(headframe);

            writer.Write($"{ex}\n{ex_footer}\n{headframe}".Trim());
        }
    }

    public class BasenameConverter : PatternLayoutConverter
    {
        protected override void Convert(TextWriter writer, LoggingEvent evt)
        {
            string path = evt.LocationInformation?.FileName ?? "??";
            writer.Write(Path.GetFileName(path));
        }
    }

    public class ScopeLog : IDisposable
    {
        static private readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
        private string caller;
        private bool finished = false;
        private Stopwatch stopwatch = new Stopwatch();

        public ScopeLog()
        {
            MethodBase caller_method = new StackTrace().GetFrame(1).GetMethod();
            caller = caller_method.DeclaringType.Name + "." + caller_method.Name;
            log.Logger.Log(typeof(ScopeLog), Level.Trace, "entering: " + caller, null);
            stopwatch.Start();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool _disposing)
        {
            if (finished) return;
            finished = true;

            stopwatch.Stop();
            TimeSpan ts = stopwatch.Elapsed;
            string elapsedTime = ts.ToString(@"hh\:mm\:ss\.fff"); //the usual way
            string msg = $"exiting: {caller} (elapsed time: {elapsedTime})";
            log.Logger.Log(typeof(ScopeLog), Level.Trace, msg, null);
        }
    }
}
