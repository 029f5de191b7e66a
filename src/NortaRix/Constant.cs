/*
 * Central static source of the application's names, version strings, folder paths and service
 * URLs. The directory getters build a path, try to create the folder, swallow any failure and
 * return the path anyway, so a caller may get a path that does not exist. Local folders derive
 * from CONFIG_PATH under roaming application data or from the install directory. The network-side
 * folders combine onto FileMgtConfig.Load().NewPath, so they follow that saved setting on every
 * access. Many URLs are read from app_profile.ini in the base directory on each access, with a
 * private constant passed as the default.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace NortaRix
{
    public static class Constant
    {

        public static string ApplicationTitle
        {
            get
            {
                // Null or empty counts as unset, so assigning "" or null through the setter brings
                // back the built-in fallback title.
                if (!(string.IsNullOrEmpty(applicationTitle))) {
                    return applicationTitle;
                }
                return "示例导播pc端";
            }
            set { applicationTitle = value; }
        }

        public static string ApplicationWithVersion
        {
            get
            {
                // Returns only ApplicationName, with no version appended; the ?? turns a null name
                // into an empty string.
                return (ApplicationName ?? "");
            }
        }


        public static string ApplicationName
        {
            get
            {
                return "nortarix";
            }
        }

        public static string DataSourceContextDefaultShortName
        {
            get
            {
                // Joins to "nortarixDataSources.nortarixDataSource": a fixed prefix plus
                // DataSourceContextExtName.
                return string.Concat("nortarixDataSources.", DataSourceContextExtName);
            }
        }

        public static string DataSourceContextExtName
        {
            get
            {
                return "nortarixDataSource";
            }
        }

        public static string ShortcutExtName
        {
            get
            {
                return "nortarixShortcutTemplate";
            }
        }

        public static string ActivatorExtName
        {
            get
            {
                return "nortarixActivators";
            }
        }

        public static string SceneFileExtName
        {
            get
            {
                // Same text as ApplicationName but a separate literal, so changing one does not
                // change the other.
                return "nortarix";
            }
        }

        public static string GetAppTitle()
        {
            return string.Format("版本号：v{0}", GetVersion());
        }
        public static string GetVersionSuffix()
        {
            // Always empty, so CONFIG_PATH and CONFIG_PATH_WITHOUT_SUFFIX yield the same folder;
            // anything returned here is appended straight onto the folder name with no separator.
            return "";
        }

        public static string GetMyAppDataFolder()
        {
            // Used by CONFIG_PATH and CONFIG_PATH_WITHOUT_SUFFIX as the folder name under roaming
            // application data.
            return ApplicationName;
        }

        public static DateTime GetVersionDateTime()
        {
            System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            int year;
            if (int.TryParse("20" + ver.Major.ToString(), out year)) {
                // The DateTime constructor throws ArgumentOutOfRangeException unless Minor is 1 to
                // 12, Build is a valid day of that month and MinorRevision is 0 to 23; a Major of
                // three or more digits, such as 100, gives year 20100, which also throws.
                return new DateTime(year, ver.Minor, ver.Build, ver.MinorRevision, 0, 0);
            } else
            {
                // Reached only when "20" plus Major overflows int; the month, day and hour still
                // come from the version.
                return new DateTime(DateTime.Now.Year, ver.Minor, ver.Build, ver.MinorRevision, 0, 0);
            }
        }

        public static string GetVersion()
        {
            string version = "";
            System.Version ver = Assembly.GetExecutingAssembly().GetName().Version;
            var tempMinor = (ver.Minor).ToString() ?? "";
            // Single-digit Minor and Build get a leading zero so they show at least two digits;
            // Major and Revision are not padded.
            if (ver.Minor.ToString().Length == 1)
            {
                tempMinor = "0" + ver.Minor.ToString();
            }
            var tempBuild = (ver.Build).ToString() ?? "";
            if (ver.Build.ToString().Length == 1)
            {
                tempBuild = "0" + ver.Build.ToString();
            }

            if(ver.Revision > 0)
            {
                version = string.Format("{0}.{1}.{2}.{3}", ver.Major, tempMinor, tempBuild, ver.Revision);
            } else
            {
                version = string.Format("{0}.{1}.{2}", ver.Major, tempMinor, tempBuild);
            }
            
            return version;
        }

        /// <summary>
        /// Per-user root under the roaming application-data folder, e.g.
        /// "...\AppData\Roaming\nortarix" plus the version suffix; computed lazily and cached in
        /// configPath.
        /// </summary>
        public static string CONFIG_PATH
        {
            get
            {
                if (string.IsNullOrEmpty(configPath))
                {
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    // The separator is added by hand, so the result is the roaming folder, a
                    // backslash, the application name and the suffix joined directly.
                    var folder = "\\" + Constant.GetMyAppDataFolder() + Constant.GetVersionSuffix();
                    configPath = path + folder;
                }
                return configPath;
            }
        }

        public static string CONFIG_PATH_WITHOUT_SUFFIX
        {
            get
            {
                // Cached apart from configPath with the same empty-string test; FileMgtConfig
                // builds its settings path from this variant, so that file stays in one place
                // whatever GetVersionSuffix returns.
                if (string.IsNullOrEmpty(configPathWithoutSuffix))
                {
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    var folder = "\\" + Constant.GetMyAppDataFolder();
                    configPathWithoutSuffix = path + folder;
                }
                return configPathWithoutSuffix;
            }
        }

        /// <summary>
        /// Empty at start, so ApplicationTitle returns the fallback until a non-empty title is set.
        /// </summary>
        private static string applicationTitle = "";

        /// <summary>
        /// Per-user "Documents\nortarix\titles", fixed when the class initialises; unlike the
        /// network folders, it does not follow FileMgtConfig.NewPath.
        /// </summary>
        private static readonly string title_file_folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + ApplicationName + "\\" + "titles";
        public static string TITLE_FILE_FOLDER
        {
            get
            {
                // An existing folder is left alone; any failure, such as missing rights or a bad
                // path, is swallowed, so callers must still be ready for I/O errors when they use
                // the path.
                try
                {
                    if (!Directory.Exists(title_file_folder))
                    {
                        Directory.CreateDirectory(title_file_folder);
                    }
                }
                catch (Exception)
                {
                }
                return title_file_folder;
            }
        }

        public static string NETWORK_TITLE_FILE_FOLDER
        {
            get
            {
                // Load returns its cached instance, and FileMgtConfig.Save replaces that instance,
                // so after a save with a new NewPath this folder and the other network folders
                // move at once; for example, NewPath "X:\lib\" gives "X:\lib\ntitles".
                string ntitles_folder = Path.Combine(FileMgtConfig.Load().NewPath, "ntitles");
                try
                {
                    if (!Directory.Exists(ntitles_folder))
                    {
                        Directory.CreateDirectory(ntitles_folder);
                    }
                }
                catch (Exception)
                { }
                return ntitles_folder;
            }
        }
        public static string PLUGINS_FOLDER
        {
            get
            {
                // Like the network title folder, it sits under the configurable NewPath and not
                // under the install directory.
                string plugins_folder = Path.Combine(FileMgtConfig.Load().NewPath, "plugins");
                try
                {
                    if (!Directory.Exists(plugins_folder))
                    {
                        Directory.CreateDirectory(plugins_folder);
                    }
                }
                catch (Exception)
                { }
                return plugins_folder;
            }
        }

        /// <summary>
        /// Fixed to the install directory when the class initialises; creating the folder there can
        /// fail without write rights, and the getter's empty catch hides that.
        /// </summary>
        private static readonly string material_file_folder = AppDomain.CurrentDomain.BaseDirectory + "\\material\\";
        public static string MATERIAL_FILE_FOLDER
        {
            get
            {
                try
                {
                    if (!Directory.Exists(material_file_folder))
                    {
                        Directory.CreateDirectory(material_file_folder);
                    }
                }
                catch (Exception)
                {
                }
                return material_file_folder;
            }
        }

        public static string NETWORK_MATERIAL_FILE_FOLDER
        {
            get
            {
                // Shares the subfolder name "material" with MATERIAL_FILE_FOLDER but sits under
                // NewPath, so the two differ unless NewPath is the base directory.
                string nmaterials_folder = Path.Combine(FileMgtConfig.Load().NewPath, "material");
                try
                {
                    if (!Directory.Exists(nmaterials_folder))
                    {
                        Directory.CreateDirectory(nmaterials_folder);
                    }
                }
                catch (Exception)
                { }
                return nmaterials_folder;
            }
        }

        /// <summary>
        /// Install-relative counterpart of TITLE_FILE_FOLDER, which sits under Documents instead.
        /// </summary>
        private static readonly string origin_title_folder = AppDomain.CurrentDomain.BaseDirectory + "\\titles";
        public static string ORIGIN_TITLE_FOLDER
        {
            get
            {
                try
                {
                    if (!Directory.Exists(origin_title_folder))
                    {
                        Directory.CreateDirectory(origin_title_folder);
                    }
                }
                catch (Exception)
                {
                }
                return origin_title_folder;
            }
        }

        public static string VIRTUAL_SETS_3D_FOLDER
        {
            get
            {
                string v3dsets_folder = Path.Combine(FileMgtConfig.Load().NewPath, "VirtualSets3D");
                try
                {
                    if (!Directory.Exists(v3dsets_folder))
                    {
                        Directory.CreateDirectory(v3dsets_folder);
                    }
                }
                catch (Exception)
                { }
                return v3dsets_folder;
            }
        }
        public static string VIRTUAL_SETS_3D_FIGURE_FOLDER
        {
            get
            {
                // Same pattern as VIRTUAL_SETS_3D_FOLDER, with its own sibling subfolder under
                // NewPath.
                string v3dsets_figure_folder = Path.Combine(FileMgtConfig.Load().NewPath, "3DFigure");
                try
                {
                    if (!Directory.Exists(v3dsets_figure_folder))
                    {
                        Directory.CreateDirectory(v3dsets_figure_folder);
                    }
                }
                catch (Exception)
                { }
                return v3dsets_figure_folder;
            }
        }

        /// <summary>
        /// Static initialisers run in declaration order, so this call fills configPath before
        /// configPath's own initialiser further down resets it to empty; the next read rebuilds the
        /// same value, and moving these fields changes only when the path is computed.
        /// </summary>
        private static readonly string tmp_folder = CONFIG_PATH + "\\" + "tmp";
        public static string TMP_FOLDER
        {
            get
            {
                try
                {
                    if (!Directory.Exists(tmp_folder))
                    {
                        Directory.CreateDirectory(tmp_folder);
                    }
                }
                catch (Exception)
                { }
                return tmp_folder;
            }
        }

        /// <summary>
        /// CreateDirectory also makes the missing tmp parent, so reading OFFICE_FOLDER alone is
        /// enough to get both folders.
        /// </summary>
        private static readonly string office_folder = CONFIG_PATH + "\\" + "tmp\\office";

        public static string OFFICE_FOLDER
        {
            get
            {
                try
                {
                    if (!Directory.Exists(office_folder))
                    {
                        Directory.CreateDirectory(office_folder);
                    }
                }
                catch (Exception)
                { }
                return office_folder;
            }
        }

        /// <summary>
        /// Evaluated when the class initialises, so ConfigDataDirectory runs then and creates the
        /// roaming config and data folders before any getter is called.
        /// </summary>
        private static readonly string last_cfg_file = ConfigDataDirectory + "\\last.cfg";
        public static string LAST_CONFIG_FILE
        {
            get
            {
                try
                {
                    // Ensures the parent folder only; the file itself is never created here.
                    if (!Directory.Exists(ConfigDataDirectory))
                    {
                        Directory.CreateDirectory(ConfigDataDirectory);
                    }
                }
                catch (Exception)
                { }
                return last_cfg_file;
            }
        }
        private static readonly string _proxy_cfg_file = ConfigDataDirectory + "\\proxy.cfg";
        public static string PROXY_CONFIG_PATH
        {
            get
            {
                try
                {
                    if (!Directory.Exists(ConfigDataDirectory))
                    {
                        Directory.CreateDirectory(ConfigDataDirectory);
                    }
                }
                catch (Exception)
                { }
                return _proxy_cfg_file;
            }
        }

        public static string ConfigDataDirectory
        {
            get
            {
                string data = CONFIG_PATH + "\\data";
                try
                {
                    // CreateDirectory makes missing parents anyway, so this check only saves a
                    // call; both steps share one try, so a failure in the first skips the second.
                    if (!Directory.Exists(CONFIG_PATH))
                    {
                        Directory.CreateDirectory(CONFIG_PATH);
                    }
                    if (!Directory.Exists(data))
                    {
                        Directory.CreateDirectory(data);
                    }
                }
                catch (Exception)
                {
                }
                return data;
            }
        }

        public static string DBDirectory
        {
            get
            {
                // Same two-step creation as ConfigDataDirectory, with a sibling "db" folder under
                // CONFIG_PATH.
                string db = CONFIG_PATH + "\\db";
                try
                {
                    if (!Directory.Exists(CONFIG_PATH))
                    {
                        Directory.CreateDirectory(CONFIG_PATH);
                    }
                    if (!Directory.Exists(db))
                    {
                        Directory.CreateDirectory(db);
                    }
                }
                catch (Exception)
                {
                }
                return db;
            }
        }
        /// <summary>
        /// Both caches start empty, so the first read of each property computes its path.
        /// </summary>
        private static string configPath = "";
        private static string configPathWithoutSuffix = "";

        public static string AppProfileFile
        {
            get
            {
                // Path.Combine with a single element returns it unchanged, so this is the
                // base-directory text followed directly by the file name, while the URL getters
                // add their own backslash.
                return Path.Combine(new string[] { AppDomain.CurrentDomain.BaseDirectory + "app_profile.ini" });
            }
        }

        private const string _DOMAIN_NAME = "https://liveapi.example";
        public static string DOMAIN_NAME
        {
            get
            {
                // Reads section UserData, key live_api_url, on every access with no caching and
                // with the built-in constant as the default, so edits to the ini file take effect
                // on the next read.
                return VZUtils.IniConfigHelper.GetValue("UserData", "live_api_url", _DOMAIN_NAME, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }


        /// <summary>
        /// Plain int values 1 to 4; as consts they are compiled into every caller, so changing them
        /// means rebuilding the callers.
        /// </summary>
        public const int COMMAND_LINE_ARGS_FILE_PATH = 1;
        public const int COMMAND_LINE_ARGS_SCENE_OPTION_DESC = 2;
        public const int COMMAND_LINE_ARGS_RETRY = 3;
        public const int COMMAND_LINE_ARGS_ASPECT = 4;

        public const string CompanyName = "Example Media Ltd.";
        /// <summary>
        /// The private constants in this block serve only as defaults for the ini-backed getters
        /// below; the public constants have no ini override.
        /// </summary>
        private const string _LIVE_MAIN_PREFIX_URL = "https://livemain.example";
        private const string _LIVE_STREAM_PREFIX_URL = "https://livestream.example";
        private const string _LIVE_STREAM_SC_PREFIX_URL = "https://livestreamsc.example";
        private const string _PELDARO_DOMAIN_NAME = "https://portal.example/live";
        private const string _NORTARIX_URL = "https://www.product.example";
        private const string _P2P_URL_PREFIX = "https://vstream.example/api";
        public const string RATES_URL = "http://www.product.example/buy/index.html";
        public const string KUAI_SHOU_REDIRECT_URL = "https://liveapi.example/kuaishou/notify_url";
        public const string DORMEDOR_HOME_URL = "http://www.product.example/";
        private const string _NORTARIX_LOGIN_URL = "https://live.example/Nortarix/login";
        private const string _NORTARIX_WXQRCode_URL = "https://wx.example/guide_pages/nortarix/drainage/index.html";
        private const string _METER_URL = "https://datasink.example/sa?project=production";

        public const string NORTARIX_AUTHORIZATION_URL = "http://live.example/nortarix/qrcodebind?uid=";
        public const string PELDARO_HOME_URL = "https://live.example/";

        public const string NORTARIX_HELPER_URL = "http://www.product.example/sm/help";

        public const string KF_URL_NOT_LOGIN = "http://p.qiao.baidu.com/cps/chat?siteId=<SITE_ID>&userId=<USER_ID>&siteToken=";

        public const string KF_URL_LOGIN = "https://tenant.kf5.com/kchat/<CHAT_ID>?from=%E5%9C%A8%E7%BA%BF%E6%94%AF%E6%8C%81&group=0";

        public const string DEFAULT_NOT_HEAD_URL = "https://static1.example/zhibo/livecontent/public/images/noheadimg.png";
        private const string _CRM_URL = "https://scrm.example/scrm-open-api";
        public static string LIVE_MAIN_PREFIX_URL
        {
            get
            {
                // Same pattern as DOMAIN_NAME with its own key; every getter of this form opens
                // app_profile.ini again on each call.
                return VZUtils.IniConfigHelper.GetValue("UserData", "live_main_prefix_url", _LIVE_MAIN_PREFIX_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string LIVE_STREAM_PREFIX_URL
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "live_stream_prefix_url", _LIVE_STREAM_PREFIX_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string LIVE_STREAM_SC_PREFIX_URL
        {
            get
            {
                // The ini key, live_streamsc_prefix_url, is spelled differently from the property
                // name.
                return VZUtils.IniConfigHelper.GetValue("UserData", "live_streamsc_prefix_url", _LIVE_STREAM_SC_PREFIX_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string PELDARO_DOMAIN_NAME
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "peldaro_url", _PELDARO_DOMAIN_NAME, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string NORTARIX_URL
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "nortarix_url", _NORTARIX_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string P2P_URL_PREFIX
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "p2p_url", _P2P_URL_PREFIX, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string NORTARIX_LOGIN_URL
        {
            get
            {
                // The ini key is the short login_url and not the property name.
                return VZUtils.IniConfigHelper.GetValue("UserData", "login_url", _NORTARIX_LOGIN_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string NORTARIX_WXQRCode_URL
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "nortarix_wx_qrcode_url", _NORTARIX_WXQRCode_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string METER_URL
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "meter_url", _METER_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        public static string NORTARIX_HANDLE_LOG
        {
            get
            {
                // Built from DOMAIN_NAME on each read, so overriding live_api_url moves this
                // endpoint and the two below with it; the path is appended as is, so a trailing
                // slash in the ini value gives a double slash.
                return string.Concat(DOMAIN_NAME, "/nortarix/NortaRixHandleLog");
            }
        }

        public static string NETWORK_TITLE_URL
        {
            get
            {
                return DOMAIN_NAME + "/nortarix/getsinsammaterials";
            }
        }

        public static string NETWORK_TITLE_CHECK_URL
        {
            get
            {
                return DOMAIN_NAME + "/NortaRix/CheckNortaRixMaterial";
            }
        }
        public static string CRM_URL
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "crm_url", _CRM_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        private const string _LIVE_INTERFACE = "https://live-interface.example";
        public static string LIVE_INTERFACE
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "live_interface_url", _LIVE_INTERFACE, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }

        private const string _UPDATE_URL = "https://upgrade.example";
        public static string UPDATE_URL
        {
            get
            {
                // The ini key is upgrade_url, with the constant passed as the default like the
                // other getters.
                return VZUtils.IniConfigHelper.GetValue("UserData", "upgrade_url", _UPDATE_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }

        private const string _SUCAI_URL = "https://sucai.example";
        public static string SUCAI_URL
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "sucai_url", _SUCAI_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        private const string _AI_RESOURCE_URL = "https://files.example/nortarix/file/ai_resource5.zip";
        public static string AI_RESOURCE_URL
        {
            get
            {
                return VZUtils.IniConfigHelper.GetValue("UserData", "ai_resource_url", _AI_RESOURCE_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        private const string _AI_RESOURCE_MD5_URL = "https://files.example/nortarix/file/ai_resource5.txt";
        public static string AI_RESOURCE_MD5_URL
        {
            get
            {
                // The archive and its companion text file have separate ini keys, so override both
                // together to keep them matching.
                return VZUtils.IniConfigHelper.GetValue("UserData", "ai_resource_md5_url", _AI_RESOURCE_MD5_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
        private const string _LIVE_LIVEAPI_URL = "https://live-liveapi.example";
        public static string LIVE_LIVEAPI_URL
        {
            get
            {
                // Key live_liveapi_url, distinct from DOMAIN_NAME's live_api_url.
                return VZUtils.IniConfigHelper.GetValue("UserData", "live_liveapi_url", _LIVE_LIVEAPI_URL, AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini");
            }
        }
    }
}
