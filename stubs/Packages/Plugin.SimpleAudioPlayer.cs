// Stand-in for Xam.Plugin.SimpleAudioPlayer (not served by NuGet here; no sound device):
// it loads, plays, stops and is released without sound.
using System;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer : IDisposable
    {
        event EventHandler PlaybackEnded;
        bool IsPlaying { get; }
        bool Load(string fileName);
        void Play();
        void Stop();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SilentPlayer();

        class SilentPlayer : ISimpleAudioPlayer
        {
            /// <summary>
            /// Handlers are dropped, so PlaybackEnded never fires here, unlike the plugin, which
            /// raises it when playback finishes.
            /// </summary>
            public event EventHandler PlaybackEnded { add { } remove { } }
            public bool IsPlaying { get; private set; }
            string loadedFile;

            public bool Load(string fileName)
            {
                loadedFile = fileName;
                return true;
            }

            public void Play() => IsPlaying = loadedFile != null;

            public void Stop() => IsPlaying = false;

            public void Dispose() { Stop(); loadedFile = null; }
        }
    }
}
