// Stand-in for the BepInEx mod loader's log source: each message is one console line
// "[Level  :Source] text", as the loader's console prints it.
using System;

namespace BepInEx.Logging
{
    /// <summary>A named log source writing one console line per message: level, source, text.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}
