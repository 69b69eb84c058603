// Stand-in for Unity's built-in components and assets the files touch: Collider, Animator, Texture2D,
// ParticleSystemForceField. A collider's bounds are a plain world-space box that tests set.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Bounds bounds { get; set; }
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        // Coordinates outside the texture read its nearest edge.
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
    }

    public class ParticleSystemForceField : Behaviour
    {
        public float endRange { get; set; }
    }
}
