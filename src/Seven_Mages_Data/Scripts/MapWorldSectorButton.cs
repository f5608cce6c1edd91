/*
 * Button over a world sector. Hovering it sets the map's SelectedSector and highlights it while a
 * Group marker is held. A press and release that stay within the global drag threshold count as a
 * click and switch to the sector's level, while longer movements are treated as drags. Colours
 * come from the linked sector.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[AddComponentMenu("Seven Mages/Internal/Map World Sector Button", 1)]
public class MapWorldSectorButton : Button
{
    /// <summary>
    /// Static and shared by all buttons; it is separate from the LevelData field in MapSquare.
    /// </summary>
    private static LevelData LevelData;

    public MapWorldSector Sector;
    public Image Image;

    Vector2 _pointerDownPosition;

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        if (LevelData && LevelData.Map)
        {
            LevelData.Map.SelectedSector = Sector;

            if (LevelData.Map.SelectedDraggable && LevelData.Map.SelectedDraggable.PersistentData.Type == MapDraggable.DraggableType.Group)
            {
                SwitchColor(true);
            }
            else
            {
                SwitchColor(false);
            }
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);

        if (LevelData && LevelData.Map)
        {
            LevelData.Map.SelectedSector = null;
            SwitchColor(false);
        }
    }

    public override void OnPointerDown(PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        // Saved so that OnPointerUp can tell a click from a drag.
        _pointerDownPosition = eventData.position;
        SwitchColor(false);
    }

    public override void OnPointerUp(PointerEventData eventData)
    {
        base.OnPointerUp(eventData);

        // Example with a threshold of 10: moving 6 pixels switches the level, and moving 15 does
        // not.
        if (Sector && Vector2.Distance(_pointerDownPosition, eventData.position) <= LevelData.GlobalDragThreshold)
        {
            Sector.SwitchLevel();
        }

        SwitchColor(false);
    }

    protected override void OnDisable()
    {
        if (LevelData && LevelData.Map)
            LevelData.Map.SelectedSector = null;
        SwitchColor(false);

        base.OnDisable();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        CheckDependencies();

        SwitchColor(false);
    }

    /// <summary>
    /// Only normalColor is changed, and nothing happens until a sector has been linked.
    /// </summary>
    public void SwitchColor(bool highlighted)
    {
        if (!Sector)
        {
            return;
        }

        ColorBlock colors = this.colors;
        colors.normalColor = highlighted ? Sector.HighlightedColor : Sector.StandardColor;
        this.colors = colors;
    }

    protected void CheckDependencies()
    {
        if (LevelData == null)
        {
            LevelData = FindObjectOfType<LevelData>();
        }
        if (Image == null)
        {
            Image = GetComponent<Image>();
        }
    }
}
