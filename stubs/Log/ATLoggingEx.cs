// Stand-in for the host platform's logging (CALBEREL.Atlas.Log): a log category that writes each entry as one
// line to the console.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace CALBEREL.Atlas.Log
{
    public enum ATLogEventType
    {
        Statistic,
        Trace,
        Debug,
        Function,
        Event,
        Warning,
        Error,
    }

    public enum ATLogLevel
    {
        Debug,
        Max,
        FATAL,
    }

    public interface IATLoggingEx
    {
        bool IsDebugEnabled { get; }
        bool IsLogEnabled(ATLogLevel a_level);

        void LOG_DEBUG(string a_source, string a_format, params object[] a_args);
        void LOG_DEBUG(string a_source, object a_message);
        void LOG_DEBUG(ATLogEventType a_eventType, string a_source, object a_message);
        void LOG_DEBUGHIGH(string a_source, string a_format, params object[] a_args);
        void LOG_DEBUGHIGH(string a_source, object a_message);
        void LOG_INFO(string a_source, object a_message);
        void LOG_INFO(ATLogEventType a_eventType, string a_source, string a_format, params object[] a_args);
        void LOG_WARNING(string a_source, object a_message);
        void LOG_WARNING(ATLogEventType a_eventType, string a_source, object a_message);
        void LOG_ERROR(string a_source, string a_format, params object[] a_args);
        void LOG_ERROR(string a_source, object a_message);
        void LOG_ERROR(ATLogEventType a_eventType, string a_source, object a_message);

        void Assert(bool a_condition, string a_source);
        void Fail(string a_source, string a_message);

        void TRACE(string a_format, params object[] a_args);
        void TRACE(string a_format, object[] a_args, ATLogEventType a_eventType, ATLogLevel a_level,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void TRACE(Func<object> a_message, ATLogEventType a_eventType = ATLogEventType.Statistic, ATLogLevel a_level = ATLogLevel.Debug,
            [CallerMemberName] string a_memberName = "", [CallerFilePath] string a_filePath = "", [CallerLineNumber] int a_lineNumber = 0);
        void TRACE(Exception a_exception);

        void INFO(Func<object> a_message);
        void WARNING(Func<object> a_message);
        void WARNING(Exception a_exception);
        void ERROR(Func<object> a_message);
        void ERROR(string a_message);
        void ERROR(Exception a_exception, string a_message = null, ATLogLevel a_level = ATLogLevel.Debug);
    }

    public class ATLoggingEx : IATLoggingEx
    {
        private readonly string m_moduleId;
        private readonly string m_category;

        public ATLoggingEx(string a_moduleId, string a_category)
        {
            m_moduleId = a_moduleId;
            m_category = a_category;
        }

        public bool IsDebugEnabled => true;
        public bool IsLogEnabled(ATLogLevel a_level) => true;

        private void Write(string a_level, string a_source, object a_message)
        {
            string source = string.IsNullOrEmpty(a_source) ? "" : a_source + ": ";
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {m_moduleId} [{m_category}] {a_level} {source}{a_message}");
        }

        private static string Format(string a_format, object[] a_args)
        {
            return a_args == null || a_args.Length == 0 ? a_format : string.Format(CultureInfo.InvariantCulture, a_format, a_args);
        }

        public void LOG_DEBUG(string a_source, string a_format, params object[] a_args) => Write("DEBUG", a_source, Format(a_format, a_args));
        public void LOG_DEBUG(string a_source, object a_message) => Write("DEBUG", a_source, a_message);
        public void LOG_DEBUG(ATLogEventType a_eventType, string a_source, object a_message) => Write("DEBUG", a_source, a_message);
        public void LOG_DEBUGHIGH(string a_source, string a_format, params object[] a_args) => Write("DEBUG", a_source, Format(a_format, a_args));
        public void LOG_DEBUGHIGH(string a_source, object a_message) => Write("DEBUG", a_source, a_message);
        public void LOG_INFO(string a_source, object a_message) => Write("INFO", a_source, a_message);
        public void LOG_INFO(ATLogEventType a_eventType, string a_source, string a_format, params object[] a_args) => Write("INFO", a_source, Format(a_format, a_args));
        public void LOG_WARNING(string a_source, object a_message) => Write("WARNING", a_source, a_message);
        public void LOG_WARNING(ATLogEventType a_eventType, string a_source, object a_message) => Write("WARNING", a_source, a_message);
        public void LOG_ERROR(string a_source, string a_format, params object[] a_args) => Write("ERROR", a_source, Format(a_format, a_args));
        public void LOG_ERROR(string a_source, object a_message) => Write("ERROR", a_source, a_message);
        public void LOG_ERROR(ATLogEventType a_eventType, string a_source, object a_message) => Write("ERROR", a_source, a_message);

        public void Assert(bool a_condition, string a_source)
        {
            if (!a_condition)
                Write("ASSERT", a_source, "assertion failed");
        }

        public void Fail(string a_source, string a_message) => Write("ASSERT", a_source, a_message);

        public void TRACE(string a_format, params object[] a_args) => Write("TRACE", null, Format(a_format, a_args));

        public void TRACE(string a_format, object[] a_args, ATLogEventType a_eventType, ATLogLevel a_level,
            string a_memberName = "", string a_filePath = "", int a_lineNumber = 0) => Write("TRACE", a_memberName, Format(a_format, a_args));

        public void TRACE(Func<object> a_message, ATLogEventType a_eventType = ATLogEventType.Statistic, ATLogLevel a_level = ATLogLevel.Debug,
            string a_memberName = "", string a_filePath = "", int a_lineNumber = 0) => Write("TRACE", a_memberName, a_message());

        public void TRACE(Exception a_exception) => Write("TRACE", null, a_exception);

        public void INFO(Func<object> a_message) => Write("INFO", null, a_message());
        public void WARNING(Func<object> a_message) => Write("WARNING", null, a_message());
        public void WARNING(Exception a_exception) => Write("WARNING", null, a_exception);
        public void ERROR(Func<object> a_message) => Write("ERROR", null, a_message());
        public void ERROR(string a_message) => Write("ERROR", null, a_message);
        public void ERROR(Exception a_exception, string a_message = null, ATLogLevel a_level = ATLogLevel.Debug) =>
            Write(a_level == ATLogLevel.FATAL ? "FATAL" : "ERROR", a_message, a_exception);
    }
}
