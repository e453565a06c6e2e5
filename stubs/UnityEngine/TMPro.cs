// Stand-in for TextMeshPro's text components (TMPro): TMP_Text and TextMeshProUGUI hold their text and sizing.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        private string shown = "";

        // A property, as the mod finds it by reflection.
        public string text
        {
            get => shown;
            set => shown = value ?? "";
        }

        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
