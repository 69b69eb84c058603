// Stand-in for Unity's UI (UnityEngine.UI): Graphic and Image. Nothing is drawn; the values are held.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new(1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
    }
}
