// Stand-in for Unity's RectTransform (UnityEngine): a Transform of UI elements; anchoredPosition is a plain value.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }
}
