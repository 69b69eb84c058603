// Stand-in for BepInEx's logging: a ManualLogSource writes plain lines to the console (warnings and errors to stderr).
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.Error.WriteLine($"[Warning:{sourceName}] {data}");
        public void LogError(object data) => Console.Error.WriteLine($"[Error  :{sourceName}] {data}");
    }
}
