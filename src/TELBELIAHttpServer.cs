using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

using Utils;
using System.Security.Cryptography;

using System.Threading;

using Utils.Service;

/// <summary>
/// Polling agent with three threads. PingLoop fetches messages, MessageLoop runs them, and
/// UpdatesLoop (server mode only) runs the sync. All shared fields are guarded by the one mutex
/// mut.
/// </summary>
public static class TELBELIAHttpServer
{
    private const int default_period = 1 * 60 * 1000;
    private const int reset_period = 3 * 60 * 1000;

    private static String name_;

    /// <summary>
    /// Interval between pings, in milliseconds.
    /// </summary>
    private static int period_ = TELBELIAHttpServer.default_period;
    private static int Period
    {
        get
        {
            mut.WaitOne();
            int result = period_;
            mut.ReleaseMutex();

            return result;
        }
        set
        {
            mut.WaitOne();
            
            // Values below 1000 are raised to 1000. For example, "setperiod" with 200 gives a 1 s
            // ping interval.
            period_ = (value >= 1000 ? value : 1000);

            mut.ReleaseMutex();
        }
    }

    private static bool abort_ = false;
    public static bool Aborted
    {
        get
        {
            mut.WaitOne();
            bool result = abort_;
            mut.ReleaseMutex();

            return result;
        }
        // Setting this also sets UpdatesStorage.Abort, so a running sync stops between steps. The
        // loops leave after their current pass. GUI.Abort runs while mut is held.
        set
        {
            mut.WaitOne();
            abort_ = value;
            UpdatesStorage.Abort = value;

            if ( GUI != null )
                GUI.Abort();

            mut.ReleaseMutex();
        }
    }

    public enum Modes
    {
        Idle = 0,
        Buzy = 1
    }

    private static Modes mode_ = Modes.Idle;
    public static Modes Mode
    {
        get
        {
            mut.WaitOne();
            Modes result = mode_;
            mut.ReleaseMutex();

            return result;
        }
        set
        {
            mut.WaitOne();

            // The idle clock restarts only on a change from busy to idle. It feeds the ping's
            // "idle" field and the period reset in PingLoop.
            if (value == Modes.Idle && mode_ == Modes.Buzy)
            {
                idleStart_ = DateTime.Now;
            }

            mode_ = value;
            mut.ReleaseMutex();
        }
    }

    private static DateTime idleStart_ = DateTime.Now;
    public static DateTime IdleStart
    {
        get
        {
            mut.WaitOne();
            DateTime result = idleStart_;
            mut.ReleaseMutex();

            return result;
        }
        set
        {
            mut.WaitOne();

            idleStart_ = value;

            mut.ReleaseMutex();
        }
    }

    private static List<Message> list_ = new List<Message>();
    /// <summary>
    /// The getter returns a copy, so MessageLoop can iterate while the list is replaced. Setting
    /// null stores an empty list.
    /// </summary>
    public static Message[] List
    {
        get
        {
            mut.WaitOne();
            Message[] result = list_.ToArray();
            mut.ReleaseMutex();

            return result;
        }
        set
        {
            mut.WaitOne();

            list_ = value == null ? new List<Message>() : new List<Message>(value);

            mut.ReleaseMutex();
        }
    }

    public interface IForm
    {
        void Abort();
        void Message(String title, String msg, int timeout);
        void Log(String msg);
    }

    public static IForm GUI = null;


    private static Random rnd = new Random();

    public class Answer
    {
        public String NAME = null;
        public Object IDLE = null;

        /// <summary>
        /// Only a RESULT of exactly "OK" counts as success.
        /// </summary>
        public bool Ok { get { return RESULT == "OK"; } }
        public int PERIOD = 0;
        public String RESULT = "";
        public String MSG = "";

        public List<Message> LIST = null;
    }

    public class Message
    {
        public int id;
        public String code;
        public DateTime created;
        public String data;
    }

    private static Mutex mut = new Mutex();


    private const String url_ = "https://www.datacenter.example/data/update/srv.php";

    private static DateTime lastUpdate_ = DateTime.Now;

    public static DirectoryInfo UpdateDirectory = null;

    /// <summary>
    /// The threads are created once per process, and Thread.Start throws on a second call, so Start
    /// may run only once. They are foreground threads and keep the process alive until Aborted is
    /// set.
    /// </summary>
    private static Thread threadUpdates_ = new Thread(new ParameterizedThreadStart(TELBELIAHttpServer.UpdatesLoop));
    private static Thread threadPing_ = new Thread(new ParameterizedThreadStart(TELBELIAHttpServer.PingLoop));
    private static Thread threadMessage_ = new Thread(new ParameterizedThreadStart(TELBELIAHttpServer.MessageLoop));

    private static bool server_ = false;

    /// <summary>
    /// Returns false and sets err for unknown codes and for any exception. err goes back to the
    /// server as the answer text.
    /// </summary>
    private static bool Process(Message msg, ref String err)
    {
        bool ret = true;

        try
        {
            if (GUI != null)
                GUI.Message("Message Received", msg.code, 1000);

            Logger.Trace("Message: " + msg.code);

            switch (msg.code)
            {
                case "startghprobot":
                     BillingRobotController.Start ( msg.data );
                     break;

                case "stopghprobot":
                     BillingRobotController.StopAll();
                     break;

                case "setperiod":
                     // Data that is not a number throws, which is caught below and reported with
                     // status 2.
                     Period = Convert.ToInt32(msg.data);
                     break;

                case "trace-on":
                     Logger.Level = 100;
                     break;

                case "trace-off":
                     Logger.Level = 0;
                     break;

                case "abort":
                     // Messages after this one in the same batch are still processed, because the
                     // foreach in MessageLoop runs to its end.
                     Aborted = true;
                     break;

                default:
                     err = "Processing of messages Not Implemented yet";
                     ret = false;
                     break;
            }
        }
        catch (Exception e)
        {
            ret = false;
            err = e.Message;
        }

        return ret;
    }

