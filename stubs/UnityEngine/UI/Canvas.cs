// Stand-in for the Unity engine: Canvas, TextAnchor, RectOffset and the canvas raycaster.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public bool pixelPerfect { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Empty here; Unity's GraphicRaycaster overrides Raycast to find the canvas graphics under a
    /// pointer.
    /// </summary>
    public class GraphicRaycaster : BaseRaycaster { }
}
