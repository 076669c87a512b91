/*
 * Runs the helper end to end by loading its assembly and invoking its entry point, feeding it
 * player status through the JSON file that nSpotify polls and checking the output.ini it writes.
 * Each test writes a status, starts the helper on a background task, then polls output.ini for the
 * expected text. One test keeps a process named NotifierMiniplayer alive and expects each change
 * written until it is killed; the other expects one write and then the helper's end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Spotifier_Helper.Tests
{
    public class HelperTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty temporary folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public HelperTests()
        {
            // The relative names status.tmp, status.json and output.ini all resolve here.
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable("SPOTIFY_STATUS", Path.Combine(folder, "status.json"));
        }

        // Changes the player's status as an editor would: a new file moved over the old one
        private void setStatus(bool playing, string name)
        {
            File.WriteAllText("status.tmp", "{\"playing\": " + playing.ToString().ToLower() +
                ", \"track\": {\"name\": \"" + name + "\", \"artist\": \"Artist\", \"album\": \"Album\"}}");
            // Overwriting by a move replaces status.json in one step instead of rewriting it in
            // place.
            File.Move("status.tmp", "status.json", true);
        }

        private static string output(bool playing, string name)
        {
            return "[Flags]\nplaying=" + playing.ToString().ToLower() + "\n\n[TrackInfo]\nname=" + name + "\nartist=Artist\nalbum=Album\n------\n";
        }

        private static void waitForOutput(string expected)
        {
            // Waits up to 100 × 50 ms, about 5 s; the assert then reports the last content seen.
            for (int i = 0; i < 100 && !(File.Exists("output.ini") && File.ReadAllText("output.ini") == expected); i++)
                Thread.Sleep(50);
            Assert.Equal(expected, File.ReadAllText("output.ini"));
        }

        private static Task runHelper()
        {
            return Task.Run(() => Assembly.Load("Spotifier_Helper").EntryPoint.Invoke(null, new object[] { new string[0] }));
        }

        [Fact]
        public async Task WritesEachChangeWhileMiniplayerRunsThenEnds()
        {
            // Started with 60, this gives a process named NotifierMiniplayer that lives 60
            // seconds.
            File.CreateSymbolicLink("NotifierMiniplayer", "/bin/sleep");
            using Process miniplayer = Process.Start("./NotifierMiniplayer", "60");
            Task helper;
            try
            {
                setStatus(true, "First");
                helper = runHelper();
                waitForOutput(output(true, "First"));

                setStatus(true, "Second");
                waitForOutput(output(true, "Second"));
                setStatus(false, "Second");
                waitForOutput(output(false, "Second"));

                // a write that fails while output.ini is locked does not stop the listening
                using (new FileStream("output.ini", FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    setStatus(true, "Second");
                    // About three 100 ms polls fall within these 300 ms while output.ini cannot be
                    // opened.
                    Thread.Sleep(300);
                }
                setStatus(true, "Third");
                waitForOutput(output(true, "Third"));
            }
            finally
            {
                // a failing test leaves no stand-in running for the next one
                miniplayer.Kill();
                miniplayer.WaitForExit();
            }
            // After the kill the helper must finish within 5 s, else WaitAsync throws
            // TimeoutException.
            await helper.WaitAsync(TimeSpan.FromSeconds(5));
        }

        [Fact]
        public async Task WritesOnceAndEndsWithoutMiniplayer()
        {
            setStatus(false, "Only");
            await runHelper().WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(output(false, "Only"), File.ReadAllText("output.ini"));

            // the helper has stopped listening: a later change is not written
            setStatus(true, "Later");
            Thread.Sleep(500);
            Assert.Equal(output(false, "Only"), File.ReadAllText("output.ini"));
        }
    }
}
