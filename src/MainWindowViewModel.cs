/*
 * Checks for a newer game build and installs it before starting the game. The constructor finds
 * the game folder relative to the working directory and stores it in Prefix, reads the comparison
 * mode from config.txt, and then downloads a remote version file. The version callback compares
 * that file with the local version.txt and either launches the game or downloads a zip named after
 * the remote version. The zip callback removes the old game files, unpacks the entries under
 * Prefix, and launches the game unless an entry failed. Progress and messages reach the window
 * through dependency properties set on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Diagnostics;

using DravoLix.Properties;

namespace DravoLix
{
    /// <summary>
    /// Deriving from DependencyObject lets the window bind to these properties, but it also ties
    /// them to the creating thread, which is why every callback sets them through
    /// Dispatcher.Invoke.
    /// </summary>
    public class MainWindowViewModel : DependencyObject
    {
        /// <summary>
        /// During downloads this holds WebClient's 0 to 100 percentage; each status step resets it
        /// to 0, and it is set to 1 just before a launch after an update.
        /// </summary>
        public static readonly DependencyProperty PercentFinishedProperty = DependencyProperty.Register("PercentFinished", typeof(int), typeof(MainWindowViewModel));
        public int PercentFinished
        {
            get { return (int)GetValue(PercentFinishedProperty); }
            private set { SetValue(PercentFinishedProperty, value); }
        }

        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(string), typeof(MainWindowViewModel));
        public string Status
        {
            get { return (string)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public static readonly DependencyProperty VersionStringProperty = DependencyProperty.Register("VersionString", typeof(string), typeof(MainWindowViewModel));
        public string VersionString
        {
            get { return (string)GetValue(VersionStringProperty); }
            set { SetValue(VersionStringProperty, value); }
        }

        /// <summary>
        /// This property and the next two are set only in the constructor, to false, an empty list
        /// and null.
        /// </summary>
        public static readonly DependencyProperty HasItemsProperty = DependencyProperty.Register("HasItems", typeof(bool), typeof(MainWindowViewModel));
        public bool HasItems
        {
            get { return (bool)GetValue(HasItemsProperty); }
            private set { SetValue(HasItemsProperty, value); }
        }

        public static readonly DependencyProperty ZipFileListProperty = DependencyProperty.Register("ZipFileList", typeof(IEnumerable<string>), typeof(MainWindowViewModel));

        public IEnumerable<string> ZipFileList
        {
            get { return (IEnumerable<string>)GetValue(ZipFileListProperty); }
            private set { SetValue(ZipFileListProperty, value); }
        }


        public static readonly DependencyProperty SelectedFileProperty =
          DependencyProperty.Register("SelectedFile", typeof(string), typeof(MainWindowViewModel),
            new PropertyMetadata((s, e) => { ((MainWindowViewModel)s).OnSelectedFileChanged(e); }));
        public void OnSelectedFileChanged(DependencyPropertyChangedEventArgs e)
        {
        }
        public string SelectedFile
        {
            get { return (string)GetValue(SelectedFileProperty); }
            private set { SetValue(SelectedFileProperty, value); }
        }

        /// <summary>
        /// Label in the download status text; it is empty while the version file downloads and
        /// becomes "Update File" once the zip download starts.
        /// </summary>
        string _CurrentFileDisplayName = "";
        /// <summary>
        /// True while the version file downloads so its progress is shown in kilobytes;
        /// DownloadUpdate switches it to megabytes.
        /// </summary>
        bool _DisplayKB = true;
        /// <summary>
        /// Comparison mode: "public" compares only the text before the first dot, "private"
        /// compares the first two dot-separated parts, and any other value compares the whole first
        /// lines.
        /// </summary>
        static string config = "internal";
        public static volatile string Prefix = "";

        public MainWindowViewModel()
        {
            FileStream CheckStream = null;
            // Opening the version file here means the working directory is the game folder, so
            // Prefix stays empty.
            try
            {
                CheckStream = File.Open("SpeedwayHeroes_Data\\version.txt", FileMode.Open);
                CheckStream.Close();
            }
            catch
            {
                if (CheckStream != null)
                {
                    CheckStream.Close();
                }
                try
                {
                    CheckStream = File.Open("..\\version.txt", FileMode.Open);
                    CheckStream.Close();
                }
                catch
                {
                    MessageBox.Show("The launcher is not in the correct location. Please make sure DravoLix.exe is inside the folder SpeedwayHeroes_Data\\updater\\", "Contoso Launcher", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Application.Current.Shutdown(-1);
                }
                Prefix = "..\\..\\";

            }
            // A missing or unreadable config.txt, or an empty file, gives "internal", which
            // compares whole version lines.
            try
            {
                using (StreamReader init = new StreamReader(File.Open("config.txt", FileMode.Open)))
                {
                    config = init.ReadLine() ?? "internal";
                }
            }
            catch
            {
                config = "internal";
            }
            VersionString = "Speedway Heroes";
            PercentFinished = 0;
            HasItems = false;
            ZipFileList = new List<string>();
            SelectedFile = null;
            Status = "Looking For Updates...";
            // Starts the check asynchronously; the constructor returns first, and
            // DownloadVersionFileCallback carries the flow on.
            DownloadVersionFile("http://www.game-updates.example/updates/current.txt");
        }

        /// <summary>
        /// Runs when the zip download ends. On error or cancel it reports the problem and starts
        /// the installed game; otherwise it unpacks the archive from memory (e.Result) over the
        /// game folder.
        /// </summary>
        private void DownloadUpdateCallback(object sender, DownloadDataCompletedEventArgs e)
        {
            if ((e.Error != null) || (e.Cancelled == true))
            {
                // show a pop up showing the error
                MessageBox.Show("Could Not Connect To Update Server, Please Try Again Later. \nError:" + e.Error, "Contoso Launcher", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                // Invoke blocks until the UI thread has run the delegate, so the status is set
                // before this method returns.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Status = "Could Not Connect To Update Server, Please Try Again Later.";
                    PercentFinished = 0;
                    LaunchGame();
                }));
                return;
            }

            // Keeps the most recent extraction error; a non-null value blocks the launch at the
            // end.
            Exception failure = null;
            using (Stream fileStream = new MemoryStream(e.Result))
            {
                using (var zip = new ZipArchive(fileStream))
                {
                    // An archive with no entries leaves the installed files untouched, and because
                    // failure stays null the game is launched as it is.
                    if (zip.Entries.Any())
                    {
                        //Delete old data
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            Status = "Removing Old Files.";
                            PercentFinished = 0;
                        }));
                        // An error here stops the deletion at that point and is only shown;
                        // extraction still goes ahead.
                        try
                        {
                            // delete the main exe first so we don't block things
                            File.Delete(Prefix + "SpeedwayHeroes.exe");

                            // find items to delete
                            string[] files = Directory.GetFiles(Prefix + "SpeedwayHeroes_Data\\");
                            for (int i = 0; i < files.Length; i++)
                            {
                                if (files[i].CompareTo("SpeedwayHeroes.exe") == 0)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        Status = "Removing: " + files[i];
                                        PercentFinished = 0;
                                    }));
                                }
                                // Every top-level file in SpeedwayHeroes_Data is deleted,
                                // version.txt included, so the next version check depends on the
                                // zip supplying it again.
                                File.Delete(files[i]);
                            }

                            string[] directories = Directory.GetDirectories(Prefix + "SpeedwayHeroes_Data\\");
                            for (int i = 0; i < directories.Length; i++)
                            {
                                if (directories[i].CompareTo(Prefix + "SpeedwayHeroes_Data\\updater") != 0)
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        Status = "Removing Directory: " + directories[i];
                                        PercentFinished = 0;
                                    }));
                                    Directory.Delete(directories[i], true);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                Status = ex.ToString();
                                PercentFinished = 0;
                            }));
                        }


                        // Entries are handled one by one: a failure is recorded and shown, and the
                        // loop moves on to the next entry.
                        foreach (var entry in zip.Entries)
                        {
                            try
                            {
                                var entryPath = entry.FullName.Split(new char[] { '/', '\\' });
                                // Ignore updater stuff
                                if (entryPath[0].CompareTo("updater") != 0)
                                {
                                    // Entries whose first or second segment is updater are
                                    // skipped, e.g. "updater/a.dll" and
                                    // "SpeedwayHeroes_Data/updater/a.dll". Splitting on both slash
                                    // kinds makes this work for either separator.
                                    if ((entryPath.Length <= 1) || (entryPath[1].CompareTo("updater") != 0))
                                    {
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            Status = "Copying (" + entry.FullName + ")";
                                            PercentFinished = 0;
                                        }));
                                        string targetPath = Prefix + entry.FullName;
                                        // An entry that resolves outside Prefix, such as
                                        // "../a.txt", is thrown into the catch below, so it counts
                                        // as a failure.
                                        if (!IsInsideFolder(Prefix, targetPath))
                                        {
                                            throw new IOException("Entry is outside the game folder: " + entry.FullName);
                                        }
                                        // Creates the parent folder; for a directory entry like
                                        // "Data/" the path ends in a separator, so that folder
                                        // itself is created.
                                        new FileInfo(targetPath).Directory.Create();
                                        if (entry.Name.Length == 0)
                                        {
                                            // a directory entry: its folder is made, there is nothing to copy
                                            continue;
                                        }
                                        // FileMode.Create truncates an existing file, so a
                                        // leftover file is replaced rather than added to.
                                        using (Stream source = entry.Open())
                                        using (FileStream target = new FileStream(targetPath, FileMode.Create))
                                            source.CopyTo(target);
                                    }
                                }
                            }

                            catch (Exception zipEx)
                            {
                                failure = zipEx;
                                this.Dispatcher.Invoke(new Action(() =>
                                {
                                    Status = zipEx.ToString();
                                    PercentFinished = 0;
                                }));
                            }

                        }
                    }
                }

                // an entry could not be unpacked: show its error and don't launch a partly updated game
                if (failure != null)
                {
                    // Shows the recorded error again, because later entries may have replaced it
                    // in Status.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        Status = failure.ToString();
                        PercentFinished = 0;
                    }));
                    return;
                }

                // launch game
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Status = "Update Complete, Launching!";
                    // Completion is marked with 1, not 100, just before LaunchGame shuts the
                    // application down.
                    PercentFinished = 1;
                }));
                LaunchGame();
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks the prefix ignoring case. The added
        /// trailing separator keeps a sibling such as "C:\\GameX" from matching the base
        /// "C:\\Game"; an empty base means the working directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the first line of the downloaded file with the first line of the local
        /// version.txt, after trimming both as config says. It then starts DownloadUpdate or
        /// launches the game.
        /// </summary>
        private void DownloadVersionFileCallback(object sender, DownloadDataCompletedEventArgs e)
        {

            // if there is an error on the download then we should tell the user about that
            if ((e.Error != null) || (e.Cancelled == true))
            {
                // show a pop up showing the error
                MessageBox.Show("Could Not Connect To Update Server, Please Try Again Later. \nError:" + e.Error, "Contoso Launcher", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                this.Dispatcher.Invoke(new Action(() =>
                {
                    Status = "Could Not Connect To Update Server, Please Try Again Later.";
                    PercentFinished = 0;
                    LaunchGame();
                }));
                return;
            }

            this.Dispatcher.Invoke(new Action(() =>
            {
                Status = "Checking if Game is Up To Date.";
                PercentFinished = 0;
            }));
            try
            {
                using (Stream stream = new MemoryStream(e.Result))
                {
                    StreamReader currentReader = new StreamReader(stream);

                    string currentVersion = currentReader.ReadLine();
                    string myVersion;
                    using (StreamReader versionReader = new StreamReader(File.Open(Prefix + "SpeedwayHeroes_Data\\version.txt", FileMode.Open)))
                    {
                        myVersion = versionReader.ReadLine();
                    }
                    // The return inside this lambda leaves only the lambda; it skips the
                    // LaunchGame call that follows.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (config.CompareTo("public") == 0)
                        {
                            // With "public", "2.3.1" and "2.4.0" both become "2", so they match
                            // and no download starts.
                            currentVersion = currentVersion.Split('.')[0];
                            myVersion = myVersion.Split('.')[0];
                        }
                        else if (config.CompareTo("private") == 0)
                        {
                            // With "private", "2.3.1" becomes "2.3"; a version with no dot throws
                            // here, and Invoke passes the exception to the catch below.
                            string currentVersionMajor = currentVersion.Split('.')[0];
                            currentVersion = currentVersionMajor + "." + currentVersion.Split('.')[1];
                            string myVersionMajor = myVersion.Split('.')[0];
                            myVersion = myVersionMajor + "." + myVersion.Split('.')[1];
                        }
                        // Only equality matters, so a remote version lower than the local one also
                        // starts a download.
                        if (myVersion.CompareTo(currentVersion) != 0)
                        {
                            VersionString = "Updating Speedway Heroes to v" + currentVersion;
                            Status = "New Version (v" + currentVersion + ") Found, Starting Download.";
                            PercentFinished = 0;
                            // The zip name uses the trimmed version, so under "public" the request
                            // is for e.g. SpeedwayHeroes_2.zip.
                            DownloadUpdate("http://www.game-updates.example/updates/SpeedwayHeroes_" + currentVersion + ".zip");
                            return;
                        }

                        // if no update
                        LaunchGame();
                    }));
                }
            }
            catch (Exception exc)
            {
                // A read or compare error is only shown; the game is not launched and the window
                // stays open.
                this.Dispatcher.Invoke(new Action(() =>
                {
                    Status = exc.ToString();
                    PercentFinished = 0;
                }));
            }
        }

        /// <summary>
        /// Rounds to two decimals by multiplying by 100, rounding and dividing by 100. The first
        /// factor is about 1/1048576, so 5242880 bytes gives 5 Mb; the kilobyte factor is about
        /// 1/1024, so 1536 bytes gives 1.5 Kb.
        /// </summary>
        private void DownloadFileProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {

            // extract to mb
            float complete = (float)Math.Round((100 * e.BytesReceived) * 0.000000953674316) / 100;
            //extract total mb
            float total = (float)Math.Round((100 * e.TotalBytesToReceive) * 0.000000953674316) / 100;
            string unit = "Mb";

            if (_DisplayKB)
            {
                unit = "Kb";
                complete = (float)Math.Round((100 * e.BytesReceived) * 0.000976562) / 100;
                total = (float)Math.Round((100 * e.TotalBytesToReceive) * 0.000976562) / 100;
            }

            this.Dispatcher.Invoke(new Action(() =>
            {
                Status = "Downloading " + _CurrentFileDisplayName + ": " + complete + "/" + total + " " + unit;
                PercentFinished = e.ProgressPercentage;
            }));
        }

        /// <summary>
        /// Both handlers are attached before DownloadDataAsync starts, so the completion and
        /// progress events reach this view model.
        /// </summary>
        private void DownloadVersionFile(string address)
        {
            var client = new WebClient();
            var uri = new Uri(address);

            client.DownloadDataCompleted += DownloadVersionFileCallback;
            client.DownloadProgressChanged += DownloadFileProgressCallback;
            client.DownloadDataAsync(uri);
        }

        private void DownloadUpdate(string address)
        {
            var client = new WebClient();
            var uri = new Uri(address);
            // Set before the download starts, so the first progress event already shows this label
            // in megabytes.
            _CurrentFileDisplayName = "Update File";
            _DisplayKB = false;
            client.DownloadDataCompleted += DownloadUpdateCallback;
            client.DownloadProgressChanged += DownloadFileProgressCallback;
            client.DownloadDataAsync(uri);
        }

        /// <summary>
        /// Starts the game executable under Prefix and shows a message if that fails; the
        /// application shuts down either way, which closes the launcher.
        /// </summary>
        public void LaunchGame()
        {
            try
            {
                Process.Start(Prefix + "SpeedwayHeroes.exe");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could Not Launch The Game. \nError:" + ex, "Contoso Launcher", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            Application.Current.Shutdown();
        }
    }
}
