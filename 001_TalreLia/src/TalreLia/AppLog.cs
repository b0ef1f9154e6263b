/*
 * Appends timestamped lines to one text file per day under the local application data folder,
 * creating the folder on every write and swallowing any I/O failure.
 */
namespace TalreLia
{
    internal static class AppLog
    {
        /// <summary>
        /// Recomputed on each access; App also uses it for the self-test log path.
        /// </summary>
        public static string Dir => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalreLia", "logs");

        public static void Write(string message)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(Dir, $"log_{DateTime.Now:yyyyMMdd}.txt"),
                    $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { /* logging must not crash the app */ }
        }
    }
}
