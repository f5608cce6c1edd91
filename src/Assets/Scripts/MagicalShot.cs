using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A projectile to be used by the <see cref="MagicalShotSpell">MagicalShotSpell</see> class.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Magical Shot")]
public class MagicalShot : Attack
{
  /// <value>The projectile that will be instantiated for each target of the <see cref="Attack"/>.</value>
  public SmoothTools ProjectilePrefab;
  private BuildingBlock _projectileTargetBlock;
  /// <value>The <see cref="Projectile">Projectile</see> that was instantiated.</value>
  [HideInInspector]
  public Projectile Projectile;
  private ImpactListener _impactListener;
  private bool _interrupted;

  /// <value>The magical attack damage each <see cref="Attackable"/> will receive if the level of the <see cref="Attack"/> is as specified in the corresponding index of the array.</value>
  public int[] MagicalAttack = new int[] { 10, 12, 15 };

  /// <summary>
  /// Gets the targets of the <see cref="Attack"/> that was made. This method is overridden because the field calculation for the targets is different from the general one in <see cref="Attack">Attack</see>.
  /// </summary>
  /// <returns>A Liste containing all the results.</returns>
  public override List<Attackable> GetAllTargets()
  {
    List<Attackable> allTargets = new List<Attackable>(); // the final list that will be returned; do not add duplicates!
    // Projectile must already exist. The search starts from the block the projectile is currently
    // in.
    _projectileTargetBlock = LevelData.GetBlockByCoordinates(Projectile.transform.position);
    BuildingBlock originalBlock = _projectileTargetBlock;

    Quaternion originalRotation = Projectile.transform.rotation; // we need to rotate the Projectile before searching along its direction, so save the parameters here
    // The projectile takes the group controls' rotation, so TransformPoint below steps along the
    // facing direction.
    Projectile.transform.rotation = LevelData.GroupControls.transform.rotation;
    // Up to 10 squares are checked. Step i sits i * SquareSize ahead, e.g. SquareSize 2 checks 2,
    // 4, … 20 units out.
    for (int i = 1; i <= 10; i++) // search along the direction the projectile would travel
    {
      BuildingBlock targetBlock = LevelData.GetBlockByCoordinates(Projectile.transform.TransformPoint(Vector3.forward * i * LevelData.SquareSize));
      if (targetBlock)
      {
        // Obstructions are checked between the last reached block and this one, so the walk stops
        // at the first blocked edge.
        EnvironmentItem item = targetBlock.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest { Requester = this, ThrowingObstructions = true, IncludeEnemies = true, IncludePlayers = FriendlyFire, DelayBasicObstructions = true });
        if (item)
        {
          // Characters are not added here. When a character stops the walk, the block lookup below
          // can still select it.
          if (!(item is Character) && item.IsAffectedBySpell(this))
          {
            AddObstructionIfPossible(allTargets, item);
          }
          // Only items in the middle of a block move the end point into that block. Edge items
          // leave the shot at the block before them.
          if (item.Direction == AnchoredItem.CompassDirection.Middle)
          {
            _projectileTargetBlock = targetBlock; // the last point in the chain of (well-placed) environment items
          }
          break;
        }
        else
        {
          _projectileTargetBlock = targetBlock;
        }
      }
      else
      {
        // The walk stops at the first missing block. The last found block stays the end point.
        break;
      }
    }

    // This fallback runs only when the walk found no obstruction to hit.
    if (allTargets.Count <= 0)
    {
      // Only attackables at the active player's height count, and only the first affected one is
      // taken.
      List<Attackable> items = LevelData.GetBlockAttackables(_projectileTargetBlock, LevelData.ActivePlayer.GetRealPosition().y, false, false);
      for (int i = 0; i < items.Count; i++) // only the first affected attackable is taken
      {
        Attackable item = items[i];
        if (!allTargets.Contains(item) && item && item.IsAffectedBySpell(this))
        {
          allTargets.Add(item);
          break;
        }
      }
    }

