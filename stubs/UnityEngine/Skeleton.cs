// Stand-in for Unity: type names only; each moves to its own file once the files use a member of it.
namespace UnityEngine
{
    public class Rigidbody : Component { }
    public class Sprite : Object { }
}

namespace UnityEngine.EventSystems
{
}

namespace UnityEngine.Rendering
{
}
