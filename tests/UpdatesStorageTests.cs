/*
 * Integration tests for UpdatesStorage against TELBELIA's MySQL server and package store. Folders,
 * databases and query results are put as packages and got back, and the records tracking each
 * package are followed through new, active, read and obsolete states. Records reach the static
 * tables only through LoadRecords, so tests reload after every put or status change before looking
 * at LastActive, LastAvailable and the like. xUnit makes a new instance per test, so the
 * constructor resets the static user to TELBELIA each time; one test switches hostname and user to
 * GSTATION to act as the receiving office.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using sql;
using Utils;
using Xunit;

public class UpdatesStorageTests
{
    const OfficeInfo.IDs TELBELIA = OfficeInfo.IDs.TELBELIA;

    /// <summary>
    /// Entries 0, 2 and 3 are the MySQL connection values that Sql passes on.
    /// </summary>
    static String[] settings_ = OfficeInfo.Settings("TELBELIA");

    /// <summary>
    /// Receives each call's status text; some tests reset it to an empty string to check that a
    /// call left it empty.
    /// </summary>
    String err = "";

    public UpdatesStorageTests()
    {
        UpdatesStorage.UserName = "TELBELIA";
        UpdatesStorage.LoadRecords();
    }

    static String Unique(String prefix)
    {
        return prefix + Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Creates a temporary folder where each file's content is its own relative path, creating
    /// subfolders as needed; with no arguments it gives an empty destination folder.
    /// </summary>
    static String Folder(params String[] files)
    {
        String dir = Directory.CreateTempSubdirectory().FullName;

        foreach (String f in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dir + "/" + f));
            File.WriteAllText(dir + "/" + f, f);
        }

        return dir;
    }

    static void Sql(String sql)
    {
        FTPUtils.MySqlExec(settings_[0], settings_[2], settings_[3], sql);
    }

    /// <summary>
    /// Creates a one-table, one-row database under a unique name, puts it as a package with
    /// argument 4, and reloads records so its database__ entry is visible.
    /// </summary>
    String PutDatabase()
    {
        String db = Unique("db");
        Sql("create database " + db + "; create table " + db + ".meals (id int, name varchar(20)); insert into " + db + ".meals values (1, 'soup');");
        Assert.True(UpdatesStorage.PutDatabase(TELBELIA, db, 4, ref err), err);
        Assert.Contains("sent successfully", err);
        UpdatesStorage.LoadRecords();

        return db;
    }

    /// <summary>
    /// libc's sethostname needs CAP_SYS_ADMIN, so the test run must have that privilege; the length
    /// parameter is a size_t, hence IntPtr.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int sethostname(String name, IntPtr length);

    static void Machine(String name)
    {
        Assert.Equal(0, sethostname(name, (IntPtr)name.Length));
    }

    [Fact]
    public void FolderIsPutAndGot()
    {
        String name = Unique("folder");
        String source = Folder("a.dll", "sub/b.dll", "c.txt", "x..y.dll");
        // With filter .dll, c.txt is left out, and so is x..y.dll despite its extension, while
        // sub/b.dll keeps its subfolder.
        Assert.True(UpdatesStorage.PutFolder(TELBELIA, name, source, ".dll", ref err), err);
        Assert.Contains("sent successfully", err);
        UpdatesStorage.LoadRecords();

        String dest = Folder();
        bool updated;
        Assert.True(UpdatesStorage.GetFolder(TELBELIA, name, dest, ref err, out updated), err);

        Assert.True(updated);
        Assert.Equal(new String[] { "a.dll", "sub/b.dll" }, Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Select(f => f.Substring(dest.Length + 1)).OrderBy(f => f));
        Assert.Equal("sub/b.dll", File.ReadAllText(dest + "/sub/b.dll"));
        UpdatesStorage.LoadRecords();
        // Getting the package marks it received for this office, so it drops out of LastAvailable.
        Assert.False(UpdatesStorage.LastAvailable.ContainsKey("folder__" + name));
    }

    [Fact]
    public void FolderWaitsForANewPackageAndForItsOffice()
    {
        String name = Unique("waits");
        String source = Folder("a.dll", "b.dll");
        // A new, not yet activated record of this folder's type makes the first PutFolder send
        // nothing: it still returns true but leaves err empty.
        UpdatesStorage.AddNew(Unique("file"), "folder__" + name);
        UpdatesStorage.LoadRecords();
        Assert.True(UpdatesStorage.PutFolder(TELBELIA, name, source, "", ref err));
        Assert.Equal("", err);

        // Puts for GSTATION are keyed with ->GSTATION appended to the type.
        String key = "folder__" + name + "->GSTATION";
        System.Threading.Thread.Sleep(1100);
        Assert.True(UpdatesStorage.PutFolder(TELBELIA, name, source, "", ref err, OfficeInfo.IDs.GSTATION), err);
        UpdatesStorage.LoadRecords();
        UpdatesStorage.Record sent = UpdatesStorage.LastActive[key];
        // Changing b.dll and putting again sends nothing while GSTATION has not read the previous
        // package.
        File.WriteAllText(source + "/b.dll", "changed");
        err = "";
        Assert.True(UpdatesStorage.PutFolder(TELBELIA, name, source, "", ref err, OfficeInfo.IDs.GSTATION));
        Assert.Equal("", err);

        // Once GSTATION has read it, the put goes out and holds only b.dll, the one file changed
        // since that package.
        UpdatesStorage.MarkAsRead(sent.id, "GSTATION");
        UpdatesStorage.LoadRecords();
        Assert.True(UpdatesStorage.PutFolder(TELBELIA, name, source, "", ref err, OfficeInfo.IDs.GSTATION), err);
        UpdatesStorage.LoadRecords();
        String dest = Folder();
        Assert.True(UpdatesStorage.GetFolder(TELBELIA, name + "->GSTATION", dest, ref err), err);
        Assert.Equal(new String[] { dest + "/b.dll" }, Directory.GetFiles(dest));
    }

    [Fact]
    public void DatabaseIsPutOnceInHoursAndGot()
    {
        String db = PutDatabase();
        try
        {
            // A second put right after the first sends nothing: err stays empty and the active id
            // stays the same, as the test expects one put per period set by 4.
            int id = UpdatesStorage.LastActive["database__" + db].id;
            err = "";
            Assert.True(UpdatesStorage.PutDatabase(TELBELIA, db, 4, ref err));
            Assert.Equal("", err);

            // Dropping the database first lets GetDatabases prove it recreates it from the
            // package; its log serves as the failure message.
            Sql("drop database " + db);
            List<String> log = new List<String>();
            Assert.True(UpdatesStorage.GetDatabases(TELBELIA, db, log), String.Join("\n", log));

            Assert.Contains("(1,'soup')", FTPUtils.MySqlDump(settings_[0], db, settings_[2], settings_[3]));
            UpdatesStorage.LoadRecords();
            Assert.Equal(id, UpdatesStorage.LastActive["database__" + db].id);
            // After the get, the package is no longer available to this office.
            Assert.False(UpdatesStorage.LastAvailable.ContainsKey("database__" + db));
        }
        finally
        {
            Sql("drop database if exists " + db);
        }
    }

    [Fact]
    public void DatabaseIsBackedUpAndWeekOldBackupsRemoved()
    {
        String db = PutDatabase();
        Sql("drop database " + db);
        // Backup file times are set relative to the package's creation, 8 and 6 days earlier, so
        // only old.db is past the week limit.
        DateTime created = UpdatesStorage.LastActive["database__" + db].created;
        String backup = Folder(db + "/old.db", db + "/recent.db");
        File.SetLastWriteTime(backup + "/" + db + "/old.db", created.AddDays(-8));
        File.SetLastWriteTime(backup + "/" + db + "/recent.db", created.AddDays(-6));

        Assert.True(UpdatesStorage.BackupDatabase(TELBELIA, db, backup, ref err), err);

        // A backup is named database_MMddyy_half, where half is the creation hour divided by 12: a
        // package made at 15:00 gives 1, one made at 09:00 gives 0.
        Assert.Equal(new String[] { db + "_" + created.ToString("MMddyy") + "_" + created.Hour / 12 + ".db", "recent.db" },
                     Directory.GetFiles(backup + "/" + db).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
        err = "";
        // A backup folder that does not exist fails, with not exists in err.
        Assert.False(UpdatesStorage.BackupDatabase(TELBELIA, db, backup + "/missing", ref err));
        Assert.Contains("not exists", err);
    }

    [Fact]
    public void QueriesAreSentAndLoadedInOneTransaction()
    {
        String name = Unique("query");
        // zt_loaded starts with an extra row with id 9; the final check finds only the two sent
        // rows, so loading replaced its content.
        Sql("create database if not exists telbelia; use telbelia; create table if not exists zt_sent (id int, name varchar(20), price decimal(6,2), made datetime, hot bool, note varchar(20)); " +
            "create table if not exists zt_loaded like zt_sent; delete from zt_sent; delete from zt_loaded; " +
            "insert into zt_sent values (1, 'soup', 2.50, '2026-12-11 10:00:00', 1, null), (2, 'bread', 1.25, '2026-12-11 11:30:00', 0, 'rye'); insert into zt_loaded (id) values (9);");
        UpdatesStorage.DBInit();
        List<UpdatesStorage.QueryParam> list = new List<UpdatesStorage.QueryParam> { new UpdatesStorage.QueryParam("select * from zt_sent", "zt_loaded", true) };

        // Run as TELBELIA, the call sends the query result as a package for GSTATION.
        Assert.True(UpdatesStorage.TransferQueries(TELBELIA, OfficeInfo.IDs.GSTATION, name, list, 4, ref err), err);
        Assert.Contains("sent successfully", err);

        try
        {
            // With hostname and user switched to GSTATION, the same call receives and loads the
            // package instead of sending it; finally restores DEVELOP, the hostname the program
            // tests expect in pings.
            Machine("gstation");
            UpdatesStorage.UserName = "GSTATION";
            UpdatesStorage.LoadRecords();
            Assert.True(UpdatesStorage.TransferQueries(TELBELIA, OfficeInfo.IDs.GSTATION, name, list, 4, ref err), err);
            Assert.Contains("got successfully", err);
        }
        finally
        {
            Machine("DEVELOP");
        }

        List<Utils.Record> loaded = new List<Utils.Record>();
        Assert.True(select.LoadRecords(database.Select(database.Conn, "select * from zt_loaded order by id"), loaded, ref err, null), err);
        // Values are printed with the invariant culture: the decimal keeps 2.50, bools print True
        // and False, and the null note becomes an empty string, hence the trailing space.
        Assert.Equal("1 soup 2.50 12/11/2026 10:00:00 True |2 bread 1.25 12/11/2026 11:30:00 False rye",
                     String.Join("|", loaded.Select(r => String.Join(" ", r.Values.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))))));
    }

    [Fact]
    public void DownloadFileWritesThePackagesText()
    {
        String db = PutDatabase();
        Sql("drop database " + db);
        String filename = UpdatesStorage.LastActive["database__" + db].filename;
        String dest = Folder();

        // The package file lands under its own filename in dest and holds readable dump text.
        UpdatesStorage.DownloadFile(filename, dest);

        Assert.Contains("CREATE DATABASE", File.ReadAllText(dest + "/" + filename));
    }

    [Fact]
    public void RecordsAreKeptActivatedReadAndCleared()
    {
        String type = Unique("type");
        String first = Unique("file"), second = Unique("file");

        Assert.Equal("OK", UpdatesStorage.AddNew(first, type).RESULT);
        UpdatesStorage.LoadRecords();
        Assert.Equal(first, UpdatesStorage.LastNew[type].filename);
        // HoursDifference is expected to be -4 once records are loaded.
        Assert.Equal(-4, UpdatesStorage.HoursDifference);

        Assert.Equal("OK", UpdatesStorage.Activate(first).RESULT);
        UpdatesStorage.AddNew(second, type);
        UpdatesStorage.Activate(second);
        UpdatesStorage.LoadRecords();
        UpdatesStorage.Record active = UpdatesStorage.LastActive[type];
        Assert.Equal(second, active.filename);
        Assert.Equal(second, UpdatesStorage.LastAvailable[type].filename);
        Assert.Contains(active.id, UpdatesStorage.Unreceived);
        // Activating the second record made the first Obsolete, and both are kept, in that order.
        Assert.Equal(new int[] { (int)UpdatesStorage.Status.Obsolete, (int)UpdatesStorage.Status.Actual }, UpdatesStorage.Records[type].Select(r => r.status));

        // Marking the record as read for TELBELIA removes the package from LastAvailable and from
        // Unreceived.
        Assert.Equal("OK", UpdatesStorage.MarkAsRead(active.id, "TELBELIA").RESULT);
        UpdatesStorage.LoadRecords();
        Assert.False(UpdatesStorage.LastAvailable.ContainsKey(type));
        Assert.DoesNotContain(active.id, UpdatesStorage.Unreceived);
        // ClearGarbage reports the deleted files as a comma-separated list, which includes the
        // obsolete first file.
        Assert.Contains(first, UpdatesStorage.ClearGarbage().DELETED.Split(','));
        // An unknown filename or record id gives ERROR rather than an exception.
        Assert.Equal("ERROR", UpdatesStorage.Activate(Unique("file")).RESULT);
        Assert.Equal("ERROR", UpdatesStorage.MarkAsRead(-1, "TELBELIA").RESULT);
    }

    [Fact]
    public void ScenarioGetsFoldersOfKnownOffices()
    {
        String name = Unique("scenario");
        Assert.True(UpdatesStorage.PutFolder(TELBELIA, name, Folder("a.dll"), "", ref err), err);
        UpdatesStorage.LoadRecords();
        String dest = Folder();
        List<String> log = new List<String>();

        // The empty line is skipped, the unknown office NOWHERE gets no folder and no log line,
        // and the spaces around the last line are trimmed, so its folder is dest/got.
        UpdateScenario.Execute(new String[] { "", "getfolder,NOWHERE," + name + "," + dest + "/nowhere", " getfolder,TELBELIA," + name + "," + dest + "/got " }, log);

        Assert.Equal(new String[] { dest + "/got" }, Directory.GetDirectories(dest));
        Assert.Equal("a.dll", File.ReadAllText(dest + "/got/a.dll"));
        Assert.Contains("got successfully", Assert.Single(log));
    }
}
