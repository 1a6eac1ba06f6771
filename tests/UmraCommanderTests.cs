/*
 * Runs the Umra Commander executable under mono in a temporary folder, feeds its console input and
 * checks its output. Without the UI executable beside it, the Commander prints a notice and waits
 * for Enter. With the UI present, it re-prompts on wrong commands and then starts the UI, whose
 * log file shows the command it received. The last test checks the object-array Contains used for
 * command matching.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evtanix.Umra.Commander.Classes;
using Xunit;

namespace Readers.Tests
{
    public class UmraCommanderTests : IDisposable
    {
        /// <summary>
        /// The test's output folder, from which both executables are copied.
        /// </summary>
        static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
        string made;

        public void Dispose()
        {
            // Only tests that ran the Commander have a folder to remove.
            if (made != null) Directory.Delete(made, true);
        }

        // Copies the Commander (and the UI stand-in when asked) into a folder of its own and runs it
        // there with the given console input.
        string RunCommander(bool withUi, string input, out string folder)
        {
            // Stored in made as well, so Dispose deletes it.
            folder = made = Path.Combine(Path.GetTempPath(), "umra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(BuildDir, "Evtanix.Umra.Commander.exe"), Path.Combine(folder, "Evtanix.Umra.Commander.exe"));
            if (withUi)
                File.Copy(Path.Combine(BuildDir, "Evtanix.Umra.UI.exe"), Path.Combine(folder, "Evtanix.Umra.UI.exe"));
            ProcessStartInfo info = new ProcessStartInfo("mono", "Evtanix.Umra.Commander.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(info))
            {
                p.StandardInput.Write(input);
                // Closing input gives the Commander end of input after the given lines.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                // All output is read before waiting for exit, so a full output pipe can't block
                // the child while the test waits for it.
                Assert.True(p.WaitForExit(30000));
                return output;
            }
        }

        [Fact]
        public void WithoutTheUiItSaysSoAndEndsOnEnter()
        {
            string output = RunCommander(false, "\n", out string folder);
            Assert.Contains("The Evtanix Umra UI application is not found in the current directory", output);
            Assert.Contains("Press enter to continue...", output);
            Assert.DoesNotContain("Enter the command", output);
        }

        [Fact]
        public void WrongCommandsAreAskedAgainThenTheUiStartsWithTheLowerCasedCommand()
        {
            string output = RunCommander(true, "help\n\nCONVERTORDERSINTOXMLFILES\n", out string folder);
            // Splitting on a phrase and subtracting one counts its occurrences: three prompts and
            // two re-asks for "help" and the empty line.
            Assert.Equal(3, output.Split(new[] { "Enter the command" }, StringSplitOptions.None).Length - 1);
            Assert.Equal(2, output.Split(new[] { "Please type true command" }, StringSplitOptions.None).Length - 1);

            string log = Path.Combine(folder, "Evtanix.Umra.UI.log");
            // Waits up to 100 × 200 ms, 20 seconds, for the UI to write its log, then 200 ms more
            // so the write can finish.
            for (int i = 0; i < 100 && !File.Exists(log); i++)
                Thread.Sleep(200);
            Thread.Sleep(200);
            Assert.Equal(new[] { "convertordersintoxmlfiles" }, File.ReadAllLines(log));
        }

        [Fact]
        public void ContainsMatchesByValueAndHandlesNull()
        {
            object[] commands = { "fixlogin", "database" };
            // No System.Linq is imported, so this Contains comes from the Commander's Classes
            // namespace. The string built from a char array is a separate instance, so a match
            // means it compares by value.
            Assert.True(commands.Contains(new string("database".ToCharArray())));
            Assert.False(commands.Contains("settings"));
            // A null search finds nothing in an array without nulls, but matches a null element.
            Assert.False(commands.Contains(null));
            Assert.True(new object[] { "a", null }.Contains(null));
        }
    }
}
