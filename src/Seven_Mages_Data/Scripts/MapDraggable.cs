/*
 * Handles map markers that are dragged onto the map: a pointer press on one records it as the
 * map's SelectedDraggable, and a release, from either the UI pointer-up event or a per-frame mouse
 * check, runs the map's draggable action and then returns the marker to its resting place. Group
 * and AddNote markers rest at fixed slots sized from the screen height, and Note markers sit at
 * their saved ManualPosition. One LevelData reference, found once, is shared by every instance.
 * Group and AddNote markers register themselves in the map's Draggables list while they exist.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;

[AddComponentMenu("Seven Mages/Internal/Map Draggable", 1)]
public class MapDraggable : Selectable
{
    public enum DraggableType
    {
        Group,
        AddNote,
        Note
    }

    [System.Serializable]
    public class PersistentDraggableData
    {
        public DraggableType Type;
        public long Timestamp;
        public string Extras;
        public Vector3 ManualPosition;

        protected bool Equals(PersistentDraggableData other)
        {
            return Type == other.Type && Timestamp == other.Timestamp && string.Equals(Extras, other.Extras) && ManualPosition.Equals(other.ManualPosition);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((PersistentDraggableData) obj);
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing; each field is folded in with the usual
            // multiply-by-397 and XOR pattern.
            unchecked
            {
                int hashCode = (int) Type;
                hashCode = (hashCode*397) ^ Timestamp.GetHashCode();
                hashCode = (hashCode*397) ^ (Extras != null ? Extras.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ ManualPosition.GetHashCode();
                return hashCode;
            }
        }
    }

    public PersistentDraggableData PersistentData;

    /// <summary>
    /// Static, so it is shared by all instances and looked up only while it is still null.
    /// </summary>
    static LevelData LevelData;

    [HideInInspector] public RectTransform rectTransform;

    /// <summary>
    /// Side of the square marker in pixels, set from the screen height on enable.
    /// </summary>
    private float _draggableSize;
    
    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);

        // The interactable state can change between presses, so it is recomputed before this press
        // is accepted.
        UpdateInteractibility();
        if (!interactable)
            return;

        if (LevelData && LevelData.Map)
            LevelData.Map.SelectedDraggable = this;

        // Turned off while the marker is held; OnMouseReleased turns it back on.
        GraphicRaycaster gr = GetComponent<GraphicRaycaster>();
        if (gr)
            gr.enabled = false;
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);

        if (!interactable)
            return;

        OnMouseReleased();
    }

    /// <summary>
    /// Can run twice for one release, once from OnPointerUp and once from Update; the second call
    /// finds SelectedDraggable already cleared, so the action is not repeated.
    /// </summary>
    public void OnMouseReleased()
    {
        if (!interactable)
            return;

        if (LevelData && LevelData.Map && LevelData.Map.SelectedDraggable == this)
        {
            LevelData.Map.DoDraggableAction();
            LevelData.Map.SelectedDraggable = null;
        }

        // Unity's overloaded bool is false once the object has been destroyed, so the reset below
        // is skipped if this component no longer exists.
        if (!this)
            return;

        ResetSizeAndPosition();

        GraphicRaycaster gr = GetComponent<GraphicRaycaster>();
        if (gr)
            gr.enabled = true;
    }

    public void Update()
    {
        // Catches mouse releases that happen away from this marker, which OnPointerUp would not
        // receive.
        if (Input.GetMouseButtonUp(0))
            OnMouseReleased();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        CheckDependencies();

        _draggableSize = Screen.height/8f;
        ResetSizeAndPosition();
        // Parks the marker far off screen until the coroutine places it again after the next fixed
        // update.
        rectTransform.anchoredPosition3D = new Vector3(int.MinValue, int.MinValue);
        StartCoroutine(ResetLater());

        UpdateInteractibility();

        // Note markers are never added to the map's Draggables list.
        if (LevelData && LevelData.Map && PersistentData.Type != DraggableType.Note
            && !LevelData.Map.Draggables.Contains(this))
        {
            LevelData.Map.Draggables.Add(this);
        }
    }

    /// <summary>
    /// Only Group markers are affected: they can be used outside fights or in manual fight mode,
    /// and only in world mode or on the current level. When they are unusable they are drawn at
    /// half opacity.
    /// </summary>
    public void UpdateInteractibility()
    {
        if (PersistentData.Type == DraggableType.Group && LevelData && LevelData.Map)
        {
            interactable = (!LevelData.FightMode || LevelData.ManualFightMode) && (LevelData.Map.WorldMode || LevelData.Map.InCurrentLevel());

            targetGraphic.color = new Color(1f, 1f, 1f, interactable ? 1f : 0.5f);
        }
    }

    protected override void OnDestroy()
    {
        if (LevelData && LevelData.Map)
        {
            LevelData.Map.Draggables.Remove(this);
        }

        base.OnDestroy();
    }

    public IEnumerator ResetLater()
    {
        yield return new WaitForFixedUpdate();
        ResetSizeAndPosition();
    }

    /// <summary>
    /// Example with a screen height of 1080: the size is 135, Group sits at (27, -27) and AddNote
    /// at (189, -27), which leaves a gap of 27 between the two squares.
    /// </summary>
    void ResetSizeAndPosition()
    {
        if (!rectTransform)
            return;

        if (PersistentData.Type == DraggableType.AddNote ||
            PersistentData.Type == DraggableType.Group)
        {
            rectTransform.sizeDelta = new Vector2(_draggableSize, _draggableSize);
            float x = 0;
            switch (PersistentData.Type)
            {
                case DraggableType.Group:
                    x = _draggableSize/5;
                    break;
                case DraggableType.AddNote:
                    x = (_draggableSize/5)*2 + _draggableSize;
                    break;
            }
            rectTransform.anchoredPosition3D = new Vector3(x, -_draggableSize/5);
        }
        else
        {
            rectTransform.anchoredPosition3D = PersistentData.ManualPosition;
        }
    }

    public void CheckDependencies()
    {
        if (LevelData == null)
        {
            LevelData = FindObjectOfType<LevelData>();
        }
        if (rectTransform == null)
        {
            rectTransform = GetComponent<RectTransform>();
        }
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        // Focus and the note buttons are only used when LevelData reports a computer.
        if (!LevelData || !LevelData.Map)
            return;

        if (!LevelData.IsComputer())
            return;

        LevelData.Map.FocusedDraggable = this;
        LevelData.Map.ShowNoteButtons();
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
    }
}
