/*
 * Loads and saves a single edition choice as XML in the config data folder.
 */
using VZUtils;

namespace NortaRix
{
    public class VersionSelection
    {
        public VersionSelectType VersionSelectType { get; set; }
        public static VersionSelection LoadVersionSelection()
        {
            // Returns null when LoadXml yields nothing of this type; unlike FileMgtConfig, there
            // is no default or cache.
            return XmlUtil.LoadXml(
                                        Constant.ConfigDataDirectory + "\\version_selection.cfg",
                                        typeof(VersionSelection)) as VersionSelection;

        }
        public static void SaveVersionSelection(VersionSelection data)
        {
            XmlUtil.SaveXml(
                            Constant.ConfigDataDirectory + "\\version_selection.cfg",
                            data, true, false);
        }
    }

    public enum VersionSelectType
    {
        /// <summary>
        /// Normal is the zero value, so a new instance starts as Normal.
        /// </summary>
        Normal,
        ECommerce
    }


}
