/*
 * Moves databases, folders and query results between offices. A central HTTP endpoint keeps the
 * update records, and an FTP store holds the payloads. Start sets the user and calls LoadRecords,
 * which pulls every record and indexes it by type into the static dictionaries; then the fixed
 * transfer lists run. A sender checks LastNew and LastActive to throttle itself, then put_update
 * registers a record, uploads the compressed, encrypted payload and activates it. A receiver takes
 * its record from LastAvailable, downloads and decodes the payload, applies it, then calls
 * MarkAsRead. LoadRecords must run before any put or get, because they read the dictionaries,
 * ServerTime and HoursDifference.
 */
using Newtonsoft.Json;
using sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Utils;

public class UpdatesStorage
{
    /// <summary>
    /// Guards only abort_ through the Abort property; the static dictionaries and lists are not
    /// locked by it.
    /// </summary>
    static Mutex mut = new Mutex();
    /// <summary>
    /// Transfer loops read this through Abort between items, so setting it stops a run after the
    /// current item rather than in the middle of one.
    /// </summary>
    static bool abort_ = false;

    static DirectoryInfo UpdateDirectory = null;

    /// <summary>
    /// Ids from the server's UNRECEIVED list. A directed PutFolder will not send again while its
    /// last active record's id is still here.
    /// </summary>
    public static List<int> Unreceived = new List<int>();

    /// <summary>
    /// Per record type, the newest record by created that has status Actual and a non-null mtime,
    /// taken from the LIST part of the answer. Senders use it to throttle and as the file time
    /// cutoff; BackupDatabase downloads it.
    /// </summary>
    public static Dictionary<string, Record> LastActive = new Dictionary<string, Record>();
    /// <summary>
    /// Per record type, the newest New record whose mtimetmp is no more than one hour behind server
    /// time. Senders treat it as an upload still in progress.
    /// </summary>
    public static Dictionary<string, Record> LastNew = new Dictionary<string, Record>();
    /// <summary>
    /// Per record type, the newest Actual record with an mtime, taken from NEWS. Receivers download
    /// this record.
    /// </summary>
    public static Dictionary<string, Record> LastAvailable = new Dictionary<string, Record>();
    /// <summary>
    /// Every record from LIST, grouped by its type string; NewRecords below does the same for NEWS.
    /// </summary>
    public static Dictionary<string, List<Record>> Records = new Dictionary<string, List<Record>>();
    public static Dictionary<string, List<Record>> NewRecords = new Dictionary<string, List<Record>>();
    /// <summary>
    /// Server clock from the last answer's TIME. The throttling windows are measured against it,
    /// not against the local clock.
    /// </summary>
    public static DTime ServerTime = null;
    /// <summary>
    /// Local time minus server time in whole hours, rounded. It stays at -1 until LoadRecords has
    /// run.
    /// </summary>
    public static int HoursDifference = -1;

    /// <summary>
    /// Each read and write takes the mutex, so another thread can request a stop while a transfer
    /// runs.
    /// </summary>
    public static bool Abort
    {
        get
        {
            mut.WaitOne();
            bool res = abort_;
            mut.ReleaseMutex();
            return res;
        }
        set
        {
            mut.WaitOne();
            abort_ = value;
            mut.ReleaseMutex();
        }
    }

    /// <summary>
    /// Shape of the JSON reply that AnsweredPost deserializes. Callers treat RESULT "OK" as success
    /// and copy MSG into err otherwise.
    /// </summary>
    public class Answer
    {
        public DateTime TIME;
        public string RESULT = "";
        public string MSG = "";
        public List<Record> LIST = null;
        public List<Record> NEWS = null;
        public List<int> UNRECEIVED = null;
        public string DELETED = "";        
    }
    /// <summary>
    /// Numeric values that are compared with Record.status, which holds an int.
    /// </summary>
    public enum Status
    {
        Obsolete = 2,
        Actual = 1,
        New = 0
    }
    /// <summary>
    /// One update entry. type is the lookup key, such as "database__name", "folder__name" or
    /// "folder__name-&gt;office". filename is the FTP object name that put_update creates from a
    /// GUID.
    /// </summary>
    public class Record
    {
        public int id;
        public string type;
        public string code1;
        public string code2;
        public string code3;
        public int status;
        public string filename;
        public DateTime created;
        public string mtime;
        public string mtimetmp;

        /// <summary>
        /// Both properties parse the text on every access. DateTime.Parse throws on text it cannot
        /// read, and that exception propagates out of LoadRecords.
        /// </summary>
        public DTime MTime { get { return mtime == null ? null : new DTime(DateTime.Parse(mtime)); } }
        public DTime MTimeTmp { get { return mtimetmp == null ? null : new DTime(DateTime.Parse(mtimetmp)); } }
    }
    /// <summary>
    /// One query whose rows are shipped to another office and inserted into DestinationTable.
    /// ClearBeforeInsert makes the receiver delete that table's rows first.
    /// </summary>
    public class QueryParam
    {
        public string Query;
        public string DestinationTable;
        public bool ClearBeforeInsert = true;
        public QueryParam(string query, string table, bool clear)
        {
            this.Query = query;
            this.DestinationTable = table;
            this.ClearBeforeInsert = clear;
        }
        /// <summary>
        /// Runs the query it is given, not this.Query, on conn and packs the resulting rows.
        /// TransferQueries passes Query itself. On failure it returns null and prefixes err with
        /// "Error:".
        /// </summary>
        public byte[] Pack(IDbConnection conn, string query, ref string err)
        {
            List<Utils.Record> records = new List<Utils.Record>();
            bool res = select.LoadRecords<Utils.Record>(database.Select(conn, query), records, ref err, null);
            if (res)
            {
                return Utils.Pack.PackRecordList(records.ToArray());
            }
            else
            {
                err = "Error:" + err;
                return null;
            }
        }
    }


