using System;
using System.IO;
using nSpotify;

namespace Spotifier_Helper
{
    class Program
    {
        /// <summary>
        /// Runs only while a process named "NotifierMiniplayer" exists. If none is running at
        /// start, the loop is skipped and listening stops right after the first write. Polling
        /// every 100 ms means shutdown can lag the parent by about that long.
        /// </summary>
        static void Main(string[] args)
        {
            // Launch the Listener that prints the current track info into the "output.ini" file
            eventListenerOutput outputObj = new eventListenerOutput();

            // Get the process of "Notifier Miniplayer" and if exist - keep the process alive!
            // when the process is closed - kill the listener process as well
            while (System.Diagnostics.Process.GetProcessesByName("NotifierMiniplayer").Length != 0)
            {
                // During the time - send a message to CPU to keep this loop to sleep!
                // we want this helper process to run smoothly in the background
                System.Threading.Thread.Sleep(100);
            }

            // The parent process "Notifier Miniplayer" closed - stop the listening of the Listener Process
            outputObj.stopListening();
        }

        /// <summary>
        /// Owns one EventProvider, and creating an instance starts listening at once.
        /// </summary>
        private class eventListenerOutput
        {
            // the EventProvider object
            protected EventProvider eventProvider;

            /// <summary>
            /// class constructor that start listening to events from the player
            /// </summary>
            public eventListenerOutput()
            {
                // start listening to events
                startListening();
            }

            /// <summary>
            /// This function calls the "writeToOutput" function whenever event occures
            /// </summary>
            public void startListening()
            {
                // Create the "EventProvider" object
                eventProvider = new EventProvider();
                // add event listeners
                eventProvider.TrackChanged += onTrackChange;
                // Both handlers rewrite the whole file, so a play/pause change also rewrites the
                // track section.
                eventProvider.PlayStateChanged += onPlayChange;

                // The provider is never started here: the Start call at the end of writeToOutput
                // is what begins listening, so this first write must stay after the handlers are
                // attached. It also fills the file with the current state before any event
                // arrives.
                writeToOutput();
            }

            /// <summary>
            /// This function stops the event listening
            /// </summary>
            public void stopListening()
            {
                // stop the event provider
                eventProvider.Stop();
            }

            /// <summary>
            /// This function triggers when the current track is being changed!
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void onTrackChange(object sender, TrackChangedEventArgs e)
            {
                // update the changes to output
                writeToOutput();
            }

            /// <summary>
            /// This function triggers when the current track state of playing/pause has changed
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void onPlayChange(object sender, PlayStateChangedEventArgs e)
            {
                // update the changes to output
                writeToOutput();
            }

            /// <summary>
            /// This function generates the output.ini file with the playing track info
            /// The file path is "./output.ini"
            /// The output file contains info about wheter is paused/running and the track info
            /// </summary>
            private void writeToOutput()
            {
                // stop listening until writing done
                eventProvider.Stop();

                // The provider stays stopped during the query and write so that no handler runs a
                // second write at the same time. A null track makes the field reads throw. That is
                // caught below, the previous file is left as it was, and listening still resumes.
                try
                {
                    // Get the status from the spotify client
                    Status status = Spotify.DataProviderInstance.UpdateStatus();
                    // Get the track info from the status component
                    Track trackInfo = status.Track;

                    // Generate the settings part of the ini file
                    string flagsSec = "[Flags]\n" +
                        "playing=" + status.Playing.ToString().ToLower() + "\n";

                    // Generate the track info part of the ini file
                    string trackInfoSec = "[TrackInfo]\n" +
                        "name=" + trackInfo.Name + "\n" +
                        "artist=" + trackInfo.Artist + "\n" +
                        "album=" + trackInfo.Album + "\n";

                
                    // print to the terminal for debug
                    Console.WriteLine(flagsSec + "\n" + trackInfoSec);

                    // Write the content into "output.ini" file
                    File.WriteAllText("output.ini", flagsSec + "\n" + trackInfoSec + "------\n");
                }
                catch (Exception e)
                {
                    // a failed query or write must not stop the listening: report it and go on
                    Console.WriteLine(e.Message);
                }

                // Start the listening after we done writing the output
                eventProvider.Start();
            }
        }
    }
}
