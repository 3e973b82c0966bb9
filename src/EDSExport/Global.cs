/*
 * Holds the process-wide Config loaded by Init and a cached build time read from the calling
 * assembly's PE header.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DocumentManager;

namespace EDSExport
{
    public static class Global
    {
        public static Config Config;

        public static void Init()
        {
            Config = new Config();
            
                // Relative path, resolved against the current working directory; when absent, the
                // defaults from new Config() stay in place.
                if (File.Exists("config.xml"))
                {
                    if (!Config.Load("config.xml"))
                        MessageBox.Show("Не удалось загрузить конфиг файл", "Ошибка",
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            
        }

        private static DateTime? _linkerTimestamp;

        /// <summary>
        ///     Returns the linker timestamp
        /// </summary>
        /// <remarks>
        ///     This method only gets the linker timestamp for the calling
        ///     assembly
        /// </remarks>
        public static DateTime RetrieveLinkerTimestamp()
        {
            // Cached after the first call, so later calls return the first caller's timestamp,
            // even from another assembly.
            if (_linkerTimestamp == null)
            {
                var filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
                const int cPeHeaderOffset = 60;
                const int cLinkerTimestampOffset = 8;
                var b = new byte[2048];
                Stream s = null;

                try
                {
                    s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                    s.Read(b, 0, 2048);
                }
                finally
                {
                    s?.Close();
                }

                // The int at offset 60 is the PE header's file offset, and the timestamp sits 8
                // bytes past it. For example, offset 128 gives byte 136, which must lie within the
                // 2048 bytes read or ToInt32 throws.
                var i = BitConverter.ToInt32(b, cPeHeaderOffset);
                var secondsSince1970 = BitConverter.ToInt32(b, i + cLinkerTimestampOffset);
                var dt = new DateTime(1970, 1, 1, 0, 0, 0);
                dt = dt.AddSeconds(secondsSince1970);
                // Only whole hours of the local offset are added: 86400 seconds gives one day
                // after the epoch, and a +3:30 zone adds 3 hours.
                dt = dt.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dt).Hours);

                _linkerTimestamp = dt;
            }

            return _linkerTimestamp.Value;
        }
    }
}