    /// <summary>
    /// Endpoint for every Post. Each request appends a random rnd parameter to it.
    /// </summary>
    const string url_ = @"https://updates.example/data/update/msg.php";

    /// <summary>
    /// Remote folder prefix for payload files. The uid is appended directly, and putfile adds
    /// ".tmp" for its staging copy.
    /// </summary>
    const string path_ = @"/update/files/";

    static Random rnd = new Random();

    public static string UserName;
    /// <summary>
    /// Lets repeated FTPOpen calls across many transfers share one session, and makes FTPClose act
    /// only when a session is open.
    /// </summary>
    static bool ftpopened_ = false;
    /// <summary>
    /// Any exception aborts the remaining steps and logs only its message; FTPClose is then
    /// skipped. Log lines are written at the end, and empty ones are dropped, because skipped
    /// transfers add an empty err.
    /// </summary>
    public static void Start(string name, DirectoryInfo updateDir)
    {
        UpdateDirectory = updateDir;
        List<string> log = new List<string>();
        try
        {
            UserName = name;
            DBInit();
            // Must come before the transfers, since every put and get reads the dictionaries and
            // ServerTime that this fills.
            LoadRecords();
            TransferDatabases(log);
            TransferFolders(log);
            string[] lines = UpdateScenario.Read();
            // A null result from Read means there is no scenario to run.
            if (lines != null) UpdateScenario.Execute(lines, log);
            FTPClose();
            foreach (string l in log)
            {
                if (l.Length == 0) continue;
                Logger.Log(l);
            }
        }
        catch(Exception e)
        {
            Logger.Log(e.Message);
        }
    }
    /// <summary>
    /// Creates the shared database only once. The settings array is read the same way everywhere in
    /// this class: [0] server, [1] database name, [2] user, [3] password, [5] machine name. With
    /// fewer than 6 entries, General stays null.
    /// </summary>
    public static void DBInit()
    {
        if (database.General == null)
        {
            string[] rr = OfficeInfo.Settings(UserName);
            if (rr != null && rr.Length >= 6)
            {
                string server = rr[0];
                string dbname = rr[1];
                string user = rr[2];
                string password = rr[3];

                database.General = new MySqlDatabase(server, dbname, user, password);
            }
        }        
    }

    public static void FTPOpen()
    {
        if (!ftpopened_)
        {
            ftpopened_ = FTPUtils.Open();
        }
    }
    /// <summary>
    /// ftpopened_ becomes false only when Close reports success; otherwise a later FTPClose tries
    /// again.
    /// </summary>
    public static void FTPClose()
    {
        if (ftpopened_)
        {
            ftpopened_ = !FTPUtils.Close();
        }
    }
    /// <summary>
    /// Clears every index and then rebuilds it from LoadAll. If the post fails, LoadAll returns
    /// null, and reading res.TIME then throws into the caller.
    /// </summary>
    public static Answer LoadRecords()
    {
        ServerTime = null;
        Records.Clear();
        NewRecords.Clear();
        LastActive.Clear();
        LastNew.Clear();
        LastAvailable.Clear();
        Unreceived.Clear();
        var res = LoadAll();
        ServerTime = new DTime(res.TIME);
        // Example: local 14:40 and server 11:10 differ by 3.5 hours. Math.Round rounds halves to
        // even, so this gives 4. PutFolder adds this value to server times to compare them with
        // local file times.
        HoursDifference = (int)Math.Round((DateTime.Now - ServerTime.Value).TotalHours);
        if(res.LIST != null)
        {
            foreach (Record r in res.LIST)
            {
                if (!Records.ContainsKey(r.type)) Records[r.type] = new List<Record>();
                Records[r.type].Add(r);
                if (r.status == (int)Status.Actual)
                {
                    // An Actual record without mtime still goes into Records but can never become
                    // LastActive.
                    if (r.MTime == null) continue;

                    // Keeps the record with the latest created; on a tie the first one seen stays.
                    if (!LastActive.ContainsKey(r.type) || LastActive[r.type].created < r.created) LastActive[r.type] = r;
                }
                if (r.status == (int)Status.New)
                {
                    // Example: at server time 12:00, a New record with mtimetmp 10:55 is older
                    // than 11:00, so it is ignored and no longer blocks senders.
                    if (r.MTimeTmp == null || r.MTimeTmp.Value < ServerTime.Value.AddHours(-1)) continue;

                    if (!LastNew.ContainsKey(r.type) || LastNew[r.type].created < r.created) LastNew[r.type] = r;
                }
            }
        }
        // NEWS comes from the same loadall call, which sends user_id. Only its Actual records with
        // an mtime feed LastAvailable.
        if (res.NEWS != null)
        {
            foreach (Record r in res.NEWS)
            {
                if (!NewRecords.ContainsKey(r.type)) NewRecords[r.type] = new List<Record>();
                NewRecords[r.type].Add(r);
                
                if (r.status == (int)Status.Actual)
                {
                    if (r.MTime == null) continue;

                    if (!LastAvailable.ContainsKey(r.type) || LastAvailable[r.type].created < r.created) LastAvailable[r.type] = r;
                }
            }
        }
        if (res.UNRECEIVED != null)
        {
            // Replaces the list reference with the server's list rather than copying into the
            // cleared one.
            Unreceived = res.UNRECEIVED;
        }
        return res;
    }

