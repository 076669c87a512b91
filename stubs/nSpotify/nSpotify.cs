// Stand-in for the nSpotify library, which no package registry serves: only the members Spotifier Helper calls.
// The Spotify client is stood in for by a JSON status file, whose path the SPOTIFY_STATUS environment variable names:
// {"playing": true, "track": {"name": "...", "artist": "...", "album": "..."}}
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace nSpotify
{
    public record Track(string Name, string Artist, string Album);

    public record Status(bool Playing, Track Track);

    public class DataProvider
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Reads the player's status afresh from the status file
        /// </summary>
        public Status UpdateStatus()
        {
            return JsonSerializer.Deserialize<Status>(File.ReadAllText(Environment.GetEnvironmentVariable("SPOTIFY_STATUS")), options);
        }
    }

    public static class Spotify
    {
        public static DataProvider DataProviderInstance { get; } = new DataProvider();
    }

    public class TrackChangedEventArgs : EventArgs { }

    public class PlayStateChangedEventArgs : EventArgs { }

    /// <summary>
    /// While started, polls the player's status every 100 ms and raises an event for each change since the last poll
    /// </summary>
    public class EventProvider
    {
        private Timer timer;
        private Status last;

        public event EventHandler<TrackChangedEventArgs> TrackChanged;
        public event EventHandler<PlayStateChangedEventArgs> PlayStateChanged;

        public void Start()
        {
            // the first start takes the status to compare with; later ones go on from the last poll
            last ??= Spotify.DataProviderInstance.UpdateStatus();
            timer = new Timer(_ => poll(), null, 100, 100);
        }

        public void Stop()
        {
            timer?.Dispose();
        }

        private void poll()
        {
            Status before = last;
            try
            {
                last = Spotify.DataProviderInstance.UpdateStatus();
            }
            catch (Exception)
            {
                // a status that can't be read now is read again at the next poll
                return;
            }
            if (last.Track != before.Track)
                TrackChanged?.Invoke(this, new TrackChangedEventArgs());
            if (last.Playing != before.Playing)
                PlayStateChanged?.Invoke(this, new PlayStateChangedEventArgs());
        }
    }
}
