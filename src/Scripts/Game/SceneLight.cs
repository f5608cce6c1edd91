using UnityEngine;

// A light of the level, switched on with the floor it lights (see LevelData.SwitchLights).
[AddComponentMenu("Seven Mages/Game/Scene Light")]
public class SceneLight : LevelDataDependent
{
    [HideInInspector] public int Floor;
    [HideInInspector] public Light Light;

    public override void OnEnable()
    {
        base.OnEnable();
        Light = GetComponent<Light>();
        Floor = Mathf.RoundToInt(transform.position.y / LevelData.FloorDistance);
        if (!LevelData.SceneLights.Contains(this))
        {
            LevelData.SceneLights.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.SceneLights.Remove(this);
        }
        base.OnDestroy();
    }
}
