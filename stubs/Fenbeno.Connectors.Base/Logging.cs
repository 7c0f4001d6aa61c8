// Stand-in for the data-import host's SDK logging: every logger writes to stderr; debug lines
// only when the environment variable CONNECTOR_LOG_DEBUG is set.
using System;

namespace Fenbeno.Connectors.Base.Logging
{
    public interface IConnectorLog
    {
        bool IsDebugEnabled { get; }
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public static class ConnectorLogManager
    {
        public static bool DebugEnabled { get; } = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CONNECTOR_LOG_DEBUG"));

        public static IConnectorLog GetLogger(string name) => new StderrLog(name);

        private sealed class StderrLog : IConnectorLog
        {
            private readonly string name;

            public StderrLog(string name)
            {
                this.name = name;
            }

            public bool IsDebugEnabled => DebugEnabled;

            public void Debug(object message)
            {
                if (DebugEnabled) Write("DEBUG", message);
            }

            public void Info(object message) => Write("INFO", message);
            public void Warn(object message) => Write("WARN", message);
            public void Error(object message) => Write("ERROR", message);
            public void Error(object message, Exception exception) => Write("ERROR", $"{message} {exception}");
            public void ErrorFormat(string format, params object[] args) => Write("ERROR", args.Length == 0 ? format : string.Format(format, args));

            private void Write(string level, object message) => Console.Error.WriteLine($"{level} {name}: {message}");
        }
    }
}
