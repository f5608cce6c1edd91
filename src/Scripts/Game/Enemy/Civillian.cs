using UnityEngine;

// A non-fighting inhabitant: it walks like an enemy but never picks a fight target; the party may pass
// through its square, so it is hidden while it shares the active player's square.
[AddComponentMenu("Seven Mages/Game/Civillian")]
public class Civillian : Enemy
{
    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelData.Civillians.Contains(this))
        {
            LevelData.Civillians.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.Civillians.Remove(this);
        }
        base.OnDestroy();
    }

    public void ToggleRenderers()
    {
        if (!LevelData.ActivePlayer)
        {
            return;
        }
        ToggleRenderers(LevelData.GetBlockByCoordinates(GetRealPosition()) != LevelData.GetBlockByCoordinates(LevelData.ActivePlayer.GetRealPosition()));
    }

    public override void FindFightTarget(bool overrideTimeout)
    {
    }

    public override bool CanHitAnyTarget()
    {
        return false;
    }
}
