// Stand-in for Unity's Rigidbody and Sprite: type names only, as the files use no member of them.
namespace UnityEngine
{
    public class Rigidbody : Component { }
    public class Sprite : Object { }
}
