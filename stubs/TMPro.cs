// Stand-in for TextMeshPro: text is measured, not drawn.
using UnityEngine;

namespace TMPro {
    public enum TextAlignmentOptions { Center }

    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Component {
        public string text;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public Color color;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping, raycastTarget = true;
        public float preferredHeight { get; private set; }

        // Each line of the text is 1.2 times the font size high; nothing is wrapped.
        public void ForceMeshUpdate() { preferredHeight = (text ?? "").Split('\n').Length * fontSize * 1.2f; }
    }
}
