/*
 * Checks the configuration classes against the real files and folders under ApplicationData and
 * beside the test binaries. The assembly attribute below turns off parallel runs for every test
 * class in the assembly, which all of them need, since they share the config folder, the version
 * selection file, BugReport.log and BugUtil's static fields. Tests here that change a file restore
 * or delete it at the end.
 */
using System;
using System.IO;
using NortaRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SettingsTests
    {
        static string VersionFile => Constant.ConfigDataDirectory + "\\version_selection.cfg";

        [Fact]
        public void VersionSelectionSavesAndLoadsAndIsNullWhenMissing()
        {
            File.Delete(VersionFile);
            // A missing file loads as null, and so, further down, does a file that is not XML.
            Assert.Null(VersionSelection.LoadVersionSelection());

            VersionSelection.SaveVersionSelection(new VersionSelection { VersionSelectType = VersionSelectType.ECommerce });
            Assert.Equal(VersionSelectType.ECommerce, VersionSelection.LoadVersionSelection().VersionSelectType);

            File.WriteAllText(VersionFile, "not xml");
            Assert.Null(VersionSelection.LoadVersionSelection());
            File.Delete(VersionFile);
        }

        [Fact]
        public void FileMgtConfigSavesCachesAndMovesTheNetworkFolders()
        {
            var config = FileMgtConfig.Load();
            // Load caches: a second call returns the same object.
            Assert.Same(config, FileMgtConfig.Load());
            var original = config.NewPath;
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                config.NewPath = root;
                // Saving writes the path into data\file_mgt.cfg, and the network folder constants
                // then resolve to named folders under root, which must already exist.
                FileMgtConfig.Save(config);
                var file = Constant.CONFIG_PATH_WITHOUT_SUFFIX + "\\data\\file_mgt.cfg";
                Assert.Contains(root, File.ReadAllText(file));

                foreach (var pair in new[] {
                    Tuple.Create(Constant.NETWORK_TITLE_FILE_FOLDER, "ntitles"),
                    Tuple.Create(Constant.PLUGINS_FOLDER, "plugins"),
                    Tuple.Create(Constant.NETWORK_MATERIAL_FILE_FOLDER, "material"),
                    Tuple.Create(Constant.VIRTUAL_SETS_3D_FOLDER, "VirtualSets3D"),
                    Tuple.Create(Constant.VIRTUAL_SETS_3D_FIGURE_FOLDER, "3DFigure") })
                {
                    Assert.Equal(Path.Combine(root, pair.Item2), pair.Item1);
                    Assert.True(Directory.Exists(pair.Item1));
                }
            }
            finally
            {
                // Puts the previous path back so later runs use the usual folders, then removes
                // the temp root.
                config.NewPath = original;
                FileMgtConfig.Save(config);
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void FolderGettersCreateTheirFolders()
        {
            var config = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\nortarix";
            Assert.Equal(config, Constant.CONFIG_PATH);
            // Reading each getter is expected to create its folder.
            foreach (var folder in new[] { Constant.TMP_FOLDER, Constant.OFFICE_FOLDER, Constant.DBDirectory, Constant.ConfigDataDirectory, Constant.TITLE_FILE_FOLDER, Constant.MATERIAL_FILE_FOLDER, Constant.ORIGIN_TITLE_FOLDER })
            {
                Assert.True(Directory.Exists(folder), folder);
            }
            Assert.Equal(config + "\\data\\last.cfg", Constant.LAST_CONFIG_FILE);
        }

        [Fact]
        public void UrlGettersReadAppProfileOrFallBack()
        {
            var ini = AppDomain.CurrentDomain.BaseDirectory + "\\app_profile.ini";
            try
            {
                // Without app_profile.ini the getters fall back to their built-in defaults.
                File.Delete(ini);
                Assert.Equal("https://liveapi.example", Constant.DOMAIN_NAME);
                Assert.Equal("https://upgrade.example", Constant.UPDATE_URL);

                // Only live_api_url under [UserData] counts, trimmed of spaces; upgrade_url in
                // another section is ignored, so UPDATE_URL keeps its default. The other network
                // URLs are built on the domain, while AI_RESOURCE_URL does not follow it.
                File.WriteAllText(ini, "[Other]\nupgrade_url=http://wrong\n[UserData]\n live_api_url = http://127.0.0.1:8080 \n");
                Assert.Equal("http://127.0.0.1:8080", Constant.DOMAIN_NAME);
                Assert.Equal("http://127.0.0.1:8080/nortarix/getsinsammaterials", Constant.NETWORK_TITLE_URL);
                Assert.Equal("http://127.0.0.1:8080/NortaRix/CheckNortaRixMaterial", Constant.NETWORK_TITLE_CHECK_URL);
                Assert.Equal("http://127.0.0.1:8080/nortarix/NortaRixHandleLog", Constant.NORTARIX_HANDLE_LOG);
                Assert.Equal("https://upgrade.example", Constant.UPDATE_URL);
                Assert.Equal("https://files.example/nortarix/file/ai_resource5.zip", Constant.AI_RESOURCE_URL);
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void VersionLabelComesFromTheStampedAssemblyVersion()
        {
            var built = Constant.GetVersionDateTime();
            // The build time must fall within the last 30 days and at most an hour ahead of now.
            Assert.InRange(built, DateTime.Now.AddDays(-30), DateTime.Now.AddHours(1));
            var version = Constant.GetVersion();
            // The version starts with the build date as yy.MM.dd, and the app title is a fixed
            // label, then v, then that version.
            Assert.StartsWith(built.ToString("yy.MM.dd"), version);
            Assert.Equal("版本号：v" + version, Constant.GetAppTitle());
        }
    }
}
