using System;
using System.IO;

namespace Dordetix.Setup
{
    /* El registro vive afuera de la carpeta que se va a tocar: lo último que
       pasó queda a la vista aunque algún paso haya fallado. */
    static class Log
    {
        /// <summary>
        /// Kept in the temp folder, outside any install or staging folder, so deleting those
        /// folders never takes the log with them.
        /// </summary>
        public static readonly string Location = Path.Combine(Path.GetTempPath(), "LorvaZo-Setup.log");

        static readonly object Gate = new object();

        public static void Write(string text)
        {
            try
            {
                // The lock keeps lines from different threads from mixing; any write failure is
                // ignored so logging never stops a step.
                lock (Gate)
                    File.AppendAllText(Location, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
