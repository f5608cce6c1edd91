using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The magical wall special attack builds a breakable wall on the edge of the block the group is standing on, in the direction the group is facing.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Magical wall")]
public class MagicalWall : Attack
{
  /// <value>The breakable wall prefab to instantiate on the <see cref="BuildingBlock">BuildingBlock</see> that the player character is standing on.</value>
  public BreakableEnvironmentItem WallPrefab;
  /// <value>The particle effect that will occur at this <see cref="MagicalWall">MagicalWall</see> when built.</value>
  public ParticleSystemAutoDestroy FxPrefab;

  /// <value>The absolute value of the <see cref="BreakableItem.Health">BreakableItem.Health</see> of the prefab given by <see cref="MagicalWall.WallPrefab">MagicalWall.WallPrefab</see> for each level of the spell.</value>
  public int[] WallHealth = new int[] { 25, 50, 100 };
  
  /// <summary>
  /// Calculates the damage that the spell will do to the given <see cref="Attackable"/> <paramref name="target"/>. This can only be additional damage from
  /// equipped items as Magical wall spells do not deal any damage by themselves.
  /// </summary>
  /// <param name="target">The <see cref="Attackable"/> that will potentially receive damage if the spell is successful.</param>
  /// <returns>0 + any additional damage</returns>
  public override int GetDamageForTarget(Attackable target)
  {
    // The spell itself adds no damage, so only extra damage from equipment reaches the target.
    return GetAdditionalDamage(target);
  }

