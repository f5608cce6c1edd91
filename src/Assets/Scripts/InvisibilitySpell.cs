using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The invisibility special attack renders the player invisible for a given number of rounds which also prevents enemies from attacking them. The base defence of the
/// player is also boosted, thereby allowing the player to run past vulnerable parts of the level.<br/><br/>
/// 
/// This version is inherited from <see cref="Attack">Attack</see> and mainly overrides the associated methods. It doesn't need a <see cref="Projectile">Projectile</see> as
/// it is an instantaneous effect.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Invisibility Spell")]
public class InvisibilitySpell : Attack
{

  /// <value>The particle effect that will occur if the <see cref="Attackable"/> selected by the player is affected by the spell.</value>
  public ParticleSystemAutoDestroy FxPrefab;
  /// <value>The particle effect that will occur on the portrait of the <see cref="PlayerCharacter">PlayerCharacter</see> if the <see cref="Attackable"/> selected by the player is affected by the spell.</value>
  public ParticleSystemAutoDestroy FxPrefabPortrait;
  /// <value>The GameObject to instantiate with all its children and attach to the <see cref="Attackable.Renderers">Attackable.Renderers</see>. Doing this allows special visual effects such as transparency.</value>
  public GameObject InvisibleCharacterPrefab;
  /// <value>The <see cref="InvisibilityBuff">InvisibilityBuff</see> object attached to the spell that will be used.</value>
  public InvisibilityBuff AttachedBuff;
  /// <value>The number of rounds that the spell will last for each level.</value>
  public int[] ValidForRounds = new int[] { 1, 2, 3 };
  /// <value>The absolute value of the base armour that <see cref="Character">Characters</see> will gain for each level if the invisibility spell succeeds.</value>
  public int[] PhysicalDefenseBoost = new int[] { 5, 10, 15 };

  /// <summary>
  /// Calculates the damage that the spell will do to the given <see cref="Attackable"/> <paramref name="target"/>. This can only be additional damage from
  /// equipped items as Invisibility spells do not deal any damage by themselves.
  /// </summary>
  /// <param name="target">The <see cref="Attackable"/> that will potentially receive damage if the spell is successful.</param>
  /// <returns>0 + any additional damage</returns>
  public override int GetDamageForTarget(Attackable target)
  {
    // The spell itself adds no damage, so only extra damage from equipment reaches the target.
    return GetAdditionalDamage(target);
  }

  /// <summary>
  /// Causes the spell to activate and causes all the necessary text and graphics for the player to select the target of the spell.
  /// </summary>
  /// <param name="player">The <see cref="PlayerCharacter">PlayerCharacter</see> who is using the spell.</param>
  /// <returns>Whether or not the spell can be used. This will be false if the player has completed the round.</returns>
  public override bool UseBy(PlayerCharacter player)
  {
    if (!base.UseBy(player))
    {
      return false;
    }
    // This stays set until the end of DoVisibleActionLater. Outside fight mode it is cleared
    // there; in fight mode FinishTurn takes over.
    LevelData.AttackInProgress = this;
    LevelData.WaitForCharacterSelection(this, null); // a null parameter value means that any character is a valid target
    return true;
  }

