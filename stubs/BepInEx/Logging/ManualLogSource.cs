// Stand-in for BepInEx (not the real library): a log source that prints one line per message to stdout.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object Gate = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        // e.g. "[Info   :Why Sleep Alone?] text"
        void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (Gate) Console.Out.WriteLine(line);
        }
    }
}
