// Stand-in for Unity: type names only; each moves to its own file once the files use a member of it.
namespace UnityEngine
{
    public static class Input { }
    public static class Debug { }
    public static class Physics { }
    public enum KeyCode { }
    public class Rigidbody : Component { }
    public class Renderer : Component { }
    public class Sprite : Object { }
    public class Material : Object { }
}

namespace UnityEngine.EventSystems
{
}

namespace UnityEngine.Rendering
{
}