    /// <summary>
    /// Returns null when the HTTP post fails. Callers that read a.RESULT directly then end up in
    /// their own catch block.
    /// </summary>
    static public Answer AnsweredPost(string act, params string[] pp)
    {
        string s = Post(act, pp);
        if (s == null) return null;
        else return JsonConvert.DeserializeObject<Answer>(s);
    }
    /// <summary>
    /// The form is a flat list of alternating names and values: module and act come first, then pp.
    /// So pp must hold an even number of items, each name followed by its value.
    /// </summary>
    static public string Post(string act, params string[] pp)
    {
        string ret = "";

        List<string> l = new List<string>();

        l.AddRange(new string[] { "module", "kdcupdate", "act", act });
        if (pp.Length > 0) l.AddRange(pp);

        // rnd.Next(9999999) yields 0 to 9999998, so the URL differs between calls. A failed post
        // returns null instead of the partial ret.
        bool res = Http.postForm(url_+"?rnd="+rnd.Next(9999999).ToString(), ref ret, l.ToArray());
        if (res) return ret;
        else return null;
    }


    public static Answer ClearGarbage()
    {        
        return AnsweredPost("clear");
    }
    public static Answer LoadAll()
    {
        return AnsweredPost("loadall", "user_id", UserName);
    }
    public static Answer AddNew(string filename, string type)
    {
        return AnsweredPost("addnew", "filename", filename, "type", type);
    }
    public static Answer Activate(string filename)
    {
        return AnsweredPost("activate", "filename", filename);
    }
    public static Answer MarkAsRead(int id, string username)
    {
        return AnsweredPost("markread", "id", id.ToString(), "user_id", username);
    }

    /// <summary>
    /// Reads the raw stored bytes, which are still compressed and encrypted. An FTP exception
    /// becomes err, and the method returns null.
    /// </summary>
    static byte[] readfile(string uid, ref string err)
    {
        byte[] bb = null;

        string filename = path_ + uid;
        try
        {
            bb = FTPUtils.read(filename);
        }
        catch(Exception e)
        {
            err = e.Message;
        }
        return bb;
    }
    /// <summary>
    /// Undoes putfile in reverse order: decrypt with the same keys and PKCS7 padding, then
    /// GZip-decompress. Exceptions from these two steps are not caught here.
    /// </summary>
    static byte[] getfile(string uid, ref string err)
    {
        byte[] bb = readfile(uid, ref err);
        if (bb != null)
        {
            bb = Pack.Decrypt(bb, FTPUtils.Key16, FTPUtils.Key32, System.Security.Cryptography.PaddingMode.PKCS7);
            bb = Pack.GZipDecompress(bb);
        }
        return bb;
    }
    /// <summary>
    /// Compresses before encrypting; getfile relies on this order. The payload is written to
    /// uid.tmp and renamed afterwards, so the final name appears only once the whole upload has
    /// been written.
    /// </summary>
    static bool putfile(byte[] bb, string uid, ref string err)
    {
        bb = Pack.GZipCompress(bb);
        bb = Pack.Encrypt(bb, FTPUtils.Key16, FTPUtils.Key32, System.Security.Cryptography.PaddingMode.PKCS7);

        string filename = path_ + uid;
        string tmp = path_ + uid + ".tmp";
        try
        {
            FTPUtils.write(bb, tmp, append: false);

            FTPUtils.rename(tmp, filename);

            return true;
        }
        catch (Exception e)
        {
            err = e.Message;

            return false;
        }
    }

    /// <summary>
    /// Splits on commas and spaces without removing empties, so "a, b" yields "a", "" and "b". It
    /// stops at the first failure or on Abort and returns the last result.
    /// </summary>
    public static bool GetDatabases(OfficeInfo.IDs oTo, string dbnames, List<string> log)
    {
        bool res = true;
        foreach (string d in dbnames.Split(new char[] { ',', ' '}))
        {
            string err = "";
            res = GetDatabase(oTo, d, ref err);
            if (err.Length > 0) log.Add(err);
            if (!res) break;
            if (Abort) break;
        }
        return res;
    }

