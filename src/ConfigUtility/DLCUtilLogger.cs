using System.IO;
using log4net;
using log4net.Config;

namespace DLC.ConfigUtility.Common
{
    /// <summary>
    /// The plug-in's logger over log4net. Until IntializeLogger has read a configuration, log4net
    /// has no appenders and every call writes nothing.
    /// </summary>
    public class DLCUtilLogger
    {
        readonly ILog _log = LogManager.GetLogger(typeof(DLCUtilLogger));

        public static DLCUtilLogger Instance { get; } = new DLCUtilLogger();

        public static void IntializeLogger(string configFile)
        {
            XmlConfigurator.Configure(new FileInfo(configFile));
        }

        public void Debug(string message) => _log.Debug(message);

        public void Warn(string message) => _log.Warn(message);

        public void WriteServerDebug(string server, string message, params object[] args) => _log.Debug(Format(server, message, args));

        public void WriteServerWarn(string server, string message, params object[] args) => _log.Warn(Format(server, message, args));

        public void WriteServerInfo(string server, string message, params object[] args) => _log.Info(Format(server, message, args));

        public void WriteServerError(string server, string message, params object[] args) => _log.Error(Format(server, message, args));

        /// <summary>
        /// Prefixes the server when one is named and appends the arguments, separated by spaces.
        /// </summary>
        static string Format(string server, string message, object[] args)
        {
            var text = string.IsNullOrEmpty(server) ? message : server + " - " + message;
            return args.Length == 0 ? text : text + " " + string.Join(" ", args);
        }
    }
}
