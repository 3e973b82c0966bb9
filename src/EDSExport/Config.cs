using System;
using EDSExport;

namespace DocumentManager
{
    /// <summary>
    /// Настройки программы, читаемые из config.xml
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Bundle id of the app that is preselected in the app list.
        /// </summary>
        public string App = "";

        /// <summary>
        /// Wildcard pattern (*, ?, and | between alternatives) that the bundle ids in the app list
        /// must match; empty shows every app.
        /// </summary>
        public string AppFilter = "";

        /// <summary>
        /// Returns false when the file can't be read or parsed, leaving the current values.
        /// </summary>
        public bool Load(string filename)
        {
            try
            {
                var config = XmlSerializerHelper<Config>.Load(filename);
                App = config.App;
                AppFilter = config.AppFilter;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
