// Stand-in for Unity's Time and Random. No frames run here: Time's values are plain static properties that
// tests set through their setters. Random draws from a System.Random.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Random
    {
        private static System.Random source = new();

        public static float value => (float)source.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }
}
