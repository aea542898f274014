/*
 * Tests that run TorroFen's Main through reflection with a chosen argument count, wait limit and
 * pre-raised named event, then check its exit code, its trimmed console output or the lines it
 * appends to its log. Each test goes through Run, which raises the signal first, swaps Console.Out
 * for a StringWriter during the call and restores it afterwards, so console redirection is shared
 * process state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace TorroFen.Tests{
	/// <summary>
	/// Runs TorroFen's own Main in this process: Mono keeps named events inside one process, so
	/// only here can a test raise the helper's signal. A test sets the event before Main opens it.
	/// </summary>
	public class ProgramTests{
        static readonly Assembly torroFen = Assembly.Load("TorroFen");

        /// <summary>
        /// Builds argCount placeholder arguments "arg0", "arg1" and so on, and puts waitLimit at
        /// index 18. For example, 19 arguments with "300" give args[18] = "300".
        /// </summary>
        static string Run(int argCount, string waitLimit, string signal, out int exitCode)
        {
            // Kept open until Main has run, so the signalled event lives until Main opens it.
            EventWaitHandle signalHandler = null;
            if (signal != null)
            {
                signalHandler = new EventWaitHandle(false, EventResetMode.AutoReset, signal);
                signalHandler.Set();
            }
            string[] args = Enumerable.Range(0, argCount).Select(i => "arg" + i).ToArray();
            // Index 18 exists only when there are at least 19 arguments, so with 2 arguments
            // waitLimit is not used.
            if (argCount > 18)
                args[18] = waitLimit;
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is not public, so it has to be found with NonPublic and Static binding
                // flags, and its boxed result is cast to int.
                MethodInfo main = torroFen.GetType("TorroFen.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                exitCode = (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
                GC.KeepAlive(signalHandler);
            }
            return output.ToString();
        }

        [Theory]
        [InlineData("SuccessSignEvent", 0, "")]
        [InlineData("FailSignEvent", -4, "Fail Sign")]
        [InlineData("NoSmartCardEvent", -6, "No SmartCard")]
        [InlineData("WrongPinEvent", -5, "Wrong Pin")]
        [InlineData("NoCertificateEvent", -3, "No Certificate")]
        [InlineData("WrongPDFEvent", -2, "Wrong PDF")]
        [InlineData("NoLibraryEvent", -9, "No Library")]
        [InlineData("LockedCardEvent", -8, "Locked Card")]
        public void EachSignalGivesItsExitCodeAndLine(string signal, int expectedCode, string expectedLine)
        {
            int exitCode;
            string output = Run(19, "10000", signal, out exitCode);

            Assert.Equal(expectedCode, exitCode);
            Assert.Equal(expectedLine, output.Trim());
        }

        [Fact]
        public void NoSignalWithinTheWaitLimitTimesOut()
        {
            int exitCode;
            // A 300 wait limit with no event raised lets the wait run out, which the test expects
            // as -7.
            string output = Run(19, "300", null, out exitCode);

            Assert.Equal(-7, exitCode);
            Assert.Equal("proxiesApp Timeout res=7", output.Trim());
        }

        [Fact]
        public void FewerThanNineteenArgumentsFail()
        {
            int exitCode;
            string output = Run(2, null, null, out exitCode);

            Assert.Equal(-1, exitCode);
            Assert.StartsWith("TorroFen failed with error", output);
        }

        [Fact]
        public void ARunAppendsItsLinesToTheLog()
        {
            // The log sits next to the TorroFen assembly, and the text from before this run is
            // kept so that only the newly appended lines are checked.
            string logfile = Path.Combine(Path.GetDirectoryName(torroFen.Location), "TorroFen.log");
            string before = File.Exists(logfile) ? File.ReadAllText(logfile) : "";
            int exitCode;
            Run(19, "10000", "WrongPinEvent", out exitCode);

            string after = File.ReadAllText(logfile);
            Assert.StartsWith(before, after);
            // Splitting on the platform newline and dropping empty entries leaves only this run's
            // lines, so the first and last can be compared.
            string[] lines = after.Substring(before.Length).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.EndsWith(" proxiesApp Started", lines.First());
            Assert.EndsWith(" proxiesApp exited res = 3", lines.Last());
        }
    }

}