    /// <summary>
    /// Returns null when the request fails or the reply is not valid JSON.
    /// </summary>
    public static Answer AnsweredPost(String act, params String[] pp)
    {
        String s = Post(act, pp);

        if (s == null)
            return null;

        try
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Answer>(s);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static String Post(String act, params String[] pp)
    {
        String ret = "";
        
        List<String> ll = new List<string>();
        ll.AddRange(new String[] { "module", "kdcserver", "act", act });
        if (pp.Length > 0)
            ll.AddRange(pp);

        // The random rnd value makes each URL distinct, so an intermediate cache cannot serve an
        // old reply.
        bool b = Utils.Http.postForm(url_ + "?rnd=" + rnd.Next(9999999).ToString(), ref ret, ll.ToArray());

        if (b)
            return ret;
        else
            return null;
    }

    private static Boolean Ping ( out Answer ans)
    {
        // Status "0" means idle and "1" means busy. The idle-since time is sent only when idle.
        ans = AnsweredPost("ping", "name", name_, "status", (Mode == Modes.Idle ? "0" : "1"),
                              "idle", (Mode == Modes.Idle ? DTime.Toyyyy_MM_ddHHmmSS(new DTime(idleStart_), "-") : ""),
                              "period", Period.ToString(), "hostname", Environment.MachineName.ToUpper());

        Logger.Trace("Period: "+Period + ", Ping: " + (ans == null || !ans.Ok ? "ERROR" : "OK"));

        return ans != null && ans.Ok;
    }

    /// <summary>
    /// Runs every message in the batch and reports status 1 for success or 2 for failure. It then
    /// clears the list and goes idle, which lets PingLoop accept the next batch.
    /// </summary>
    private static void MessageLoop(object o)
    {
        while (!Aborted)
        {
            try
            {
                if (List.Length > 0)
                {
                    foreach (Message msg in List)
                    {
                        String reason = "";
                        bool processed = Process(msg, ref reason);

                        Answer ans = AnsweredPost("answer", "id", msg.id.ToString(), "status", processed ? "1" : "2", "answer", reason);

                        if (ans != null && !ans.Ok)
                        {
                            Logger.Log(ans.MSG);
                        }
                    }

                    // If an exception is thrown earlier in the pass, this is skipped, and the
                    // whole batch, including messages already run, is processed again a second
                    // later.
                    List = null;
                    Mode = Modes.Idle;
                }

                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
                
            }
        }
    }
    
    /// <summary>
    /// Runs a full sync at most once a minute, counted from the end of the previous run. The first
    /// run is about one minute after start.
    /// </summary>
    private static void UpdatesLoop (object o)
    {
        while (!Aborted)
        {
            if (DateTime.Now > lastUpdate_.AddMinutes(1))
            {
                try
                {
                    UpdatesStorage.Start(name_, UpdateDirectory);

                    if (UpdateDirectory != null && UpdateDirectory.Exists )
                    {
                        FileInfo[] ff = UpdateDirectory.GetFiles();
                        DTime lastUpdated = null;

                        foreach (FileInfo fi in ff)
                            if (lastUpdated == null || fi.LastWriteTime > lastUpdated.Value)
                                lastUpdated = new DTime(fi.LastWriteTime);

                        // Any update file whose newest write is over a minute old triggers a
                        // restart, so files copied within the last minute postpone it.
                        if (lastUpdated != null && lastUpdated.Value < DateTime.Now.AddMinutes(-1))
                        {
                            Aborted = true;

                            Logger.Log("Restarting for update...");

                            if (GUI != null)
                                GUI.Message("TELBELIA Update Module", "Restarting for Update...", 1000);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.Message);
                }

                lastUpdate_ = DateTime.Now;
            }

            Thread.Sleep(1000);
        }
    }

    private static void PingLoop(object o)
    {
        while (!Aborted)
        {
            try
            {
                // After 3 min (180000 ms) idle with a changed period, the period returns to 60000
                // ms and the idle clock restarts.
                if (Mode == Modes.Idle && IdleStart < DateTime.Now.AddMilliseconds(-1 * TELBELIAHttpServer.reset_period) && Period != TELBELIAHttpServer.default_period)
                {
                    Period = TELBELIAHttpServer.default_period;
                    IdleStart = DateTime.Now;
                }

                Answer ans;

                if (Ping(out ans))
                {
                    // New messages are taken only when idle, so a running batch is never replaced.
                    if (ans != null && mode_ == Modes.Idle && ans.LIST != null && ans.LIST.Count > 0)
                    {
                        Mode = Modes.Buzy;

                        List = ans.LIST.ToArray();
                    }
                }

                // An exception skips this sleep, so after an error the loop retries at once.
                Thread.Sleep(Period);

            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
        }
    }

    public static void Start(String name, bool server, String updatePath = null)
    {
        server_ = server;
        name_ = name;

        if (updatePath != null)
        {
            // updatePath is appended to the executable directory. A directory that does not exist
            // leaves UpdateDirectory null, which turns off the restart check.
            UpdateDirectory = new DirectoryInfo(App.ExecutableDir + updatePath);

            if (!UpdateDirectory.Exists)
                UpdateDirectory = null;
        }

        threadMessage_.Start();

        threadPing_.Start();

        if (server_)
        {
            threadUpdates_.Start();
        }
    }
}