  /// <summary>
  /// Causes the spell to activate and will begin the <see cref="Coroutine">Coroutine</see> <see cref="MagicalWall.DoVisibleActionLater(float, List&lt;Attackable&gt;)">MagicalWall.DoVisibleActionLater(float, List&lt;Attackable&gt;)</see> as this spell does not need a <see cref="Projectile">Projectile</see>
  /// or a selected target.
  /// </summary>
  /// <param name="player">The <see cref="PlayerCharacter">PlayerCharacter</see> who is casting the spell.</param>
  /// <returns>Whether or not the spell can be used. This will be false if the player has completed the round.</returns>
  public override bool UseBy(PlayerCharacter player)
  {
    if (!base.UseBy(player)) // false means that the player has already completed their round
    {
      return false;
    }
    LevelData.AttackInProgress = this;

    // No target selection is needed, so the build starts at once on GroupControls.
    LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, null));

    return true;
  }
  /// <summary>
  /// Constructs the wall at the <see cref="GroupControls">GroupControls</see> of the <see cref="LevelData.ActivePlayer">LevelData.ActivePlayer</see> after <paramref name="actionDelay"/> seconds.
  /// This is done by instantiating the <see cref="MagicalWall.WallPrefab">MagicalWall.WallPrefab</see> in the direction the <c>GroupControls</c> were facing during the invocation,
  /// provided nothing obstructs the way to the neighbouring block.
  /// </summary>
  /// <param name="actionDelay">The time in seconds that should pass after the spell has been cast before anything happens.</param>
  /// <param name="targets">A Liste of <see cref="Attackable">Attackables</see> containing the selected targets. This will always be <c>null</c> for this spell.</param>
  /// <returns>A coroutine. To make this actually happen, it <b>must</b> be started by an instance of <see cref="MonoBehaviour">MonoBehaviour</see> (inheriting from it).</returns>
  /// <seealso href="https://docs.unity3d.com/ScriptReference/MonoBehaviour.StartCoroutine.html">StartCoroutine</seealso>
  /// <seealso cref="MonoBehaviour">MonoBehaviour</seealso>
  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    yield return new WaitForSeconds(actionDelay);

    BuildingBlock currentBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);
    // The neighbour is one square ahead along the group controls' forward direction.
    BuildingBlock neighbourBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
    // If either block is missing, no wall is built, but the turn still ends below.
    if (currentBlock && neighbourBlock)
    {
      // Any walking obstruction on this edge, such as an existing wall, prevents the build.
      if (!neighbourBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest { Requester = this, WalkingObstructions = true })) // ask in the direction the group controls are facing
      {
        BreakableEnvironmentItem wall = Instantiate(WallPrefab);
        // The edge comes from TargetTransform's rotation, while the neighbour above uses the
        // current transform rotation.
        AnchoredItem.CompassDirection direction = LevelData.AngleToDirection(LevelData.GroupControls.TargetTransform.rotation.eulerAngles.y);
        // The cached obstruction for this edge is cleared so the new wall is picked up on the next
        // check.
        currentBlock.ClearCachedObstruction(direction);
        wall.PersistentData.Summoned = true;
        wall.ParentBlock = currentBlock;
        wall.transform.SetParent(currentBlock.transform);
        // The wall is registered with the block directly, in addition to being parented to it.
        currentBlock.AllChildren.Add(wall);
        wall.Direction = direction;
        wall.transform.rotation = Quaternion.Euler(0f, LevelData.DirectionToAngle(direction) + 90f, 0f); // the + 90f leads to the "outside edge" of the wall being facing in direction
                                                                                                         // that `GroupControls.TargetTransform.rotation.eulerAngles.y` is pointing to (e.g. if 
                                                                                                         // `LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y)` returns  <c>CompassDirection.North</c>, then
                                                                                                         // `GroupControls.TargetTransform.rotation.eulerAngles.y` points to 0° which means that the wall faces in the -Z direction)
        wall.PersistentData.MaxHealth = WallHealth[LevelData.ChosenLevel] + LevelData.ActivePlayer.GetElementBonus(Element);
        // Health starts at whatever GetMaxHealth reports once MaxHealth is set. For example, level
        // 1 with a bonus of 5 sets MaxHealth to 50 + 5 = 55.
        wall.PersistentData.Health = wall.GetMaxHealth();
        wall.transform.localPosition = Vector3.zero; // do this last for FX to work correctly (while rotating the object it looked worse, as it rotated over the ground)
        if (FxPrefab)
        {
          // The wall stays hidden for the 0.5 seconds the effect plays before it.
          wall.ToggleRenderers(false);
          ParticleSystemAutoDestroy fx = Instantiate(FxPrefab);
          fx.transform.position = new Vector3(wall.transform.position.x, wall.transform.position.y + 1f, wall.transform.position.z);
          fx.Trigger();
          yield return new WaitForSeconds(0.5f); // wait for the FX to intensify before making the wall visible (so it kinda explodes right before the viewer)
          wall.ToggleRenderers(true); // then make the wall visible
        }
        // The wall is parented again after the wait, before OnEnable runs.
        wall.transform.SetParent(currentBlock.transform);
        wall.OnEnable(); // get the right transform parent; and to assign the renderers
        if (wall.ParentBlock) // the object could have destroyed itself in the meantime
        {
          wall.ParentBlock.ClearCache();
          // The wall lies on an edge shared with a neighbour, so the neighbours' cached paths are
          // also stale.
          List<BuildingBlock> neighbours = LevelData.GetDirectNeighbours(wall.ParentBlock.FloorNumber, wall.ParentBlock.GridX, wall.ParentBlock.GridZ);
          for (int i = 0; i < neighbours.Count; i++)
          {
            BuildingBlock neighbour = neighbours[i];
            if (neighbour)
            {
              neighbour.ClearCache(); // the wall is obstructing the way in this case, so we don't need to alter the cached values, just clear them so that the game can check if the path is blocked on the next invocation
            }
          }
        }
      }
    }

    // This ends the turn even when no wall could be built.
    if (LevelData.CastedInFightMode)
    {
      LevelData.FinishTurn(1f); // the PlayerCharacter has completed their turn at this point
    }
    else
    {
      LevelData.AttackInProgress = null;
    }
  }
}
