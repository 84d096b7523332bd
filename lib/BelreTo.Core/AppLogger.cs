/*
 * Formats one timestamped line per message with its level and category, prints it to the console
 * and appends it to a file named for the current day under the logs directory; Info and Error both
 * go through Write.
 */
namespace BelreTo
{
    /// <summary>应用日志：每条一行，写入 Logs/yyyy-MM-dd.log 并输出到控制台。</summary>
    public static class AppLogger
    {
        private static readonly object Sync = new object();

        public static void Info(string message, string category) => Write("INFO", message, null, category);

        public static void Error(string message, Exception ex, string category) => Write("ERROR", message, ex, category);

        private static void Write(string level, string message, Exception ex, string category)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}"
                          + (ex != null ? $" | {ex.GetType().Name}: {ex.Message}" : "");
            Console.WriteLine(line);
            try
            {
                // The lock serializes appends from concurrent threads so their lines do not
                // interleave in the daily file; the console write above runs outside it.
                lock (Sync)
                {
                    Directory.CreateDirectory(PathHelper.LogsDir);
                    File.AppendAllText(Path.Combine(PathHelper.LogsDir, $"{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
                }
            }
            catch (IOException) { /* 日志写不进去时不影响程序运行 */ }
        }
    }
}
