/*
 * Finds, launches and kills copies of the GHPBrowser executable kept in a "billing" folder beside
 * the application's own directory. Path and UpdatePath are both built from the parent of
 * App.ExecutableDir. Start launches a number of copies parsed from its argument, and StopAll kills
 * every running process with that name.
 */
using System;
using System.Collections.Generic;
using Utils;

using System.IO;

using System.Diagnostics;
using Utils.Service;

public static class BillingRobotController
{
    /// <summary>
    /// Used both to build the executable path and to find running processes, since
    /// GetProcessesByName takes the name without ".exe".
    /// </summary>
    private static String name_ = "GHPBrowser";
    public static String UpdatePath
    {
        get
        {
            DirectoryInfo curr = new DirectoryInfo(App.ExecutableDir);
            if (curr.Exists)
            {
                // For an executable folder C:\app\bin this gives C:\app/billing/update.
                return curr.Parent.FullName + @"/billing/update";
            }

            return null;
        }
    }

    public static String Path
    {
        get
        {
            DirectoryInfo curr = new DirectoryInfo(App.ExecutableDir);
            if (curr.Exists)
            {
                return curr.Parent.FullName + @"/billing/" + name_ + ".exe";
            }

            // An empty string rather than null, so File.Exists(Path) in Start simply returns
            // false.
            return "";
        }
    }

    public static Process[] Processes
    {
        get
        {
            return Process.GetProcessesByName(name_);
        }
    }

    public static Dictionary<String, Process> Register = new Dictionary<string, Process>();

    public static void StopAll()
    {
        Process[] pp = Process.GetProcessesByName(name_);

        foreach (Process p in pp)
        {
            p.Kill();
            // Waits at most 1 * 60 * 1000 = 60000 ms, one minute, for each killed process before
            // moving to the next.
            p.WaitForExit(1 * 60 * 1000);
        }
    }

    public static void Start(String data)
    {
        Logger.Trace("Start: " + data);
        Logger.Trace("Start: " + Path);

        if (File.Exists(Path))
        { 
            Logger.Trace("exists");

            // Defaults to one copy. Data "3" starts three copies, non-numeric data such as "abc"
            // keeps 1, and "0" or a negative number starts none.
            int length = 1;
            try
            {
                length = Convert.ToInt32(data);
            }
            catch (Exception)
            {}

            try
            {
                for (int i = 0; i < length; i++)
                {
                    Logger.Trace(i.ToString());

                    // Each copy gets the "-webcon" argument and runs with the executable's own
                    // folder as its working directory.
                    ProcessStartInfo info = new ProcessStartInfo(Path);
                    info.Arguments = "-webcon";
                    info.CreateNoWindow = false;
                    info.WorkingDirectory = new FileInfo(Path).DirectoryName;
                    info.ErrorDialog = true;
                    info.UseShellExecute = false;

                    Process.Start(info);
                }
            }
            catch (Exception e)
            {
                // An exception from any start ends the loop, and copies already started keep
                // running.
                Logger.Log(e.Message);
            }
        }
        else
        {
            Logger.Log("Don't exists: " + Path);
        }
    }
}
