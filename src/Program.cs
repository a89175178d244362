/*
 * Runs once per user to bring old skin, option and layout files in the application's folder under
 * ApplicationData up to date. Main builds the folder paths into static fields and then runs three
 * independent steps in order: skin files, the options file, then the layout file. Each step works
 * on XML documents, and each step catches its own exceptions, so a failure in one does not stop
 * the next. Skin and layout changes go through MoveFile. The layout step leaves a marker file
 * behind so that later runs skip it.
 */
using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

namespace skinFix
    {
    class Program
        {
        /// <summary>
        /// Root user folder; also the directory HandleSkinFiles restores as current once it has
        /// finished, even on error.
        /// </summary>
        static string m_UserAppFolder;
        static string m_SkinAppFolder;
        static string m_LayAppFolder;

        static void Main(string[] args)
            {
            // Nothing, not even the logger, is touched until this folder is known to exist, so a
            // user without the folder gets no log file at all.
            m_UserAppFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ace");
            if (!Directory.Exists(m_UserAppFolder))
                {
                // no ace user folder found
                // probebly first install, do nothing
                return;
                }

            Aoc.Logger.Init(Aoc.Logger.RenameType.None, m_UserAppFolder, "skinFix", true);
            Aoc.Logger.WriteInfo("=== SkinFix ver: {0} ===", System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString());
            m_SkinAppFolder = Path.Combine(m_UserAppFolder, "Skins");
            m_LayAppFolder = Path.Combine(m_UserAppFolder, "Layouts");
            // The three steps share no data apart from these paths, and each one checks its own
            // folder or file before doing anything.
            HandleSkinFiles(m_SkinAppFolder);
            FixUserOptions(m_UserAppFolder);
            FixLayout(m_LayAppFolder);

            Aoc.Logger.WriteInfo("=== Log End ===");
            }

        /// <summary>
        /// Walks every "*.skin" file directly in the skins folder and logs the numeric result and
        /// its text for each file; an exception that escapes HandleSkinFile ends the loop for the
        /// remaining files.
        /// </summary>
        static void HandleSkinFiles(string skinApp)
            {
            if (String.IsNullOrEmpty(skinApp))
                {
                return;
                }

            Aoc.Logger.WriteInfo("Start fix skin files. Skins folder: {0}", skinApp);

            if (!Directory.Exists(skinApp))
                {
                Aoc.Logger.WriteInfo("Skins folder {0} not found", skinApp);
                return;
                }

            try
                {
                // The current directory is switched for the loop and always set back to the user
                // folder in finally.
                Directory.SetCurrentDirectory(skinApp);
                var names = Directory.GetFiles(skinApp, "*.skin");
                Aoc.Logger.WriteInfo("{0} files found at {1}", names.Length, skinApp);
                for (var i = 0; i < names.Length; i++)
                    {
                    var fname = names[i];
                    Aoc.Logger.WriteInfo("Handle file {0} ...", fname);
                    int handleRes = HandleSkinFile(skinApp, fname);
                    string resString = HandleSkinResToString(handleRes);
                    Aoc.Logger.WriteInfo("Handle file {0}: ({1}) {2}", fname, handleRes, resString);
                    }
                }
            catch (Exception ex)
                {
                Aoc.Logger.WriteException(ex, "fail on fix skins");
                }
            finally
                {
                Directory.SetCurrentDirectory(m_UserAppFolder);
                Aoc.Logger.WriteInfo("End fix skin files");
                }
            }

        /// <summary>
        /// Text for the codes returned by HandleSkinFile, used only for the log line; any other
        /// value gives "unknown result".
        /// </summary>
        static string HandleSkinResToString(int res)
            {
            switch(res)
                {
                case 0:
                    return "old file moved ok";
                case 1:
                    return "new file - do nothing";
                case 2:
                    return "skin file not exist";
                case 3:
                    return "fail to move old skin file";
                case 4:
                    return "old file ignored";
                case 5:
                    return "fail to load skin file";
                default:
                    return "unknown result";
                }
            }
        /// <summary>
        /// Returns 0 renamed, 1 already current, 2 missing, 3 rename failed, 4 already renamed, 5 not
        /// valid XML; the strings come from HandleSkinResToString.
        /// </summary>
        static int HandleSkinFile(string skinApp, string fname)
            {
            if (!File.Exists(fname))
                {
                // skin file not found
                return 2;
                }
            string fshort = Path.GetFileNameWithoutExtension(fname);

            // The two marker words; a file name containing either one is treated as an already
            // renamed old skin.
            string strYashan = "ישן";
            string strVersion = "גרסה";
            string strCurrentVersion = GetVersionString();

            // Joined with "|" as a regex alternation, so a match anywhere in the name counts, not
            // just a whole word.
            string verPatternOld = strYashan + "|" + strVersion;

            // The renamed name built below always contains strVersion, so a file renamed on an
            // earlier run matches here and returns 4 instead of being renamed again.
            if (Regex.Match(fshort, verPatternOld).Success)
                {
                // old version file
                // ignore
                return 4;
                }
            // For "Blue.skin" with entry version 3.1205, GetVersionString gives "3.12.05" and the
            // new name is "Blue - " + strVersion + " 3.12.05.skin".
            string old_fname = String.Format("{0} - {1} {2}.skin", fshort, strVersion, strCurrentVersion);

            XmlDocument doc = new XmlDocument();
            try
                {
                doc.Load(fname);
                }
            catch (Exception ex)
                {
                Aoc.Logger.WriteException(ex, String.Format("fail to load skin file {0}", fname));
                return 5;
                }
            // A skin holding any RefGroup element counts as current; only files without one are
            // renamed. A file that is not valid XML is left as it is and the loop goes on.
            XmlNodeList nodes = doc.GetElementsByTagName("RefGroup");
            if (nodes.Count > 0)
                {
                // new file
                // nothing to fix
                return 1;
                }
            // The renamed file stays in the skins folder, so it still matches "*.skin" on later
            // runs, where the check above catches it.
            string destFname = Path.Combine(skinApp, old_fname);
            if (!MoveFile(fname, destFname))
                {
                return 3;
                }
            return 0;
            }

        /// <summary>
        /// Resets the SkinFileName attribute of the options root element to "2020.skin", keeping a
        /// copy in options.old.ace to restore from if saving fails.
        /// </summary>
        static void FixUserOptions(string appDir)
            {
            if (String.IsNullOrEmpty(appDir))
                {
                return;
                }

            string userOptionFile = Path.Combine(appDir, "options.ace");
            if (!File.Exists(userOptionFile))
                {
                // no file found
                return;
                }


            string userOptionBackup = Path.Combine(appDir, "options.old.ace");
            // File.Copy below does not overwrite, so any earlier backup is deleted first; if the
            // delete fails the copy throws too and is logged, and the fix still goes ahead without
            // a fresh backup.
            if (File.Exists(userOptionBackup))
                {
                try
                    {
                    File.Delete(userOptionBackup);
                    }
                catch (Exception ex)
                    {
                    Aoc.Logger.WriteException(ex, String.Format("fail to delete old option file {0}", userOptionBackup));
                    }
                }

            try
                {
                File.Copy(userOptionFile, userOptionBackup);
                }
            catch (Exception ex)
                {
                Aoc.Logger.WriteException(ex, String.Format("fail to backup option file to. {0}", userOptionBackup));
                }

            bool fixProblem = false;
            XmlDocument doc = new XmlDocument();
            try
                {
                doc.Load(userOptionFile);
                }
            catch (Exception ex)
                {
                Aoc.Logger.WriteException(ex, "fail to load options file");
                return;
                }

            // Only attributes of the root element are checked. The compare ignores case, so
            // "2020.SKIN" is left as it is, and a file with no SkinFileName attribute is never
            // saved.
            foreach (XmlAttribute att in doc.DocumentElement.Attributes)
                {
                if (att.Name == "SkinFileName" && String.Compare(att.Value, "2020.skin", true) != 0)
                    {
                    att.Value = "2020.skin";
                    fixProblem = true;
                    break;
                    }
                }

            if (!fixProblem)
                {
                return;
                }

            bool saveGood = false;
            try
                {
                doc.Save(userOptionFile);
                saveGood = true;
                Aoc.Logger.WriteInfo("User option file changed ok");
                }
            catch (Exception ex)
                {
                saveGood = false;
                Aoc.Logger.WriteException(ex, "fail to save options file");
                }
            if (!saveGood)
                {
                // retrieve original file
                try
                    {
                    // Overwrite is needed here because the failed save may have left a partly
                    // written options file.
                    File.Copy(userOptionBackup, userOptionFile, true);
                    }
                catch (Exception ex)
                    {
                    Aoc.Logger.WriteException(ex, "fail to retrieve original file");
                    }
                }
            }
        /// <summary>
        /// Deletes any existing destination before the move, because File.Move with two arguments
        /// throws when the target exists. Returns false, after logging, on any exception from the
        /// delete or the move.
        /// </summary>
        static bool MoveFile(string sourceFname, string destFname)
            {
            try
                {
                if (File.Exists(destFname))
                    {
                    // delete old file
                    File.Delete(destFname);
                    }
                Aoc.Logger.WriteInfo("Move file {0} to {1}", sourceFname, destFname);
                File.Move(sourceFname, destFname);
                return true;
                }
            catch (Exception ex)
                {
                Aoc.Logger.WriteException(ex, String.Format("fail to move file {0} to {1}", sourceFname, destFname));
                return false;
                }
            }

        /// <summary>
        /// Sets TabOrientation to "TopRight" on every notebook element in Layout.ace. A timestamped
        /// copy of the original is kept, and that copy ends up as UserOrgLay.ace.
        /// </summary>
        static void FixLayout(string layApp)
            {
            if (String.IsNullOrEmpty(layApp))
                {
                return;
                }

            Aoc.Logger.WriteInfo("Start fix layout file. Layout folder {0}", layApp);

            if (!Directory.Exists(layApp))
                {
                Aoc.Logger.WriteInfo("Layout folder {0} not found", layApp);
                return;
                }

            string userLayout = Path.Combine(layApp, "Layout.ace");
            string userOrgLay = Path.Combine(layApp, "UserOrgLay.ace");

            if (!File.Exists(userLayout))
                {
                Aoc.Logger.WriteInfo("No User lay file exist {0}", userLayout);
                // no file found, do nothing
                return;
                }
            // UserOrgLay.ace is the marker that the layout step already ran; both the unchanged
            // path and the saved path below create it.
            if (File.Exists(userOrgLay))
                {
                // user lay file already fixed
                // do nothing
                Aoc.Logger.WriteInfo("User lay file already changed ({0} exist). do nothing", userOrgLay);
                return;
                }

            // The temp name comes from the clock, so at 14:05:09 it is "Lay140509.ace". The copy
            // does not overwrite, so an existing file of that name makes it throw; that is logged
            // and the step continues.
            string tmpLayName = Path.Combine(layApp,  String.Format("Lay{0}.ace", DateTime.Now.ToString("HHmmss")));
            Aoc.Logger.WriteInfo("Copy {0} file to {1} tmp file", userLayout, tmpLayName);
            try
                {
                File.Copy(userLayout, tmpLayName);
                }
            catch (Exception ex)
                {
                Aoc.Logger.WriteException(ex, String.Format("fail to backup lay file to tmp file {0}", tmpLayName));
                }


            Aoc.Logger.WriteInfo("Start fix lay file");

            bool fixProblem = false;
            XmlDocument doc = new XmlDocument();
            try
                {
                doc.Load(userLayout);
                }
            catch (Exception ex)
                {
                Aoc.Logger.WriteException(ex, "fail to load layout file");
                }

            // The XPath is relative to the document node, so it finds matching elements at any
            // depth.
            var nbooks = doc.SelectNodes(".//Solvelin.Ace.UI.MziNotebook");
            Aoc.Logger.WriteInfo("Found {0} windows to fix", nbooks.Count);

            for (var i = 0; i < nbooks.Count; i++)
                {
                // Only an existing TabOrientation attribute is changed; an element without one is
                // not given one and does not set fixProblem.
                foreach (XmlAttribute att in nbooks[i].Attributes)
                    {
                    if (att.Name == "TabOrientation" && att.Value != "TopRight")
                        {
                        att.Value = "TopRight";
                        fixProblem = true;
                        }
                    }
                }

            if(!fixProblem)
                {
                // do nothing
                Aoc.Logger.WriteInfo("no need to change layout file. do nothing");
                // Even when nothing changes, the copy becomes UserOrgLay.ace, so the check above
                // skips this step on the next run.
                MoveFile(tmpLayName, userOrgLay);
                return;
                }
            // the file had problems
            // need to fix it

            bool saveGood = true;
            try
                {
                doc.Save(userLayout);
                }
            catch (Exception ex)
                {
                saveGood = false;
                Aoc.Logger.WriteException(ex, String.Format("fail to save lay file {0}", userLayout));
                }

            // After a failed save, the temp copy is written back over Layout.ace and left where it
            // is. No marker is created, so the next run tries the fix again.
            if (!saveGood)
                {
                Aoc.Logger.WriteInfo("Fail to save fixed file. retreive originale layout file");
                // retrieve original
                try
                    {
                    File.Copy(tmpLayName, userLayout, true);
                    }
                catch (Exception ex)
                    {
                    Aoc.Logger.WriteException(ex, "fail to retreive originale layout file");
                    }
                return;
                }
            // layout file was saved corectly
            Aoc.Logger.WriteInfo("Move tmp file {0} to {1}", tmpLayName, userOrgLay);
            // The move result is not checked; if it fails, the temp copy stays and no marker is
            // written.
            MoveFile(tmpLayName, userOrgLay);

            Aoc.Logger.WriteInfo("Lay file {0} was fixed ok. user original layout file moved to {1}", userLayout, userOrgLay);
            }

        /// <summary>
        /// Formats the running program's entry assembly version for use in renamed skin file names.
        /// </summary>
        public static string GetVersionString()
            {
            var ver = System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
            return GetVersionString(ver);
            }
        /// <summary>
        /// Splits Minor into two two-digit parts. For 3.1205, minor is 12 and veryMinor is 5,
        /// giving "3.12.05". For 2.300, veryMinor is 0, so the result is just "2.03". Build and
        /// revision are ignored.
        /// </summary>
        public static string GetVersionString(System.Version ver)
            {
            int minor = ver.Minor / 100;
            int veryMinor = ver.Minor % 100;

            string res = String.Format("{0}.{1:00}", ver.Major, minor);
            if (veryMinor > 0)
                {
                res += String.Format(".{0:00}", veryMinor);
                }

            return res;
            }
        }
    }
