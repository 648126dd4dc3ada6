/*
 * Integration tests for FTPUtils that run against a live FTP server and MySQL server. They cover
 * lock files, remote file writes, reads, renames, listings and deletes, a scan of a local folder
 * by time, extension and path, and MD5-based hashing. Each FTP test asserts FTPUtils.Open before
 * any other FTP call. Names are built with Unique so no run trips over files or databases an
 * earlier run left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Utils;
using Xunit;

public class FTPUtilsTests
{
    /// <summary>
    /// Format N gives the GUID as 32 hex digits without dashes, so the result is usable as a file
    /// or database name.
    /// </summary>
    static String Unique(String prefix)
    {
        return prefix + Guid.NewGuid().ToString("N");
    }

    [Fact]
    public void LocksHoldAgainstAnotherUntilUnlocked()
    {
        String name = Unique("lock");
        byte[] mine = Guid.NewGuid().ToByteArray();
        Assert.True(FTPUtils.Open());

        // The same owner bytes may take the lock again, while another owner with limit 1 is
        // refused and WaitLock with 0 reports it still held.
        Assert.True(FTPUtils.Lock(mine, 1, name));
        Assert.True(FTPUtils.Lock(mine, 1, name));
        Assert.False(FTPUtils.Lock(Guid.NewGuid().ToByteArray(), 1, name));
        Assert.False(FTPUtils.WaitLock(name, 0));
        // With a second argument of 0 another owner still gets the lock, so that argument is an
        // age limit past which an existing lock counts as stale.
        Assert.True(FTPUtils.Lock(Guid.NewGuid().ToByteArray(), 0, name));
        // Reaches into the server's storage folder on this machine and dates the lock file five
        // minutes ahead, so by its age it is fresh and TryLock with 1 must fail.
        File.SetLastWriteTime("/var/lib/zaldetra/ftp/" + name + ".lock", DateTime.Now.AddMinutes(5));
        Assert.False(FTPUtils.TryLock(name, 1));
        // After UnLock both WaitLock and TryLock succeed, and each success is followed by UnLock
        // so no lock file outlives the test.
        Assert.True(FTPUtils.UnLock(name));
        Assert.True(FTPUtils.WaitLock(name, 0));
        Assert.True(FTPUtils.UnLock(name));
        Assert.True(FTPUtils.TryLock(name, 1));
        Assert.True(FTPUtils.UnLock(name));
    }

    [Fact]
    public void FilesAreWrittenReadRenamedListedAndDeleted()
    {
        String name = "/update/files/" + Unique("ftp");
        Assert.True(FTPUtils.Open());

        // Written with append false and then true under a .tmp name that is renamed into place;
        // reading back one,two shows the append kept the first write.
        FTPUtils.write(Encoding.UTF8.GetBytes("one,"), name + ".tmp", false);
        FTPUtils.write(Encoding.UTF8.GetBytes("two"), name + ".tmp", true);
        FTPUtils.rename(name + ".tmp", name);

        Assert.Equal("one,two", Encoding.UTF8.GetString(FTPUtils.read(name)));
        // Dir yields bare file names, not full paths.
        Assert.Contains(Path.GetFileName(name), FTPUtils.Dir("/update/files"));
        // The server's modification time must match the local clock within a minute either way, so
        // a wrong time conversion shows up here.
        Assert.InRange(FTPUtils.ModifiedFile(name).Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        FTPUtils.delete(name);
        // A missing file gives null from read and from ModifiedFile instead of an exception.
        Assert.Null(FTPUtils.read(name));
        Assert.Null(FTPUtils.ModifiedFile(name));
        Assert.True(FTPUtils.Close());
    }

    [Fact]
    public void FilesNewerThanFollowTimeExtensionsAndPaths()
    {
        // Four files, one of them in a mixed-case subfolder; old.dll and the folder's creation
        // time are set a minute before the cutoff.
        String dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(dir + "/Sub");
        foreach (String f in new String[] { "a.dll", "b.txt", "Sub/C.exe", "old.dll" })
            File.WriteAllText(dir + "/" + f, f);
        DateTime hourAgo = DateTime.Now.AddHours(-1);
        File.SetLastWriteTime(dir + "/old.dll", hourAgo.AddMinutes(-1));
        Directory.SetCreationTime(dir, hourAgo.AddMinutes(-1));

        // Keys are paths relative to the folder, lower-cased and with forward slashes, so
        // Sub/C.exe comes back as sub/c.exe; a null time selects all four files.
        Assert.Equal(new String[] { "a.dll", "b.txt", "old.dll", "sub/c.exe" }, FTPUtils.GetFilesNewerThan(null, dir, null).Keys.OrderBy(k => k, StringComparer.Ordinal));
        // old.dll, written 61 minutes ago, falls before the one-hour cutoff.
        Assert.Equal(new String[] { "a.dll", "b.txt", "sub/c.exe" }, FTPUtils.GetFilesNewerThan(new DTime(hourAgo), dir, null).Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal(new String[] { "a.dll", "old.dll" }, FTPUtils.GetFilesNewerThan(null, dir, new String[] { ".dll" }).Keys.OrderBy(k => k, StringComparer.Ordinal));
        // A leading ! turns the extension into an exclusion, so only b.txt drops out.
        Assert.Equal(new String[] { "a.dll", "old.dll", "sub/c.exe" }, FTPUtils.GetFilesNewerThan(null, dir, new String[] { "!.txt" }).Keys.OrderBy(k => k, StringComparer.Ordinal));
        // The fourth argument adds b.txt by its path despite the .dll filter, while old.dll still
        // fails the time test and sub/c.exe fails the extension.
        Assert.Equal(new String[] { "a.dll", "b.txt" }, FTPUtils.GetFilesNewerThan(new DTime(hourAgo), dir, new String[] { ".dll" }, new String[] { "b.txt" }).Keys.OrderBy(k => k, StringComparer.Ordinal));
    }

    [Fact]
    public void MySqlExecRunsAndMySqlDumpDumps()
    {
        // Entries 0, 2 and 3 of TELBELIA's settings are passed to both MySQL helpers as the
        // connection values.
        String[] s = OfficeInfo.Settings("TELBELIA");
        String db = Unique("dump");

        FTPUtils.MySqlExec(s[0], s[2], s[3], "create database " + db + "; create table " + db + ".meals (id int, name varchar(20)); insert into " + db + ".meals values (1, 'soup');");
        try
        {
            String dump = FTPUtils.MySqlDump(s[0], db, s[2], s[3]);

            Assert.Contains("CREATE DATABASE", dump);
            // The dump must write a table's rows as one INSERT, with the rows on lines after
            // VALUES.
            Assert.Contains("INSERT INTO `meals` VALUES\n(1,'soup')", dump);
        }
        finally
        {
            // Dropping in finally removes the throwaway database even when an assertion fails.
            FTPUtils.MySqlExec(s[0], s[2], s[3], "drop database " + db);
        }
    }

    [Fact]
    public void HashesAreMd5AndFollowTheValues()
    {
        Dictionary<String, Object> data = new Dictionary<String, Object> { { "name", "soup" }, { "count", 2 }, { "made", new DateTime(2026, 12, 11) }, { "hot", true } };
        String hash = FTPUtils.CalculateHash(data);

        // Standard MD5 test vector for abc, checking that Md5Hash returns the raw 16 digest bytes.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Convert.ToHexString(FTPUtils.Md5Hash(Encoding.UTF8.GetBytes("abc"))).ToLower());
        // A separate dictionary with equal entries must hash the same, so the hash depends on
        // contents, not on the instance.
        Assert.Equal(hash, FTPUtils.CalculateHash(new Dictionary<String, Object>(data)));
        Assert.DoesNotContain("=", hash);
        data["count"] = 3;
        // Changing one value changes the hash, so values and not only keys feed into it.
        Assert.NotEqual(hash, FTPUtils.CalculateHash(data));
    }
}
