using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The magical illness special attack works similarly to the <see cref="WindCloakSpell">wind cloak</see> and gives the <see cref="Enemy">Enemy</see> closest to the selected block
/// a permanent magical illness buff, accompanied by a continuous particle effect.<br/><br/>
/// 
/// This version is inherited from <see cref="Attack">Attack</see> and mainly overrides the associated methods. It doesn't need a <see cref="Projectile">Projectile</see> as
/// it's an instantaneous effect.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Magical Illness Spell")]
public class MagicalIllnessSpell : Attack
{
  /// <value>The particle effect that will occur if the <see cref="Attackable"/> selected by the player is affected by the spell.</value>
  public ParticleSystemAutoDestroy FxPrefab;
  /// <value>The particle effect that will occur indefinitely for the duration of the spell. If it is instantiated, it is attached to the <see cref="Attackable"/> as parent and will be destroyed
  /// when said <c>Attackable</c> dies or the round changes.</value>
  public ParticleSystemStopAndDestroy OngoingFxPrefab;
  /// <value>The <see cref="MagicalIllnessBuff">MagicalIllnessBuff</see> object attached to the spell that will be used.</value>
  public MagicalIllnessBuff AttachedBuff;
  /// <value>The magical attack buff that the target will endlessly receive for each level of the spell.</value>
  public int[] MagicalAttack = new int[] { 5, 10, 15 };

  /// <summary>
  /// Calculates the damage that the spell will do to the given <see cref="Attackable"/> <paramref name="target"/>. This can only be additional damage from
  /// equipped items as Magical illness spells do not deal any damage by themselves.
  /// </summary>
  /// <param name="target">The <see cref="Attackable"/> that will potentially receive damage if the spell is successful.</param>
  /// <returns>0 + any additional damage</returns>
  public override int GetDamageForTarget(Attackable target)
  {
    // The spell itself adds no damage, so only extra damage from equipment reaches the target.
    return GetAdditionalDamage(target);
  }

