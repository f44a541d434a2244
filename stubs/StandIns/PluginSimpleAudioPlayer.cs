// Stand-in for Xam.Plugin.SimpleAudioPlayer: the phone's speaker; playing prints what it plays.
using StandIns;

namespace Plugin.SimpleAudioPlayer.Abstractions
{
    public interface ISimpleAudioPlayer
    {
        bool Load(string fileName);
        void Play();
    }
}

namespace Plugin.SimpleAudioPlayer
{
    using Plugin.SimpleAudioPlayer.Abstractions;

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new Player();

        class Player : ISimpleAudioPlayer
        {
            string loaded;
            /// <summary>
            /// This gives true for any name without opening the file, unlike the plug-in.
            /// </summary>
            public bool Load(string fileName) { loaded = fileName; return true; }
            public void Play() => Terminal.Out.WriteLine($"[sound] {loaded}");
        }
    }
}