    if (allTargets.Count <= 0 && _projectileTargetBlock)
    {
      // as a last resort, we take the wall items of the final block in the direction the group controls are facing
      AddObstructionIfPossible(allTargets, _projectileTargetBlock.CheckWallItems(LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y), new BuildingBlock.ObstructionRequest { Requester = this, WalkingObstructions = true, ThrowingObstructions = true, DelayBasicObstructions = true }));
    }

    Debug.Log("originalBlock: " + originalBlock);
    Debug.Log("_projectileTargetBlock: " + _projectileTargetBlock);
    Debug.Log("originalBlock == _projectileTargetBlock: " + (originalBlock == _projectileTargetBlock));
    Debug.Log("allTargets.Count: " + allTargets.Count);
    // This is true if the shot never left its start block, or if no target was found at all.
    Projectile.DestroyOnImpact = originalBlock == _projectileTargetBlock || !(allTargets.Count > 0); // if there are no targets, we are in an empty space; we also need to destroy it if we never left the start block

    Projectile.transform.rotation = originalRotation; // restore changes that got made to the Projectile above
    
    return allTargets;
  }

  /// <summary>
  /// Calculates the damage that the spell will do to the given <see cref="Attackable"/> <paramref name="target"/>. If the target has only been damaged by additional item causes, 0 will be returned.
  /// </summary>
  /// <param name="target">The <see cref="Attackable"/> that may or may not receive damage after the spell took effect. If the damage ends up being 0 or less, nothing will happen.</param>
  /// <returns>The damage value added by <see cref="MagicalShot.MagicalAttack">MagicalShot.MagicalAttack</see> plus the corresponding value for <see cref="Attack.Element">Attack.Element</see> and
  /// plus any additional damage (e.g. from equipment) subtracted by <c>target</c>'s <see cref="Attackable.GetMagicalDefense">magical defence</see>.</returns>
  public override int GetDamageForTarget(Attackable target)
  {
    // For example, level 0 with a bonus of 2 and magical defence 0.25 gives round(12 * 0.75) = 9.
    // Max clamps only the base part; the additional damage is added after the clamp. RoundToInt
    // rounds halves to even (2.5 becomes 2).
    return Mathf.Max(0, Mathf.RoundToInt((MagicalAttack[LevelData.ChosenLevel] + LevelData.ActivePlayer.GetElementBonus(Element)) * (1 - target.GetMagicalDefense()))) + GetAdditionalDamage(target);
  }

  /// <summary>
  /// Causes the spell to activate and immediately fires the projectile in the direction the group controls are facing.
  /// </summary>
  /// <param name="player">The <see cref="PlayerCharacter">PlayerCharacter</see> who is using the spell.</param>
  /// <returns>Whether or not the spell can be used. This will be false if the player has completed the round.</returns>
  public override bool UseBy(PlayerCharacter player)
  {
    if (!base.UseBy(player))
    {
      return false;
    }
    LevelData.AttackInProgress = this;

    // The coroutine runs on GroupControls, so it stops if that object is disabled or destroyed,
    // not if this component is.
    LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0f, null));

    return true;
  }

  /// <summary>
  /// Activates the spell from the <see cref="GroupControls">GroupControls</see> of the <see cref="LevelData.ActivePlayer">LevelData.ActivePlayer</see> with the given <see cref="List"/>
  /// of <see cref="Attackable">Attackables</see> <paramref name="targets"/> as the affected characters after <paramref name="actionDelay"/> seconds.
  /// </summary>
  /// <param name="actionDelay">The time in seconds that should pass before the actual activation of the spell.</param>
  /// <param name="targets">A Liste of <see cref="Attackable">Attackables</see> containing the selected targets.</param>
  /// <returns>A coroutine. To make this actually happen, it <b>must</b> be started by an instance of <see cref="MonoBehaviour">MonoBehaviour</see> (inheriting from it).</returns>
  /// <seealso href="https://docs.unity3d.com/ScriptReference/MonoBehaviour.StartCoroutine.html">StartCoroutine</seealso>
  /// <seealso cref="MonoBehaviour">MonoBehaviour</seealso>
  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    yield return new WaitForSeconds(actionDelay);

    // This is reset at each cast. A FrozenWall hit in a previous shot must not stop the new one.
    _interrupted = false;
    // destroy the old Projectile first
    if (Projectile)
    {
      // Only one projectile exists per shot. A leftover one is removed before the new one is made.
      Destroy(Projectile.gameObject);
    }
    // The prefab must carry a Projectile component, or Projectile is null and the calls below
    // fail.
    Projectile = ((SmoothTools)Instantiate(ProjectilePrefab, LevelData.GetProjectileSourcePosition(), LevelData.GroupControls.transform.rotation)).GetComponent<Projectile>();
    Projectile.transform.SetParent(null);

    // A new listener per cast keeps targets from an earlier shot out of this one.
    _impactListener = new ImpactListener(LevelData, this);
    Projectile.AddImpactListener(_impactListener); // ask for notification when the impact of the Projectile takes place ...
    LevelData.FlameProjectileIfPossible(Projectile);

    _firstTarget = true;
    NavigateToNextTarget();
  }

  private bool _firstTarget = true;
  private void NavigateToNextTarget() // do not allow this method to call itself to avoid stack overflows
  {
    // Once interrupted, the empty list sets DestroyOnImpact below, so the shot ends at its next
    // impact.
    List<Attackable> attackables = _interrupted ? new List<Attackable>() : FindTargetsAndScheduleDamage();
                                                                  // (an empty Liste will invariably cause the impact listener to inform it to destroy it on impact, hence interrupt the spell)
    Vector3 lookTransformPosition;
    if (attackables == null || attackables.Count <= 0) // if the Projectile has not aimed at anything, it probably needs to be destroyed
    {
      if (_projectileTargetBlock) // but it could happen that the target block could be not found if the mouse is clicked outside of the player's reach
      {
        lookTransformPosition = _projectileTargetBlock.GetCenterPosition(true, LevelData.ActivePlayer) + Vector3.up;
      }
      else
      {
        // With no end block, the projectile keeps heading for its current target position.
        lookTransformPosition = Projectile.TargetTransform.position;
      }
      Projectile.DestroyOnImpact = true; // fall back here as SchedulesDamage() can fail to invoke it in case there are no Attackables on the impact point
    }
    else
    {
      lookTransformPosition = attackables[0].GetHitPosition();
    }

    Projectile.SetTargetPosition(lookTransformPosition);
    // The direction runs from the target back to the projectile, not the other way.
    Vector3 direction = Projectile.transform.position - lookTransformPosition;
    if (direction != Vector3.zero) // LookRotation needs a non-zero direction
    {
      Projectile.SetTargetRotation(Quaternion.LookRotation(direction));
    }
    if (_firstTarget)
    {
      // On the first hop only, the projectile snaps straight to its target rotation instead of
      // starting from the group controls' rotation.
      Projectile.transform.rotation = Projectile.TargetTransform.rotation;
      _firstTarget = false;
    }
    _impactListener.UpdateTargets(attackables); // set new impact targets even if we don't use a new Projectile, as the group controls can rotate in the meantime
  }

  /// <summary>
  ///   <para>The class that receives the events from the <see cref="Projectile.ImpactEvent">Projectile.ImpactEvent</see> of <see cref="MagicalShot.Projectile">MagicalShot.Projectile</see> and informs the <see cref="MagicalShot">MagicalShot</see> instance it belongs to to take further action.
  /// </para>
  /// </summary>
  public class ImpactListener : Projectile.IImpactListener
  {
    private LevelData LevelData;
    private MagicalShot _magicalShot;
    /// <summary>
    /// The listener keeps its own list, so later changes to the caller's list do not affect the
    /// impact targets.
    /// </summary>
    private List<Attackable> _targets = new List<Attackable>();

    /// <summary>
    /// Constructs an impact listener with the given <see cref="LevelData">LevelData</see> <paramref name="levelData"/> and <see cref="MagicalShot">MagicalShot</see> <paramref name="magicalShot"/>.
    /// </summary>
    /// <param name="levelData">The LevelData object required to invoke various methods and update the state of the game.</param>
    /// <param name="magicalShot">The instance of the <see cref="MagicalShot">MagicalShot</see> that the listener should inform of any important actions.</param>
    public ImpactListener(LevelData levelData, MagicalShot magicalShot)
    {
      LevelData = levelData;
      _magicalShot = magicalShot;
    }

    /// <summary>
    /// Adds new targets as collection instead of rebuilding the collection by hand.
    /// </summary>
    /// <param name="targets">A Liste of <see cref="Attackable">Attackables</see> that can receive damage and which should therefore collide with the <see cref="Projectile">Projectile</see> of <see cref="MagicalShot.Projectile">MagicalShot.Projectile</see>.</param>
    public void UpdateTargets(List<Attackable> targets)
    {
      _targets.Clear();
      _targets.AddRange(targets); // since a copy of the Liste is taken, it is safe to clear it immediately afterwards
    }

    /// <summary>
    /// Invoked whenever the <see cref="Projectile">Projectile</see> of <see cref="MagicalShot.Projectile">MagicalShot.Projectile</see> hits one or more targets in the <see cref="ImpactListener.UpdateTargets(List&lt;Attackable&gt;)">UpdateTargets(List&lt;Attackable&gt;)</see> list. Ends the spell if the <c>MagicalShot</c> doesn't want to proceed.
    /// </summary>
    public void OnImpact()
    {
      for (int i = 0; i < _targets.Count; i++)
      {
        Attackable target = _targets[i];
        // A FrozenWall stops the chain after this impact. The next hop gets an empty target list.
        if (target is FrozenWall)
        {
          _magicalShot._interrupted = true;
        }
        target.HandleScheduledDamage(); // this must be done regardless of the cause of impact of the projectile, however they resulted
      }

      // Ending the turn here is the only way the shot finishes. Otherwise the next hop is started.
      if (_magicalShot.Projectile.DestroyOnImpact) // this means the end is reached, either through obstruction or when the target block is reached
      {
        if (LevelData.CastedInFightMode)
        {
          LevelData.FinishTurn(1f); // the PlayerCharacter has completed their turn at this point
        }
        else
        {
          LevelData.AttackInProgress = null;
        }
      }
      else
      {
        // Each hop is started from the impact callback, never from NavigateToNextTarget itself.
        _magicalShot.NavigateToNextTarget();
      }
    }
  }
}
