/*
 * A window fetches baseball standings HTML on a background task, shows it in a bound browser view,
 * saves it to a local file, and can publish that file to an FTP site. Each long operation runs off
 * the UI thread and reports its progress through Message. Each change to Message, Html or
 * IsRunning raises PropertyChanged on the UI thread through the Dispatcher. Uploading needs the
 * local file to exist, and GetStandings is the method here that writes it. BrowserBehavior lets
 * XAML bind a string to a WebBrowser.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Win32;
using System.Threading.Tasks;

using QuaviTorCommon;

namespace GetStandings
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Fields
        /// <summary>
        /// These names are passed to OnPropertyChanged, so each must match its property's name
        /// exactly or the bound controls won't refresh.
        /// </summary>
        private const string Message_PropertyName = "Message";
        private const string Html_PropertyName = "Html";
        private const string IsGetStandingsButtonEnabled_PropertyName = "IsGetStandingsButtonEnabled";
        private const string IsUploadFileButtonEnabled_PropertyName = "IsUploadFileButtonEnabled";
        private const string IsRunning_PropertyName = "IsRunning";

        /// <summary>
        /// SpecialFolder.Personal is the user's Documents folder on Windows, and GetStandings
        /// writes to the same path that the upload reads from.
        /// </summary>
        private static readonly string localStandingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "standings.html");

        private const string ftpStandingsPath = "ftp://ftp.standings-site.example/public_html/html/standings.html";
        /// <summary>
        /// Path.ChangeExtension works on the URL as plain text, so "standings.html" becomes
        /// "standings.html.temp" in the same FTP folder, and the next line gives
        /// "standings.html.backup".
        /// </summary>
        private static readonly string ftpTempFilePath = Path.ChangeExtension(ftpStandingsPath, ".html.temp");
        private static readonly string ftpSaveFilePath = Path.ChangeExtension(ftpStandingsPath, ".html.backup");

        /// <summary>
        /// Every FTP call in this class passes these two values.
        /// </summary>
        private const string ftpUserName = "FTP_USER_NAME";
        private const string ftpPassword = "FTP_PASSWORD";

        /// <summary>
        /// Html starts empty, so the upload button stays disabled until a download succeeds.
        /// </summary>
        private string message = string.Empty;
        private string html = string.Empty;
        private bool isRunning = false;

        #endregion

        #region Properties

        public string Message
        {
            get { return message; }
            // The worker tasks call this setter, and Dispatcher.Invoke blocks the worker until the
            // UI thread has applied the value, so the messages appear in order.
            private set
            {
                // Always assign on the main UI thread.
                Dispatcher.Invoke((ThreadStart)delegate {
                    if (message != value) {
                        message = value;
                        OnPropertyChanged(Message_PropertyName);
                    }
                });
            }
        }

        public string Html
        {
            get { return html; }
            // The field is assigned on the calling thread and only the notifications are
            // marshalled; IsUploadFileButtonEnabled is raised too because it is derived from Html.
            private set
            {
                if (html != value) {
                    html = value;
                    Dispatcher.Invoke((ThreadStart)delegate {
                        OnPropertyChanged(Html_PropertyName);
                        OnPropertyChanged(IsUploadFileButtonEnabled_PropertyName);
                    });
                }
            }
        }

        /// <summary>
        /// Neither enable flag has a backing field, so they refresh only when the IsRunning or Html
        /// setter raises their names.
        /// </summary>
        public bool IsGetStandingsButtonEnabled
        {
            get { return !IsRunning; }
        }

        public bool IsUploadFileButtonEnabled
        {
            get { return !IsRunning && !string.IsNullOrEmpty(Html); }
        }

        private bool IsRunning
        {
            get { return isRunning; }
            // Both operations set this flag at their start and clear it in a finally block, so the
            // buttons come back on even after an exception.
            set
            {
                if (isRunning != value) {
                    isRunning = value;
                    Dispatcher.Invoke((ThreadStart)delegate {
                        OnPropertyChanged(IsRunning_PropertyName);
                        OnPropertyChanged(IsUploadFileButtonEnabled_PropertyName);
                        OnPropertyChanged(IsGetStandingsButtonEnabled_PropertyName);
                    });
                }
            }
        }

        #endregion

        #region Constructors

        public MainWindow()
        {
            InitializeComponent();

            // The window is its own binding source, so XAML paths such as Message and Html resolve
            // to these properties.
            DataContext = this;
        }
        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Event Handlers

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void buttonGetStandings_Click(object sender, RoutedEventArgs e)
        {
            // The task runs on the thread pool, which keeps the window responsive, and its results
            // come back only through the property setters.
            Task.Factory.StartNew(() => { GetStandings(); });
        }

        private void buttonUploadFile_Click(object sender, RoutedEventArgs e)
        {
            Task.Factory.StartNew(() => { UploadFileToFtpServer(localStandingsPath, ftpStandingsPath); });
        }

        #endregion

        #region Methods

        private void OnPropertyChanged(string propertyName)
        {
            // Nothing is raised until a handler subscribes, which WPF binding does once
            // DataContext is set.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Any exception becomes the status text instead of escaping the task, where it would go
        /// unobserved.
        /// </summary>
        private void GetStandings()
        {
            try {
                IsRunning = true;

                Message = "Getting standings";
                string standingsHtml = QuaviTorCommon.MLB.GetStandingsHtml();
                // On a null or empty result, Html and the saved file keep their earlier contents.
                if (string.IsNullOrEmpty(standingsHtml)) {
                        Message = "No standings data was received.";
                } else {
                    Message = string.Format("Standings received, writing to file {0}", localStandingsPath);
                    // Html is set before the write, so the browser still shows the new data if
                    // writing the file throws.
                    Html = standingsHtml;
                    WriteFile(localStandingsPath, standingsHtml);
                    Message = string.Format("Standings written to file {0}", localStandingsPath);
                }
            } catch (Exception x) {
                Message = x.Message;
            } finally {
                IsRunning = false;
            }
        }

        private static void WriteFile(string filePath, string fileText)
        {
            // Debug.Assert checks only in debug builds, and release builds do no checks here.
            Debug.Assert(filePath != null);
            Debug.Assert(fileText != null);

            // The file is overwritten each time, in UTF-8 with a byte order mark so that browsers
            // read any non-ASCII character as written.
            using (var streamWriter = new StreamWriter(filePath, false, Encoding.UTF8)) {
                streamWriter.Write(fileText);
            }
            Debug.Assert(File.Exists(filePath));
        }

        #region FTP methods

        /// <summary>
        /// The upload goes to a temp name first and replaces the live file only after the temp copy
        /// is confirmed, so a failed transfer never touches the published page.
        /// </summary>
        private void UploadFileToFtpServer(string localFileName, string ftpPath)
        {
            try {
                if (File.Exists(localStandingsPath)) {
                    IsRunning = true;

                    Message = "Locating temp file on FTP server.";
                    // A temp file left over from an earlier run is removed before the new upload.
                    if (Ftp.FileExists(ftpTempFilePath, ftpUserName, ftpPassword)) {
                        Message = "Deleting temp file on FTP server.";
                        Ftp.DeleteFile(ftpTempFilePath, ftpUserName, ftpPassword);
                    }

                    Message = "Uploading standings to temp file on FTP server.";
                    // A false return is treated as a failed upload and ends the method without
                    // touching the live file.
                    if (!Ftp.UploadFile(localStandingsPath, ftpTempFilePath, ftpUserName, ftpPassword, true, true, 10000)) {
                        Message = "Upload to temp file on FTP server failed.";
                    } else if ((Message = "Locating temp file on FTP server.") == null || !Ftp.FileExists(ftpTempFilePath, ftpUserName, ftpPassword)) {
                        Message = "Unable to locate temp file on FTP server.";
                    } else {
                        Message = "Locating standings file on FTP server";

                        // The live page is renamed to the backup name only once the temp file has
                        // been uploaded and found, and is renamed back if the temp file can't take
                        // its place, so the site keeps a standings file under its live name.
                        bool isBackedUp = false;
                        if (Ftp.FileExists(ftpStandingsPath, ftpUserName, ftpPassword)) {
                            Message = "Locating backup file on FTP server.";
                            if (Ftp.FileExists(ftpSaveFilePath, ftpUserName, ftpPassword)) {
                                Message = "Deleting backup file on FTP server.";
                                Ftp.DeleteFile(ftpSaveFilePath, ftpUserName, ftpPassword);
                            }
                            Message = string.Format("Renaming standings file to {0} on FTP server.", Path.GetFileName(ftpSaveFilePath));
                            // RenameFile takes only the new file name, not a full URL, and
                            // isBackedUp records whether the backup rename worked so a restore is
                            // tried only then.
                            isBackedUp = Ftp.RenameFile(ftpStandingsPath, Path.GetFileName(ftpSaveFilePath), ftpUserName, ftpPassword);
                        }

                        Message = "Locating old standings file on FTP server.";
                        // Anything still under the live name, for example when the backup rename
                        // returned false, is deleted so that the temp file can take the name.
                        if (Ftp.FileExists(ftpStandingsPath, ftpUserName, ftpPassword)) {
                            Message = "Deleting old standings file on FTP server.";
                            Ftp.DeleteFile(ftpStandingsPath, ftpUserName, ftpPassword);
                        }

                        Message = string.Format("Renaming temp file to {0} on FTP server", Path.GetFileName(ftpStandingsPath));
                        if (!Ftp.RenameFile(ftpTempFilePath, Path.GetFileName(ftpStandingsPath), ftpUserName, ftpPassword)) {
                            Message = "Renaming temp file on FTP server failed.";
                            // The result of this restore rename is not checked, and the status
                            // stays at the failure message.
                            if (isBackedUp) Ftp.RenameFile(ftpSaveFilePath, Path.GetFileName(ftpStandingsPath), ftpUserName, ftpPassword);
                        } else {
                            Message = string.Format("Uploaded standings file now available on FTP server as {0}.", Path.GetFileName(ftpStandingsPath));
                        }
                    }
                } else {
                    Message = string.Format("Local file {0} does not exist.", localStandingsPath);
                }
            } catch(Exception x) {
                Message = x.Message;
            } finally {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Both helpers apply the class's fixed credentials to the shared Ftp calls.
        /// </summary>
        private bool FileExistsOnFtpServer(string ftpPath)
        {
            return Ftp.FileExists(ftpPath, ftpUserName, ftpPassword);
        }

        private bool RenameFileOnFtpServer(string ftpPath, string newFileName)
        {
            return Ftp.RenameFile(ftpPath, newFileName, ftpUserName, ftpPassword);
        }

        #endregion
        #endregion
    }

    public class BrowserBehavior
    {
        /// <summary>
        /// WebBrowser shows HTML only through a method call, so this attached property turns
        /// binding updates into NavigateToString calls.
        /// </summary>
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached("Html", typeof(string), typeof(BrowserBehavior),
            new FrameworkPropertyMetadata(OnHtmlChanged));

        /// <summary>
        /// The attribute limits this attached property in the designer to WebBrowser elements.
        /// </summary>
        [AttachedPropertyBrowsableForType(typeof(WebBrowser))]
        public static string GetHtml(WebBrowser d)
        {
            return (string)d.GetValue(HtmlProperty);
        }

        public static void SetHtml(WebBrowser d, string value)
        {
            d.SetValue(HtmlProperty, value);
        }

        static void OnHtmlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var webBrowser = dependencyObject as WebBrowser;
            if (webBrowser != null)
            {
                // Null, empty and non-string values are replaced by a non-breaking space, so the
                // browser always gets non-empty content and the earlier page is cleared.
                var html = "&nbsp;";
                if (e.NewValue is string) {
                    var newHtml = e.NewValue as string;
                    if (!string.IsNullOrEmpty(newHtml)) html = newHtml;
                }
                webBrowser.NavigateToString(html);
            }
        }
    }
}
