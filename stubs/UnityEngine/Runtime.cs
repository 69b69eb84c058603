// Stand-in for Unity's Time and Random. No frames run here on their own: Time's values are plain static properties,
// set through their setters or moved by Object.StepFrame. Random draws from an unseeded System.Random.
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
