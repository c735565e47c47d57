/*
 * Each test starts a pyftpdlib server through LocalServer and drives Ftp against it, checking
 * results through Ftp's own answers and by reading the served folder on disk. The first test walks
 * an upload to a temporary name, then an existence check, a rename and a delete. The second test
 * shows that a refusal gives false while a stopped server throws.
 */
using System.IO;
using System.Net;
using Xunit;

namespace QuaviTorCommon.Tests
{
    /// <summary>
    /// Ftp as MainWindow.UploadFileToFtpServer calls it, against Debian's pyftpdlib serving a
    /// temporary folder that holds public_html/html.
    /// </summary>
    public class FtpTests
    {
        /// <summary>
        /// The same constants go to pyftpdlib's -u and -P options and to every Ftp call, so the
        /// login always matches.
        /// </summary>
        private const string ftpUserName = "FTP_USER_NAME";
        private const string ftpPassword = "FTP_PASSWORD";

        private static LocalServer StartFtpServer(out string htmlFolder, out string ftpHtmlFolder)
        {
            // The -w option grants write access, which upload, rename and delete need; LocalServer
            // fills {0} with its port and {1} with its folder.
            var server = new LocalServer("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p {0} -w -d {1} -u " + ftpUserName + " -P " + ftpPassword);
            // htmlFolder is the disk path of the folder that ftpHtmlFolder names over FTP, so
            // tests can check results without going through FTP.
            htmlFolder = Directory.CreateDirectory(Path.Combine(server.Folder, "public_html", "html")).FullName;
            ftpHtmlFolder = string.Format("ftp://127.0.0.1:{0}/public_html/html/", server.Port);
            return server;
        }

        [Fact]
        public void UploadsFindsRenamesAndDeletesAsTheWindowDoes()
        {
            string htmlFolder, ftpHtmlFolder;
            using (var server = StartFtpServer(out htmlFolder, out ftpHtmlFolder)) {
                string localStandingsPath = Path.Combine(server.Folder, "standings.html");
                File.WriteAllText(localStandingsPath, "<html><body><h2>American League East</h2></body></html>");

                // The flags ask for binary and passive mode, and 10000 sets a ten-second timeout.
                Assert.True(Ftp.UploadFile(localStandingsPath, ftpHtmlFolder + "standings.html.temp", ftpUserName, ftpPassword, true, true, 10000));
                Assert.True(Ftp.FileExists(ftpHtmlFolder + "standings.html.temp", ftpUserName, ftpPassword));

                // RenameFile gets a bare name, so the file stays in public_html/html; the disk
                // checks confirm that the old name is gone and the text is unchanged.
                Assert.True(Ftp.RenameFile(ftpHtmlFolder + "standings.html.temp", "standings.html", ftpUserName, ftpPassword));
                Assert.False(File.Exists(Path.Combine(htmlFolder, "standings.html.temp")));
                Assert.Equal(File.ReadAllText(localStandingsPath), File.ReadAllText(Path.Combine(htmlFolder, "standings.html")));

                Assert.True(Ftp.DeleteFile(ftpHtmlFolder + "standings.html", ftpUserName, ftpPassword));
                // After the delete the server refuses MDTM, so FileExists gives false rather than
                // throwing.
                Assert.False(Ftp.FileExists(ftpHtmlFolder + "standings.html", ftpUserName, ftpPassword));
            }
        }

        [Fact]
        public void RefusalGivesFalseAndUnreachableServerThrows()
        {
            string htmlFolder, ftpHtmlFolder;
            using (StartFtpServer(out htmlFolder, out ftpHtmlFolder)) {
                // Nothing was uploaded, so the server refuses the rename and Run turns that
                // protocol error into false.
                Assert.False(Ftp.RenameFile(ftpHtmlFolder + "standings.html.temp", "standings.html", ftpUserName, ftpPassword));
            }
            // Dispose has already killed the server, so the connection fails with a status other
            // than ProtocolError, and the WebException leaves Run.
            Assert.Throws<WebException>(() => Ftp.FileExists(ftpHtmlFolder + "standings.html", ftpUserName, ftpPassword));
        }
    }
}
