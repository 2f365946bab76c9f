// Stand-in for Unity's UI components: they hold their values, nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color = new Color(1, 1, 1, 1);
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class Text : Graphic {
        public string text = "";
        public int fontSize = 14;
        public bool resizeTextForBestFit;
        public int resizeTextMaxSize = 40, resizeTextMinSize = 10;
        /// <summary>
        /// Both overflow modes start as Overflow here, while Unity's Text starts with Wrap and
        /// Truncate.
        /// </summary>
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Overflow;
        public VerticalWrapMode verticalOverflow = VerticalWrapMode.Overflow;
    }
    public class Image : Graphic { public Sprite sprite; }
    public class InputField : MonoBehaviour { public string text = ""; }
    public class Scrollbar : MonoBehaviour { }
    public class ScrollRect : MonoBehaviour {
        public RectTransform viewport;
        public Scrollbar verticalScrollbar;
    }
}