  /// <summary>
  /// Activates the spell for the <see cref="LevelData.ActivePlayer">LevelData.ActivePlayer</see> with the given <see cref="Attackable"/> <paramref name="target"/> as
  /// the affected character after <paramref name="actionDelay"/> seconds.
  /// </summary>
  /// <param name="actionDelay">The time in seconds that should pass before the actual activation of the spell.</param>
  /// <param name="targets">A Liste of <see cref="Attackable">Attackables</see> containing the selected target.</param>
  /// <returns>A coroutine. To make this actually happen, it <b>must</b> be started by an instance of <see cref="MonoBehaviour">MonoBehaviour</see> (inheriting from it).</returns>
  /// <seealso href="https://docs.unity3d.com/ScriptReference/MonoBehaviour.StartCoroutine.html">StartCoroutine</seealso>
  /// <seealso cref="MonoBehaviour">MonoBehaviour</seealso>
  public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
  {
    yield return new WaitForSeconds(actionDelay);

    // A null or empty list gives a null target. That fails the Character test below, so no buff is
    // made, but the turn is still finished.
    Attackable target = targets != null && targets.Count > 0 ? targets[0] : null; // the superclass required a list of targets, but this version only has one at maximum

    // Only Characters get the buff. Any other Attackable, or no target at all, goes straight to
    // the end of the turn.
    if (target is Character)
    {

      // first remove any duplicate buffs that could be lying around
      for (int i = 0; i < LevelData.Buffs.Count; i++)
      {
        Buff buff = LevelData.Buffs[i];
        InvisibilityBuff invisibilityBuff = buff as InvisibilityBuff;
        if (invisibilityBuff && target.Equals(invisibilityBuff.AssignedTarget))
        {
          // DestroyImmediate removes the old buff now rather than at the end of the frame, so it
          // is gone before the new one is made. Each cast clears the previous buff, so at most one
          // is expected per target and the loop stops at the first match.
          DestroyImmediate(invisibilityBuff.gameObject);
          break;
        }
      }

      // The block effect is skipped when the caster targets itself or a character on its own
      // block.
      if (FxPrefab && target != LevelData.ActivePlayer && !target.SharesBlockWith(LevelData.ActivePlayer))
      {
        ParticleSystemAutoDestroy blockEffect = Instantiate(FxPrefab, target.GetHitPosition(), target.GetRealRotation()) as ParticleSystemAutoDestroy;
        blockEffect.Trigger();
      }

      if (FxPrefabPortrait) // only a PlayerCharacter target has a portrait to show this effect on
      {
        PlayerCharacter player = target as PlayerCharacter;
        if (player)
        {
          // The effect is created at the portrait's world position and then moved into the
          // portrait's local space below.
          ParticleSystemAutoDestroy portraitEffect = Instantiate(FxPrefabPortrait, player.Hud.Portrait.transform.position, Quaternion.identity) as ParticleSystemAutoDestroy;
          portraitEffect.transform.SetParent(player.Hud.Portrait.transform);
          portraitEffect.transform.localRotation = Quaternion.identity; // cancel out transform so it doesn't rotate with the world
          portraitEffect.transform.localScale = Vector3.one; // cancel out transform so it doesn't resize to strangeness
          // This offsets by half the rect width to the right and half the height down, e.g. a
          // 100x80 portrait gives (50, -40). With a top-left pivot, that is the centre.
          portraitEffect.transform.localPosition = new Vector3(player.Hud.Portrait.rectTransform.rect.width / 2, -player.Hud.Portrait.rectTransform.rect.height / 2);
          portraitEffect.Trigger();
        }
      }

      // A 2 second wait here delays the buff until the effect has built up.
      if (FxPrefab || FxPrefabPortrait) // if the target is valid, but no effects should be played, then don't wait for anything
      {
        yield return new WaitForSeconds(2f); // the fx will take some time to build up, so we let it run first and make the buff display after that
      }

      // ChosenLevel indexes ValidForRounds and PhysicalDefenseBoost, so it must be within both
      // arrays (0 to 2 with the defaults).
      InstantiateBuff(LevelData.ChosenLevel, LevelData.ActivePlayer, target, null);
      // The HUD is refreshed only after the buff exists, so it can show the new buff.
      LevelData.UpdateHUD(false);

      // With either effect set, this adds 3 seconds in total before the turn ends; with neither,
      // there is no wait.
      if (FxPrefab || FxPrefabPortrait)
      {
        yield return new WaitForSeconds(1f); // wait for one second before allowing another action to complete the turn (so that we can actually see the effects)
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
  /// Instantiates the <see cref="InvisibilitySpell.AttachedBuff">InvisibilitySpell.AttachedBuff</see> with the <see cref="Attackable"/> as parent. This also prevents
  /// enemies from keeping <c>target</c> as their fight target and boosts its base defence.
  /// </summary>
  /// <param name="level">The level of the buff, which also affects how long the buff will last for before disappearing.</param>
  /// <param name="caster">The <see cref="Character">Character</see> that is casting the spell.</param>
  /// <param name="target">The <see cref="Attackable"/> that will be affected by the buff.</param>
  /// <param name="item">The <see cref="InventoryItem"/> that caused the buff to occur. This is <c>null</c> if a spell is being cast.</param>
  /// <returns>A clone of <see cref="InvisibilitySpell.AttachedBuff">InvisibilitySpell.AttachedBuff</see>.</returns>
  public override Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
  {
    InvisibilityBuff buff = Instantiate(AttachedBuff);
    // Rounds = ValidForRounds[level] + element bonus. For example, level 2 with a bonus of 1 gives
    // 3 + 1 = 4 rounds. The caster is dereferenced here, so it must not be null.
    buff.PersistentData.RemainingRounds = ValidForRounds[level] + caster.GetElementBonus(Element, false); // note that PersistentData must be set up before Level
    buff.AssignedItem = null;
    buff.PersistentData.Level = level;
    buff.Caster = caster;
    buff.PersistentData.LevelMultipliers = LevelMultipliers;
    buff.Element = Element;
    buff.FriendlyFire = FriendlyFire;
    buff.CastingSpell = this;
    buff.AssignedTarget = target;
    // For example, level 0 with a bonus of 2 gives 5 + 2 = 7 extra physical defence.
    buff.PersistentExtras.PhysicalDefense = PhysicalDefenseBoost[level] + caster.GetElementBonus(Element);

    // Without a target or InvisibleCharacterPrefab, the buff is returned unparented and enemies
    // keep their current FightTarget.
    if (buff.AssignedTarget && InvisibleCharacterPrefab)
    {
      // Clearing the list makes CheckRenderers collect the renderers again, including any the buff
      // changes.
      buff.AssignedTarget.Renderers = null; // force get new ones later when initialising
      buff.AssignedTarget.CheckRenderers();

      PlayerCharacter player = buff.AssignedTarget as PlayerCharacter;
      if (player)
      {
        // Only PlayerCharacters get the invisible mesh. Other Characters get only the renderer
        // refresh and the enemy retargeting.
        GameObject invisibleCharacter = Instantiate(InvisibleCharacterPrefab);
        invisibleCharacter.transform.SetParent(buff.AssignedTarget.transform);
        invisibleCharacter.transform.localPosition = Vector3.zero;
        invisibleCharacter.transform.localRotation = Quaternion.identity;
        player.InvisibleMeshRenderer = invisibleCharacter.GetComponentInChildren<Renderer>();
        player.ToggleRenderers(); // since the GameObject is inactive by default
      }

      // stop all enemies from attacking this player
      for (int i = 0; i < LevelData.Enemies.Count; i++)
      {
        Enemy enemy = LevelData.Enemies[i];
        // Any enemy locked onto this target loses it. The enemy must pick a new target later.
        if (enemy.FightTarget && enemy.FightTarget == buff.AssignedTarget)
        {
          enemy.FightTarget = null; // the target became invalid
        }
      }

      buff.transform.SetParent(target.transform);
      buff.transform.localPosition = Vector3.zero;
    }
    // The buff is returned whether or not it was attached to the target.
    return buff;
  }
}