    /// <summary>
    /// Treats the payload as UTF-8 text. When the download fails it returns early, leaving the FTP
    /// session open, and err is discarded.
    /// </summary>
    public static void DownloadFile(string filename, string folder)
    {
        string err = "";
        FTPOpen();
        var data = getfile(filename, ref err);
        if (data == null) return;
        var text = Encoding.UTF8.GetString(data);
        File.WriteAllText(folder + "/" + filename , text);
        FTPClose();
    }
    /// <summary>
    /// Same flow as GetDatabase but with no office check: only the machine name must match. The
    /// downloaded SQL text is executed against the configured server.
    /// </summary>
    public static bool GetDb(string dbname, ref string err)
    {
        string to = dbname;
        try
        {
            Logger.Trace("get database: " + dbname + " to  " + to);

            string[] rr = OfficeInfo.Settings(UserName);            
            if (rr != null && rr.Length >= 6)
            {
                string server = rr[0];
                string user = rr[2];
                string password = rr[3];
                string machine = rr[5];

                // A settings row for another machine means there is nothing to do here, so this
                // counts as success.
                if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;

                string key = "database__" + dbname;
                Record record = LastAvailable.ContainsKey(key) ? LastAvailable[key] : null;
                // No available update for this database also counts as success.
                if (record == null) return true;

                FTPOpen();
                byte[] data = getfile(record.filename, ref err);
                if (data == null) return false;

                var text = Encoding.UTF8.GetString(data);

                FTPUtils.MySqlExec(server, user, password, text);

                // Reached only if MySqlExec did not throw. A reply other than "OK" fails the call
                // even though the SQL has already been applied.
                var a = MarkAsRead(record.id, UserName);
                if (a.RESULT != "OK")
                {
                    err = a.MSG;
                    return false;
                }
                err = "database: " + dbname + "; to  " + to + "; got successfully; filename: " + record.filename + "; size:" + data.Length;
                return true;
            }
        }
        catch (Exception e)
        {
            err = "database: "+ dbname+ "; to  " + to + "; error:" + e.Message;
        }
		// Also reached when the settings are missing or too short; err is then left unchanged.
		return false;
    }
    /// <summary>
    /// Acts only when oTo's name equals UserName, compared case-insensitively. Otherwise it returns
    /// true with an empty err.
    /// </summary>
    public static bool GetDatabase(OfficeInfo.IDs oTo, string dbname, ref string err)
    {
        string to = oTo.ToString();
        try
        {
            if (to.ToUpper() != UserName.ToUpper()) return true;
            Logger.Trace("get database: "+dbname+" to  "+to);

			string[] rr = OfficeInfo.Settings(UserName);
            if (rr != null && rr.Length >= 6)
            {
                string server = rr[0];
                string user = rr[2];
                string password = rr[3];
                string machine = rr[5];

                if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;
                    
                string key = "database__" + dbname;
                Record record = LastAvailable.ContainsKey(key) ? LastAvailable[key] : null;
                if (record == null) return true;

                FTPOpen();
                byte[] data = getfile(record.filename, ref err);
                if (data == null) return false;

                var text = Encoding.UTF8.GetString(data);

                FTPUtils.MySqlExec(server, user, password, text);

                var a = MarkAsRead(record.id, UserName);
                if (a.RESULT != "OK")
                {
                    err = a.MSG;
                    return false;
                }
                err = "database: " + dbname + "; to  " + to + "; got successfully; filename: " + record.filename + "; size:" + data.Length;
                return true;
            }
        }
        catch (Exception e)
        {
            err = "database: " + dbname + "; to  " + to + "; error:" + e.Message;
        }
        return false;
    }
    /// <summary>
    /// All names share one err, so each call overwrites the previous message. The loop stops at the
    /// first false or on Abort.
    /// </summary>
    public static bool BackupDatabases(OfficeInfo.IDs oTo, string dbnames, string backupPath, ref string err)
    {

        bool res = true;
        foreach (string d in dbnames.Split(new char[] { ',', ' ' }))
        {
            res = BackupDatabase(oTo, d, backupPath, ref err);
            if (!res) break;
            if (Abort) break;
        }
        return res;
    }
    /// <summary>
    /// Saves the latest active record's bytes through readfile, not getfile, so the backup file
    /// holds the stored compressed, encrypted form.
    /// </summary>
    public static bool BackupDatabase(OfficeInfo.IDs oTo, string dbname, string backupPath, ref string err)
    {
        
        string to = oTo.ToString();
        try
        {
            // The directory check comes after the office check, so other offices return true even
            // when backupPath is missing.
            if (to.ToUpper() != UserName.ToUpper()) return true;
            Logger.Trace("backup database: " + dbname + " to  " + to);

            if (!Directory.Exists(backupPath))
            {
                err = "path " + backupPath + " not exists";
                return false;
            }

            string[] rr = OfficeInfo.Settings(UserName);        
            if (rr != null && rr.Length >= 6)
            {
                string machine = rr[5];

                if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;

                string key = "database__" + dbname;
                Record record = LastActive.ContainsKey(key) ? LastActive[key] : null;
                if (record == null) return true;
                DateTime time = record.created;
                // The last part is the half of the day: hours 0–11 give 0 and 12–23 give 1.
                // Example: a record created at 15:30 ends in "_1.db", so there is at most one
                // backup file per database per half day.
                string filename = dbname + "_" + DTime.ToMMddyy(time, "") + "_" + (time.Hour/12) + ".db";

                DirectoryInfo dir = Directory.CreateDirectory(backupPath + "/" + dbname);
                string path = dir.FullName + "/" + filename;
                // An existing file for that half day means the backup is already taken, and no
                // download happens.
                if (File.Exists(path)) return true;

                FTPOpen();
                byte[] data = readfile(record.filename, ref err);
                if (data == null) return false;

                var files = dir.GetFiles();
                if(files != null)
                {
                    foreach(var f in files)
                    {
                        // Prunes only after a successful download. Example: created on the 10th
                        // removes files last written before the 3rd.
                        if (f.LastWriteTime < time.AddDays(-7)) File.Delete(f.FullName);
                    }
                }

                File.WriteAllBytes(dir.FullName + "/" + filename, data);

                err = "database: " + dbname+ "; to  " + to+ "; backed up successfully; path: " + path + "; size:" + data.Length;
                return true;
            }
        }
        catch (Exception e)
        {
            err = "database: " + dbname + "; to  " + to + "; error:" + e.Message;
        }
        return false;
    }

