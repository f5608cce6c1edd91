/*
 * IsActive picks its owning BlockEffect: itself when it carries an attack or has no parent,
 * otherwise the nearest BlockEffect above its parent. It then checks that the effect's block is in
 * a dry spot and that the block one square beyond the wall is not. UpdateWalls shows or hides the
 * renderers by that result.
 */
using UnityEngine;

// A wall on the edge of a block effect: it stands while its block is affected and the block behind it is not.
[AddComponentMenu("Seven Mages/Internal/Block Effect Wall", 1)]
public class BlockEffectWall : BlockEffect
{
    public bool IsActive()
    {
        if (!this || !LevelData)
        {
            return false;
        }
        var effect = AssignedAttack || !transform.parent ? this : transform.parent.GetComponentInParent<BlockEffect>();
        if (!effect || !effect.AssignedAttack)
        {
            return false;
        }
        var inner = LevelData.GetBlockByCoordinates(effect.transform.position);
        if (!inner || !effect.AssignedAttack.IsInDrySpot(inner.GetCenterPosition(false, null)))
        {
            return false;
        }
        var direction = transform.position - effect.transform.position;
        direction.y = 0f;
        // A wall at the effect's center has no horizontal offset, so its forward direction is used
        // instead.
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = transform.forward;
        }
        var outer = LevelData.GetBlockByCoordinates(inner.GetCenterPosition(false, null) + direction.normalized * LevelData.SquareSize);
        return !outer || outer == inner || !effect.AssignedAttack.IsInDrySpot(outer.GetCenterPosition(false, null));
    }

    public override void UpdateWalls()
    {
        ToggleRenderers(IsActive());
    }
}
