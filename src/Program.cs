/*
 * Console entry point: installs a ConsoleForm as TELBELIAHttpServer.GUI, starts it from the
 * arguments, and keeps the process alive until the form's Abort signals Aborted.
 */
using System;
using System.Threading;

using Utils;

public static class Program
{
    private class ConsoleForm : TELBELIAHttpServer.IForm
    {
        public ManualResetEvent Aborted = new ManualResetEvent(false);

        public void Abort()
        {
            Aborted.Set();
        }

        public void Message(String title, String msg, int timeout)
        {
            Logger.Log(title + ": " + msg);
        }

        public void Log(String msg)
        {
            Logger.Log(msg);
        }
    }

    public static void Main(String[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: ZaldeTra OFFICE true|false [update folder]");
            return;
        }

        ConsoleForm form = new ConsoleForm();
        TELBELIAHttpServer.GUI = form;
        // Enum.Parse throws unless the first argument names an OfficeInfo.IDs member, and
        // Convert.ToBoolean throws unless the second reads true or false; a missing third argument
        // becomes null.
        TELBELIAHttpServer.Start(Enum.Parse<OfficeInfo.IDs>(args[0]).ToString(), Convert.ToBoolean(args[1]), args.Length > 2 ? args[2] : null);

        form.Aborted.WaitOne();
    }
}
