// Stand-in for the maker's logging: a log that keeps nothing, and the maker's extension methods on
// Caliburn.Micro's ILog.
using System;
using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace NonWindowsCommon
{
    [Export(typeof(ILog))]
    public class NullLog : ILog
    {
        public void Info(string format, params object[] args) { }
        public void Warn(string format, params object[] args) { }
        public void Error(Exception exception) { }
    }

    public static class LogExtensions
    {
        public static void ExceptionReport(this ILog log, Exception exception)
        {
            log.Error(exception);
        }

        public static void Debug(this ILog log, string message)
        {
            log.Info("{0}", message);
        }
    }
}
