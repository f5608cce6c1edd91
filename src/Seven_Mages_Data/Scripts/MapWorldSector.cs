/*
 * Represents one region on the world map tied to a level name. The region registers itself in the
 * map's WorldSectors list when enabled, links its child button back to itself, and switches the
 * map to its level's highest floor when chosen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Map World Sector", 1)]
public class MapWorldSector : LevelDataDependent
{
    [HideInInspector] public string LevelName;

    [HideInInspector] public Image MaskImage;

    [HideInInspector] public MapWorldSectorButton ChildButton;

    public Color StandardColor = Color.white, HighlightedColor = Color.red;

    public override void OnEnable()
    {
        base.OnEnable();

        if (LevelData && LevelData.Map && LevelData.Map.WorldSectors != null && !LevelData.Map.WorldSectors.Contains(this))
            LevelData.Map.WorldSectors.Add(this);
    }

    /// <summary>
    /// It is removed only on destroy, not on disable, so a disabled sector stays in the list.
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();

        if (LevelData && LevelData.Map && LevelData.Map.WorldSectors != null)
            LevelData.Map.WorldSectors.Remove(this);
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (MaskImage == null)
        {
            MaskImage = GetComponent<Image>();
        }
        if (ChildButton == null)
        {
            ChildButton = GetComponentInChildren<MapWorldSectorButton>();
            // This back link is what lets the button call SwitchLevel and read the sector's
            // colours.
            ChildButton.Sector = this;
        }
    }

    /// <summary>
    /// Picks the highest available floor: floors {2, 0, 1} sort to {0, 1, 2}, so floor 2 is chosen.
    /// An empty list would make the index -1 and throw.
    /// </summary>
    public void SwitchLevel()
    {
        LevelData.Map.CurrentLevelName = LevelName;
        List<int> floors = LevelData.GetAvailableFloors(LevelName);
        floors.Sort();
        LevelData.Map.CurrentFloorNumber = floors[floors.Count-1];
        LevelData.Map.UpdateMap();
        LevelData.Map.SwitchMaps();
    }
}
