/*
 * Acts as a launcher that checks for updates. On load it exits if another instance of itself is
 * running, kills a running QuestViewer process, then downloads server_version.xml on a background
 * worker. When the download finishes, the server version is compared with the configured
 * SoftVersion and SkipVersion: if it is newer than both, the logo shrinks and update and skip
 * buttons appear; otherwise the configured program starts and this window shuts down. The fields
 * newVersion and DownloadFileName carry the parsed XML values to the button handlers.
 */
using System;
using System.Configuration;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Net;
using System.Xml;

namespace QuaneNor
{
    public partial class MainWindow : Window
    {
        BackgroundWorker worker;
        private Version newVersion;
        /// <summary>
        /// Kept as the download name when the XML has no readable file element.
        /// </summary>
        private string DownloadFileName = "temp_program.exe";

        public MainWindow()
        {
            InitializeComponent();
            VersionLabel.Content = "Version: " + ConfigurationManager.AppSettings["SoftVersion"];
            this.Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The result includes the current process, so a count above one means another copy is
            // already running.
            Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            if (processes.Length > 1)
            {
                Application.Current.Shutdown();
                return;
            }
            processes = Process.GetProcessesByName("QuestViewer");
            if (processes.Length > 0)
            {
                // Only the first matching process is killed.
                processes[0].Kill();
            }

            worker = new BackgroundWorker();
            worker.DoWork += worker_DoWork;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.RunWorkerAsync();

        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.Sleep(1000);
            // Sets the allowed protocols for the whole process before the download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            WebClient downloadClient = new WebClient();
            // Saved under a relative path in the working directory, which is where the completion
            // handler reads it back; an exception here reaches the completion handler as e.Error.
            downloadClient.DownloadFile(ConfigurationManager.AppSettings["URLUpdate"] + "/server_version.xml", "server_version.xml");
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // SoftVersion and SkipVersion must both be valid version strings, or these
            // constructors throw outside the try block.
            Version curVersion = new Version(ConfigurationManager.AppSettings["SoftVersion"]);
            Version skipVersion = new Version(ConfigurationManager.AppSettings["SkipVersion"]);

            try
            {
                XmlDocument xml = new XmlDocument();
                xml.Load("server_version.xml");
                // If parsing fails, newVersion stays null, and the comparisons below then come out
                // false, so the program is launched instead.
                newVersion = new Version(xml.GetElementsByTagName("version")[0].InnerText);
                DownloadFileName = xml.GetElementsByTagName("file")[0].InnerText;
            }
            catch (Exception)
            {
            }

            if (e.Error == null && curVersion < newVersion && skipVersion < newVersion)
            {
                ImageAnimation();
                return;
            }
            StartQuestApp();

        }

        private void ImageAnimation()
        {
            DoubleAnimation animationWidth = new DoubleAnimation();
            animationWidth.From = Logo.ActualWidth;
            // The logo shrinks to two thirds of its size, so a width of 300 becomes 200 over one
            // second.
            animationWidth.To = Logo.ActualWidth / 1.5;
            animationWidth.Duration = TimeSpan.FromMilliseconds(1000);
            Logo.BeginAnimation(WidthProperty, animationWidth);
            DoubleAnimation animationHeight = new DoubleAnimation();
            animationHeight.From = Logo.ActualHeight;
            animationHeight.To = Logo.ActualHeight / 1.5;
            animationHeight.Duration = TimeSpan.FromMilliseconds(1000);
            // The buttons appear only after the height animation has finished.
            animationHeight.Completed += (s, e) => ButtonGrid.Visibility = Visibility.Visible;
            Logo.BeginAnimation(HeightProperty, animationHeight);
        }

        private void StartQuestApp()
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = ConfigurationManager.AppSettings["LaunchSoftFile"];
            if (!File.Exists(psi.FileName))
            {
                MessageBox.Show(psi.FileName + " file not found. The application cannot be launched.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            else
            {
                Process.Start(psi);
            }
            // Runs whether or not the launch happened.
            Application.Current.Shutdown();
        }

        private void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            ButtonGrid.Visibility = Visibility.Hidden;
            Progress.Visibility = Visibility.Visible;
            WebClient downloadClient = new WebClient();
            downloadClient.DownloadProgressChanged += download_ProgressChanged;
            downloadClient.DownloadFileCompleted += download_Completed;
            // The URL uses the full name from the XML, but the local file keeps only its last path
            // part.
            downloadClient.DownloadFileAsync(new Uri(ConfigurationManager.AppSettings["URLUpdate"] + "/" + DownloadFileName), LocalDownloadFile());

        }

        private void download_Completed(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // On error the download is not run, and the window still shuts down.
                MessageBox.Show(e.Error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            else
            {
                Process.Start(new ProcessStartInfo { FileName = LocalDownloadFile() });
            }
            Application.Current.Shutdown();
        }

        private string LocalDownloadFile()
        {
            // For example, "bin/setup.exe" becomes "setup.exe", which is saved in the working
            // directory.
            return Path.GetFileName(DownloadFileName);
        }

        private void download_ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // The percentage runs from 0 to 100, which matches the progress bar's range.
            Progress.Value = e.ProgressPercentage;
        }

        private void ButtonSkip_Click(object sender, RoutedEventArgs e)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Requires an existing SkipVersion key. newVersion is set here because the buttons
            // only appear after a newer version was parsed.
            config.AppSettings.Settings["SkipVersion"].Value = newVersion.ToString();
            config.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, later reads in this process would return the cached old value.
            ConfigurationManager.RefreshSection("appSettings");
            StartQuestApp();
        }
    }
}
