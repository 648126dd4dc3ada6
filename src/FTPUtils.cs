/*
 * Wraps one shared FTP connection and builds helpers on it: file read/write/delete/rename/listing,
 * lock files, local change detection, MySQL dump/exec and hashing. Open must succeed before the
 * FTP helpers are used, because most of them dereference the shared client directly. Close quits
 * that client. Locking writes a random GUID into "<name>.lock", waits, then reads the file back;
 * the lock counts as held only if its own GUID is still there. WaitLock and TryLock repeat that
 * attempt every 10 seconds until a deadline. The public keys are also read by UpdateScenario to
 * decrypt its scenario file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;

using Utils;
using com.enterprisedt.net.ftp;
using Utils.Service;

using System.Security.Cryptography;

public class FTPUtils
{
	private static String ftpPassword = "<FTP_PASSWORD>";
    private static String ftpHost = "ftp.datacenter.example";
	private static String ftpUser = "ftpdata@datacenter.example";

    public static String Key8 = "PLACEHLD";
    public static String Key16 = "PLACEHOLDER16KEY";
    public static String Key32 = "PLACEHOLDER32KEYPLACEHOLDER32KEY";

    public delegate void LogFunction(String s);

    /// <summary>
    /// Optional sink for the "FTP: ..." messages; Log does nothing while it is null.
    /// </summary>
    public static LogFunction WriteLog = null;

    /// <summary>
    /// Set by Open. read, delete, write, rename, Lock and ModifiedFile use it without a null check.
    /// </summary>
    private static FTPClient ftp = null;

    /// <summary>
    /// Returns files under sourceFolder keyed by their lowercased path relative to it. An extension
    /// entry "!.tmp" excludes .tmp files, and a plain entry such as ".xml" keeps only listed
    /// extensions. Files named in paths bypass both filters but still face the time test.
    /// </summary>
    public static Dictionary<String, FileInfo> GetFilesNewerThan(DTime time, String sourceFolder, String[] extensions, String[] paths = null)
    {
        DirectoryInfo dis = new DirectoryInfo(sourceFolder);
        FileInfo[] files = dis.GetFiles("*.*", SearchOption.AllDirectories);

        List<String> excludeExtensions = new List<string>();
        List<String> includeExtensions = new List<string>();

        if ( extensions != null )
        {
            foreach ( String s in extensions )
                if ( s.StartsWith("!") )
                    excludeExtensions.Add(s.Substring(1));
                else
                    includeExtensions.Add(s);
        }

        Dictionary<String, FileInfo> result = new Dictionary<string, FileInfo>();

        foreach (FileInfo fi in files)
        {
            // A file also counts as new when its folder was created after time, even if the file
            // itself is older.
            DateTime folderTime = fi.Directory.CreationTime;
            String fileName = fi.FullName.Substring(dis.FullName.Length).Trim('/').ToLower();
            bool inPath = false;

            if (paths != null && paths.Contains(fileName))
                inPath = true;

            if (!inPath && excludeExtensions.Count > 0 && excludeExtensions.Contains(fi.Extension))
                continue;

            if (!inPath && includeExtensions.Count > 0 && !includeExtensions.Contains(fi.Extension))
                continue;

            // A null time accepts every file that passed the filters.
            if (time == null || time.Value < fi.LastWriteTime || time.Value < folderTime)
            {
                result[fileName] = fi;
                continue;
            }
        }

        return result;
    }

    /*
    * Read a file from ftp site
    *
    * filename: name of the file to be read
    *
    * Returns: byte array with the file that was read
    */
    public static byte[] read(String filename)
    {
        try
        {
                // Returns null when the download fails and the file is absent. The error is
                // rethrown only when the file does exist.
                return ftp.Get(filename);
        }
        catch(Exception)
        {
            if (ftp.Exists(filename))
                throw;
        }

        return null;
    }

    /// <summary>
    /// Deletes the lock file and reports true only if reading it back yields null. Any exception,
    /// such as a delete that fails, yields false.
    /// </summary>
    public static bool UnLock(String lockname)
    {
        String filename = lockname + ".lock";

        try
        {
            ftp.Delete(filename);
            return read(filename) == null;
        }
        catch (Exception)
        {
        }

        return false;
    }

    /// <summary>
    /// Two nulls compare equal and a single null does not; otherwise lengths are compared first,
    /// then each byte.
    /// </summary>
    private static bool bytes_compare(byte[] b1, byte[] b2)
    {
        if (b1 == null && b2 == null)
        return true;
        else
        if (b1 == null && b2 != null || b1 != null && b2 == null)
        return false;
        else
        if (!(b1.Length == b2.Length))
        return false;
        else
        {
            for (int i = 0; i < b1.Length; i++)
            if (!(b1[i] == b2[i]))
            return false;

            return true;
        }
    }

    /// <summary>
    /// Uses a fresh GUID and a fixed 30-minute expiry, retrying every 10 s. With timeoutMinutes 2
    /// that is roughly a dozen attempts before giving up.
    /// </summary>
    public static bool WaitLock(String lockname, int timeoutMinutes)
    {
        byte[] uid = Guid.NewGuid().ToByteArray();
        DateTime end = DateTime.Now.AddMinutes(timeoutMinutes);
        bool locked;

        while (!(locked = Lock(uid, 30d, lockname)) && DateTime.Now < end )
        {
            System.Threading.Thread.Sleep(10 * 1000);
        }

        return locked;
    }

    /// <summary>
    /// Same polling as WaitLock, but timeoutMinutes also serves as the expiry handed to Lock.
    /// </summary>
    public static bool TryLock(String lockname, int timeoutMinutes)
    {
        byte[] uid = Guid.NewGuid().ToByteArray();
        DateTime end = DateTime.Now.AddMinutes(timeoutMinutes);
        bool loopend = false;

        while (true)
        {
            bool locked = Lock(uid, timeoutMinutes, lockname);

            if (locked)
                return locked;

            loopend = DateTime.Now >= end;

            if (loopend)
                break;

            System.Threading.Thread.Sleep(10 * 1000);
        }

        return false;
    }

    public static bool Lock(byte[] uid, double lockExpiresMinutes, String lockname)
    {
        String filename = lockname + ".lock";

        try
        {
            byte[] rb = read(filename);

            // A lock held by another GUID blocks only while younger than lockExpiresMinutes. The
            // server time is shifted back 4 hours first: a mod time of 14:00 becomes 10:00, and at
            // 10:20 the 20-minute age blocks under a 30-minute expiry. The same GUID or an older
            // lock is overwritten.
            if (rb != null && !bytes_compare(rb, uid) && (DateTime.Now - ftp.ModTime(filename).AddHours(-4d)).TotalMinutes <= lockExpiresMinutes)
                return false;

            ftp.Put(uid, filename);

            // The read-back after the pause returns true only if no other writer replaced the GUID
            // in between.
            System.Threading.Thread.Sleep(500);

            rb = read(filename);

            if (rb != null && bytes_compare(rb, uid))
                return true;
        }
        catch (Exception)
        {
        }

        return false;
    }

    public static String Path
    {
        get
        {
            return App.ExecutableDir;
        } 
    } 

    private static void Log(String s)
    {
        if (WriteLog != null)
        {
            WriteLog(s);
        }

    }


    /*
    * Return list of files in current dir or dirname
    *
    * Returns: String array of files for a specified folder name
    */
    public static String[] Dir(String dirname = null)
    {
        try
        {
            if (ftp != null)
            {
                List<String> files = new List<string>();
                foreach (string s in ftp.Dir(dirname))
                {
                    if( s == "." || s == "..")
                        continue;

                    files.Add(s);
                }

                Log("FTP: dir");
                return files.ToArray();
            }
        }
        catch (Exception e)
        {
            Log("FTP: error - " + e.Message);
            Logger.Log(e.Message);
        }

        return new string[0];
    }

    public static FTPClient FTP
    {
        get { return ftp; }
    }

    public static void rename(String oldname, String newname)
    {
        ftp.Rename(oldname, newname);
    }

    /*
    * This function opens the ftp site
    *
    * Returns: true if no errors occur, false if error
    */
    public static bool Open()
    {
        try
        {
            Log("FTP: connecting to host " + ftpHost);
            // The client is assigned before Login, so after a failed login ftp is non-null but not
            // logged in.
            ftp = new FTPClient(ftpHost, 21);
            ftp.TransferType = FTPTransferType.BINARY;
            Log("FTP: login as " + ftpUser);
            ftp.Login(ftpUser, ftpPassword);
        }
        catch (Exception e)
        {
            Log("FTP: error - " + e.Message);
            Logger.Log(e.Message);
            return false;
        }

        return true;
    }

    /*
    * This function closes the ftp site
    *
    * Returns: true if no errors occur, false if error
    */
    public static bool Close()
    {
        // Also returns true when never opened. The client is not reset to null.
        try
        {
            if (ftp != null)
            {
                Log("FTP: quit");
                ftp.Quit();
            }

            return true;
        }
        catch (Exception e)
        {
            Log("FTP: error - " + e.Message);
            Logger.Log(e.Message);
        }

        return false;
    }

    /// <summary>
    /// Applies Windows argument quoting: backslashes are doubled only before a quote or the closing
    /// quote. For example, a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
    /// </summary>
    private static String QuoteArgument(String arg)
    {
        if (arg == null)
            return "\"\"";

        StringBuilder sb = new StringBuilder("\"");
        int backslashes = 0;

        foreach (char ch in arg)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
            {
                sb.Append('\\', backslashes * 2 + 1);
                sb.Append('"');
            }
            else
            {
                sb.Append('\\', backslashes);
                sb.Append(ch);
            }

            backslashes = 0;
        }

        sb.Append('\\', backslashes * 2);
        sb.Append('"');

        return sb.ToString();
    }

    public static String MySqlDump(String server, String database, String user, String password)
    {
        // The tools are looked up directly inside Path, which is concatenated without adding a
        // separator.
        String prog = Path + @"mysqldump.exe";
        String arguments = @"--host={0} --user={1} --password={2} --databases -R  {3} ";
        arguments = String.Format(arguments, QuoteArgument(server), QuoteArgument(user), QuoteArgument(password), QuoteArgument(database));

        ProcessStartInfo myProcess = new ProcessStartInfo(prog, arguments);

        myProcess.UseShellExecute = false;
        myProcess.RedirectStandardOutput = true;
        Process sqldump = Process.Start(myProcess);
        // Output is read to the end before WaitForExit; waiting first could block once the output
        // pipe fills.
        String sqlStreamDumpCommands = sqldump.StandardOutput.ReadToEnd();
        sqldump.WaitForExit();
        return sqlStreamDumpCommands;
    }

    public static void MySqlExec(String server, String user, String password, String sql)
    {
        // Empty SQL skips starting mysql entirely.
        if (sql != "")
        {
            String prog = Path + @"mysql.exe";
            String arguments = @"--host={0} --user={1} --password={2} ";
            arguments = String.Format(arguments, QuoteArgument(server), QuoteArgument(user), QuoteArgument(password));

            ProcessStartInfo myProcess = new ProcessStartInfo(prog, arguments);
            myProcess.UseShellExecute = false;
            myProcess.RedirectStandardInput = true;
            Process sqlexec = Process.Start(myProcess);
            sqlexec.StandardInput.Write(sql);
            // Closing stdin signals end of input, so mysql can finish and WaitForExit returns.
            sqlexec.StandardInput.Close();
            sqlexec.WaitForExit();
        }
    }

    public static void delete(String path)
    {
        ftp.Delete(path);
    }


    public static void write(byte[] bb, String path, bool append)
    {
        ftp.Put(bb, path, append);
    }

    
    /// <summary>
    /// md5 
    /// </summary>
    public static byte[] Md5Hash(byte[] bb)
    {
        MD5 md5 = MD5.Create();
        return md5.ComputeHash(bb);
    }
    
    /// <summary>
    /// md5 hash of a set of key/value parameters.
    /// </summary>
    
    public static String CalculateHash(Dictionary<String, Object> data)
    {
        // Flattens the dictionary into key, value, key, value in enumeration order before packing.
        List<Object> ll = new List<object>();
        foreach (String s in data.Keys)
        {
            ll.Add(s);
            ll.Add(data[s]);
        }

        byte[] bb = Utils.Pack.PackTypeObjectList(ll.ToArray());

        MD5 md5 = MD5.Create();
        bb = md5.ComputeHash(bb);

        // The 16-byte MD5 digest gives 24 Base64 characters ending in "==", so the result ends in
        // "00".
        return Convert.ToBase64String(bb).Replace("=", "0");
    }

    /// <summary>
    /// Returns the modification time of a ftp file 
    /// </summary>
    public static DTime ModifiedFile(String path)
    {
        DTime dt = null;

        try
        {
            // Applies the same 4-hour shift as Lock; returns null if the time cannot be read.
            dt = new DTime(ftp.ModTime(path).AddHours(-4));
        }
        catch (Exception) {}

        return dt;
    }
    
}
