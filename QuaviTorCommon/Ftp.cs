using System;
using System.IO;
using System.Net;

namespace QuaviTorCommon
{
    /// <summary>
    /// FTP commands on one file each. Every method gives true when the server carried the command
    /// out and false when the server refused it with an FTP reply; failing to reach the server
    /// throws.
    /// </summary>
    public static class Ftp
    {
        #region Methods

        /// <summary>
        /// Asks for the file's time stamp (MDTM), since servers refuse SIZE in ASCII mode.
        /// </summary>
        public static bool FileExists(string ftpPath, string userName, string password)
        {
            return Run(ftpPath, WebRequestMethods.Ftp.GetDateTimestamp, userName, password, null);
        }

        public static bool DeleteFile(string ftpPath, string userName, string password)
        {
            return Run(ftpPath, WebRequestMethods.Ftp.DeleteFile, userName, password, null);
        }

        /// <summary>
        /// A bare new file name keeps the file in its folder.
        /// </summary>
        public static bool RenameFile(string ftpPath, string newFileName, string userName, string password)
        {
            return Run(ftpPath, WebRequestMethods.Ftp.Rename, userName, password, request => { request.RenameTo = newFileName; });
        }

        /// <summary>
        /// Sends the local file's bytes; the timeout is in milliseconds.
        /// </summary>
        public static bool UploadFile(string localFileName, string ftpPath, string userName, string password, bool useBinary, bool usePassive, int timeout)
        {
            byte[] fileBytes = File.ReadAllBytes(localFileName);
            return Run(ftpPath, WebRequestMethods.Ftp.UploadFile, userName, password, request => {
                request.UseBinary = useBinary;
                request.UsePassive = usePassive;
                request.Timeout = timeout;
                request.ContentLength = fileBytes.Length;
                using (Stream requestStream = request.GetRequestStream()) {
                    requestStream.Write(fileBytes, 0, fileBytes.Length);
                }
            });
        }

        private static bool Run(string ftpPath, string method, string userName, string password, Action<FtpWebRequest> prepare)
        {
            var request = (FtpWebRequest)WebRequest.Create(ftpPath);
            request.Method = method;
            request.Credentials = new NetworkCredential(userName, password);
            try {
                if (prepare != null) prepare(request);
                using (request.GetResponse()) {
                }
                return true;
            } catch (WebException x) when (x.Status == WebExceptionStatus.ProtocolError) {
                // The server answered with a refusal, such as 550 for a missing file.
                return false;
            }
        }

        #endregion
    }
}
