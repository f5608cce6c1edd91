/*
 * Draws one map square and its five child parts: North, South, West, East and Middle. It tints
 * them from the block assigned to the square, using its visited and fast-travel flags, and adds a
 * highlight while a Group marker is being dragged over. Entering and leaving a square with the
 * pointer sets and clears the map's SelectedSquare, which the map uses as the drop target.
 * DestroyInactive removes the unused parts and moves the used parts out to the square's parent.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[AddComponentMenu("Seven Mages/Internal/Map Square", 1)]
public class MapSquare : Selectable
{
    /// <summary>
    /// Static and shared by every square; it is found once, and LevelData.CheckDependencies is
    /// called when it is found.
    /// </summary>
    [HideInInspector] public static LevelData LevelData;

    [HideInInspector]
    public Image Square, North, South, West, East, Middle;

    [HideInInspector] public SerializableMapSquare AssignedBlock;

    [System.NonSerialized]
    bool _dependenciesChecked;

    /// <summary>
    /// Clears the selection so a hidden square cannot stay selected as a drop target.
    /// </summary>
    protected override void OnDisable()
    {
        if (LevelData && LevelData.Map)
            LevelData.Map.SelectedSquare = null;
        SwitchColor(false);

        base.OnDisable();
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        CheckDependencies();

        SwitchColor(false);
    }

    public virtual void CheckDependencies()
    {
        if (!LevelData)
        {
            LevelData = FindObjectOfType<LevelData>();
            if (LevelData)
            {
                LevelData.CheckDependencies();
            }
        }
        // Without LevelData the lookups are put off until a later enable.
        if (_dependenciesChecked || !LevelData)
            return;

        if (Square == null)
        {
            Square = GetComponent<Image>();
        }

        // The flag stays false here, so the lookup is tried again on the next call.
        if (!Square)
        {
            return;
        }

        if (North == null)
        {
            North = Square.rectTransform.FindChild("North").GetComponent<Image>();
        }
        if (South == null)
        {
            South = Square.rectTransform.FindChild("South").GetComponent<Image>();
        }
        if (West == null)
        {
            West = Square.rectTransform.FindChild("West").GetComponent<Image>();
        }
        if (East == null)
        {
            East = Square.rectTransform.FindChild("East").GetComponent<Image>();
        }
        if (Middle == null)
        {
            Middle = Square.rectTransform.FindChild("Middle").GetComponent<Image>();
        }
        _dependenciesChecked = true;
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        if (LevelData && LevelData.Map)
        {
            LevelData.Map.SelectedSquare = this;

            // The highlight is shown only while a Group marker is being held over the square.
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
            LevelData.Map.SelectedSquare = null;
            SwitchColor(false);
        }
    }
    
    /// <summary>
    /// No block gives a fully transparent square. A visited block is white, or green when
    /// highlighted, or red when highlighted and fast travel is disabled. An unvisited block is
    /// half-transparent grey, or half-transparent red when highlighted.
    /// </summary>
    public void SwitchColor(bool highlighted)
    {
        ColorBlock colors = this.colors;
        if (AssignedBlock == null)
        {
            colors.normalColor = new Color(1f, 1f, 1f, 0f);
        }
        else if (AssignedBlock.Visited)
        {
            if (highlighted)
            {
                colors.normalColor = AssignedBlock.DisableFastTravel ? Color.red : Color.green;
            }
            else
            {
                colors.normalColor = Color.white;
            }
        }
        else
        {
            if (highlighted)
            {
                colors.normalColor = new Color(1f, 0f, 0f, 0.5f);
            }
            else
            {
                colors.normalColor = new Color(0.75f, 0.75f, 0.75f, 0.5f);
            }
        }
        // Every Selectable state gets the same colour, so hovering or pressing does not change how
        // the square looks.
        colors.highlightedColor = colors.normalColor;
        colors.pressedColor = colors.normalColor;
        colors.disabledColor = colors.normalColor;
        this.colors = colors;

        if (North)
            North.color = colors.normalColor;
        if (South)
            South.color = colors.normalColor;
        if (West)
            West.color = colors.normalColor;
        if (East)
            East.color = colors.normalColor;
        if (Middle)
            Middle.color = colors.normalColor;
    }

    /// <summary>
    /// Removes the whole square if it is inactive. Otherwise each inactive part is destroyed, and
    /// each active part is moved up to the square's parent and stops taking raycasts, so only the
    /// square itself receives pointer events.
    /// </summary>
    public void DestroyInactive()
    {
        if (!gameObject.activeSelf)
        {
            DestroyImmediate(gameObject);
            return;
        }

        if (!North.gameObject.activeSelf)
        {
            DestroyImmediate(North.gameObject);
        }
        else
        {
            North.transform.SetParent(transform.parent);
            North.raycastTarget = false;
        }

        if (!South.gameObject.activeSelf)
        {
            DestroyImmediate(South.gameObject);
        }
        else
        {
            South.transform.SetParent(transform.parent);
            South.raycastTarget = false;
        }

        if (!West.gameObject.activeSelf)
        {
            DestroyImmediate(West.gameObject);
        }
        else
        {
            West.transform.SetParent(transform.parent);
            West.raycastTarget = false;
        }

        if (!East.gameObject.activeSelf)
        {
            DestroyImmediate(East.gameObject);
        }
        else
        {
            East.transform.SetParent(transform.parent);
            East.raycastTarget = false;
        }

        if (!Middle.gameObject.activeSelf)
        {
            DestroyImmediate(Middle.gameObject);
        }
        else
        {
            Middle.transform.SetParent(transform.parent);
            Middle.raycastTarget = false;
        }

        // Putting the square first among its siblings makes it draw behind the parts that were
        // moved beside it.
        transform.SetSiblingIndex(0);
    }
}
