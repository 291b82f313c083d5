/*
 * Base class giving commands one log format: each message goes to the file logger prefixed with
 * the subclass's LogID, and helpers log exceptions, points and timings through that path. It also
 * supplies the invariant culture and a permissive number style for parsing numbers.
 */
using Autodesk.Revit.DB;

using System;
using System.Globalization;

namespace RevLink
{
    public abstract class RevlinkBase
    {
        protected abstract string LogID { get; }
        /// <summary>
        /// Holds the most recent text passed to LogError, so callers can read the last error after
        /// a run.
        /// </summary>
        public string TailError { get; protected set; }

        /// <summary>
        /// Writes the exception's type, message, source and stack trace as four separate log lines.
        /// </summary>
        protected void Log(Exception ex)
        {
            Log(ex.GetType().ToString());
            Log(ex.Message);
            Log(ex.Source);
            Log(ex.StackTrace);
        }

        protected void LogError(string text)
        {
            TailError = text;
            Log(text);
        }

        protected void Log(XYZ pos)
        {
            Log($"[{pos.X}, {pos.Y}, {pos.Z}]");
        }

        protected void Log(string title, XYZ pos)
        {
            Log($"{title}: [{pos.X}, {pos.Y}, {pos.Z}]");
        }

        protected void Log(string text)
        {
            RevitDebug.FileLogger.Log($"[{LogID}] - {text}");
        }

        /// <summary>
        /// For example, LogTime("Read Layout", 42) in a command whose LogID is X logs "[X] - Read
        /// Layout took 42ms".
        /// </summary>
        protected void LogTime(string text, long time)
        {
            RevitDebug.FileLogger.Log($"[{LogID}] - {text + " took " + time.ToString() + "ms"}");
        }

        protected CultureInfo GetCulture() => System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Accepts surrounding whitespace, a leading or trailing sign, a decimal point, thousands
        /// separators and an exponent. With the invariant culture, " -1,234.5e2 " parses as
        /// -123450.
        /// </summary>
        protected NumberStyles GetNumberStyles() => System.Globalization.NumberStyles.AllowTrailingWhite
                                                  | System.Globalization.NumberStyles.AllowLeadingWhite
                                                  | System.Globalization.NumberStyles.AllowLeadingSign
                                                  | System.Globalization.NumberStyles.AllowTrailingSign
                                                  | System.Globalization.NumberStyles.AllowDecimalPoint
                                                  | System.Globalization.NumberStyles.AllowThousands
                                                  | System.Globalization.NumberStyles.AllowExponent;
    }
}
