/*
 * Starts the helper program stored beside this assembly, passing it the caller's arguments with
 * their quoting kept. It then waits for the first of eight machine-wide named events that the
 * helper is expected to signal, or for a caller-given time limit, and turns the result into the
 * process exit code. Each step is written with a timestamp to TorroFen.log in the executable's
 * folder, under a lock that serializes writers inside this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorroFen{
	class Program{
        /// <summary>
        /// Serializes Write2Log calls within this process only; another process writing the same
        /// log is not covered.
        /// </summary>
        static object lockObj = new object();

        [STAThread]
        static int Main(string[] args)
        {
            int retval;
            bool isNew;
            int index;

            try
            {
                // The named events are created before the helper starts, so a signal the helper
                // sets on the same names stays pending on these handles until the wait below. As
                // auto-reset events, each one clears once a single wait consumes it.
                EventWaitHandle eventSuccessSignHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "SuccessSignEvent", out isNew);
                EventWaitHandle eventFailSignHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "FailSignEvent", out isNew);
                EventWaitHandle eventNoSmartCardHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "NoSmartCardEvent", out isNew);
                EventWaitHandle eventWrongPinHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "WrongPinEvent", out isNew);
                EventWaitHandle eventNoCertificateHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "NoCertificateEvent", out isNew);
                EventWaitHandle eventWrongPDFHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "WrongPDFEvent", out isNew);
                EventWaitHandle eventNoLibraryHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "NoLibraryEvent", out isNew);
                EventWaitHandle eventLockedCardHandler = new EventWaitHandle(false, EventResetMode.AutoReset, "LockedCardEvent", out isNew);
                Process p = new Process();
                // The helper is found in the directory of this assembly, not in the current
                // working directory.
                string ProcPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "proxiesApp.exe");
                p.StartInfo.FileName = ProcPath;
                string CommandLine = "";
                // Each argument is wrapped in quotes, with its quotes, the backslashes before them
                // and those at its end escaped, so the helper reads it back as given.
                for (index = 0; index < args.Length; index++)
                    CommandLine += "\"" + Regex.Replace(Regex.Replace(args[index], @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\" ";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.Arguments = CommandLine;
                // args[18] is the wait limit in milliseconds, so at least 19 arguments are
                // required; fewer throws and the outer catch returns -1. A non-numeric value also
                // lands there, before the helper is started.
                int Timeout = Convert.ToInt32(args[18]);
                p.Start();
                int result;
                Write2Log("proxiesApp Started");
                // WaitAny returns the array index of a signalled handle, so this order fixes the
                // switch cases below. For example, a WrongPinEvent signal returns 3 and becomes
                // exit code -5. A limit of -1 waits without end.
                result = WaitHandle.WaitAny(new WaitHandle[] { eventSuccessSignHandler, eventFailSignHandler, eventNoSmartCardHandler, eventWrongPinHandler, eventNoCertificateHandler, eventWrongPDFHandler, eventNoLibraryHandler, eventLockedCardHandler }, Timeout);
                // On timeout the exit code is -7, whatever result is set to.
                if (result == WaitHandle.WaitTimeout)
                {
                    Write2Log("proxiesApp Timeout res=7");
                    Console.WriteLine("proxiesApp Timeout res=7");
                    result = 7;
                    // Only the helper started here is killed; a kill that races with its exit is
                    // only logged.
                    try
                    {
                        if (!p.HasExited)
                            p.Kill();
                    }
                    catch (Exception) { Write2Log("proxiesApp exited"); }
                    retval = -7;

                }
                else
                {
                    // After any signal, the helper is killed if it is still running, so it does
                    // not outlive this process.
                    try
                    {
                        if (!p.HasExited)
                            p.Kill();
                    }
                    catch (Exception) { Write2Log("proxiesApp exited"); }
                    Write2Log("proxiesApp exited res = " + result.ToString());
                    // The index becomes a negative exit code: case 0 gives 0, case 1 gives -4,
                    // case 2 gives -6, case 3 gives -5, case 4 gives -3, case 5 gives -2, case 6
                    // gives -9, and case 7 gives -8.
                    switch (result)
                    {
                        case 0:
                            retval = 0;
                            break;

                        case 1:
                            Console.WriteLine("Fail Sign");
                            retval = -4;
                            break;
                        case 2:
                            Console.WriteLine("No SmartCard");
                            retval = -6;
                            break;
                        case 3:
                            Console.WriteLine("Wrong Pin");
                            retval = -5;
                            break;
                        case 4:
                            Console.WriteLine("No Certificate");
                            retval = -3;
                            break;
                        case 5:
                            Console.WriteLine("Wrong PDF");
                            retval = -2;
                            break;
                        case 6:
                            Console.WriteLine("No Library");
                            retval = -9;
                            break;
                        case 7:
                            Console.WriteLine("Locked Card");
                            retval = -8;
                            break;
                        default:
                            retval = 0;
                            break;

                    }

                }
            }
            catch (Exception e)
            {
                // GetHashCode identifies the exception object only; it is not an error code.
                Console.WriteLine("TorroFen failed with error " + e.Message + " : " + e.GetHashCode().ToString());
                Write2Log("TorroFen failed with error " + e.Message + " : " + e.GetHashCode().ToString());
                // Every exception, including too few arguments or a helper that cannot start, ends
                // with exit code -1.
                retval = -1;
            }
            return retval;
        }

        /// <summary>
        /// Adds one line, prefixed with the local date and time, to the log. The file is created on
        /// first use and appended to after that. Any error while writing is discarded, so logging
        /// never affects Main's exit code.
        /// </summary>
        public static void Write2Log(string msg)
        {
            string exeFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The path is built with a backslash separator, which assumes Windows paths.
            string logfile = exeFolder + @"\TorroFen.log";

            lock (lockObj)
            {
                try
                {
                    DateTime date = DateTime.Now;
                    // The date is turned into text with the current culture's default format.
                    msg = date + " " + msg;

                    if (!File.Exists(logfile))
                    {
                        using (StreamWriter writer = new StreamWriter(new FileStream(logfile, FileMode.Create, FileAccess.Write)))
                        {
                            writer.WriteLine(msg);
                        }
                    }
                    else
                    {
                        // Opening an existing file positions the stream at its start; the seek
                        // that follows moves it to the end, so earlier lines are kept rather than
                        // overwritten.
                        using (StreamWriter writer = new StreamWriter(new FileStream(logfile, FileMode.Open, FileAccess.Write)))
                        {
                            writer.BaseStream.Seek(0, SeekOrigin.End);
                            writer.WriteLine(msg);
                        }
                    }
                }
                catch (Exception) { }
            }
        }
    }

}
