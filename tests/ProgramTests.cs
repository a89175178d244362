/*
 * Runs the built skinFix.dll as a child process with XDG_CONFIG_HOME pointed at a temporary
 * folder, seeds files under its Ace subfolder, then checks the files and the skinFix.log it left
 * there. xUnit makes a new instance for each test, so each test gets its own empty folder, and
 * Dispose removes it. AcePath and WriteAceFile build paths under Ace and create the needed
 * subfolders before writing. The last theory calls Program.GetVersionString in-process instead of
 * running the program.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace skinFix.Tests
    {
    /// <summary>
    /// Each test runs the built program as its users do, a child process whose XDG_CONFIG_HOME
    /// (ApplicationData on Linux) is a fresh temporary folder, then reads what it left there.
    /// </summary>
    public class ProgramTests : IDisposable
        {
        /// <summary>
        /// A skin with a Color element and no RefGroup, which the tests expect to be handled as
        /// old, unlike the RefGroup skin written beside it.
        /// </summary>
        const string OldSkin = "<Skin><Color Name=\"Back\" Value=\"Black\" /></Skin>";

        readonly string m_ConfigFolder;
        /// <summary>
        /// Only a path; the folder exists only once WriteAceFile makes it, which
        /// NoUserFolderWritesNothing relies on.
        /// </summary>
        readonly string m_AceFolder;

        public ProgramTests()
            {
            m_ConfigFolder = Directory.CreateTempSubdirectory("skinFixTest").FullName;
            m_AceFolder = Path.Combine(m_ConfigFolder, "Ace");
            }

        public void Dispose()
            {
            // Recursive, so the program's log and backups go too.
            Directory.Delete(m_ConfigFolder, true);
            }

        int RunProgram()
            {
            // The program's dll is looked for beside the test assembly, so the build must place it
            // in the test output folder.
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "skinFix.dll"));
            psi.Environment["XDG_CONFIG_HOME"] = m_ConfigFolder;
            using (var proc = Process.Start(psi))
                {
                // A hang fails the test after 60 seconds instead of blocking the run; ExitCode is
                // read only after the process has ended.
                Assert.True(proc.WaitForExit(60000), "skinFix did not end");
                return proc.ExitCode;
                }
            }

        string AcePath(params string[] parts)
            {
            return Path.Combine(m_AceFolder, Path.Combine(parts));
            }

        void WriteAceFile(string text, params string[] parts)
            {
            string path = AcePath(parts);
            // File.WriteAllText creates no folders, so Ace and subfolders such as Skins or Layouts
            // are made first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            }

        [Fact]
        public void NoUserFolderWritesNothing()
            {
            Assert.Equal(0, RunProgram());
            // With no Ace folder the program must still exit 0 and leave nothing, not even a log.
            Assert.Empty(Directory.GetFileSystemEntries(m_ConfigFolder));
            }

        [Fact]
        public void OldSkinsAreRenamedAndCurrentOnesStay()
            {
            WriteAceFile(OldSkin, "Skins", "Dark.skin");
            WriteAceFile("<Skin><RefGroup Name=\"Main\" /></Skin>", "Skins", "2020.skin");
            WriteAceFile(OldSkin, "Skins", "Blue ישן.skin");

            Assert.Equal(0, RunProgram());

            // The old skin keeps its content under a new name: base name, " - גרסה ", then the
            // version string, here 4.12.
            Assert.Equal(OldSkin, File.ReadAllText(AcePath("Skins", "Dark - גרסה 4.12.skin")));
            Assert.False(File.Exists(AcePath("Skins", "Dark.skin")));
            Assert.True(File.Exists(AcePath("Skins", "2020.skin")));
            Assert.True(File.Exists(AcePath("Skins", "Blue ישן.skin")));
            // Three files means the rename left no copy behind.
            Assert.Equal(3, Directory.GetFiles(AcePath("Skins")).Length);

            string log = File.ReadAllText(AcePath("skinFix.log"));
            // Version 4.1200.0.0 is the one whose minor 1200 unpacks to 4.12, as the last test
            // checks.
            Assert.Contains("=== SkinFix ver: 4.1200.0.0 ===", log);
            Assert.Contains("Dark.skin: (0) old file moved ok", log);
            Assert.Contains("2020.skin: (1) new file - do nothing", log);
            Assert.Contains("Blue ישן.skin: (4) old file ignored", log);
            Assert.Contains("=== Log End ===", log);
            }

        [Fact]
        public void OtherSkinInOptionsIsResetWithBackup()
            {
            const string options = "<Options SkinFileName=\"Dark.skin\" Zoom=\"2\" />";
            WriteAceFile(options, "options.ace");

            Assert.Equal(0, RunProgram());

            var doc = new System.Xml.XmlDocument();
            doc.Load(AcePath("options.ace"));
            Assert.Equal("2020.skin", doc.DocumentElement.GetAttribute("SkinFileName"));
            Assert.Equal("2", doc.DocumentElement.GetAttribute("Zoom"));
            // The backup holds the exact original text, while Zoom shows that other attributes
            // survive the reset.
            Assert.Equal(options, File.ReadAllText(AcePath("options.old.ace")));
            }

        /// <summary>
        /// The first case differs from 2020.skin only in letter case and must stay unchanged; the
        /// second is not XML, so loading fails, the file stays, and the failure is logged.
        /// </summary>
        [Theory]
        [InlineData("<Options SkinFileName=\"2020.SKIN\" />", null)]
        [InlineData("SkinFileName=Dark.skin", "fail to load options file")]
        public void OptionsLeftAsTheyWere(string options, string expectedLog)
            {
            WriteAceFile(options, "options.ace");

            Assert.Equal(0, RunProgram());

            Assert.Equal(options, File.ReadAllText(AcePath("options.ace")));
            if (expectedLog != null)
                {
                Assert.Contains(expectedLog, File.ReadAllText(AcePath("skinFix.log")));
                }
            }

        [Fact]
        public void LayoutTabsAreFixedOnce()
            {
            const string layout = "<Layout>"
                + "<Solvelin.Ace.UI.MziNotebook Name=\"Left\" TabOrientation=\"Top\" />"
                + "<Solvelin.Ace.UI.MziNotebook Name=\"Right\" TabOrientation=\"TopRight\" />"
                + "</Layout>";
            WriteAceFile(layout, "Layouts", "Layout.ace");

            Assert.Equal(0, RunProgram());

            var doc = new System.Xml.XmlDocument();
            doc.Load(AcePath("Layouts", "Layout.ace"));
            var nbooks = doc.GetElementsByTagName("Solvelin.Ace.UI.MziNotebook");
            Assert.Equal(2, nbooks.Count);
            foreach (System.Xml.XmlElement nbook in nbooks)
                {
                Assert.Equal("TopRight", nbook.GetAttribute("TabOrientation"));
                }
            Assert.Equal(layout, File.ReadAllText(AcePath("Layouts", "UserOrgLay.ace")));

            string fixedLayout = File.ReadAllText(AcePath("Layouts", "Layout.ace"));
            // A second run must leave the already fixed layout as it is and log that it was
            // already changed.
            Assert.Equal(0, RunProgram());
            Assert.Equal(fixedLayout, File.ReadAllText(AcePath("Layouts", "Layout.ace")));
            Assert.Contains("User lay file already changed", File.ReadAllText(AcePath("skinFix.log")));
            }

        [Theory]
        [InlineData(1203, "4.12.03")]
        [InlineData(1200, "4.12")]
        public void VersionStringUnpacksMinor(int minor, string expected)
            {
            Assert.Equal(expected, Program.GetVersionString(new Version(4, minor)));
            }
        }
    }
