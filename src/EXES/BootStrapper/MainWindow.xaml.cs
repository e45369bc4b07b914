/*
 * Clears out an earlier install of a program, downloads a fresh copy of its executable, launches
 * it and exits. The constructor stops running processes of that name, waits, and deletes either a
 * top-level executable or a subfolder of files, recording in isupdatingfromold which layout it
 * found. Once the progress bar loads, a background thread starts the download to the matching
 * location. The WebClient callbacks marshal progress and completion back to the UI through the
 * Dispatcher. Closing the window is cancelled in favour of a fade-out storyboard until CloseWindow
 * sets closeCompleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Net;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace PrineBex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool closeCompleted = false;
        public MainWindow()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            try
            {
                foreach (var process in Process.GetProcessesByName("Taltavio"))
                {
                    process.Kill();
                }
            } catch { }
            // The pause gives killed processes time to release their files before the deletions
            // below.
            Thread.Sleep(2000);
            try
            {
                if (File.Exists("Taltavio.exe"))
                {
                    // The flag is set before Delete, so it stays true even if deletion throws, and
                    // the download then targets the top-level path.
                    isupdatingfromold = true;
                    File.Delete("Taltavio.exe");
                }
            } catch
            {
                MessageBox.Show("Taltavio is still running, click ok to try again!");
            }
            try
            {
                // If the folder is absent, GetFiles throws and the empty catch skips this cleanup;
                // a non-recursive Directory.Delete also fails silently if subfolders remain.
                DirectoryInfo dir = new DirectoryInfo("Taltavio");
                foreach (var f in dir.GetFiles()) {
                    f.Delete();
                }
                if (Directory.Exists("Taltavio"))
                    Directory.Delete("Taltavio");
            } catch { }
        }
        private bool isupdatingfromold = false;
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
        private void ProgressBar_Loaded(object sender, RoutedEventArgs e)
        {
            if (isupdatingfromold)
            {
                // The thread only starts the asynchronous download and ends, so the handlers run
                // off the UI thread and must use Dispatcher.Invoke.
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    WebClient w = new WebClient();
                    w.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    w.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    w.DownloadFileAsync(new Uri("https://downloads.example/Taltavio.exe"), "Taltavio.exe");
                }));
                thread.Start();
            }
            else
            {
                // The folder must exist before DownloadFileAsync writes into it.
                Directory.CreateDirectory("Taltavio");
                Thread thread = new Thread(new ThreadStart(() =>
                {
                    WebClient w = new WebClient();
                    w.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    w.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    w.DownloadFileAsync(new Uri("https://downloads.example/Taltavio.exe"), "Taltavio\\Taltavio.exe");
                }));
                thread.Start();
            }
        }
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                double part = e.BytesReceived;
                double all = e.TotalBytesToReceive;
                // For example, 512000 of 2048000 bytes gives 25, which is truncated before being
                // shown on the bar.
                double percent = (part / all) * 100;
                prog.Content = "Downloaded " + e.BytesReceived.ToString() + " of " + e.TotalBytesToReceive.ToString();
                bar.Value = Math.Truncate(percent);
            });
        }
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (e.Error != null || e.Cancelled)
                {
                    MessageBox.Show("Taltavio could not be downloaded, please try again!");
                    // Exiting here means the launch code below never runs after a failed or
                    // cancelled download.
                    Environment.Exit(1);
                }
                title.Content = "Taltavio Downloaded!";
                if (isupdatingfromold)
                {
                    Process.Start("Taltavio.exe");
                }
                else
                {
                    // Changing the working directory makes the relative path passed to
                    // Process.Start resolve inside the subfolder.
                    Directory.SetCurrentDirectory("Taltavio");
                    Process.Start("Taltavio.exe");
                }
                Environment.Exit(0);
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!closeCompleted)
            {
                ((Storyboard)FindResource("FormFadeOut")).Begin(this);
                // Cancelling keeps the window open while the fade-out storyboard plays.
                e.Cancel = true;
            }
        }
        private void CloseWindow(object sender, EventArgs e)
        {
            // With the flag set, a later Closing event is no longer cancelled.
            closeCompleted = true;
            Environment.Exit(0);
        }
    }
}