    /// <summary>
    /// Adds err even when it is empty; Start drops empty lines.
    /// </summary>
    public static bool PutFolder(OfficeInfo.IDs oFrom, string name, string source, string extensions, List<string> log, OfficeInfo.IDs oTo = OfficeInfo.IDs.Unknown)
    {
        string err = "";
        bool res = PutFolder(oFrom, name, source, extensions, ref err, oTo);
        log.Add(err);
        return res;
    }
    /// <summary>
    /// Sender side. It runs only when oFrom's name equals UserName and the machine name matches.
    /// </summary>
    public static bool PutFolder(OfficeInfo.IDs oFrom, string name, string source, string extensions, ref string err, OfficeInfo.IDs oTo = OfficeInfo.IDs.Unknown)
    {

        string from = oFrom.ToString();
        string to = oTo.ToString();
        try
        {
            if (from.ToUpper() != UserName.ToUpper()) return true;
            Logger.Trace("send folder: " + name + " from  " + from);

            string[] rr = OfficeInfo.Settings(UserName);
            if (rr != null && rr.Length >= 6)
            {
                string machine = rr[5];

                if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;

                if (!Directory.Exists(source))
                {
                    err = "Path '" + source + "' not exists";
                    return false;
                }

                string key = "folder__" + name;
                // A directed send uses the key "folder__name->office". GetFolder builds "folder__"
                // + name, so a receiver must pass the name with "->office" appended to find it.
                if (oTo != OfficeInfo.IDs.Unknown)
                {
                    key = key + "->" + to;
                }

                extensions = extensions == null ? "" : extensions.Trim();
                // Extensions are split on commas or spaces with empties dropped. An empty or null
                // value passes a null filter.
                string[] ee = extensions == "" ? null : extensions.Split(new string[] { ",", " " }, StringSplitOptions.RemoveEmptyEntries);

                Record newrecord = LastNew.ContainsKey(key) ? LastNew[key] : null;
                Record record = LastActive.ContainsKey(key) ? LastActive[key] : null;
                // Does not send a directed update again until the previous one has left the
                // Unreceived list.
                if(oTo != OfficeInfo.IDs.Unknown && record != null && Unreceived.Contains(record.id))
                {
                    return true;
                }
                // A New record under 20 minutes old by server time counts as an upload in
                // progress, so this run sends nothing.
                if(newrecord != null && newrecord.created > ServerTime.Value.AddMinutes(-20)) return true; 

                byte[] zippedData = null;
                // Shifts the server-side created time to local time. Example: created 09:00 with
                // HoursDifference 3 gives 12:00, and only files newer than that are collected.
                // With no active record the cutoff is null.
                DTime time = record != null ? new DTime(record.created.AddHours(HoursDifference)) : null;
                Dictionary<string, FileInfo> filesToPut = FTPUtils.GetFilesNewerThan(time, source, ee, null);
                // Nothing changed since the last active upload, so no record is created.
                if (filesToPut.Count == 0) return true;
                List<object> lo = new List<object>();
                // Packs alternating name and content entries. GetFolder reads them back in pairs
                // and writes each name under its dest folder.
                foreach (string fileName in filesToPut.Keys)
                {
                    lo.Add(fileName);
                    lo.Add(File.ReadAllBytes(filesToPut[fileName].FullName));
                }
                zippedData = Pack.PackTypeObjectList(lo.ToArray());
                return put_update(zippedData, key, "folder: " + name + "; from " + from, ref err);
            }
        }
        catch (Exception e)
        {
            err = "folder: " + name + "; from  " + from + "; error:" + e.Message;
        }
        return false;
    }
    /// <summary>
    /// The GetFolder overloads all funnel into the string, ref err, out updated form; the
    /// List&lt;string&gt; overloads append err to the log.
    /// </summary>
    public static bool GetFolder(OfficeInfo.IDs oTo, string name, string dest, List<string> log)
    {
        string to = oTo.ToString();
        return GetFolder(to, name, dest, log);
    }
    public static bool GetFolder(string to, string name, string dest, List<string> log)
    {
        string err = "";
        bool res = GetFolder(to, name, dest, ref err);
        log.Add(err);
        return res;
    }
    public static bool GetFolder(OfficeInfo.IDs oTo, string name, string dest, ref string err)
    {
        bool updated;
        return GetFolder(oTo, name, dest, ref err, out updated);
    }
    public static bool GetFolder(OfficeInfo.IDs oTo, string name, string dest, ref string err, out bool updated)
    {
        string to = oTo.ToString();
        return GetFolder(to, name, dest, ref err, out updated);
    }
    public static bool GetFolder(string to, string name, string dest, ref string err)
    {
        bool updated;
        return GetFolder(to, name, dest, ref err, out updated);
    }
    /// <summary>
    /// Receiver side. updated becomes true only after every file has been written and MarkAsRead
    /// returned "OK".
    /// </summary>
    public static bool GetFolder(string to, string name, string dest, ref string err, out bool updated)
    {
        updated = false;
        try
        { 
            if (to.ToUpper() != UserName.ToUpper()) return true;
            Logger.Trace("get folder: " + name + " to  " + to + " '" + dest + "'");

            string[] rr = OfficeInfo.Settings(UserName);
            if (rr != null && rr.Length >= 6)
            {
                string machine = rr[5];
                Logger.Trace("Needed machine: " + machine.ToUpper() + "; real: " + Environment.MachineName.ToUpper());

                if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;

				string key = "folder__" + name;
                Logger.Trace("key: " + key);

                Record record = LastAvailable.ContainsKey(key) ? LastAvailable[key] : null;

                if (record == null)
                {
                    Logger.Trace("last available update: NONE");
                }
                else
                {
                    Logger.Trace("last available update found:"+record.id.ToString());                    
                }

                if (record == null) return true;

                FTPOpen();
                byte[] zippedData = getfile(record.filename, ref err);
                Logger.Trace("Downloaded: "+(zippedData == null ? "NONE\n"+ err : zippedData.Length + " bytes"));
                if (zippedData == null) return false;

                object[] files = Pack.UnpackTypeObjectList(zippedData);
                // An odd count means a name without data, so nothing is written.
                if(files == null || files.Length % 2 != 0)
                {
                    err = "unpacked data is invalid";
                    return false;
                }
                for(int i = 0; i < files.Length; i += 2)
                {
                    string fileName = files[i] as string;
                    byte[] data = files[i + 1] as byte[];

                    // Entries whose name contains ".." are skipped and not written.
                    if (fileName.Contains(".."))
                    {
                        continue;
                    }
                    fileName = dest+"/"+fileName;
                    FileInfo file = new FileInfo(fileName);
                    // Creates any subfolders named in the entry's relative path before the write,
                    // which overwrites existing files.
                    Directory.CreateDirectory(file.Directory.FullName);

                    File.WriteAllBytes(fileName, data);
                }

                var a = MarkAsRead(record.id, UserName);
                if (a.RESULT != "OK")
                {
                    err = a.MSG;
                    return false;
                }
                err = "folder: " + name + "; to  " + to + "; got successfully; filename: " + record.filename + "; size:" + zippedData.Length;
                updated = true;
                return true;
            }
        }
        catch (Exception e)
        {
            // Unlike the other transfers, err here is the bare exception message without the
            // folder prefix.
            err = e.Message;
        }
		return false;
    }

