/*
 * Empties or measures browser cache, history and cookie data for Internet Explorer, Chrome and
 * Firefox, and also the user's temp folder. Each Chrome, Firefox and temp method takes an
 * onlyGetSize flag: when it is true the method only adds up bytes through DirSize or
 * FileInfo.Length, and otherwise it deletes through ClearFolder or FileInfo.Delete. Category
 * strings are compared exactly, so callers must pass the same Portuguese labels the switch cases
 * use. Deletion is best effort: most per-item errors are caught and skipped, so one locked file
 * does not stop the rest of the run. GetExplorerSize is the size-only counterpart of the Internet
 * Explorer methods, which themselves only delete.
 */
using Shell32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SystemCare.Clean
{
    /// <summary>
    /// Holds no state, and every member is static, so its methods can be called in any order.
    /// </summary>
    class Cleaner
    {
        #region IE
        /// <summary>
        /// Dispatches the category to the matching Internet Explorer clear method, which runs to
        /// completion before cmd.exe is started; a category with no matching case clears nothing.
        /// </summary>
        public static void clearIE(string propName) {
            var psi = new ProcessStartInfo();
            // A hidden cmd.exe is started for every propName, including ones that match no case;
            // /c makes it run the (empty) command and exit instead of waiting for input.
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.FileName = "cmd.exe";

            switch (propName) {
                case "Cache":
                    psi.Arguments = "";
                    clearIECache();
                    break;

                case "Histórico":
                    psi.Arguments = "";
                    clearIEHistory();
                    break;

                case "Cookies":
                    psi.Arguments = "";
                    clearIECookies();
                    break;

                default:
                    psi.Arguments = "";
                    break;
            }
            // The /c prefix is added after the switch, so it applies to whatever argument the
            // chosen case set.
            psi.Arguments = "/c " + psi.Arguments;
            var process = new Process();
            process.StartInfo = psi;
            process.Start();
            // Dispose releases only this Process object's resources; it neither waits for cmd.exe
            // nor stops it.
            process.Dispose();
        }

        /// <summary>
        /// The folder goes to ClearFolder with no existence check, so an error listing it reaches
        /// the caller; the same holds for the cookies and history methods below.
        /// </summary>
        public static void clearIECache() {
            var CacheFolder = new System.IO.DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache));
            ClearFolder(CacheFolder);
        }

        public static void clearIECookies() {
            var cookiesFolder = new System.IO.DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Cookies));
            ClearFolder(cookiesFolder);
        }

        public static void clearIEHistory() {
            var historyFolder = new System.IO.DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.History));
            ClearFolder(historyFolder);
        }
        #endregion

        #region Chrome
        /// <summary>
        /// Returns the summed byte size when onlyGetSize is true, and 0 after deleting otherwise.
        /// An unknown propName returns -1, but only when at least one profile folder exists; with
        /// no profiles the loop never runs and 0 comes back.
        /// </summary>
        public static long clearChrome(string propName, bool onlyGetSize) {
            long size = 0;

            List<string> Folders = new List<string>();
            string path = Environment.GetEnvironmentVariable("LocalAppData") + "\\Google\\Chrome\\User Data\\Default\\";
            if (Directory.Exists(path))
                Folders.Add(path);
            // i runs from 1 to 9, so "Profile 3" is found but "Profile 12" is never looked at.
            for (int i = 1; i < 10; i++) {
                path = Environment.GetEnvironmentVariable("LocalAppData") + "\\Google\\Chrome\\User Data\\Profile " + i + "\\";
                if (Directory.Exists(path))
                    Folders.Add(path);
            }

            foreach(string folder in Folders) {
                switch (propName) {
                    case "Cache":
                        path = folder + "Cache";
                        break;

                    case "Histórico":
                        path = folder + "History";
                        break;

                    case "Cookies":
                        path = folder + "Cookies";
                        break;
                    default:
                        return -1;
                }
                // Chrome keeps Cache as a folder but History and Cookies as single files, so the
                // branch below checks the entry's attributes; IsDirectory is reached only after
                // the existence check, because File.GetAttributes throws for a missing path.
                if (path != "" && FileOrDirectoryExists(path)) {
                    if (IsDirectory(path)) {
                        DirectoryInfo directory = new DirectoryInfo(path);
                        if (onlyGetSize)
                            size += DirSize(directory);
                        else
                            ClearFolder(directory);
                    }
                    else {
                        FileInfo file = new FileInfo(path);
                        // A file held open, for example by a running browser, makes Delete throw;
                        // the error is caught and the remaining profiles are still processed.
                        try {
                            if (onlyGetSize)
                                size += file.Length;
                            else
                                file.Delete();
                        } catch (Exception ex) { }

                    }
                }
            }

            return size;
        }
        #endregion

        #region Firefox
        /// <summary>
        /// Cache is read under the Local profile root, while history and cookies are read under the
        /// Roaming root, and each case visits every profile subfolder. Only the exact string
        /// "Histórico e Bookmarks" reaches the history case, unlike the plain "Histórico" used
        /// elsewhere. An unknown propName matches no case and returns 0.
        /// </summary>
        public static long clearFirefox(string propName, bool onlyGetSize) {
            long size = 0;
            string folder = Environment.GetEnvironmentVariable("LocalAppData") + "\\Mozilla\\Firefox\\Profiles\\";
            string folder2 = Environment.GetEnvironmentVariable("UserProfile") + "\\AppData\\Roaming\\Mozilla\\Firefox\\Profiles\\";

            switch (propName) {
                case "Cache":
                    if (Directory.Exists(folder)) {
                        DirectoryInfo directory = new DirectoryInfo(folder);
                        foreach (var subdir in directory.GetDirectories()) {
                            // The try wraps a whole profile, so an error in cache2 also skips that
                            // profile's OfflineCache, but later profiles still run.
                            try {
                                string path = subdir.FullName + "\\cache2";
                                if (Directory.Exists(path)) {
                                    DirectoryInfo cacheFolder = new DirectoryInfo(path);
                                    if (onlyGetSize)
                                        size += DirSize(cacheFolder);
                                    else
                                        ClearFolder(cacheFolder);
                                }
                                path = subdir.FullName + "\\OfflineCache";
                                if (Directory.Exists(path)) {
                                    DirectoryInfo cacheFolder = new DirectoryInfo(path);
                                    if (onlyGetSize)
                                        size += DirSize(cacheFolder);
                                    else
                                        ClearFolder(cacheFolder);
                                }
                            } catch (Exception ex) { }
                        }
                    }
                    break;

                case "Histórico e Bookmarks":
                    if (Directory.Exists(folder2)) {
                        DirectoryInfo directory = new DirectoryInfo(folder2);
                        foreach (var subdir in directory.GetDirectories()) {
                            try {
                                // places.sqlite is a single file that holds both history and
                                // bookmarks, so deleting it removes both.
                                string path = subdir.FullName + "\\places.sqlite";
                                if (File.Exists(path)) {
                                    FileInfo file = new FileInfo(path);
                                    if (onlyGetSize)
                                        size += file.Length;
                                    else
                                        file.Delete();
                                }
                            } catch (Exception ex) { }
                        }
                    }

                    break;

                case "Cookies":
                    if (Directory.Exists(folder2)) {
                        DirectoryInfo directory = new DirectoryInfo(folder2);
                        foreach (var subdir in directory.GetDirectories()) {
                            try {
                                string path = subdir.FullName + "\\cookies.sqlite";
                                if (File.Exists(path)) {
                                    FileInfo file = new FileInfo(path);
                                    if (onlyGetSize)
                                        size += file.Length;
                                    else
                                        file.Delete();
                                }
                            } catch (Exception ex) { }
                        }
                    }

                    break;
            }
            return size;
        }
        #endregion

        #region Windows
        /// <summary>
        /// Handles only the folder named by the Temp environment variable; if Temp is unset,
        /// Directory.Exists(null) is false, so the result is 0 and nothing is done.
        /// </summary>
        public static long clearSystemFiles(bool onlyGetSize) {
            long size = 0;

            string folder = Environment.GetEnvironmentVariable("Temp");
            if (Directory.Exists(folder)) {
                DirectoryInfo directory = new DirectoryInfo(folder);
                if (onlyGetSize)
                    size += DirSize(directory);
                else
                    ClearFolder(directory);
            }

            return size;
        }
        #endregion

        #region Utils

        /// <summary>
        /// Measures the same three special folders that clearIE empties, and an unknown clearType
        /// gives 0. DirSize catches listing errors itself, so a missing folder also gives 0 here.
        /// </summary>
        public static long GetExplorerSize(string clearType) {
            long size = 0;

            switch (clearType) {
                case "Cache":
                    size = DirSize(new System.IO.DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache)));
                    break;

                case "Histórico":
                    size = DirSize(new System.IO.DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.History)));
                    break;

                case "Cookies":
                    size = DirSize(new System.IO.DirectoryInfo(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Cookies)));
                    break;

                default:
                    break;
            }
            return size;
        }

        /// <summary>
        /// Tests the Directory flag bit; the path must exist, because File.GetAttributes throws for
        /// a missing path.
        /// </summary>
        static bool IsDirectory(string path) {
            var attr = File.GetAttributes(path);
            return ((attr & FileAttributes.Directory) != 0);
        }

        internal static bool FileOrDirectoryExists(string name) {
            return (Directory.Exists(name) || File.Exists(name));
        }

        /// <summary>
        /// Deletes files at every depth but never removes a directory, so the empty folder tree
        /// stays in place. Errors deleting one file or clearing one subfolder are caught; an error
        /// listing the top folder itself is not caught and reaches the caller.
        /// </summary>
        private static void ClearFolder(DirectoryInfo folder) {
            foreach (FileInfo file in folder.GetFiles()) {
                try {
                    file.Delete();
                } catch (Exception ex) { }
            }
            foreach (DirectoryInfo subfolder in folder.GetDirectories()) {
                try {
                    ClearFolder(subfolder);
                } catch (Exception ex) { }
            }
        }

        /// <summary>
        /// Returns the total bytes of all files under d, recursively. Example: two files of 100 and
        /// 50 bytes plus a subfolder holding a 25-byte file give 150 + 25 = 175. The two try blocks
        /// are separate, so a failure to list files still lets subfolders be counted, and an
        /// unreadable subfolder counts as 0.
        /// </summary>
        public static long DirSize(DirectoryInfo d) {
            long Size = 0;
            try {
                FileInfo[] fis = d.GetFiles();

                foreach (FileInfo fi in fis) {
                    Size += fi.Length;
                }
            } catch { }

            try {
                // Add subdirectory sizes.
                DirectoryInfo[] dis = d.GetDirectories();
                foreach (DirectoryInfo di in dis) {
                    Size += DirSize(di);
                }
            } catch { }

            return (Size);
        }
        #endregion
    }
}
