/*
 * Fires a slow projectile forward from the party for up to ten squares. It stops at the first
 * obstruction and stays on the landing block as a permanent fireworm buff. When three or more
 * worms share a block they merge into one explosion. UseBy marks the attack in progress and starts
 * DoVisibleActionLater, which calls GetFirstTarget and then reads _projectileTargetBlock (assigned
 * only in GetAllTargets) to aim the projectile created by InstantiateBuff. Each projectile carries
 * an ImpactListener, and its OnImpact either detonates the worms on the block or simply ends the
 * turn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Fireworm Spell", 1)]
public class FirewormSpell : Attack
{
    public ParticleSystemAutoDestroy FxPrefab;
    public Projectile ProjectilePrefab;
    /// <summary>
    /// Block the projectile is aimed at; it starts on the party's own block and moves forward one
    /// free square at a time inside GetAllTargets.
    /// </summary>
    private BuildingBlock _projectileTargetBlock;
    public FirewormBuff AttachedBuff;
    /// <summary>
    /// Base attack per spell level; InstantiateBuff indexes it by level, so only levels 0 to 2 are
    /// valid.
    /// </summary>
    public int[] MagicalAttack = new int[3] { 10, 20, 30 };

    /// <summary>
    /// Returns the first non-character obstruction along the line, or else the first attackable
    /// found on the final landing block, so the list holds at most one entry.
    /// </summary>
    override public List<Attackable> GetAllTargets()
    {
        List<Attackable> result = new List<Attackable>();
        // Starting from the party's block means the first obstruction test measures from where the
        // party stands.
        _projectileTargetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position);
        for (int seekIndex = 1; seekIndex <= 10; seekIndex++)
        {
            // Example: at seekIndex 3 the point three squares ahead along GroupControls' facing is
            // looked up; a null block ends the walk and leaves the target on the last free block.
            BuildingBlock seekedBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.TransformPoint(Vector3.forward * seekIndex * LevelData.SquareSize));
            if (seekedBlock == null)
            {
                break;
            }
            else
            {
                // The check runs from the previous target block to this one, so anything between
                // the two squares counts as well as items on the square itself.
                EnvironmentItem obstruction = seekedBlock.GetObstructionFrom(_projectileTargetBlock, new BuildingBlock.ObstructionRequest()
                {
                    Requester = this,
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    DelayBasicObstructions = true
                });
                if (obstruction != null)
                {
                    // the warped block is different than the current block and there was an obstruction
                    if (!(obstruction is Character))
                    {
                        AddObstructionIfPossible(result, obstruction);
                    }
                    // A Middle obstruction stands on the square, so the projectile lands on it;
                    // for any other direction the projectile stops on the previous block.
                    if (obstruction.Direction == AnchoredItem.CompassDirection.Middle)
                    {
                        _projectileTargetBlock = seekedBlock;
                    }
                    break;
                }
                else
                {
                    // no obstruction at this position, move the warped block here
                    _projectileTargetBlock = seekedBlock;
                }
            }
        }
        // Fallback when nothing was added above, including a character met as the obstruction:
        // only the first non-null attackable at the active player's height is taken.
        if (result.Count <= 0)
        {
            // if no obstructions were found, add the first attackable on the target block
            List<Attackable> targets = LevelDataDependent.LevelData.GetBlockAttackables(_projectileTargetBlock, LevelDataDependent.LevelData.ActivePlayer.GetRealPosition().y);
            for (int i = 0; i < targets.Count; i++)
            {
                Attackable tempAttackable = targets[i];
                if (!(result.Contains(tempAttackable)) && tempAttackable != null)
                {
                    result.Add(tempAttackable);
                    break;
                }
            }
        }

        return result;
    }

    override public bool UseBy(PlayerCharacter player)
    {
        if (!base.UseBy(player))
        {
            return false;
        }
        LevelDataDependent.LevelData.AttackInProgress = this;
        // The coroutine is hosted on GroupControls with zero delay, so UseBy returns true before
        // the projectile has moved.
        LevelDataDependent.LevelData.GroupControls.StartCoroutine(DoVisibleActionLater(0)); // schedule action
        return true;
    }

    override public IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets = null)
    {
        yield return new WaitForSeconds(actionDelay);
        // Its return value is ignored; the call is here so that _projectileTargetBlock is filled
        // before it is read below.
        GetFirstTarget();
        if (_projectileTargetBlock != null) {
            FirewormBuff buffInstance = InstantiateBuff(LevelDataDependent.LevelData.ChosenLevel, LevelDataDependent.LevelData.ActivePlayer, null) as FirewormBuff;
            // Each horizontal axis gets an offset in [-0.25, 0.25); for example NextDouble 0.8
            // gives 0.8 * 0.5 - 0.25 = 0.15, which spreads the landing points inside the block.
            Vector3 targetPosition = _projectileTargetBlock.GetCenterPosition(true, LevelDataDependent.LevelData.ActivePlayer) + new Vector3((float)LevelDataDependent.LevelData.Random.NextDouble() * 0.5f - 0.25f, 0, (float)LevelDataDependent.LevelData.Random.NextDouble() * 0.5f - 0.25f);
            Quaternion targetRotation = Quaternion.Euler(0, LevelDataDependent.LevelData.URand.Range(0, 360), 0);
            buffInstance.Projectile.MovementSpeedCoefficient = 0.75f;
            buffInstance.Projectile.RotationSpeedCoefficient = 0.25f;
            // The projectile object survives landing, and OnImpact later triggers or destroys each
            // worm's projectile itself.
            buffInstance.Projectile.DestroyOnImpact = false;
            buffInstance.Projectile.SetTargetPosition(targetPosition);
            buffInstance.Projectile.SetTargetRotation(targetRotation);
        }
    }


    /// <summary>
    /// Builds a permanent buff (RemainingRounds int.MaxValue) whose attack is the level's base plus
    /// the caster's element bonus: level 1 with bonus 4 gives 24. It spawns the projectile at the
    /// caster's hit position and links it back through an ImpactListener. The target and item
    /// arguments are not used.
    /// </summary>
    override public Buff InstantiateBuff(int level, Character caster, Attackable target, InventoryItem item)
    {
        FirewormBuff result = Instantiate(AttachedBuff);
        result.PersistentData.RemainingRounds = int.MaxValue;
        result.PersistentData.Permanent = true;
        result.AssignedItem = null;
        result.PersistentData.Level = level;
        result.Caster = caster;
        result.PersistentData.LevelMultipliers = LevelMultipliers;
        result.Element = Element;
        result.FriendlyFire = FriendlyFire;
        result.CastingSpell = this;
        result.PersistentExtras.MagicalAttack = MagicalAttack[level] + caster.GetElementBonus(Element);
        result.Projectile = Instantiate<Projectile>(ProjectilePrefab, caster.GetHitPosition(), caster.GetRealRotation());
        result.Projectile.AddImpactListener(new ImpactListener(LevelDataDependent.LevelData, result));
        return result;
    }

    /// <summary>
    /// Projectile callback that links one landing worm back to its buff and the level state.
    /// </summary>
    public class ImpactListener : Projectile.IImpactListener
    {
        private LevelData LevelData;
        private FirewormBuff _buff;

        public ImpactListener(LevelData levelData, FirewormBuff buff)
        {
            this.LevelData = levelData;
            this._buff = buff;
        }

        public void OnImpact()
        {
           // Collects every fireworm buff on the block where this projectile came to rest, this
           // one included.
           List<FirewormBuff> instances = _buff.GetBlockInstances(_buff.Projectile.transform.position);
            if (instances.Count >= 3)
            {
                // 3 or more worms, causes explosion
                BuildingBlock targetBlock = LevelData.GetBlockByCoordinates(_buff.Projectile.transform.position);
                // Caster, spell and friendly-fire flag are copied before the loop, because the
                // loop destroys _buff together with the other worms.
                bool friendlyFire = _buff.FriendlyFire;
                FirewormSpell spell = _buff.CastingSpell as FirewormSpell;
                Character caster = _buff.Caster;
                int totalMagicalAttack = 0;
                // Sums attack while removing worms; for example worms with 20, 20 and 30 give a
                // total of 70. Projectiles that have a ParticleSystemAutoDestroy are triggered
                // instead of being destroyed directly.
                for (int index = instances.Count - 1; index >= 0; index--)
                {
                    FirewormBuff inst = instances[index];
                    totalMagicalAttack += inst.PersistentExtras.MagicalAttack;
                    ParticleSystemAutoDestroy psad = inst.Projectile.GetComponent<ParticleSystemAutoDestroy>();
                    if (psad != null)
                    {
                        psad.Trigger();
                    }
                    else
                    {
                        GameObject.Destroy(inst.Projectile.gameObject);
                    }
                    GameObject.Destroy(inst.gameObject);
                }
                if (spell != null && spell.FxPrefab != null)
                {
                    // If the caster is null, identity rotation is used.
                    ParticleSystemAutoDestroy explosion = Instantiate(spell.FxPrefab, targetBlock.GetCenterPosition(true, caster), caster != null ? caster.GetRealRotation() : Quaternion.identity) as ParticleSystemAutoDestroy;
                    explosion.Trigger();
                }
                List<Character> charactersOnBlock = LevelData.GetBlockCharacters(targetBlock, caster);
                for (int i = 0; i < charactersOnBlock.Count; i++)
                {
                    Character tempCharacter = charactersOnBlock[i];
                    // Friendly characters are skipped unless the spell allows friendly fire.
                    if (!friendlyFire && tempCharacter.IsFriendly(caster))
                    {
                        continue;
                    }
                    if (!tempCharacter.IsAffectedBySpell(spell))
                    {
                        continue;
                    }
                    // Defence scales the summed attack: 70 with magical defence 0.2 gives
                    // RoundToInt(56) = 56.
                    int actualDamage = Mathf.RoundToInt(totalMagicalAttack * (1 - tempCharacter.GetMagicalDefense()));
                    tempCharacter.SetScheduledDamage(caster, actualDamage);
                    tempCharacter.HandleScheduledDamage();
                }
            }
            // Runs after every landing, explosion or not, so each cast ends the turn in fight mode
            // or else clears AttackInProgress.
            if (LevelData.CastedInFightMode)
            {
                LevelData.FinishTurn();
            }
            else
            {
                LevelData.AttackInProgress = null;
            }
        }
    }
}
