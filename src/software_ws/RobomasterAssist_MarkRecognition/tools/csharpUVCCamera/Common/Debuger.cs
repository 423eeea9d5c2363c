/*
 * Writes one line to standard output per call, with local time to the millisecond, the level, and
 * the tag's string form. Log(DebugLogEnum.GAMESERVICE, "x") prints "[time] [LOG] [GAMESERVICE] x".
 * Error joins its strings with single spaces, so calling it with no strings logs an empty message.
 */
using System;

namespace Debug
{
    public enum DebugLogEnum
    {
        GAMESERVICE,
        RONGYU,
    }

    // 日志：每次调用输出一行，带时间、级别和标签（DebugLogEnum 或字符串）
    public static class Debuger
    {
        public static void Log(object tag, string msg)
        {
            Write("LOG", tag, msg);
        }

        public static void Warning(object tag, string msg)
        {
            Write("WARNING", tag, msg);
        }

        public static void Error(object tag, params string[] msg)
        {
            Write("ERROR", tag, string.Join(" ", msg));
        }

        private static void Write(string level, object tag, string msg)
        {
            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{tag}] {msg}");
        }
    }
}
