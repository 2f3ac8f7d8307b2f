// Stand-in for UnityEngine's Canvas/CanvasGroup, UnityEngine.UI's Image/RectMask2D and TextMeshPro's UGUI text: plain state, nothing is laid out or drawn.
namespace UnityEngine
{
    public class Canvas : Behaviour
    {
        // The top-most Canvas up the hierarchy (this one when no parent has a Canvas).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// The cast throws when the GameObject has a plain Transform. Unity's Graphic requires a
        /// RectTransform through RequireComponent, but this stub class carries no such attribute.
        /// </summary>
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Tiled = 2 }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
    }

    public class RectMask2D : MonoBehaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        Right = 516,
    }

    public enum TextOverflowModes { Overflow = 0 }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public float characterSpacing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
    }
}