  /// <summary>
  /// Causes the spell to activate and lets the player select the <see cref="BuildingBlock">BuildingBlock</see> on the grid around which the target will be searched.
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
    TargetBlock = null; // clear any block from a previous selection
    LevelData.WaitForBlockSelection(this);
    return true;
  }

  /// <summary>
  /// Activates the spell on the <see cref="Enemy">Enemy</see> closest to the selected <see cref="Attack.TargetBlock">Attack.TargetBlock</see> after <paramref name="actionDelay"/> seconds.
  /// </summary>
  /// <param name="actionDelay">The time in seconds that should pass before the actual activation of the spell.</param>
  /// <param name="targets">A Liste of <see cref="Attackable">Attackables</see> containing the selected target.</param>
  /// <returns>A coroutine. To make this actually happen, it <b>must</b> be started by an instance of <see cref="MonoBehaviour">MonoBehaviour</see> (inheriting from it).</returns>
  /// <seealso href="https://docs.unity3d.com/ScriptReference/MonoBehaviour.StartCoroutine.html">StartCoroutine</seealso>
  /// <seealso cref="MonoBehaviour">MonoBehaviour</seealso>
  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    yield return new WaitForSeconds(actionDelay);

    // With no block selected, nothing is applied and no toast is shown, but the turn still ends.
    if (TargetBlock)
    {
      // when selecting a target with the grid, the player doesn't want to specify a certain enemy, but an area
      // so we select the enemy closest to the point of the grid and on the same level as the player character
      Enemy target = null;
      Vector3 blockCoordinates = TargetBlock.GetCenterPosition(true, LevelData.ActivePlayer);

      // This starts at the maximum, so the first eligible enemy is always accepted.
      double smallestDistance = double.MaxValue;
      for (int i = 0; i < LevelData.Characters.Count; i++)
      {
        Character character = LevelData.Characters[i];
        // Only enemies on the active player's floor count. Because the comparison below is strict,
        // the earlier character in the list wins a tie.
        if (character is Enemy && character.FloorNumber == LevelData.ActivePlayer.FloorNumber)
        {
          float distance = Vector3.Distance(blockCoordinates, character.transform.position);
          if (distance < smallestDistance)
          {
            // These checks come after the distance test and skip the update. A closer but
            // ineligible enemy therefore does not block a farther eligible one.
            if (!LevelData.IsOnMinimap(character)) // otherwise the player could cast an attack whose target is not on the map
            {
              continue;
            }
            Enemy enemy = character as Enemy;
            if (!enemy.IsAffectedBySpell(this))
            {
              continue;
            }
            target = enemy;
            smallestDistance = distance;
          }
        }
      }

      if (target)
      {
        for (int i = 0; i < LevelData.Buffs.Count; i++)
        {
          Buff buff = LevelData.Buffs[i];
          MagicalIllnessBuff magicalIllnessBuff = buff as MagicalIllnessBuff;
          // A recast replaces an existing illness buff on the same target instead of stacking a
          // second one.
          if (magicalIllnessBuff && magicalIllnessBuff.AssignedTarget == target)
          {
            // DestroyImmediate removes the old buff before the new one is created in this same
            // frame.
            DestroyImmediate(magicalIllnessBuff.gameObject);
            break;
          }
        }

        if (FxPrefab)
        {
          // The effect is placed at the centre of the target's block. It is skipped if the target
          // is not on a block.
          BuildingBlock currentBlock = LevelData.GetBlockByCoordinates(target.transform.position);
          if (currentBlock)
          {
            ParticleSystemAutoDestroy blockEffect = Instantiate(FxPrefab, currentBlock.GetCenterPosition(true, LevelData.ActivePlayer), Quaternion.identity) as ParticleSystemAutoDestroy;
            if (blockEffect)
            {
              blockEffect.Trigger();
            }
          }
        }

        // instantiate the target's buff with all the parameters of this spell
        InstantiateBuff(LevelData.ChosenLevel, LevelData.ActivePlayer, target, null);

        // This wait only happens when a target was found. On a failed cast, only the toast and the
        // turn end remain.
        yield return new WaitForSeconds(1f); // wait for one second before allowing another action to complete the turn (so that we can actually see the effects)
      }
      else
      {
        // The toast shows for 3 seconds. The turn still finishes below.
        LevelData.ShowToast(LevelData.GetText("dialogue_spell_failed"), 3f);
      }
    }

    if (LevelData.CastedInFightMode)
    {
      LevelData.FinishTurn(1f); // the PlayerCharacter has completed their turn at this point
    }
    else
    {
      LevelData.AttackInProgress = null;
    }
  }

  /// <summary>
  /// Instantiates the <see cref="MagicalIllnessSpell.AttachedBuff">MagicalIllnessSpell.AttachedBuff</see> as a permanent buff with <c>target</c> as parent and, if set,
  /// attaches a clone of <see cref="MagicalIllnessSpell.OngoingFxPrefab">MagicalIllnessSpell.OngoingFxPrefab</see> to it.
  /// </summary>
  /// <param name="level">The level of the buff, which affects the magical attack bonus it grants.</param>
  /// <param name="caster">The <see cref="Character">Character</see> that is casting the spell.</param>
  /// <param name="target">The <see cref="Attackable"/> that will be affected by the buff.</param>
  /// <param name="item">The <see cref="InventoryItem"/> that caused the buff to occur. This is <c>null</c> if a spell is being cast.</param>
  /// <returns>A clone of <see cref="MagicalIllnessSpell.AttachedBuff">MagicalIllnessSpell.AttachedBuff</see>.</returns>
  public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
  {
    MagicalIllnessBuff buff = Instantiate(AttachedBuff);
    // int.MaxValue, together with the Permanent flag, keeps the buff from running out by round
    // count.
    buff.PersistentData.RemainingRounds = int.MaxValue; // note that PersistentData must be set up before Level
    buff.PersistentData.Permanent = true;
    buff.AssignedItem = null;
    buff.PersistentData.Level = level;
    buff.Caster = caster;
    buff.PersistentData.LevelMultipliers = LevelMultipliers;
    buff.Element = Element;
    buff.FriendlyFire = FriendlyFire;
    buff.CastingSpell = this;
    buff.AssignedTarget = target;
    // A null caster gets no element bonus. For example, level 2 with a bonus of 3 gives 15 + 3 =
    // 18 magical attack.
    if (caster)
    {
      buff.PersistentExtras.MagicalAttack = MagicalAttack[level] + caster.GetElementBonus(Element);
    }
    else
    {
      buff.PersistentExtras.MagicalAttack = MagicalAttack[level];
    }

    // Unlike the invisibility buff, target is used without a check here, so it must not be null.
    buff.transform.SetParent(target.transform);
    buff.transform.localPosition = Vector3.zero;

    if (OngoingFxPrefab)
    {
      // instantiate the continuous spell effect on the target
      buff.FxInstance = Instantiate(OngoingFxPrefab, target.GetHitPosition(), target.GetRealRotation()) as ParticleSystemStopAndDestroy;
      if (buff.FxInstance) // it could actually be a Prefab without an ParticleSystemStopAndDestroy script attached, so we need to check this
      {
        // The effect is parented to the target, so it moves with it and is removed with it.
        buff.FxInstance.transform.SetParent(target.transform);
      }
    }

    return buff;
  }
}
