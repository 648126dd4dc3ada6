/*
 * End-to-end tests that launch the ZaldeTra program as a separate dotnet process and steer it
 * through the control service's queue. Messages queued for an office are picked up by the program,
 * answered with a status, and read back together with its pings. Queue posts a message, Answers
 * polls until every given message has a status, and Start runs the program with its standard
 * output captured. Parallel test runs are turned off for the whole assembly, because these tests
 * share the control queue, the files beside the executable, robot processes and the machine's
 * hostname.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Newtonsoft.Json.Linq;
using Utils;
using Utils.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    static JObject Control(params String[] namesAndValues)
    {
        String answer = "";
        // Arguments are alternating form names and values appended after the module field; the
        // reply is parsed as JSON, so a failed post or a non-JSON answer fails the test.
        Assert.True(Http.postForm("https://www.datacenter.example/data/update/srv.php", ref answer, new String[] { "module", "kdcserver" }.Concat(namesAndValues).ToArray()));

        return JObject.Parse(answer);
    }

    static int Queue(String office, String code, String data = "")
    {
        // Returns the ID the service assigns to the queued message, which Answers later uses to
        // find its reply.
        return (int)Control("act", "queue", "name", office, "code", code, "data", data)["ID"];
    }

    static JToken[] Answers(String office, int[] ids)
    {
        // Polls every half second for up to 90 seconds until all messages have a status; on
        // timeout it returns them anyway, so the caller's assertions fail on the null status.
        // First throws if an ID is missing from the office's list.
        DateTime end = DateTime.Now.AddSeconds(90);
        JToken[] answers;

        do
        {
            Thread.Sleep(500);
            answers = ids.Select(id => Control("act", "read", "name", office)["MESSAGES"].First(m => (int)m["id"] == id)).ToArray();
        }
        while (answers.Any(m => m["status"] == null) && DateTime.Now < end);

        return answers;
    }

    static Process Start(String workingFolder, params String[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet");
        // Runs the ZaldeTra.dll beside the test assembly; the working folder matters because the
        // program resolves relative paths against it.
        info.ArgumentList.Add(App.ExecutableDir + "ZaldeTra.dll");
        foreach (String a in args)
            info.ArgumentList.Add(a);
        info.WorkingDirectory = workingFolder;
        // Callers start ReadToEndAsync at once, so a full output pipe cannot stall the child.
        info.RedirectStandardOutput = true;

        return Process.Start(info);
    }

    [Fact]
    public void MessagesAreAnsweredAndAbortEndsTheProgram()
    {
        // Stops leftover robots so the process count starts at zero, and counts existing log lines
        // so only the starts made by this test are checked.
        BillingRobotController.StopAll();
        String robots = Path.GetDirectoryName(BillingRobotController.Path) + "/GHPBrowser.log";
        int started = File.Exists(robots) ? File.ReadAllLines(robots).Length : 0;
        // The messages are queued before the program starts, so it finds all four on its first
        // read.
        int[] first = { Queue("PSS", "setperiod", "1000"), Queue("PSS", "trace-off"), Queue("PSS", "startghprobot", "2"), Queue("PSS", "nosuchcode") };

        Process p = Start(Path.GetTempPath(), "PSS", "false");
        var output = p.StandardOutput.ReadToEndAsync();
        JToken[] answers = Answers("PSS", first);

        // Known codes get status 1, while the unknown code gets 2 with a not-implemented answer.
        Assert.Equal(new int?[] { 1, 1, 1, 2 }, answers.Select(m => (int?)m["status"]));
        Assert.Equal("Processing of messages Not Implemented yet", (String)answers[3]["answer"]);
        // startghprobot with 2 started two robots, each logging -webcon.
        Assert.Equal(2, BillingRobotController.Processes.Length);
        Assert.Equal(new String[] { "-webcon", "-webcon" }, File.ReadAllLines(robots).Skip(started).Select(l => l.Split("started: ")[1]));
        // The latest ping still shows the 60000 period, so the queued setperiod 1000 shows in
        // pings only later, as checked after exit.
        JToken ping = Control("act", "read", "name", "PSS")["PINGS"].Last;
        Assert.Equal(new String[] { "0", "60000", "DEVELOP" }, new String[] { (String)ping["status"], (String)ping["period"], (String)ping["hostname"] });

        // trace-on comes before stopghprobot, so that message is echoed while startghprobot,
        // handled under trace-off, is not; abort then ends the program.
        int[] second = { Queue("PSS", "trace-on"), Queue("PSS", "stopghprobot"), Queue("PSS", "abort") };

        Assert.True(p.WaitForExit(100 * 1000));
        Assert.Equal(new int?[] { 1, 1, 1 }, Answers("PSS", second).Select(m => (int?)m["status"]));
        Assert.Empty(BillingRobotController.Processes);
        Assert.Equal("1000", (String)Control("act", "read", "name", "PSS")["PINGS"].Last["period"]);
        // Period: 60000 in the output confirms the first cycle ran at the default period.
        Assert.Contains("Period: 60000, Ping: OK", output.Result);
        Assert.DoesNotContain("Message: startghprobot", output.Result);
        Assert.Contains("Message: stopghprobot", output.Result);
    }

    [Fact]
    public void UpdateCycleTransfersRunsTheScenarioAndStopsForAnUpdate()
    {
        // work is the program's working folder, and source is the folder put as a package under a
        // unique name.
        String work = Directory.CreateTempSubdirectory().FullName;
        String source = Directory.CreateTempSubdirectory().FullName;
        String name = "scenario_" + Guid.NewGuid().ToString("N");
        String err = "";
        File.WriteAllText(source + "/s.dll", "from the scenario");
        // Putting from the test process needs UpdatesStorage logged in as TELBELIA with its
        // records loaded.
        UpdatesStorage.UserName = "TELBELIA";
        UpdatesStorage.LoadRecords();
        Assert.True(UpdatesStorage.PutFolder(OfficeInfo.IDs.TELBELIA, name, source, "", ref err), err);

        // On Linux a backslash is a plain filename character, so this is a single directory; a
        // Windows-style path such as c:\kdccenter_bin\kdcdata, taken as relative, resolves inside
        // the working folder. app.exe gets random content, so it differs on each run.
        Directory.CreateDirectory(work + "/c:\\kdccenter_bin\\kdcdata");
        File.WriteAllText(work + "/c:\\kdccenter_bin\\kdcdata/app.exe", Guid.NewGuid().ToString());
        String scenario = App.ExecutableDir + "scenario.enc";
        // The scenario is one CRLF-ended getfolder line, GZip-compressed and then encrypted with
        // FTPUtils' keys and PKCS7 padding; its relative destination got lands in the working
        // folder.
        byte[] lines = Pack.GZipCompress(Encoding.UTF8.GetBytes("getfolder,TELBELIA," + name + ",got\r\n"));
        File.WriteAllBytes(scenario, Pack.Encrypt(lines, FTPUtils.Key16, FTPUtils.Key32, PaddingMode.PKCS7));
        // An update folder holding a ZaldeTra.dll dated two minutes back is what the run must
        // answer with Restarting for update.
        String update = Directory.CreateDirectory(App.ExecutableDir + "update").FullName;
        File.WriteAllText(update + "/ZaldeTra.dll", "");
        File.SetLastWriteTime(update + "/ZaldeTra.dll", DateTime.Now.AddMinutes(-2));
        Queue("TELBELIA", "setperiod", "1000");

        try
        {
            // The third argument names the update folder under the executable folder.
            Process p = Start(work, "TELBELIA", "true", "update");
            var output = p.StandardOutput.ReadToEndAsync();

            Assert.True(p.WaitForExit(100 * 1000));
            Assert.Contains("folder: application_TELBELIATransfer; from TELBELIA; sent successfully", output.Result);
            Assert.Contains("Restarting for update...", output.Result);
            Assert.Equal("from the scenario", File.ReadAllText(work + "/got/s.dll"));
        }
        finally
        {
            // Removing the scenario and the update folder keeps later runs from executing the
            // scenario or restarting.
            File.Delete(scenario);
            Directory.Delete(update, true);
        }
    }

    [Fact]
    public void UpdateCycleOutlivesAnUpdateFolderThatIsGone()
    {
        // The update folder exists at start and is deleted five seconds in; the program must keep
        // running for 70 seconds rather than stop, and then exit with code 0 on abort.
        String update = Directory.CreateDirectory(App.ExecutableDir + "gone").FullName;
        Queue("GSTATION", "setperiod", "1000");

        Process p = Start(Directory.CreateTempSubdirectory().FullName, "GSTATION", "true", "gone");
        Thread.Sleep(5000);
        Directory.Delete(update);

        Assert.False(p.WaitForExit(70 * 1000));
        Queue("GSTATION", "abort");
        Assert.True(p.WaitForExit(30 * 1000));
        Assert.Equal(0, p.ExitCode);
    }
}
