// Stand-in for Unity's UnityEngine.UI (Graphic, MaskableGraphic, Image, Text, Selectable, Button): plain holders; nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;

        // The alpha the last CrossFadeAlpha aimed at, reached at once (there is no screen to fade on).
        public float canvasAlpha = 1f;

        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasAlpha = alpha;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
    }
}
