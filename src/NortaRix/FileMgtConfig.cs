/*
 * Holds the user's file-management folders, stored as XML under the roaming data folder and shared
 * as one cached instance. Load returns the cache, reads the file, or falls back to defaults; Save
 * replaces the cache before writing, so later Loads return the saved object.
 */
using System;
using VZUtils;

namespace NortaRix
{
    public class FileMgtConfig
    {

        private static readonly string PATH = Constant.CONFIG_PATH_WITHOUT_SUFFIX + "\\" + "data" + "\\" + "file_mgt.cfg";

        public string OldPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + Constant.ApplicationName + "\\";
        /// <summary>
        /// OldPath and NewPath both default to "Documents\nortarix\" with a trailing separator; the
        /// folder getters combine subfolder names onto NewPath.
        /// </summary>
        public string NewPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + Constant.ApplicationName + "\\";
        static FileMgtConfig config = null;

        private FileMgtConfig() { }

        public static FileMgtConfig Load()
        {
            if (config != null)
            {
                return config;
            }
            // A null result, or an object of another type, becomes null through as, and the
            // defaults are then used without being written back.
            config = XmlUtil.LoadXml(PATH, typeof(FileMgtConfig)) as FileMgtConfig;
            if (config == null)
            {
                config = new FileMgtConfig();
            }
            return config;
        }

        public static void Save(FileMgtConfig config)
        {
            if (config == null)
            {
                return;
            }
            FileMgtConfig.config = config;
            XmlUtil.SaveXml(PATH, config, true, false);
        }
    }
}
