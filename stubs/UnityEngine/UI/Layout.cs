// Stand-in for the Unity engine: UI layout components (LayoutElement, layout groups: holders of their values; ContentSizeFitter sizes a vertical group's rect).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Layout components only store their settings, and only ContentSizeFitter changes a rect,
    /// whereas Unity's layout groups arrange their children.
    /// </summary>
    public class LayoutElement : UIBehaviour
    {
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    // Sizes its rect to the layout group's preferred height: the active children's heights, the spacing and padding (vertical groups).
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        /// <summary>
        /// Unlike Unity, horizontalFit is ignored, and a child lacking a LayoutElement adds no
        /// height yet still counts for spacing.
        /// </summary>
        void LateUpdate()
        {
            var group = GetComponent<VerticalLayoutGroup>();
            if (verticalFit == FitMode.Unconstrained || !group) return;
            float height = group.padding.top + group.padding.bottom, count = 0;
            foreach (Transform child in transform)
            {
                if (!child.gameObject.activeSelf) continue;
                var element = child.GetComponent<LayoutElement>();
                if (element) height += Mathf.Max(Mathf.Max(0, element.minHeight), verticalFit == FitMode.PreferredSize ? element.preferredHeight : 0);
                count++;
            }
            var rect = (RectTransform)transform;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height + group.spacing * Mathf.Max(0, count - 1));
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public int constraintCount { get; set; } = 2;
    }
}
