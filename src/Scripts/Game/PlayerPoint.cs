using UnityEngine;

// A point where the party enters the level; found by Name, the lowest Priority is preferred.
[AddComponentMenu("Seven Mages/Game/Player Point")]
public class PlayerPoint : EnvironmentItem
{
    public string Name;
    public int Priority;
    public bool SingleCharacterOnly;

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelData.PlayerPoints.Contains(this))
        {
            LevelData.PlayerPoints.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.PlayerPoints.Remove(this);
        }
        base.OnDestroy();
    }
}
