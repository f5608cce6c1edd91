using UnityEngine;

// What a music attack leaves on a block around its player (e.g. the dry spots of Moses); follows the player block by block.
[AddComponentMenu("Seven Mages/Internal/Block Effect", 1)]
public class BlockEffect : LevelDataDependent
{
    [HideInInspector] public MusicAttack AssignedAttack;
    [HideInInspector] public MusicPlayer AssignedPlayer;
    [HideInInspector] public int Order;

    private Attackable _virtualParent;
    private Vector3 _offset;

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelData.BlockEffects.Contains(this))
        {
            LevelData.BlockEffects.Add(this);
        }
    }

    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.BlockEffects.Remove(this);
        }
        base.OnDestroy();
    }

    // Keeps the offset to the parent's block without being its child; the ring around that block gives the order.
    public void SetVirtualParent(Attackable parent)
    {
        _virtualParent = parent;
        var block = LevelData.GetBlockByCoordinates(parent.GetRealPosition());
        _offset = block ? transform.position - block.GetCenterPosition(false, null) : Vector3.zero;
        Order = Mathf.RoundToInt(Mathf.Max(Mathf.Abs(_offset.x), Mathf.Abs(_offset.z)) / LevelData.SquareSize);
    }

    public void UpdateCoordinates()
    {
        if (!_virtualParent)
        {
            return;
        }
        var block = LevelData.GetBlockByCoordinates(_virtualParent.GetRealPosition());
        if (block)
        {
            transform.position = block.GetCenterPosition(false, null) + _offset;
        }
    }

    public virtual void UpdateWalls()
    {
        var walls = GetComponentsInChildren<BlockEffectWall>(true);
        for (var i = 0; i < walls.Length; i++)
        {
            if (walls[i] != this)
            {
                walls[i].UpdateWalls();
            }
        }
    }
}
