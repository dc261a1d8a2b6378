using System.IO;

namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Error,
        Warning
    }

    /// <summary>
    /// Prints each message that the steps log, after its level.
    /// </summary>
    public class LogListener
    {
        readonly TextWriter output;

        public LogListener(TextWriter output)
        {
            this.output = output;
        }

        public void Log(LogLevel level, string format, params object[] args)
        {
            output.WriteLine(level + ": " + string.Format(format, args));
        }
    }
}