    /// <summary>
    /// The same call is the sender when from matches UserName and the receiver when to matches. If
    /// neither matches, it falls through to return false with err unchanged.
    /// </summary>
    public static bool TransferQueries(OfficeInfo.IDs oFrom, OfficeInfo.IDs oTo, string name, List<QueryParam> list, int hours, ref string err)
    {
        string from = oFrom.ToString();
        string to = oTo.ToString();
        try
        {
            string[] rr = OfficeInfo.Settings(UserName);
            if (rr == null || rr.Length < 6) return false;

            string machine = rr[5];

            if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;

            string key = "query__" + name;

            Record record;
            Record lastrecord;
            if (from.ToUpper() == UserName.ToUpper())
            {
                Logger.Trace("send query: " + name + " from  " + from + " every " + hours);

                record = LastNew.ContainsKey(key) ? LastNew[key] : null;
                lastrecord = LastActive.ContainsKey(key) ? LastActive[key] : null;

                // Example: with hours 4, server time 12:00 and the last active record at 08:30,
                // 08:30 is after 08:00, so no new send happens yet.
                if (record != null && record.created > ServerTime.Value.AddMinutes(-60)) return true;
                if (lastrecord != null && lastrecord.created > ServerTime.Value.AddHours(-hours)) return true;

                List<object> lo = new List<object>();
                foreach (QueryParam param in list)
                {
                    byte[] b = param.Pack(database.Conn, param.Query, ref err);
                    // Failure is detected by err being non-empty, so err must be "" on entry, or
                    // the first query aborts the send.
                    if (err.Length > 0) return false;
                    // Each query adds three entries: data, table, clear flag. The receiver reads
                    // them back in threes.
                    lo.Add(b);
                    lo.Add(param.DestinationTable);
                    lo.Add(param.ClearBeforeInsert);
                }

                byte[] bb = Pack.PackTypeObjectList(lo.ToArray());

                return put_update(bb, key, "query: " + name+"; from  "+from, ref err);
            }
            else if(to.ToUpper() == UserName.ToUpper())
            {
                Logger.Trace("get query: " + name + " to  " + to);

                record = LastAvailable.ContainsKey(key) ? LastAvailable[key] : null;

                if (record == null) return true;

                FTPOpen();
                byte[] bb = getfile(record.filename, ref err);
                if (bb == null) return false;

                object[] lo = Pack.UnpackTypeObjectList(bb);
                if (lo == null || lo.Length % 3 != 0) return false;

                List<IDbCommand> commands = new List<IDbCommand>();

                for (int i = 0; i < lo.Length; i+=3)
                {
                    byte[] b = lo[i] as byte[];
                    string t = lo[i + 1] as string;
                    bool clear = Convert.ToBoolean(lo[i + 2]);
                    // Entries with empty data or an empty table name are skipped entirely,
                    // including their delete.
                    if(b != null && b.Length > 0 && t != null && t.Length > 0)
                    {
                        if (clear)
                        {
                            commands.Add(database.Command(database.Conn, "delete from " + t));
                        }
                        Utils.Record[] recs = Pack.UnpackRecordList<Utils.Record>(b);
                        if(recs != null && recs.Length > 0)
                        {
                            foreach(var r in recs)
                            {
                                commands.Add(database.InsertCommand(database.Conn, null, t, r));
                            }
                        }
                    }
                }

                // All deletes and inserts run in one transaction on the shared connection. Any
                // command returning a negative count rolls everything back and returns false
                // without MarkAsRead.
                if (commands.Count > 0)
                {
                    bool succ = true;

                    var conn = database.Conn;
                    var trans = database.BeginTransaction(conn);
                    foreach (var com in commands)
                    {
                        com.Connection = conn;
                        com.Transaction = trans;
                        succ = com.ExecuteNonQuery() >= 0;
                        if (!succ) break;
                    }
                    if (succ)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.Rollback();
                        return false;
                    }
                }

                // Marked as read even when the payload produced no commands.
                var a = MarkAsRead(record.id, UserName);
                if (a.RESULT != "OK")
                {
                    err = a.MSG;
                    return false;
                }
                err = "query: " + name + "; to  " + to + "; got successfully; filename: "+ record.filename+"; size:" + bb.Length;
                return true;
            }
        }
        catch (Exception e)
        {
            err = "query: " + name + "; from  " + from + " to "+to+ ";  error:" + e.Message;
        }
        return false;
    }
    
    /// <summary>
    /// The order matters: AddNew registers the GUID filename under key, putfile uploads it, and
    /// Activate publishes it. A failed upload returns false before Activate, and the message is
    /// prefixed with msg.
    /// </summary>
    static bool put_update(byte[] bb, string key, string msg, ref string err)
    {
        try
        {
            string filename = Guid.NewGuid().ToString();
            var a = AddNew(filename, key);
            if (a.RESULT != "OK")
            {
                err = a.MSG;
                return false;
            }
            FTPOpen();

            bool res = putfile(bb, filename, ref err);
			if (res)
			{
				a = Activate(filename);
				if (a.RESULT != "OK")
				{
					err = a.MSG;
					return false;
				}
			}
			else
			{
				err = msg + "; " + err;
				return false;
			}
            err = msg + "; sent successfully; filename: " + filename + "; size:" + bb.Length;
        }
        catch (Exception e)
        {
            err = msg+"; " + e.Message;
            return false;
        }
        return true;
    }

	/// <summary>
	/// Splits on commas only, after trimming the whole string, so "a, b" passes " b" with its
	/// leading space. Failures are traced together, and the method always returns true.
	/// </summary>
	public static bool GetDb(string getdb)
    {
		if (getdb == null || getdb.Length == 0) return true;
        List<string> log = new List<string>();
        foreach (string d in getdb.Trim().Split(new char[] { ',' }))
        {
            string err = "";
            bool res = GetDb(d, ref err);
            if (!res)
            {
                log.Add(err);
            }
        }
        Logger.Trace(string.Join("\n", log.ToArray()));
        return true;
    }
    /// <summary>
    /// Same splitting and logging as GetDb(string); each name is throttled by the given hours.
    /// </summary>
    public static bool PutDb(string putdb, int hours)
    {
		if (putdb == null || putdb.Length == 0) return true;
        List<string> log = new List<string>();
        foreach (string d in putdb.Trim().Split(new char[] { ',' }))
        {
            string err = "";
            bool res = PutDb(d, hours, ref err);
            if (!res)
            {
                log.Add(err);
            }
        }
        Logger.Trace(string.Join("\n", log.ToArray()));
        return true;
    }

    /// <summary>
    /// Sender without an office check: any machine whose settings row matches uploads, and from is
    /// simply UserName.
    /// </summary>
    public static bool PutDb(string dbname, int hours, ref string err)
    {
        string from = UserName;
        try
        {
            Logger.Trace("send database: " + dbname + " from  " + from + " every " + hours);
            string[] rr = OfficeInfo.Settings(UserName);
            if(rr != null && rr.Length >= 6)
            {
                string server = rr[0];
                string user = rr[2];
                string password = rr[3];
                string machine = rr[5];

                if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;

                string key = "database__" + dbname;

                Record record = LastNew.ContainsKey(key) ? LastNew[key] : null;
                Record lastrecord = LastActive.ContainsKey(key) ? LastActive[key] : null;

                // Skips while a New upload is under 60 minutes old, or while the last active one
                // is younger than hours.
                if (record != null && record.created > ServerTime.Value.AddMinutes(-60)) return true;
                if (lastrecord != null && lastrecord.created > ServerTime.Value.AddHours(-hours)) return true;

                // The dump text is encoded as UTF-8, and put_update compresses and encrypts it. A
                // receiver's GetDatabase decodes it back and executes it.
                string dump = FTPUtils.MySqlDump(server, dbname, user, password);

                byte[] bb = Encoding.UTF8.GetBytes(dump);

                return put_update(bb, key, "database: " + dbname + "; from  " + from, ref err);
            }
        }
        catch (Exception e)
        {
            err = "database: " + dbname + "; from  " + from + "; error:" + e.Message;
        }
        return false;
    }

    /// <summary>
    /// Same as PutDb(dbname, hours, ref err) but acts only when oFrom's name equals UserName.
    /// </summary>
    public static bool PutDatabase(OfficeInfo.IDs oFrom, string dbname, int hours, ref string err)
    {
        string from = oFrom.ToString();
        try
        {
            if (from.ToUpper() != UserName.ToUpper()) return true;
            Logger.Trace("send database: " + dbname + " from  " + from + " every " + hours);
            string[] rr = OfficeInfo.Settings(UserName);
            if (rr != null && rr.Length >= 6)
            {
                string server = rr[0];
                string user = rr[2];
                string password = rr[3];
                string machine = rr[5];

                if (machine.ToUpper() != Environment.MachineName.ToUpper()) return true;

                string key = "database__" + dbname;

                Record record = LastNew.ContainsKey(key) ? LastNew[key] : null;
                Record lastrecord = LastActive.ContainsKey(key) ? LastActive[key] : null;

                if (record != null && record.created > ServerTime.Value.AddMinutes(-60)) return true;
                if (lastrecord != null && lastrecord.created > ServerTime.Value.AddHours(-hours)) return true;

                string dump = FTPUtils.MySqlDump(server, dbname, user, password);

                byte[] bb = Encoding.UTF8.GetBytes(dump);

                return put_update(bb, key, "database: " + dbname + "; from  " + from, ref err);
            }
        }
        catch (Exception e)
        {
            err = "database: " + dbname + "; from  " + from + "; error:" + e.Message;
        }
        return false;
    }

    /// <summary>
    /// Every machine runs the same fixed list. Each PutFolder and GetFolder returns true at once
    /// unless its office and machine match, so only the entries for this office do work. Abort is
    /// checked between entries.
    /// </summary>
    public static void TransferFolders(List<string> log)
    {
        PutFolder(OfficeInfo.IDs.TELBELIA, "application_TELBELIATransfer", "c:\\kdccenter_bin\\kdcdata", ".dll,.exe", log);
        if (Abort) return;
        PutFolder(OfficeInfo.IDs.TELBELIA, "application_HandPuncher", "C:\\kdccenter_bin\\puncher", "", log);
        if (Abort) return;
        PutFolder(OfficeInfo.IDs.TELBELIA, "application_lanvonix_ADHC", "c:\\kdccenter_bin\\adhc_ah1\\setup", "", log);
        if (Abort) return;
        PutFolder(OfficeInfo.IDs.TELBELIA, "application_PSS", "c:\\kdccenter_bin\\pss", "", log);
        if (Abort) return;
        PutFolder(OfficeInfo.IDs.TELBELIA, "application_lanvonix_MOW", "C:\\kdccenter_bin\\mow_ah1\\setup", "", log);
        if (Abort) return;
        PutFolder(OfficeInfo.IDs.TELBELIA, "application_HDM", "C:\\kdccenter_bin\\hdm_release", "", log);
        if (Abort) return;


        GetFolder(OfficeInfo.IDs.LANVONIX, "application_TELBELIATransfer", "c:\\kdcdata\\install\\transfer\\update", log);
        if (Abort) return;
        GetFolder(OfficeInfo.IDs.LANVONIX, "application_lanvonix_ADHC", "C:\\kdcdata\\install\\adh", log);
        if (Abort) return;
        GetFolder(OfficeInfo.IDs.LANVONIX, "application_lanvonix_MOW", "C:\\kdcdata\\install\\mow", log);
        if (Abort) return;

        GetFolder(OfficeInfo.IDs.PSS, "application_TELBELIATransfer", "c:\\kdcdata\\kdcdata_update", log);
        if (Abort) return;
        GetFolder(OfficeInfo.IDs.PSS, "application_PSS", "c:\\kdcdata\\pss_release", log);
        if (Abort) return;
        GetFolder(OfficeInfo.IDs.PSS, "application_HDM", "c:\\kdcdata\\hdm_release", log);
        if (Abort) return;

        GetFolder(OfficeInfo.IDs.FOOD_SERVER, "application_TELBELIATransfer", "c:\\kdcdata\\kdcdata_update", log);
        if (Abort) return;
        GetFolder(OfficeInfo.IDs.FOOD_SERVER, "application_HandPuncher", "C:\\drivers\\puncher\\update", log);
        if (Abort) return;

        GetFolder(OfficeInfo.IDs.GSTATION, "application_TELBELIATransfer", "c:\\telbelia\\install\\transfer\\update", log);
        if (Abort) return;
    }

    /// <summary>
    /// The result of PutDatabase is not checked; its err is logged and GetDatabases runs
    /// regardless.
    /// </summary>
    public static void TransferDatabases(List<string> log)
    {
        string err = "";
        PutDatabase(OfficeInfo.IDs.TELBELIA, "mow", 4, ref err);
        log.Add(err);
        if (Abort) return;
        GetDatabases(OfficeInfo.IDs.TELBELIA, "telbelia_ah,mow_ah,hdm,hdm_ah", log);
        if (Abort) return;
    }    
}
