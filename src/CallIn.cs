/*
 * Turns players of other groups into members of the active group and pulls them onto the active
 * player's square. UseBy marks this attack as in progress and then either asks LevelData for a
 * character choice or starts DoVisibleActionLater directly. The coroutine picks the targets and
 * plays a hit effect on those away from the caster, waiting a second for it. It then rewrites each
 * target's group, pose and upside-down state, and ends the turn or clears AttackInProgress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Call in")]
public class CallIn : Attack
{
    public ParticleSystemAutoDestroy FxPrefab;

    [HideInInspector]
    public PlayerCharacter TargetPlayer;
    
    /// <summary>
    /// Does no damage of its own; the result is only what GetAdditionalDamage adds for the target.
    /// </summary>
    public override int GetDamageForTarget(Attackable target)
    {
        return 0 + GetAdditionalDamage(target); 
    }
    
    public override bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }
        // Set before the selection or the coroutine starts; every exit of DoVisibleActionLater
        // releases it again, either through FinishTurn or by setting it back to null.
        LevelData.AttackInProgress = this;
        TargetBlock = null;
        TargetPlayer = null;
        // Levels 0 and 1 wait for a character to be picked; any higher level starts at once with
        // no targets, which the coroutine treats as every player outside the active group.
        if (LevelData.ChosenLevel == 0)
        {
            LevelData.WaitForCharacterSelection(this, null);
        }
        else if (LevelData.ChosenLevel == 1)
        {
            LevelData.WaitForCharacterSelection(this, null);
        }
        else
        {
            LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0, null));
        }
        return true;
    }
    
    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
        yield return new WaitForSeconds(actionDelay);
        // Only a PlayerCharacter in first position counts as the target; a null or empty list, or
        // another kind of first target, leaves TargetPlayer null and falls through to the
        // all-players branch.
        TargetPlayer = targets != null && targets.Count > 0 && targets[0] is PlayerCharacter ? targets[0] as PlayerCharacter : null;
        List<PlayerCharacter> realTargets = new List<PlayerCharacter>();
        if (TargetPlayer)
        {
            // At level 0 only the chosen player is taken, and only if it belongs to a different
            // group than the active player.
            if (LevelData.ChosenLevel == 0)
            {
                if (TargetPlayer.PersistentData.GroupNumber != LevelData.ActivePlayer.PersistentData.GroupNumber)
                {
                    realTargets.Add(TargetPlayer);
                }
            }
            else
            {
                // Above level 0 every member of the block the chosen player stands in is gathered,
                // then filtered to drop duplicates and anyone already in the active group.
                List<PlayerCharacter> members = LevelData.GetBlockMembers(LevelData.GetBlockByCoordinates(TargetPlayer.GetRealPosition()), LevelData.ActivePlayer);
                for (int i = 0; i < members.Count; i++)
                {
                    PlayerCharacter currentPlayer = members[i];
                    if (!realTargets.Contains(currentPlayer) && currentPlayer.PersistentData.GroupNumber != LevelData.ActivePlayer.PersistentData.GroupNumber)
                    {
                        realTargets.Add(currentPlayer);
                    }
                }
            }
        }
        else
        {
            for (int i = 0; i < LevelData.Players.Count; i++)
            {
                PlayerCharacter currentPlayer = LevelData.Players[i];
                if (!realTargets.Contains(currentPlayer) && currentPlayer.PersistentData.GroupNumber != LevelData.ActivePlayer.PersistentData.GroupNumber)
                {
                    realTargets.Add(currentPlayer);
                }
            }   
        }
        
        if (realTargets.Count > 0)
        {
            if (FxPrefab)
            {
                for (int i = 0; i < realTargets.Count; i++)
                {
                    PlayerCharacter target = realTargets[i];
            
                    // Targets already in the active player's block get no effect, though they are
                    // still converted below.
                    if (target == LevelData.ActivePlayer || target.SharesBlockWith(LevelData.ActivePlayer))
                    {
                        continue;
                    }
            
                    ParticleSystemAutoDestroy effect = Instantiate(FxPrefab, target.GetHitPosition(), target.GetRealRotation()) as ParticleSystemAutoDestroy;
                    effect.Trigger();   
                }
                // The one-second pause happens only when FxPrefab is set, so that the effects play
                // before the targets are moved.
                yield return new WaitForSeconds(1f);
            }
            
            for (int i = 0; i < realTargets.Count; i++)
            {
                PlayerCharacter target = realTargets[i];
                // Each target joins the active group, takes the active player's position and
                // rotation, and copies its upside-down flag and remaining upside-down rounds, so
                // the moved player matches the group it now stands in.
                target.PersistentData.GroupNumber = LevelData.GetActiveGroup();
                target.TargetTransform.position = LevelData.ActivePlayer.GetRealPosition(); 
                target.TargetTransform.rotation = LevelData.ActivePlayer.GetRealRotation();
                target.PersistentEnvironmentData.UpsideDownRoundsRemaining = LevelData.ActivePlayer.PersistentEnvironmentData.UpsideDownRoundsRemaining;
                target.PersistentEnvironmentData.IsUpsideDown = LevelData.ActivePlayer.PersistentEnvironmentData.IsUpsideDown;
                // A target is registered for round actions only when the copied state is upside
                // down, and never twice.
                if (LevelData.ActivePlayer.PersistentEnvironmentData.IsUpsideDown && !LevelData.RoundActionReceivers.Contains(target))
                {
                    LevelData.RoundActionReceivers.Add(target);
                }
                target.Skip();
                LevelData.ForcedUpdateLimitedVisibility();
            }

            // Runs once after all targets are moved, and only when at least one target was found.
            LevelData.TogglePlayerRenderers();
            LevelData.ShakeGroupsDown();
        }
        
        // Reached whether or not any target was converted, including when a chosen player was
        // filtered out.
        if (LevelData.CastedInFightMode)
                    {
                        LevelData.FinishTurn(1f);
                    }
                    else
                    {
                        LevelData.AttackInProgress = null;
                    }
    }
}
