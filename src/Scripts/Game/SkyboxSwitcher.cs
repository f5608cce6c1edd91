/*
 * Adds itself to LevelData's skybox switchers while it lives, and computes Floor once when
 * enabled, so moving it later does not change its floor.
 */
using UnityEngine;

// Shows its skybox while the party is on the floor where the switcher stands.
[AddComponentMenu("Seven Mages/Game/Skybox Switcher")]
public class SkyboxSwitcher : LevelDataDependent
{
    public Material Skybox;
    [HideInInspector] public int Floor;

    public override void OnEnable()
    {
        base.OnEnable();
        // Floor is the height divided by the floor distance and rounded: with a FloorDistance of
        // 4, a height of 7.6 gives 1.9, which is floor 2.
        Floor = Mathf.RoundToInt(transform.position.y / LevelData.FloorDistance);
        if (!LevelData.SkyboxSwitchers.Contains(this))
        {
            LevelData.SkyboxSwitchers.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.SkyboxSwitchers.Remove(this);
        }
        base.OnDestroy();
    }

    public void UpdateSkybox()
    {
        // Without a skybox or GroupControls this does nothing, and the last check skips the write
        // when this skybox is already the scene's.
        if (Skybox && LevelData.GroupControls && LevelData.GroupControls.FloorNumber == Floor && RenderSettings.skybox != Skybox)
        {
            RenderSettings.skybox = Skybox;
        }
    }
}
