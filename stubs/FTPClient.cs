// Stand-in for edtFTPnet's com.enterprisedt.net.ftp, a third party's FTP client that NuGet does not
// serve: only the members that FTPUtils calls, handing the work on to FluentFTP.
using System;

using FluentFTP;

namespace com.enterprisedt.net.ftp
{
    /// <summary>
    /// Unlike edtFTPnet, whose host-and-port constructor opens the control connection at once,
    /// nothing connects here until Login.
    /// </summary>
    public enum FTPTransferType
    {
        ASCII,
        BINARY
    }

    public class FTPClient
    {
        private FtpClient ftp_;

        public FTPClient(String host, int port)
        {
            ftp_ = new FtpClient(host, port);
            ftp_.Config.TimeConversion = FtpDate.ServerTime;
        }

        public FTPTransferType TransferType
        {
            set
            {
                ftp_.Config.UploadDataType = ftp_.Config.DownloadDataType = (value == FTPTransferType.BINARY ? FtpDataType.Binary : FtpDataType.ASCII);
            }
        }

        public void Login(String user, String password)
        {
            ftp_.Credentials = new System.Net.NetworkCredential(user, password);
            ftp_.Connect();
        }

        public byte[] Get(String file)
        {
            byte[] bytes;

            // A failed download throws a plain Exception here, where edtFTPnet reports FTP
            // failures with its own FTPException.
            if (!ftp_.DownloadBytes(out bytes, file))
                throw new Exception("Can't read " + file);

            return bytes;
        }

        public bool Exists(String file)
        {
            return ftp_.FileExists(file);
        }

        public void Put(byte[] bytes, String file)
        {
            Put(bytes, file, false);
        }

        public void Put(byte[] bytes, String file, bool append)
        {
            ftp_.UploadBytes(bytes, file, append ? FtpRemoteExists.AddToEnd : FtpRemoteExists.Overwrite, false);
        }

        public void Delete(String file)
        {
            ftp_.DeleteFile(file);
        }

        public DateTime ModTime(String file)
        {
            return ftp_.GetModifiedTime(file);
        }

        public String[] Dir(String dirname)
        {
            return ftp_.GetNameListing(dirname ?? "");
        }

        public void Rename(String from, String to)
        {
            ftp_.Rename(from, to);
        }

        public void Quit()
        {
            ftp_.Disconnect();
        }
    }
}
