/*
 * Appends one timestamped line per call to Logger.txt in the current working directory, holding a
 * shared lock so concurrent writers never interleave.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    /// <summary>Plain trace log of the working folder (Logger.txt), one timestamped line per call.</summary>
    public static class Util
    {
        private static readonly object Gate = new();

        public static void Logger(string mensagem)
        {
            try
            {
                // An IOException silently drops the line.
                lock (Gate)
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Logger.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + mensagem + Environment.NewLine);
            }
            catch (System.IO.IOException)
            {
            }
        }
    }
}
