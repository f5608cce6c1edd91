/*
 * Drives a grid-walking enemy each frame. ManualUpdate reads the base-layer animator state and
 * keeps a fight target. It follows a PathMap route cell by cell and fires one animator trigger per
 * decision: turn, walk, attack, special action, land or take off. In fight mode it then hands the
 * turn back to LevelData. Costly work runs only on frames whose LevelData.CurrentFrameBatch equals
 * this enemy's ExpensiveCheckBatch, so enemies spread the load over ten batches and read cached
 * answers in between; this covers React, FindSafeDistance, fresh friendliness checks, cache
 * clearing and the deferred ActuallyFindNewRoute. Attacks never subtract health directly: damage
 * is scheduled on targets and applied when DealDamage makes every attackable run
 * HandleScheduledDamage. Helper PathMaps probe reachability without overwriting the main _pathMap
 * route.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static SettingsCanvas;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

[AddComponentMenu("Seven Mages/Game/Enemy")]
public class Enemy : Character
{
    /// <summary>
    /// When an animation returns to idle, ManualUpdate corrects the drift left by root motion.
    /// These two flags choose whether yaw is snapped to the nearest 90 degrees and whether the
    /// position is snapped to the block centre. FixSmoothly chooses between easing there through
    /// SetTargetRotation/SetTargetPosition and writing the transform at once.
    /// </summary>
    public bool FixPositionAfterAnimation = true;
    public bool FixRotationAfterAnimation = true;
    public bool FixSmoothly = true;
    /// <summary>
    /// Raw physical attack bounds. GetMinAttack/GetMaxAttack scale them by any local music penalty,
    /// and CalculateDamage then rolls a value between the scaled bounds. If both scaled bounds are
    /// zero, the physical part of the damage is skipped entirely.
    /// </summary>
    public int MinAttack = 5;
    public int MaxAttack = 10;
    /// <summary>
    /// Feeds GetTurns and GetSpeed. Speed is Turns * 15 plus a LevelData.URand.Range(0, 15) roll,
    /// so Turns 1 gives a base of 15 before the roll and before any music speed decrement.
    /// </summary>
    public int Turns = 1;
    /// <summary>
    /// These distances are counted in grid squares. The code multiplies them by
    /// LevelData.SquareSize, usually adding a half-square or quarter-square margin, before
    /// comparing them with world distances. For example, GameDistance 7 becomes a 7.5-square radius
    /// in CheckGameRange.
    /// </summary>
    public int HearingDistance = 5;
    public int SightDistance = 3;
    public int GameDistance = 7;
    public int FightStartDistance = 2;
    public int AttackDistance = 1;
    /// <summary>
    /// Saved state for this enemy. Health, guard mode, friendliness, the hidden and passive flags,
    /// and the move counter live here rather than on the component. Most decisions read and write
    /// these values directly.
    /// </summary>
    public Enemy.PersistentEnemyData PersistentData;
    public string DisplayName;
    /// <summary>
    /// Used as MovementSpeedCoefficient while an idle-time position or rotation correction is eased
    /// in.
    /// </summary>
    protected const float CorrectionSpeed = 5f;
    /// <summary>
    /// Memoised IsBlockSafe answers keyed only by block. The cache is cleared in DelayedUpdate only
    /// on this enemy's batch frame, so an answer can stay in use for a whole batch cycle.
    /// </summary>
    protected Dictionary<BuildingBlock, bool> CachedSafeBlocks = new Dictionary<BuildingBlock, bool>();
    /// <summary>
    /// Targets whose hearing path search failed. FindFightTarget skips them until the set is at
    /// least as large as the candidate list, or until another enemy dies and OnAnotherEnemyDied
    /// clears it.
    /// </summary>
    protected HashSet<Attackable> SkipThoseAttackables = new HashSet<Attackable>();
    /// <summary>
    /// Scales CalculateDamage's total when IsFightTargetDistant is true. For example, 10 damage
    /// with 1.5 becomes 15.
    /// </summary>
    public float DistantDamageMultiplier = 1f;
    /// <summary>
    /// Half-width of the square searched for patrol blocks. With 5, FindPatrolTarget collects an 11
    /// x 11 grid of 121 anchors around the enemy before filtering out obstructed ones.
    /// </summary>
    public int PatrolRange = 5;
    /// <summary>
    /// Spell immunity is matched by exact runtime type in IsImmuneToSpell. Element immunity is
    /// checked only when another Enemy deals magical damage to this one in CalculateDamage.
    /// </summary>
    public List<Attack> SpellImmunity = new List<Attack>();
    public List<Attack.ElementType> ElementImmunity = new List<Attack.ElementType>();
    /// <summary>
    /// Magical damage is RoundToInt(MagicalAttack * (1 - target magical defense)). MagicalDefense
    /// is therefore a fraction, so 0.25 removes a quarter of the damage.
    /// </summary>
    public int MagicalAttack;
    public Attack.ElementType MagicalElement;
    public int MinPhysicalDefense;
    public int MaxPhysicalDefense;
    public float MagicalDefense;
    public int PsychicalDefense;
    public int ExperienceDrop = 10;

    /// <summary>
    /// Per-frame guards reset in DelayedUpdate. Each one lets its check run at most once per frame
    /// unless a caller explicitly overrides it.
    /// </summary>
    [HideInInspector] public bool CheckedSafeDistanceThisFrame;
    [HideInInspector] public bool FriendlyCheckedThisFrame;
    /// <summary>
    /// Forces the next IsFriendly call to recompute even outside the batch frame. That call clears
    /// the flag again.
    /// </summary>
    [HideInInspector] public bool ForceFriendly;
    protected bool LastFriendly;
    /// <summary>
    /// Memo for CanHitAnyTarget. Every exit of that method sets HitAnyTargetCached, and the memo is
    /// reset only on this enemy's batch frame.
    /// </summary>
    protected bool HitAnyTargetCached;
    protected bool HitAnyTarget;
    public bool AttacksEntireSquare;
    /// <summary>
    /// Loot thrown by CheckDeath. The looter-level lists are appended when a local music attack
    /// reports the matching looting level (0, 1 or 2).
    /// </summary>
    public List<EnvironmentItem> ItemDrops;
    public List<EnvironmentItem> LooterL1SpecificItemDrops;
    public List<EnvironmentItem> LooterL2SpecificItemDrops;
    public List<EnvironmentItem> LooterL3SpecificItemDrops;

    /// <summary>
    /// Full-path hashes of the base-layer state for this frame and the previous one. Comparing them
    /// is how ManualUpdate detects the first frame of a new state, such as returning to idle.
    /// </summary>
    private int _currentState;
    private int _previousState;
    /// <summary>
    /// Precomputed state hashes. They must match the animator's Base Layer state names exactly,
    /// otherwise IsInIdleAnimation and the trigger resets never match.
    /// </summary>
    protected readonly int _idleHash = Animator.StringToHash("Base Layer.Idle");
    protected readonly int _walkingHash = Animator.StringToHash("Base Layer.Walk");
    protected readonly int _rightHash = Animator.StringToHash("Base Layer.TurnRight");
    protected readonly int _leftHash = Animator.StringToHash("Base Layer.TurnLeft");
    protected readonly int _attackHash = Animator.StringToHash("Base Layer.Attack");
    protected readonly int _hitHash = Animator.StringToHash("Base Layer.Hit");
    protected readonly int _summonHash = Animator.StringToHash("Base Layer.Summon");
    protected readonly int _takeOffHash = Animator.StringToHash("Base Layer.TakeOff");
    protected readonly int _landHash = Animator.StringToHash("Base Layer.Land");
    protected readonly int _groundIdleHash = Animator.StringToHash("Base Layer.GroundIdle");
    protected readonly int _groundWalkingHash = Animator.StringToHash("Base Layer.GroundWalk");
    protected readonly int _groundRightHash = Animator.StringToHash("Base Layer.GroundTurnRight");
    protected readonly int _groundLeftHash = Animator.StringToHash("Base Layer.GroundTurnLeft");
    protected readonly int _groundAttackHash = Animator.StringToHash("Base Layer.GroundAttack");
    protected readonly int _groundHitHash = Animator.StringToHash("Base Layer.GroundHit");
    protected readonly int _crawlOutHash = Animator.StringToHash("Base Layer.CrawlOut");
    protected readonly int _crawlInHash = Animator.StringToHash("Base Layer.CrawlIn");
    protected readonly int _swimHash = Animator.StringToHash("Base Layer.Swim");
    protected readonly int _unhideHash = Animator.StringToHash("Base Layer.Unhide");
    protected readonly int _singHash = Animator.StringToHash("Base Layer.Sing");
    protected readonly int _groundSingHash = Animator.StringToHash("Base Layer.GroundSing");
    protected readonly int _longAttackHash = Animator.StringToHash("Base Layer.LongAttack");
    protected readonly int _dieHash = Animator.StringToHash("Base Layer.Die");
    
    /// <summary>
    /// _pathMap is the route the enemy actually walks. The other maps are scratch maps for
    /// reachability probes, so probing never overwrites the walked route, except where
    /// FindFightableBlockFor deliberately copies its result into _pathMap.
    /// </summary>
    protected PathMap _pathMap;
    protected PathMap _helperPathMap;
    protected PathMap _safeBlockPathMap;
    protected PathMap _fightableBlockPathMap;
    protected PathMap _walkToTargetBlockPathMap;
    protected BuildingBlock _currentBlock;
    
    /// <summary>
    /// Backing fields exposed publicly. Code outside the ActionInProgress property can write
    /// _actionInProgress and so bypass the SummonInProgress rule.
    /// </summary>
    [System.NonSerialized] [HideInInspector] public bool _actionInProgress;
    [System.NonSerialized] [HideInInspector] public bool SummonInProgress;
    [System.NonSerialized] [HideInInspector] public Attackable _fightTarget;

    /// <summary>
    /// The setter only adds logging; assigning null simply clears the target.
    /// </summary>
    public virtual Attackable FightTarget
    {
        get => _fightTarget;
        set
        {
            _fightTarget = value;
            if (FitsLoggingRequirements())
            {
                if (!value)
                {
                    Debug.Log("Somebody nulled my FightTarget");
                }
                else
                {
                    Debug.Log($"My new target is {value}");
                }
            }
        }
    }

    /// <summary>
    /// Besides patrol destinations, ActuallyFindNewRoute stores the chosen safe block here.
    /// PatrolTarget is therefore the destination of any non-fight route.
    /// </summary>
    [System.NonSerialized] [HideInInspector] public BuildingBlock PatrolTarget;
    [System.NonSerialized] [HideInInspector] public BuildingBlock LastSafeBlock;
    [System.NonSerialized] [HideInInspector] public BuildingBlock LastFightableBlock;

    [System.NonSerialized] [HideInInspector] public Animator EnemyAnimator;
    [System.NonSerialized] [HideInInspector] public List<BuildingBlock> PatrolBlocks = new List<BuildingBlock>();
    /// <summary>
    /// True between turns. ManualUpdate clears it when a new fight action starts, and sets it back
    /// just before LevelData.FinishTurn.
    /// </summary>
    protected bool _turnFinished = true;
    /// <summary>
    /// Recomputed every ManualUpdate. Outside fight mode it requires a positive MoveCounter; in
    /// fight mode it requires being the current fighter with the action unused.
    /// </summary>
    protected bool _canMove;
    [System.NonSerialized] [HideInInspector] public bool InGameRange;
    protected bool LookedForTargetThisFrame;
    [System.NonSerialized] [HideInInspector] public bool _fightActionUsed;
    /// <summary>
    /// Reference time for the 0.5 s idle-action timeout. Setting it to -1 marks a freshly started
    /// fight, and the idle branch then replaces it with Time.time.
    /// </summary>
    [System.NonSerialized] [HideInInspector] public float TurnStartedAt;
    protected bool _timeouted;
    public float EnemySpeed = 1f;
    /// <summary>
    /// Set when a SetTargetPosition overload is called with forced true. Skip then runs
    /// FixForcedMovement to re-sync claims, coordinates and the target.
    /// </summary>
    protected bool _forcedMovement;
    /// <summary>
    /// Extra animators that receive the same triggers, trigger resets and speed as EnemyAnimator.
    /// </summary>
    protected List<Animator> SyncedAnimators = new List<Animator>();
    
    [System.NonSerialized] [HideInInspector] public EnemyStats EnemyStats;
    /// <summary>
    /// Local Euler rotation given to attack FX after they are parented to AttackFxBone.
    /// </summary>
    public Vector3 BoneRotationAdjustment = new Vector3(0f, 270f, 0f);
    /// <summary>
    /// When set, CheckDeath unclaims and destroys the object immediately. No loot, experience or
    /// death visuals are produced.
    /// </summary>
    [System.NonSerialized] [HideInInspector] public bool SystemKill;
    
    [System.NonSerialized] [HideInInspector] public bool CanFly;
    [System.NonSerialized] [HideInInspector] public bool CanSwim;
    [System.NonSerialized] [HideInInspector] public bool CanDig;
    [System.NonSerialized] [HideInInspector] public bool AvoidsDrySpots;
    [System.NonSerialized] [HideInInspector] public bool CanFall;
    [System.NonSerialized] [HideInInspector] public bool IsGroundBound;
    
    public bool CancelsMoses;
    /// <summary>
    /// Batch slot from 0 to 9, assigned once in OnEnable. A value of -1 means not yet assigned.
    /// </summary>
    [System.NonSerialized] [HideInInspector] public int ExpensiveCheckBatch = -1;

    public int LongestPathDistance
    {
        get
        {
            if (LevelData.FightMode && !LevelData.ManualFightMode ||
                (this is Medusa || this is Civillian)) return GameDistance;
            // Outside automatic fight mode, the search limit is the larger of one square past
            // sight and the patrol range. For example, SightDistance 3 and PatrolRange 5 give
            // max(4, 5) = 5. In automatic fight mode, or for Medusa and Civillian, GameDistance is
            // used instead.
            return Mathf.Max(SightDistance + 1, PatrolRange);
        }
    }

    /// <summary>
    /// Floating damage indicator, created lazily in CheckDependencies and driven by
    /// ShowDamage/HideDamageLater.
    /// </summary>
    private SmoothToolsUi _blood;
    private Image _bloodImage;
    private Text _bloodText;
    private float _lastDamageShownAt;
    /// <summary>
    /// Set by FindNewRoute and consumed by ActuallyFindNewRoute on the batch frame, so many route
    /// requests in one cycle cost a single search.
    /// </summary>
    private bool _shouldFindNewRoute;

    [HideInInspector]
    public bool ActionInProgress
    {
        get => _actionInProgress;
        set
        {
            // While a summon runs, every assignment stores true. Nothing can clear the busy flag
            // until SummonInProgress itself is cleared.
            if (SummonInProgress)
            {
                _actionInProgress = true;
            }
            else
            {
                _actionInProgress = value;
            }
        }
    }

    public bool FightActionUsed
    {
        get => _fightActionUsed;
        set
        {
            _fightActionUsed = value;
            if (value && FitsLoggingRequirements()) Debug.Log(this.name + " just used his Fight Action. ***********************");
        }
    }
    
    public ParticleSystemAutoDestroy AttackFxPrefab;
    public GameObject AttackFxBone;
    public GameObject CustomDeathBlockEffect;
    public ParticleSystemAutoDestroy CustomDeathBoneEffect;
    public GameObject DeathEffectBone;
    private bool _alreadyDead;

    /// <summary>
    /// Registers the enemy with LevelData, assigns its batch slot, and restores an active stats
    /// buff. It also resets block claims, so a re-enabled enemy starts with a consistent claim and
    /// in-range state.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        SmoothingEnabled = false;
        AnimatePosition = true;
        AnimateRotation = true;
        EnemyAnimator = GetComponent<Animator>();
        LastFriendly = PersistentData.Friendly;

        // Round-robin slot assignment. The shared counter is incremented first and wraps at 10, so
        // after 9 the next enemy gets 0 and slots always stay within 0..9.
        if (ExpensiveCheckBatch < 0)
        {
            LevelData.LastEnemyExpensiveBatch++;
            if (LevelData.LastEnemyExpensiveBatch >= 10)
            {
                LevelData.LastEnemyExpensiveBatch = 0;
            }

            ExpensiveCheckBatch = LevelData.LastEnemyExpensiveBatch;
        }

        // Both registrations are guarded, so repeated enable/disable cycles never add the enemy
        // twice.
        if (!LevelData.Enemies.Contains(this)) LevelData.Enemies.Add(this);
        if (!DelayedUpdateReceiverAdded)
        {
            DelayedUpdateReceiverAdded = true;
            LevelData.DelayedUpdateReceivers.Add(this);
        }

        // Only the first active EnemyStatsBuff whose spell resolves to an EnemyStatsSpell creates
        // stats for this enemy; the loop breaks after it.
        for (var index = 0; index < LevelData.Buffs.Count; index++)
        {
            var buff = LevelData.Buffs[index];
            if (buff is EnemyStatsBuff esb && esb.PersistentData.RemainingRounds > 0)
            {
                var attackByName = LevelData.SpellsController.GetAttackByName(buff.CastingSpell.DisplayName);
                if (attackByName is EnemyStatsSpell ess)
                {
                    esb.CreateStatsForEnemy(this, ess.StatsPrefab, LevelData);
                    break;
                }
            }
        }

        // Dropping every claim before claiming the current block clears claims left over from
        // wherever the enemy was before it was disabled.
        UnclaimAllBlocks();
        ClaimCurrentBlock();
        CheckGameRange();

        for (var index = 0; index < LevelData.Players.Count; index++)
        {
            var playerController = LevelData.Players[index];
            playerController.CheckEnemiesOnMyBlock();
        }
    }

    /// <summary>
    /// Runs after the frame's updates. It clears the per-frame guards, and on the batch frame it
    /// also clears the hit and safe-block caches, so the next cycle recomputes them.
    /// </summary>
    public override void DelayedUpdate()
    {
        base.DelayedUpdate();
        if (!InGameRange) return;

        CheckedSafeDistanceThisFrame = false;
        FriendlyCheckedThisFrame = false;
        LookedForTargetThisFrame = false;
        if (LevelData.CurrentFrameBatch == ExpensiveCheckBatch)
        {
            HitAnyTargetCached = false;
            CachedSafeBlocks.Clear();
        }
    }
    
    /// <summary>
    /// Main per-frame AI step. Its order matters: it first fixes the block and target, then updates
    /// animator state, then decides and triggers at most one action, and finally finishes the fight
    /// turn.
    /// </summary>
    public override void ManualUpdate()
    {
        base.ManualUpdate();

        // A dead enemy, or one on a loading level, does nothing more this frame.
        if (CheckDeath() || GlobalData.Instance.IsLoading)
        {
            return;
        }

        if (ClaimedBlocks.Count <= 0)
        {
            ClaimCurrentBlock();
        }

        // Out of range, overlay or pause freezes the animators. If the enemy is out of range while
        // it is the current fighter, it ends the turn so the fight does not wait on it.
        if (!InGameRange || LevelData.OverlayShown || LevelData.Paused)
        {
            if (!InGameRange && LevelData.GetCurrentFighter() == this)
            {
                LevelData.FinishTurn();
            }

            SetAnimatorSpeed(0f);
            return;
        }

        if (LevelData.Sleeping)
        {
            // While the level sleeps, animations run 30 times faster.
            SetAnimatorSpeed(EnemySpeed * 30f);
        }
        else
        {
            SetAnimatorSpeed(EnemySpeed);
        }

        if (AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.pitch = EnemySpeed * LevelData.SpeedMultiplier;
            if (LevelData.BossDefeated)
            {
                AudioSource.enabled = false;
            }
        }

        // True only on the first frame the enemy stands on a known block, because _currentBlock
        // was still null. That block is then claimed further down.
        var updateStepItems = !_currentBlock;
        _currentBlock = LevelData.GetBlockByCoordinates(transform.position);

        if (!_currentBlock)
        {
            return;
        }

        // A target on another floor, or one already dead, is dropped. The forced search ignores
        // the once-per-frame guard.
        if (FightTarget && FightTarget.FloorNumber != FloorNumber)
        {
            FightTarget = null;
            FindFightTarget(true);
        }

        if (FightTarget && FightTarget.GetHealth() <= 0)
        {
            FightTarget = null;
            FindFightTarget(true);
        }

        if (!FightTarget)
        {
            FindFightTarget(false);
        }

        // A hurt enemy standing on a blood pool heals from that pool's group, up to the missing
        // amount. For example, max 100 and health 80 means 20 missing; a channel level of 35 is
        // clamped to 20, health becomes 100 and the pool group loses 20.
        var damageToHeal = GetMaxHealth() - GetHealth();
        if (damageToHeal > 0)
        {
            var bloodPool = _currentBlock.GetChildOfType<BloodPool>();
            if (bloodPool)
            {
                var bloodChannelLevel = LevelData.GetBloodChannelLevel(bloodPool.Group);
                if (bloodChannelLevel > damageToHeal)
                {
                    bloodChannelLevel = damageToHeal;
                }

                PersistentData.Health += bloodChannelLevel;
                UpdateStats();
                LevelData.IncreaseBloodLevel(bloodPool.Group, -bloodChannelLevel, true);
            }
        }

        if (updateStepItems)
        {
            _currentBlock.ClaimBy(this);
        }

        // Reading the animator state first means every later state test in this frame sees the
        // same value.
        UpdateAnimationState();

        if (!IsInIdleAnimation())
        {
            ActionInProgress = true;
        }

        // MoveCounter is consumed by Walk outside fight mode. In fight mode, a move needs this
        // enemy to be the current fighter with its single action still unused.
        _canMove = (!LevelData.FightMode && (PersistentData.MoveCounter > 0)) || (LevelData.FightMode &&
                   LevelData.GetCurrentFighter() == this && !FightActionUsed);
        if (!_canMove && FitsLoggingRequirements())
        {
            Debug.Log(this.name + " cannot move now.");
            Debug.Log("LevelData.FightMode: " + LevelData.FightMode);
            Debug.Log("PersistentData.MoveCounter: " + PersistentData.MoveCounter);
            Debug.Log("LevelData.GetCurrentFighter(): " + LevelData.GetCurrentFighter());
            Debug.Log("FightActionUsed: " + FightActionUsed);
        }

        var stunned = IsStunned();
        if (stunned)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + " is stunned. No action will be performed.");
            _canMove = false;
        }

        // The first frame after a turn ends with an unused action starts a new turn. A stunned or
        // passive enemy spends its action immediately, so the turn passes on without it acting.
        if (!FightActionUsed && _turnFinished)
        {
            _turnFinished = false;
            _timeouted = false;

            if (stunned || PersistentData.Passive)
            {
                FightActionUsed = true;
            }
        }

        React();

        // A patrolling enemy re-plans when it has no map, or when its last search ended without a
        // path and nothing is hittable. A failed patrol search drops the patrol block; a failed
        // search for an attackable drops the target, but only when no damage is already scheduled
        // on it.
        if (PersistentData.Guard == GuardMode.Patrol && !(this is Medusa))
        {
            if (_pathMap == null || (!_pathMap.WorkInProgress && !_pathMap.PathFound && !CanHitAnyTarget()))
            {
                if (FitsLoggingRequirements()) Debug.Log(this.name + ": _pathMap: " + _pathMap);
                if (_pathMap != null)
                {
                    if (_pathMap.LookingFor is BuildingBlock)
                    {
                        PatrolTarget = null;
                    }
                    else if (_pathMap.LookingFor is Attackable && !CanHitAnyTarget() && FightTarget &&
                             FightTarget.ScheduledDamage <= 0)
                    {
                        if (FitsLoggingRequirements()) Debug.Log(this.name + ": No route to fight target, gonna patrol");
                        FightTarget = null;
                        FindFightTarget(false);
                    }
                }

                FindNewRoute();
            }
            else if (_pathMap != null && !_pathMap.WorkInProgress && _pathMap.TargetReached &&
                     _pathMap.LookingFor is BuildingBlock)
            {
                // Patrol block reached: clearing the target makes the block below pick a new one.
                PatrolTarget = null;
            }
        }

        // DidTargetRunAway is also true for a dead or missing target. The fight-mode check
        // afterwards lets LevelData end the fight if nobody is left.
        if (FightTarget && DidTargetRunAway())
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": My target is gone");
            FindFightTarget(true);
            LevelData.CheckFightMode();
        }

        if (!(this is Medusa))
        {
            // A target that became friendly (same side) is dropped, and a new one is searched for.
            if (!FightTarget || FightTarget.IsFriendly(this) == IsFriendly(this))
            {
                FightTarget = null;
                FindFightTarget(false);
            }
        }

        if (PatrolTarget == null)
        {
            FindPatrolTarget();
            FindNewRoute();
        }

        // Once the animator has entered a state, its trigger is reset so a stale trigger cannot
        // replay the animation after it ends.
        if (_currentState == _rightHash || _currentState == _groundRightHash) ResetAnimatorTrigger("TurnRight");
        if (_currentState == _leftHash || _currentState == _groundLeftHash) ResetAnimatorTrigger("TurnLeft");
        // During a walk, height is interpolated separately from root motion, using horizontal
        // distances only. On a 2.5-unit step uphill (dy > 0), the rise happens between 0.75 and
        // 1.0 units travelled, so at 0.875 the coefficient is 0.5 and y is halfway. Downhill steps
        // use the 50-60% band instead.
        if (_currentState == _walkingHash || _currentState == _groundWalkingHash)
        {
            ResetAnimatorTrigger("Walk");

            var distance = Vector3.Distance(new Vector3(_positionFrom.x, 0f, _positionFrom.z),
                new Vector3(_positionTo.x, 0f, _positionTo.z));
            var currentDistance = Vector3.Distance(new Vector3(_positionFrom.x, 0f, _positionFrom.z),
                new Vector3(transform.position.x, 0f, transform.position.z));
            var dy = _positionTo.y - _positionFrom.y;
            float thresholdMin;
            float thresholdMax;
            if (dy > 0f)
            {
                thresholdMin = distance * 0.3f;
                thresholdMax = distance * 0.4f;
            }
            else
            {
                thresholdMin = distance * 0.5f;
                thresholdMax = distance * 0.6f;
            }

            var coefficient = (currentDistance - thresholdMin) / (thresholdMax - thresholdMin);
            coefficient = Mathf.Min(1f, Mathf.Max(0f, coefficient));

            // While the step is inside its height band, claims are handed over once: the previous
            // block is released and the next one claimed, and both fields are nulled so this does
            // not repeat. The character caches of both blocks are cleared too.
            if (coefficient > 0f && coefficient < 1f)
            {
                _currentBlock.CachedBlockCharacters = null;
                
                if (_previousBlock)
                {
                    _previousBlock.Unclaim(this);
                    _previousBlock = null;
                }

                if (_nextBlock)
                {
                    _nextBlock.CachedBlockCharacters = null;
                    _nextBlock.ClaimBy(this);
                    _nextBlock = null;
                }
            }

            transform.position = new Vector3(transform.position.x, _positionFrom.y + dy * coefficient, transform.position.z);
        }

        if (_currentState == _attackHash || _currentState == _groundAttackHash) ResetAnimatorTrigger("Attack");
        if (_currentState == _hitHash || _currentState == _groundHitHash) ResetAnimatorTrigger("Hit");
        if (_currentState == _summonHash) ResetAnimatorTrigger("Summon");
        if (_currentState == _takeOffHash) ResetAnimatorTrigger("TakeOff");
        if (_currentState == _landHash) ResetAnimatorTrigger("Land");
        if (_currentState == _crawlOutHash) ResetAnimatorTrigger("CrawlOut");
        if (_currentState == _crawlInHash) ResetAnimatorTrigger("CrawlIn");
        if (_currentState == _swimHash) ResetAnimatorTrigger("Swim");
        if (_currentState == _unhideHash) ResetAnimatorTrigger("Unhide");
        if (_currentState == _singHash || _currentState == _groundSingHash) ResetAnimatorTrigger("Sing");
        if (_currentState == _longAttackHash) ResetAnimatorTrigger("LongAttack");
        if (_currentState == _dieHash) ResetAnimatorTrigger("Die");

        // All decisions below happen only while idle, so an action is never started over a running
        // animation.
        if (IsInIdleAnimation())
        {
            // On the first idle frame after another state, root motion is switched back on and the
            // drift the animation left is corrected.
            if (_previousState != _currentState && !SmoothingEnabled)
            {
                EnemyAnimator.applyRootMotion = true;

                if (this is EnemyFormation)
                {
                    transform.rotation = Quaternion.Euler(TargetTransform.rotation.eulerAngles.x,
                        TargetTransform.rotation.eulerAngles.y, TargetTransform.rotation.eulerAngles.z);
                    ((EnemyFormation) this).FixMemberRotations();
                }
                else
                {
                    if (FixSmoothly && (FixRotationAfterAnimation || FixPositionAfterAnimation))
                    {
                        MovementSpeedCoefficient = CorrectionSpeed;
                        SmoothingEnabled = true;
                        if (FixRotationAfterAnimation)
                        {
                            var upsideDown = IsUpsideDown ? Quaternion.Euler(0, 0, 180) : Quaternion.identity;
                            // Yaw is snapped to a multiple of 90. For example, 93 gives 93/90 =
                            // 1.03, which rounds to 1, so yaw becomes 90. Enemies on the ceiling
                            // get an extra 180-degree roll, and their target position is raised by
                            // LevelCeilingHeight.
                            SetTargetRotation(Quaternion.Euler(0f, Mathf.RoundToInt(transform.rotation.eulerAngles.y / 90f) * 90, 0f) * upsideDown);
                        }

                        if (FixPositionAfterAnimation)
                        {
                            var targetPosition = _currentBlock.GetCenterPosition(true, this) + Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f);
                            // Passing false keeps this correction from counting as forced
                            // movement, so Skip will not call FixForcedMovement for it.
                            SetTargetPosition(targetPosition, false);
                        }
                    }
                    else
                    {
                        if (FixRotationAfterAnimation)
                        {
                            var upsideDown = IsUpsideDown ? Quaternion.Euler(0, 0, 180) : Quaternion.identity;
                            transform.rotation = Quaternion.Euler(0f, Mathf.RoundToInt(transform.rotation.eulerAngles.y / 90f) * 90, 0f) * upsideDown;
                        }

                        if (FixPositionAfterAnimation)
                        {
                            transform.position = _currentBlock.GetCenterPosition(true, this) + Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f);
                        }
                    }
                }

                // After the pose correction, grid coordinates, claims, the hit cache and the route
                // request all follow the new cell. The turn timer restarts from now.
                UpdateCoordinates();
                UnclaimAllBlocks();
                ClaimCurrentBlock();
                CanHitAnyTarget();
                FindNewRoute();
                TurnStartedAt = Time.time;
                LevelData.UpdateStepSensitiveItems();
                if (this.EnemyStats) this.EnemyStats.UpdateHeight();
            }

            // While the eased correction is still running, no decision is made; Skip ends the
            // smoothing early.
            if (SmoothingEnabled) return;

            // With null blocks, an airborne flier returns at once and the flying land/take-off
            // branch never runs. This call therefore only lets swimmers that CanFall switch
            // between swimming and ground by the dry spot under them.
            LandOrTakeOff(null, null);

            // While busy, or right after a fight starts (-1), the timeout clock keeps restarting.
            // The 0.5 s limit is therefore measured from the last idle moment.
            if (TurnStartedAt < 0 || ActionInProgress)
            {
                TurnStartedAt = Time.time;
            }

            // A Waiting guard becomes a patroller under any of three conditions: automatic fight
            // mode, a found path whose target lies within SightDistance, or any hittable target.
            if (PersistentData.Guard == GuardMode.Waiting && !(this is Medusa))
            {
                if (LevelData.FightMode && !LevelData.ManualFightMode || (_pathMap != null &&
                                                                          _pathMap.PathFound &&
                                                                          _pathMap.TargetDistance <= SightDistance ||
                                                                          CanHitAnyTarget()))
                {
                    PersistentData.Guard = GuardMode.Patrol;
                }
            }

            if (_pathMap != null && !_pathMap.WorkInProgress && !ActionInProgress)
            {
                if (PersistentData.Guard != GuardMode.Waiting || this is Medusa)
                {
                    // Path cell for the current grid square. A null cell means the map holds no
                    // data here, and no step is taken.
                    var pathBlock = _pathMap.Blocks[_currentBlock.GridX, _currentBlock.GridZ];
                    if (pathBlock != null)
                    {
                        // DesiredDirection 0 marks a cell with no onward direction; together with
                        // IsTarget it means the route is done.
                        _pathMap.TargetReached = (int) pathBlock.DesiredDirection == 0 || pathBlock.IsTarget;

                        // When a hit or special action is available, the cell's direction is
                        // overwritten to face FightTarget, so the turn logic below rotates toward
                        // the target instead of along the path.
                        if ((CanHitAnyTarget() || CanExecuteSpecialAction()))
                        {
                            if (FitsLoggingRequirements()) Debug.Log("Changing to target angle");
                            pathBlock.DesiredDirection =
                                LevelData.AngleToDirection((int) LevelData.TargetAngleOf(this, FightTarget));
                        }

                        if ((int) pathBlock.DesiredDirection != 0)
                        {
                            if (FitsLoggingRequirements())
                                Debug.Log("We have some way: " + pathBlock.DesiredDirection);
                            // The difference is current yaw minus desired yaw, shifted into
                            // 0..359. For example, facing 0 with a desired 90 gives -90, then 270,
                            // which Turn plays as a right turn. When the target is in line,
                            // reachable from LastFightableBlock and no retreat is needed, the
                            // exact target angle is used instead of the path direction.
                            var rotationDifference = 0;
                            if (FightTarget && LastFightableBlock && _pathMap != null && IsTargetInLine(FightTarget) && !ShouldGetToSafeDistance() && LevelData.IsPathClear(_currentBlock, LastFightableBlock, _pathMap.Request))
                                rotationDifference = Mathf.RoundToInt(transform.rotation.eulerAngles.y -
                                                                      LevelData.TargetAngleOf(this, FightTarget));
                            else
                                rotationDifference = Mathf.RoundToInt((transform.rotation.eulerAngles.y -
                                                                       pathBlock.GetDesiredRotation()) /
                                                                      90f *
                                                                      90f);
                            if (rotationDifference < 0)
                            {
                                rotationDifference += 360;
                            }

                            // Each idle frame picks at most one action, in this order: a turn
                            // (difference above 10), a special action, an attack, a step along the
                            // path, and finally a re-route.
                            if (Mathf.Abs(rotationDifference) > 10)
                            {
                                if (FitsLoggingRequirements())
                                    Debug.Log(this.name + ": Gonna turn with difference of " + rotationDifference);

                                Turn(rotationDifference);
                            }
                            else if (_canMove && CanExecuteSpecialAction())
                            {
                                // A special action may first need a rotation fix. That fix starts
                                // a turn and the action waits for a later idle frame.
                                if (ActionInProgress || FixRotationBeforeAction())
                                {
                                    if (FitsLoggingRequirements()) Debug.Log(this.name + ": ActionInProgress: " + ActionInProgress + " or FixRotationBeforeAction()");
                                    return;
                                }

                                if (FitsLoggingRequirements())
                                    Debug.Log(this.name + ": Gonna execute special action, because I can");
                                ExecuteSpecialAction();
                            }
                            else if (CanHitFightTarget(true))
                            {
                                // An in-range, faced target is attacked only when the enemy may
                                // act; otherwise it just waits.
                                if (FitsLoggingRequirements()) Debug.Log(this.name + ": CanHitTarget!");
                                if (_canMove)
                                {
                                    AttackFightTarget();
                                }
                            }
                            else if (!_pathMap.TargetReached && !CanHitAnyTarget() && pathBlock.NextBlockOnPath != null)
                            {
                                // A step is taken only when no damage is pending on this enemy.
                                // The next block is one square ahead along its forward axis, not
                                // the path cell's own next block, so the preceding turn must
                                // already face the path direction.
                                if (FitsLoggingRequirements())
                                    Debug.Log(this.name + ": _canMove: " + _canMove);
                                if (_canMove && ScheduledDamage <= 0)
                                {
                                    _nextBlock =
                                        LevelData.GetBlockByCoordinates(
                                            transform.TransformPoint(Vector3.forward * LevelData.SquareSize));
                                    if (CanStepToNextBlock(_nextBlock))
                                    {
                                        // Entering or leaving a wall or dry-spot transition is
                                        // itself the action. In that case no walk starts this
                                        // frame.
                                        var isLandingOrTakingOff =
                                            LandOrTakeOff(_currentBlock, _nextBlock);
                                        if (!isLandingOrTakingOff)
                                        {
                                            // The walk endpoints drive the height interpolation
                                            // above. The destination is claimed before the
                                            // animation starts, so other enemies see it as taken.
                                            _positionFrom = _currentBlock.GetCenterPosition(true, this) +
                                                            Vector3.up *
                                                            (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f);
                                            _positionTo = _nextBlock.GetCenterPosition(true, this) + Vector3.up *
                                                            (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f);
                                            _previousBlock = _currentBlock;
                                            _nextBlock.ClaimBy(this);
                                            Walk();
                                        }
                                    }
                                    else
                                    {
                                        // A blocked or risky step, or one not allowed right now,
                                        // leads to a re-plan instead of waiting on a stale path.
                                        FindNewRoute();
                                    }
                                }
                                else
                                {
                                    FindNewRoute();
                                }
                            }
                            else if (FightTarget && !CanHitAnyTarget())
                            {
                                if (FitsLoggingRequirements())
                                    Debug.Log(this.name + ": The target cannot be attacked");
                                FindNewRoute();
                            }

                            if (FitsLoggingRequirements())
                                Debug.Log(this.name + ": Nothing with a way");
                        }
                        else
                        {
                            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Implicit FindNewRoute");
                            FindNewRoute();
                        }
                    }
                }
            }

            // Fallback used when path following did not act, for example while the map is busy or
            // missing. It attacks anything hittable unless the enemy both needs and is able to
            // retreat.
            if (_canMove && !ActionInProgress && !FightActionUsed && CanHitAnyTarget() && !(ShouldGetToSafeDistance() && CanGetToSafeDistance()))
            {
                if (FitsLoggingRequirements())
                    Debug.Log(this.name +
                              ": Failover attack");
                AttackFightTarget();
            }
            else if (_canMove && CanExecuteSpecialAction())
            {
                if (ActionInProgress || FixRotationBeforeAction())
                {
                    if (FitsLoggingRequirements()) Debug.Log(this.name + ": ActionInProgress: " + ActionInProgress + " or FixRotationBeforeAction()");
                    return;
                }

                if (FitsLoggingRequirements())
                    Debug.Log(this.name + ": Gonna execute special action, because I can");
                ExecuteSpecialAction();
            }

            if (!FightTarget)
            {
                FindFightTarget(false);
            }

            // Timeout: in fight mode, an idle enemy that has not acted within 0.5 s of
            // TurnStartedAt forfeits its action, so a stuck decision cannot stall the fight.
            if (!_turnFinished && !FightActionUsed && !ActionInProgress && LevelData.FightMode && TurnStartedAt > 0f &&
                Time.time - TurnStartedAt > 0.5f)
            {
                if (FitsLoggingRequirements()) Debug.Log(this.name + ": Action timeout...");
                _timeouted = true;
                FightActionUsed = true;
            }

            if (FightActionUsed && LevelData.FightMode && LevelData.GetCurrentFighter() == this)
            {
                // The turn can end while a walk or turn animation still plays, because
                // IsInMovementAnimation counts these. Only fight animations, which are neither
                // idle nor movement, hold the turn.
                if (!ActionInProgress || IsInMovementAnimation())
                {
                    _turnFinished = true;
                    var delayInS = 0f;

                    LevelData.FinishTurn(delayInS);
                }
            }

            // Any state change seen while idle means the previous action's animation has finished.
            if (_previousState != _currentState)
            {
                ActionInProgress = false;
            }
        }

        // The deferred route search runs only on this enemy's batch frame, however many
        // FindNewRoute calls came in.
        if (_shouldFindNewRoute &&
            LevelData.CurrentFrameBatch == ExpensiveCheckBatch)
        {
            ActuallyFindNewRoute();
        }

        _previousState = _currentState;
    }

    private Vector3 _positionFrom;
    private Vector3 _positionTo;
    private BuildingBlock _previousBlock;
    private BuildingBlock _nextBlock;

    /// <summary>
    /// Reports whether a block can be entered at all, without regard to the side it is entered
    /// from. The current block always counts. Teleport and RocketJump blocks never count, and open
    /// trapdoors count as blocking only for enemies that neither fly nor swim.
    /// </summary>
    protected virtual bool IsBlockSteppable(BuildingBlock targetBlock)
    {
        if (!targetBlock) return false;
        if (targetBlock == _currentBlock) return true;
        if (targetBlock.GetChildOfType<Teleport>()) return false;
        if (targetBlock.GetChildOfType<RocketJump>()) return false;
        return !targetBlock.GetObstruction(new BuildingBlock.ObstructionRequest()
               {
                   Requester = this,
                   WalkingObstructions = true,
                   UseClaims = true,
                   IncludeEnemies = true,
                   IncludePlayers = true,
                   IncludeOpenTrapdoors = !CanFly && !CanSwim
               }) && (!AvoidsDrySpots || !LevelData.IsInDrySpot(targetBlock.GetCenterPosition()));
    }

    /// <summary>
    /// Like IsBlockSteppable, but the obstruction is checked from the current block's side. The
    /// step is also refused if the destination lies within 1.25 squares of a feared character, or
    /// of a hostile one when AvoidsCloseAttack is true.
    /// </summary>
    protected virtual bool CanStepToNextBlock(BuildingBlock nextBlock)
    {
        if (!nextBlock)
        {
            return false;
        }

        var canMove = !nextBlock.GetObstructionFrom(_currentBlock, new BuildingBlock.ObstructionRequest()
                                                       {
                                                           Requester = this,
                                                           WalkingObstructions = true,
                                                           UseClaims = true,
                                                           IncludeEnemies = true,
                                                           IncludePlayers = true,
                                                           IncludeOpenTrapdoors = !CanFly && !CanSwim
                                                       }) && (!AvoidsDrySpots || !LevelData.IsInDrySpot(nextBlock.GetCenterPosition()));

        if (canMove)
        {
            var centerPosition = nextBlock.GetCenterPosition();
            foreach (var character in LevelData.Characters)
            {
                if ((AvoidsCloseAttack() && character.IsFriendly(this) != IsFriendly(this)) ||
                    character.IsFearedBy(this))
                {
                    // For example, with a SquareSize of 2, any such character within 2.5 units of
                    // the destination centre blocks the step.
                    if (Vector3.Distance(centerPosition, character.GetRealPosition()) < LevelData.SquareSize * 1.25f)
                        return false;
                }
            }
        }

        return canMove;
    }

    private void UpdateAnimationState()
    {
        var stateInfo = EnemyAnimator.GetCurrentAnimatorStateInfo(0);
        _currentState = stateInfo.fullPathHash;
    }

    
    /// <summary>
    /// The base class never has a special action. Subclasses override this together with
    /// ExecuteSpecialAction.
    /// </summary>
    public virtual bool CanExecuteSpecialAction()
    {
        return false;
    }

    protected virtual void ExecuteSpecialAction()
    {
    }

    /// <summary>
    /// Returns true when the enemy is gone or dying, and ManualUpdate then stops for this frame.
    /// _alreadyDead makes the loot, experience and notification steps run only once, even though
    /// this method is called every frame.
    /// </summary>
    public virtual bool CheckDeath()
    {
        if (SystemKill)
        {
            UnclaimAllBlocks();
            Destroy(gameObject);
            return true;
        }

        if (_alreadyDead)
        {
            return true;
        }

        if (GetHealth() <= 0)
        {
            if (LevelData && LevelData.VillageSiege)
            {
                LevelData.VillageSiege.OnEnemyDied(this);
            }

            var currentBlock = LevelData.GetBlockByCoordinates(transform.position);
            var emptyBlocks = new List<BuildingBlock>();
            // Loot is thrown only if CheckAndAddTargetBlock yields at least one free block around
            // the death position.
            LevelData.CheckAndAddTargetBlock(currentBlock, ref emptyBlocks);
            if (emptyBlocks.Count > 0)
            {
                var items = ItemDrops;
                var multiplier = 1f;
                var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
                if (musicAttack)
                {
                    var lootingLevel = musicAttack.GetLootingLevel(this);
                    // With a local music attack, looting levels 0-2 either append that level's
                    // specific list at multiplier 1, or, if the list is empty, keep the base drops
                    // and scale them by the music's loot multiplier. Any other level leaves the
                    // drops and multiplier 1 unchanged.
                    switch (lootingLevel)
                    {
                        case 0:
                            if (LooterL1SpecificItemDrops != null && LooterL1SpecificItemDrops.Count > 0)
                            {
                                items.AddRange(LooterL1SpecificItemDrops);
                                multiplier = 1f;
                            }
                            else
                            {
                                multiplier = musicAttack.GetLootMultiplier(this);
                            }
                            break;
                        case 1:
                            if (LooterL2SpecificItemDrops != null && LooterL2SpecificItemDrops.Count > 0)
                            {
                                items.AddRange(LooterL2SpecificItemDrops);
                                multiplier = 1f;
                            }
                            else
                            {
                                multiplier = musicAttack.GetLootMultiplier(this);
                            }
                            break;
                        case 2:
                            if (LooterL3SpecificItemDrops != null && LooterL3SpecificItemDrops.Count > 0)
                            {
                                items.AddRange(LooterL3SpecificItemDrops);
                                multiplier = 1f;
                            }
                            else
                            {
                                multiplier = musicAttack.GetLootMultiplier(this);
                            }
                            break;
                    }
                }

                LevelData.StartCoroutine(LevelData.WaitAndThrowItems(0,
                    currentBlock, emptyBlocks, items, multiplier,
                    GetHitPosition(false)));
            }

            LevelData.DistributeExperience(ExperienceDrop);

            UnclaimAllBlocks();
            VisualizeDeath();
            _alreadyDead = true;

            // Each registered enemy reacts to the freed cell by dropping its fightable-block
            // caches.
            foreach (var enemy in LevelData.Enemies)
            {
                enemy.OnAnotherEnemyDied();
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// A death can open cells and lines. In-range enemies on the minimap therefore forget their
    /// fightable block and skip list, look for a target if they have none, and request a new route.
    /// </summary>
    private void OnAnotherEnemyDied()
    {
        if (!InGameRange || !LevelData.IsOnMinimap(this)) return;
        if (_fightableBlockPathMap != null) _fightableBlockPathMap.Reset();
        LastFightableBlock = null;
        SkipThoseAttackables.Clear();
        if (!FightTarget) FindFightTarget(true);
        FindNewRoute();
    }

    /// <summary>
    /// With a Die state, the animator plays the death and the object is not destroyed here. Without
    /// one, the effect plays and the object is destroyed at once.
    /// </summary>
    public virtual void VisualizeDeath()
    {
        if (EnemyAnimator.HasState(0, _dieHash))
        {
            TriggerAnimator("Die");
        }
        else
        {
            PlayDeathEffect();
            DestroyEnemy();
        }
    }

    private void PlayDeathEffect()
    {
        // The block effect falls back to the gfx_npc_death resource. The bone effect is parented
        // to DeathEffectBone so it follows the bone while it plays.
        var prefab = CustomDeathBlockEffect ? CustomDeathBlockEffect : Resources.Load("gfx_npc_death") as GameObject;
        if (prefab)
        {
            var effect = Instantiate(prefab, GetHitPosition(), Quaternion.identity) as GameObject;
            if (effect)
            {
                var psad = effect.GetComponent<ParticleSystemAutoDestroy>();
                if (psad)
                {
                    psad.Trigger();
                }
            }
        }

        if (CustomDeathBoneEffect && DeathEffectBone)
        {
            var psad = Instantiate(CustomDeathBoneEffect, DeathEffectBone.transform.position,
                    DeathEffectBone.transform.rotation) as
                ParticleSystemAutoDestroy;

            if (psad)
            {
                psad.transform.SetParent(DeathEffectBone.transform);
                psad.Trigger();
            }
        }
    }

    public virtual void DestroyEnemy()
    {
        Destroy(gameObject);
    }

    /// <summary>
    /// Each preparation step (rotation fix, crawling out, unhiding) starts its own animation and
    /// returns. The actual attack then happens on a later idle frame, once no preparation is
    /// needed. Attacks happen only in fight mode.
    /// </summary>
    protected virtual void AttackFightTarget()
    {
        if (FitsLoggingRequirements()) Debug.Log("Gonna Attack");
        if (!LevelData.FightMode) return;
        if (FixRotationBeforeAction()) return;
        if (CrawlOutBeforeAttacking()) return;
        if (UnhideBeforeAction()) return;

        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Attack action");
        FightActionUsed = true;

        // A player target is made the active player, and the group view rotates to face this
        // enemy.
        if (FightTarget is PlayerCharacter)
        {
            var player = (PlayerCharacter) FightTarget;
            LevelData.ActivatePlayer(player);
            LevelData.GroupControls.RotateTo(LevelData.TargetAngleOf(player, this));
        }

        TriggerAttackAnimation();
        // Damage is only scheduled here; targets apply it when DealDamage runs.
        DistributeDamage();
    }

    protected virtual void TriggerAttackAnimation()
    {
        if (AttackFxPrefab)
        {
            // The FX spawns at AttackFxBone when one is set, otherwise at the enemy's root.
            // Parented FX take BoneRotationAdjustment as their local rotation.
            var os = AttackFxBone ?
                Instantiate(AttackFxPrefab, AttackFxBone.transform.position, AttackFxBone.transform.rotation) as
                    ParticleSystemAutoDestroy
                :
                Instantiate(AttackFxPrefab, transform.position, transform.rotation) as ParticleSystemAutoDestroy;
            if (os)
            {
                if (AttackFxBone)
                {
                    os.transform.SetParent(AttackFxBone.transform);
                    os.transform.localRotation = Quaternion.Euler(BoneRotationAdjustment);
                }

                os.transform.localScale = Vector3.one;
                os.Trigger();
            }
        }

        // LongAttack is used only when the animator has that state and the target is distant;
        // otherwise Attack is used.
        if (EnemyAnimator.HasState(0, _longAttackHash) && IsFightTargetDistant())
        {
            TriggerAnimator("LongAttack");
        }
        else
        {
            TriggerAnimator("Attack");
        }
    }

    protected bool IsFightTargetDistant()
    {
        return IsTargetDistant(FightTarget);
    }

    /// <summary>
    /// Distant means more than 2.5 * 1.25 = 3.125 world units away. A null target counts as
    /// distant.
    /// </summary>
    protected bool IsTargetDistant(Attackable target)
    {
        if (!target)
        {
            return true;
        }

        return Vector3.Distance(transform.position, target.GetRealPosition()) > 2.5 * 1.25;
    }

    /// <summary>
    /// Returns true when it started a turn toward the target, and the caller must then wait. It
    /// acts only when the target shares a grid row or column.
    /// </summary>
    protected bool FixRotationBeforeAction()
    {
        if (!FightTarget)
        {
            if (FitsLoggingRequirements()) Debug.Log("Not fixing rotation now (no fight target).");
            return false;
        }

        if (FightTarget.GridX != GridX && FightTarget.GridZ != GridZ)
        {
            if (FitsLoggingRequirements()) Debug.Log("Not fixing rotation now (not in line).");
            return false;
        }

        // Integer division truncates the difference to whole quarter turns. For example, yaw 5 and
        // angle 0 give 5/90*90 = 0, so no turn; yaw 0 and angle 90 give -90, shifted to 270, which
        // turns right.
        var rotationDifference =
            Mathf.RoundToInt(transform.rotation.eulerAngles.y -
                             LevelData.TargetAngleOf(this, FightTarget)) / 90 * 90;
        if (rotationDifference < 0)
        {
            rotationDifference += 360;
        }

        if (Mathf.Abs(rotationDifference) > 10)
        {
            if (FitsLoggingRequirements()) Debug.Log("Fixing rotation now with difference of " +
                                                     rotationDifference + " (" + FightTarget + ")");
            Turn(rotationDifference);
            return true;
        }

        if (FitsLoggingRequirements()) Debug.Log("Not fixing rotation now (implicit).");
        return false;
    }

    protected void AddSyncedAnimator(Animator animator)
    {
        SyncedAnimators.Add(animator);
    }

    protected void RemoveSyncedAnimator(Animator animator)
    {
        SyncedAnimators.Remove(animator);
    }

    /// <summary>
    /// Speeds are written only when they differ, for the main animator and each synced one.
    /// </summary>
    protected void SetAnimatorSpeed(float speed)
    {
        if (EnemyAnimator.speed != speed)
        {
            EnemyAnimator.speed = speed;
        }

        for (var index = 0; index < SyncedAnimators.Count; index++)
        {
            var animator = SyncedAnimators[index];
            if (animator.speed != speed)
            {
                animator.speed = speed;
            }
        }
    }

    /// <summary>
    /// Every trigger marks the enemy busy and re-claims its current block. The same trigger goes to
    /// every synced animator.
    /// </summary>
    public virtual void TriggerAnimator(string triggerName)
    {
        if (FitsLoggingRequirements()) Debug.Log("Triggering " + triggerName);
        ActionInProgress = true;

        EnemyAnimator.SetTrigger(triggerName);
        for (var index = 0; index < SyncedAnimators.Count; index++)
        {
            var animator = SyncedAnimators[index];
            animator.SetTrigger(triggerName);
        }

        ClaimCurrentBlock();
    }

    public void ResetAnimatorTrigger(string triggerName)
    {
        EnemyAnimator.ResetTrigger(triggerName);
        for (var index = 0; index < SyncedAnimators.Count; index++)
        {
            var animator = SyncedAnimators[index];
            animator.ResetTrigger(triggerName);
        }
    }

    /// <summary>
    /// With AttacksEntireSquare, every character returned for the target's block gets its own
    /// damage roll, except when the target is a wall. Otherwise only FightTarget is damaged.
    /// </summary>
    protected virtual void DistributeDamage()
    {
        if (!FightTarget)
        {
            return;
        }

        if (AttacksEntireSquare && (FightTarget.Type != EnvironmentItem.ItemType.Wall))
        {
            var blockChars =
                LevelData.GetBlockCharacters(
                    LevelData.GetBlockByCoordinates(FightTarget.transform.position), FightTarget);
            for (var index = 0; index < blockChars.Count; index++)
            {
                var character = blockChars[index];
                ScheduleTargetDamage(character);
            }
        }
        else
        {
            ScheduleTargetDamage(FightTarget);
        }
    }

    /// <summary>
    /// Magical damage (unless an Enemy target is immune to the element) is added to the physical
    /// difference. For example, MagicalAttack 10 against defense 0.25 gives 8; an attack roll of 8
    /// against a defense roll of 3 adds 5, for 13. A negative physical difference adds nothing.
    /// Distant targets then get the multiplier.
    /// </summary>
    protected virtual int CalculateDamage(Attackable fightTarget)
    {
        var damage = 0;
        if (MagicalAttack > 0)
        {
            var isEnemyImmuneToMyElement = fightTarget is Enemy && ((Enemy) fightTarget).ElementImmunity.Contains(MagicalElement);
            if (!isEnemyImmuneToMyElement)
            {
                damage += Mathf.RoundToInt(MagicalAttack * (1f - fightTarget.GetMagicalDefense()));
            }
        }

        if (GetMinAttack() > 0 || GetMaxAttack() > 0)
        {
            var randomAttackNumber = Mathf.RoundToInt(LevelData.URand.Range(GetMinAttack(), GetMaxAttack()));
            if (FitsLoggingRequirements()) Debug.Log("Enemy attack number: " + randomAttackNumber);

            var damageDifference = randomAttackNumber -
                                   Mathf.RoundToInt(LevelData.URand.Range(fightTarget.GetMinPhysicalDefense(),
                                       fightTarget.GetMaxPhysicalDefense()));
            if (damageDifference > 0)
            {
                damage += damageDifference;
            }
        }

        if (FitsLoggingRequirements()) Debug.Log("Damage before DistantDamageMultiplier: " + damage);
        if (IsFightTargetDistant())
        {
            damage = Mathf.RoundToInt(damage * DistantDamageMultiplier);
        }

        return damage;
    }

    /// <summary>
    /// Scheduling damage always switches the level into fight mode, even when the damage is zero.
    /// </summary>
    protected virtual void ScheduleTargetDamage(Attackable fightTarget)
    {
        LevelData.FightMode = true;
        var damage = CalculateDamage(fightTarget);
        if (FitsLoggingRequirements()) Debug.Log("Scheduling damage of " + damage + " to " + fightTarget);
        fightTarget.SetScheduledDamage(this, damage);
    }

    /// <summary>
    /// Applies pending damage to every attackable in the level, not only this enemy's targets, and
    /// then plays the requested effect.
    /// </summary>
    public virtual void DealDamage(int effectType)
    {
        for (var index = 0; index < LevelData.Attackables.Count; index++)
        {
            var attackable = LevelData.Attackables[index];
            attackable.HandleScheduledDamage();
        }

        PlayEffect(effectType);
    }

    /// <summary>
    /// Effects 1-3 play a hit on the group's head, and only when the target is a player. Effect 4
    /// always shakes the camera. Any other value does nothing.
    /// </summary>
    public virtual void PlayEffect(int effectType)
    {
        switch (effectType)
        {
            case 1:
                if (FightTarget is PlayerCharacter)
                {
                    LevelData.GroupControls.StartEffect(GroupControls.HeadState.HardHitLeft);
                }

                break;
            case 2:
                if (FightTarget is PlayerCharacter)
                {
                    LevelData.GroupControls.StartEffect(GroupControls.HeadState.HardHitRight);
                }

                break;
            case 3:
                if (FightTarget is PlayerCharacter)
                {
                    LevelData.GroupControls.StartEffect(GroupControls.HeadState.HardHitBack);
                }

                break;
            case 4:
                LevelData.GroupControls.CameraSmoothTools.Shake(0.1f, 0.05f);
                break;
        }
    }

    public bool CheckGameRange()
    {
        return CheckGameRange(false);
    }

    /// <summary>
    /// Sets and returns InGameRange. A friend of the active player is always in range; otherwise
    /// the enemy is in range if a living player on the same floor is within GameDistance + 0.5
    /// squares. In strict mode, a player farther than AttackDistance + 0.5 squares must also be
    /// reachable by a path of at most GameDistance + 1. With no living players the enemy is never
    /// in range.
    /// </summary>
    public bool CheckGameRange(bool strict)
    {
        InGameRange = false;
        if (LevelData.GetLivingPlayersCount() <= 0L)
        {
            return InGameRange;
        }

        if (IsFriendly(LevelData.ActivePlayer))
        {
            InGameRange = true;
            return InGameRange;
        }

        for (var index = 0; index < LevelData.Players.Count; index++)
        {
            PlayerCharacter playerController = LevelData.Players[index];
            if (!playerController || playerController.FloorNumber != FloorNumber || playerController.GetHealth() <= 0 ||
                !(Vector3.Distance(playerController.GetRealPosition(),
                      transform.position) < LevelData.SquareSize * (GameDistance + 0.5f)))
            {
                continue;
            }

            if (strict && (Vector3.Distance(playerController.GetRealPosition(),
                               transform.position) < LevelData.SquareSize * (AttackDistance + 0.5f)))
            {
                strict = false;
            }

            if (strict)
            {
                if (_helperPathMap == null)
                {
                    _helperPathMap = new PathMap
                    {
                        Owner = this,
                        PenalizeDrySpots = this is Mermaid,
                        PenalizeWalls = CanFly
                    };
                }

                LevelData.FindPath(_currentBlock,
                    LevelData.GetBlockByCoordinates(playerController.GetRealPosition()), _helperPathMap,
                    LevelData.PathFindingMode.AnyRoute,
                    new BuildingBlock.ObstructionRequest() {Requester = this}, false, false, GameDistance + 1);
            }

            if (!strict || _helperPathMap.PathFound)
            {
                InGameRange = true;
                break;
            }
        }

        // An enemy that drops out of range while holding the turn passes it on.
        if (!InGameRange && LevelData.GetCurrentFighter() == this)
        {
            LevelData.FinishTurn();
        }

        return InGameRange;
    }

    /// <summary>
    /// Outside automatic fight mode, and on the batch frame only, this looks for a target. A fight
    /// starts when the target is within FightStartDistance + 0.15 squares (2.15 squares for 2) and
    /// walkable within FightStartDistance. A hidden or passive enemy never starts a fight this way.
    /// </summary>
    protected virtual void React()
    {
        if (LevelData.FightMode && !LevelData.ManualFightMode)
        {
            return; // looking only when non-combat
        }

        if (PersistentData.Hidden || PersistentData.Passive)
        {
            return;
        }

        if (LevelData.CurrentFrameBatch != ExpensiveCheckBatch)
        {
            return;
        }

        UpdateCoordinates();

        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Reacting now.");
        if (LevelData.CurrentFrameBatch == ExpensiveCheckBatch)
        {
            FindFightTarget(false);
        }

        if ((FightTarget && _pathMap != null && !_pathMap.WorkInProgress && _pathMap.PathFound &&
             _pathMap.LookingFor is Attackable) ||
            ((FightTarget && (AvoidsCloseAttack() || this is SummonerBase)) || CanHitAnyTarget()))
        {
            if (!FightTarget)
            {
                return;
            }

            var realDistance = Vector3.Distance(transform.position, FightTarget.transform.position);
            if (realDistance <= LevelData.SquareSize * (FightStartDistance + 0.15f)
                && CanWalkToTheTarget(FightTarget, false, FightStartDistance))
            {
                if (LevelData.ManualFightMode)
                {
                    LevelData.ManualFightMode = false;
                }

                if (!LevelData.FightMode)
                {
                    LevelData.FightMode = true;
                    TurnStartedAt = -1f;
                    FightActionUsed = false;
                }
            }
        }
    }

    /// <summary>
    /// Picks the first target that is directly hittable, enables a special action, is seen, or is
    /// heard. Seen means within SightDistance, in line of sight and within 60 degrees of forward;
    /// heard means within HearingDistance + 1 with a path. The call does nothing if the enemy can
    /// already hit something or the current target is still reachable through a fightable block.
    /// </summary>
    public virtual void FindFightTarget(bool overrideTimeout)
    {
        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Finding new target.");
        if (PersistentData.Passive || !InGameRange)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Not looking. I'm passive or out of range.");
            return;
        }

        if (!overrideTimeout && LookedForTargetThisFrame)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Not looking. Timeout.");
            return;
        }

        if (CanHitAnyTarget())
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Not looking. Can hit someone already.");
            return;
        }

        if (FightTarget && CanWalkToTheTarget(FightTarget, true))
        {
            return;
        }

        LookedForTargetThisFrame = true;
        FightTarget = null;
        // Own collider is off during the search, so sight raycasts do not hit this enemy; each
        // exit path turns it back on.
        SwitchCollider(false);

        var sortedAttackables = new List<Attackable>();
        for (var index = 0; index < LevelData.Attackables.Count; index++)
        {
            var attackable = LevelData.Attackables[index];
            if (!attackable) continue;
            if (attackable.GetHealth() <= 0) continue;
            // Candidates must be living, hostile, visible, on the same floor and orientation, and
            // within 2 units of height; walls and frozen walls are excluded. Breakable items count
            // only if they were summoned, and players only if they are available.
            if (attackable.IsFriendly(this) == IsFriendly(this)) continue;
            if (attackable.IsInvisible()) continue;
            if (FloorNumber != attackable.FloorNumber ||
                (attackable is BreakableEnvironmentItem &&
                 !((BreakableEnvironmentItem) attackable).PersistentData.Summoned) || attackable is FrozenWall)
                continue;
            if (attackable is PlayerCharacter && ((PlayerCharacter) attackable).PersistentData.Availability !=
                PlayerCharacter.PlayerAvailability.Available) continue;
            if (attackable.IsUpsideDown != IsUpsideDown) continue;

            var sameAlti = Mathf.Abs(transform.position.y - attackable.transform.position.y) <= 2f;
            if (!sameAlti)
            {
                continue;
            }

            if (FitsLoggingRequirements()) Debug.Log(this.name + ": " + attackable + " is potentional target");

            sortedAttackables.Add(attackable);
        }

        // Shuffling first makes the order among equal sort keys random. The key is the floored
        // world distance; on a tie, a positive UnsafeTargetAngleOf adds 1, so a candidate at angle
        // 0 or below sorts ahead.
        sortedAttackables.Shuffle();
        sortedAttackables.Sort(delegate(Attackable c1, Attackable c2)
        {
            if (c1 == null || c2 == null)
            {
                return 0;
            }

            var firstRealDistance = Mathf.FloorToInt(Vector3.Distance(c1.GetRealPosition(), GetRealPosition()));
            var secondRealDistance = Mathf.FloorToInt(Vector3.Distance(c2.GetRealPosition(), GetRealPosition()));
            if (firstRealDistance == secondRealDistance)
            {
                var firstAngle = LevelData.UnsafeTargetAngleOf(this, c1);
                if (firstAngle > 0)
                {
                    firstRealDistance += 1;
                }

                var secondAngle = LevelData.UnsafeTargetAngleOf(this, c2);
                if (secondAngle > 0)
                {
                    secondRealDistance += 1;
                }
            }

            return firstRealDistance.CompareTo(secondRealDistance);
        });

        if (_helperPathMap == null)
        {
            _helperPathMap = new PathMap {Owner = this, PenalizeDrySpots = this is Mermaid, PenalizeWalls = CanFly};
        }

        // Once every candidate has been skipped, the skip list is emptied, so targets are retried
        // rather than ignored forever.
        if (SkipThoseAttackables.Count >= sortedAttackables.Count)
        {
            SkipThoseAttackables.Clear();
        }

        for (var index = 0; index < sortedAttackables.Count; index++)
        {
            var potentialTarget = sortedAttackables[index];
            if (CanHitChosenTarget(potentialTarget, false))
            {
                FightTarget = potentialTarget;
                break;
            }

            // Fixed guards only take targets they can hit from where they stand; they never look
            // or listen farther.
            if (PersistentData.Guard == GuardMode.Fixed)
            {
                continue;
            }

            // FightTarget is set tentatively, because CanExecuteSpecialAction reads it. It is
            // cleared again if no special action results.
            FightTarget = potentialTarget;
            if (CanExecuteSpecialAction())
            {
                if (FitsLoggingRequirements()) Debug.Log(this.name + ": Can execute special action!");
                break;
            }

            FightTarget = null;
            if (SkipThoseAttackables.Contains(potentialTarget))
            {
                continue;
            }

            var realDistance = Vector3.Distance(transform.position, potentialTarget.transform.position);
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": " + potentialTarget + "'s realDistance: " +
                                                     realDistance);
            // search sight first
            if (FightTarget == null && realDistance < (SightDistance + 0.5f) * LevelData.SquareSize)
            {
                // The sight ray starts and ends 1 unit above both positions and has to hit the
                // candidate's own transform. The candidate's collider is switched on for the ray
                // and off again unless the target is taken.
                var position = transform.position;
                var from = new Vector3(position.x, position.y + 1f, position.z);
                var targetPosition = potentialTarget.transform.position;
                var to = new Vector3(targetPosition.x, targetPosition.y + 1f,
                    targetPosition.z);
                var fromTo = to - from;
                potentialTarget.SwitchCollider(true);

                RaycastHit hit;
                if (Physics.Raycast(from, fromTo, out hit, SightDistance * LevelData.SquareSize) &&
                    hit.transform == potentialTarget.transform)
                {
                    float angle = Vector3.Angle(fromTo, transform.forward);
                    if (angle < 60f)
                    {
                        FightTarget = potentialTarget;
                        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Seen target");
                        break;
                    }
                }

                potentialTarget.SwitchCollider(false);
            }

            if (FightTarget == null && realDistance <= (HearingDistance + 1) * LevelData.SquareSize)
            {
                var attackableRealPosition = potentialTarget is PlayerCharacter
                    ? ((PlayerCharacter) potentialTarget).GetRealPosition()
                    : potentialTarget.transform.position;
                var potentialTargetBlock = LevelData.GetBlockByCoordinates(attackableRealPosition);
                // An open abyss at either end is accepted as heard without a path search.
                if ((_currentBlock && _currentBlock.IsOpenAbbys()) || (potentialTargetBlock && potentialTargetBlock.IsOpenAbbys()))
                {
                    FightTarget = potentialTarget;
                    if (FitsLoggingRequirements()) Debug.Log(this.name + ": Heard target without path finding");
                    break;
                }

                LevelData.FindPath(_currentBlock, potentialTargetBlock, _helperPathMap,
                    LevelData.PathFindingMode.BalancedRoute,
                    new BuildingBlock.ObstructionRequest()
                    {
                        Requester = this,
                        ThrowingObstructions = true
                    }, false, false, HearingDistance + 1);
                if (FitsLoggingRequirements())
                    Debug.Log(this.name + ": Hearing _helperPathMap.PathFound for " + potentialTarget + ": " +
                              _helperPathMap.PathFound);
                if (_helperPathMap.PathFound)
                {
                    FightTarget = potentialTarget;
                    if (FitsLoggingRequirements()) Debug.Log(this.name + ": Heard target");
                    break;
                }
                else
                {
                    // A failed hearing path marks the candidate as skipped and ends the whole
                    // search, so the remaining candidates wait for a later call.
                    SkipThoseAttackables.Add(potentialTarget);
                    SwitchCollider(true);
                    return;
                }
            }
        }

        SwitchCollider(true);
    }

    /// <summary>
    /// Path reachability within maxDistance. A cached map that still targets the same block and
    /// remains valid is reused without a new search.
    /// </summary>
    public bool CanWalkToBlock(BuildingBlock targetBlock, int maxDistance)
    {
        if (!targetBlock || targetBlock.FloorNumber != FloorNumber)
        {
            return false;
        }

        if (_walkToTargetBlockPathMap == null)
        {
            _walkToTargetBlockPathMap =
                new PathMap()
                {
                    Owner = this, PenalizeDrySpots = this is Mermaid, PenalizeWalls = CanFly
                };
        }

        if (_walkToTargetBlockPathMap.TargetBlock == targetBlock &&
            _walkToTargetBlockPathMap.IsStillValid(LevelData, transform.position))
        {
            return true;
        }

        LevelData.FindPath(_currentBlock, targetBlock, _walkToTargetBlockPathMap,
            LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
            {
                Requester = this, WalkingObstructions = true, IncludeOpenTrapdoors = !CanFly && !CanSwim
            }, false, false, maxDistance);
        return _walkToTargetBlockPathMap.PathFound;
    }

    public bool CanWalkToTheTarget(Attackable attackable, bool needFightableBlock)
    {
        return CanWalkToTheTarget(attackable, needFightableBlock, LongestPathDistance);
    }

    /// <summary>
    /// Rejects dead, off-floor or out-of-radius targets (maxDistance + 0.5 squares). A target
    /// standing over an open abyss counts as reachable without a path. With needFightableBlock, a
    /// block from which it can be attacked must also exist.
    /// </summary>
    public bool CanWalkToTheTarget(Attackable attackable, bool needFightableBlock, int maxDistance)
    {
        if (!attackable || attackable.GetHealth() <= 0)
        {
            return false;
        }

        if (attackable.FloorNumber != FloorNumber)
        {
            return false;
        }

        if (Vector3.Distance(attackable.GetRealPosition(), GetRealPosition()) > LevelData.SquareSize * (maxDistance + 0.5f))
        {
            return false;
        }

        if (_walkToTargetBlockPathMap == null)
        {
            _walkToTargetBlockPathMap =
                new PathMap()
                {
                    Owner = this, PenalizeDrySpots = this is Mermaid, PenalizeWalls = CanFly
                };
        }

        var attackableCurrentBlock = LevelData.GetBlockByCoordinates(attackable.GetRealPosition());

        if (attackableCurrentBlock && attackableCurrentBlock.IsOpenAbbys()) return true;

        if (_walkToTargetBlockPathMap.TargetBlock == attackableCurrentBlock &&
            _walkToTargetBlockPathMap.IsStillValid(LevelData, transform.position))
        {
            return true;
        }

        LevelData.FindPath(_currentBlock, attackableCurrentBlock, _walkToTargetBlockPathMap,
            LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
            {
                Requester = this, WalkingObstructions = true, IncludeOpenTrapdoors = !CanFly && !CanSwim
            }, false, false, maxDistance);
        if (!_walkToTargetBlockPathMap.PathFound)
        {
            return false;
        }

        if (needFightableBlock && !FindFightableBlockFor(attackable))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Keeps the current patrol target while the main path is still valid. Otherwise it picks a
    /// random block from PatrolBlocks, which is built once from the square around the enemy's
    /// position at that time and filtered for walkability. Fixed guards never patrol.
    /// </summary>
    protected virtual void FindPatrolTarget()
    {
        if (PersistentData.Guard == GuardMode.Fixed)
        {
            return;
        }

        // For ceiling walkers the position is lowered by LevelCeilingHeight before validation,
        // matching the floor-level grid the map uses.
        if (_pathMap.PathFound &&
            _pathMap.IsStillValid(LevelData, transform.position - Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f)))
        {
            return;
        }

        UpdateCoordinates();
        if (PatrolBlocks.Count <= 0)
        {
            for (var i = GridX - PatrolRange; i <= GridX + PatrolRange; i++)
            {
                for (var j = GridZ - PatrolRange; j <= GridZ + PatrolRange; j++)
                {
                    PatrolBlocks.Add(LevelData.GetBlockByAnchor(FloorNumber, i, j));
                }
            }

            PatrolBlocks =
                LevelData.FilterBlocks(PatrolBlocks,
                    new BuildingBlock.ObstructionRequest()
                    {
                        WalkingObstructions = true,
                        IncludeOpenTrapdoors = !CanFly && !CanSwim
                    });
        }

        if (PatrolBlocks.Count > 0)
        {
            PatrolTarget = PatrolBlocks[LevelData.Random.Next(0, PatrolBlocks.Count)];
        }
    }

    /// <summary>
    /// Only marks a request; ActuallyFindNewRoute does the work on the next batch frame.
    /// </summary>
    public void FindNewRoute()
    {
        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Called for new route");
        _shouldFindNewRoute = true;
    }

    /// <summary>
    /// Plans _pathMap with this priority: first a safe block if a retreat is needed and possible,
    /// then a fightable block near the target, or a patrol fallback after a failed target search,
    /// and finally a patrol route. When the destination is the current cell, a one-cell path facing
    /// the target is written directly instead of searching.
    /// </summary>
    public void ActuallyFindNewRoute()
    {
        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Gonna actually find new route");
        if (PersistentData.Guard == GuardMode.Fixed)
        {
            // The request flag is cleared only past this return, so a Fixed guard repeats this
            // target search on each batch frame until something else clears it.
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Fixed target, ignoring route.");
            FindFightTarget(true);
            return;
        }
        _shouldFindNewRoute = false;

        // Standing in a dry spot, an enemy that avoids them gets a zero-length path that only
        // faces the target, so it does not walk from there.
        if (AvoidsDrySpots && LevelData.IsInDrySpot(transform.position))
        {
            _pathMap.Reset();
            if (FightTarget && _pathMap.Blocks[GridX, GridZ] != null)
            {
                _pathMap.TargetBlock = _currentBlock;
                _pathMap.Blocks[GridX, GridZ].IsLastBlock = true;
                _pathMap.Blocks[GridX, GridZ].DesiredDirection =
                    LevelData.AngleToDirection((int) LevelData.TargetAngleOf(this, FightTarget));
            }

            _pathMap.WorkInProgress = false;
            _pathMap.PathFound = true;
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": I'm on dry land. Ignoring route.");
            return;
        }

        // A search that is still running and has not yet found a path is left alone rather than
        // restarted.
        if (_pathMap.WorkInProgress && !_pathMap.PathFound)
        {
            if (FitsLoggingRequirements())
                Debug.Log(this.name + ": Already finding path to " + _pathMap.TargetBlock +
                          " (looking for " + _pathMap.LookingFor + "). Returning.");
            return;
        }

        // first priority: find safe distance
        if (ShouldGetToSafeDistance() && CanGetToSafeDistance())
        {
            if (FitsLoggingRequirements())
                Debug.Log("Looking for safe distance to Attack");
            PatrolTarget = FindSafeDistance();
            // LookingFor is a block here, which ManualUpdate reads as a non-fight route when the
            // search fails or completes.
            _pathMap.LookingFor = PatrolTarget;
            if (PatrolTarget == _currentBlock && _pathMap.Blocks[GridX, GridZ] != null)
            {
                _pathMap.TargetBlock = _currentBlock;
                _pathMap.WorkInProgress = false;
                _pathMap.PathFound = true;
                _pathMap.Blocks[GridX, GridZ].IsLastBlock = true;
                _pathMap.Blocks[GridX, GridZ].DesiredDirection =
                    LevelData.AngleToDirection((int) LevelData.TargetAngleOf(this, FightTarget));
                return;
            }

            LevelData.FindPath(_currentBlock, PatrolTarget, _pathMap,
                LevelData.PathFindingMode.ShortestRoute, new BuildingBlock.ObstructionRequest()
                {
                    Requester = this,
                    WalkingObstructions = true,
                    IncludeOpenTrapdoors =
                        !CanFly && !CanSwim,
                    AvoidDrySpots = AvoidsDrySpots
                }, true, true, LongestPathDistance);
            return;
        }

        // and now normal flow
        if (FightTarget)
        {
            // The previous search for an attackable failed. The enemy falls back to patrolling,
            // reusing the old path if it still leads to PatrolTarget and is valid.
            if (!_pathMap.PathFound && !_pathMap.WorkInProgress && _pathMap.LookingFor is Attackable)
            {
                // lets check if our path to the new target is the same as to the old one and not broken
                if (_pathMap.TargetBlock == PatrolTarget && _pathMap.IsStillValid(LevelData, transform.position - Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f)))
                {
                    if (FitsLoggingRequirements())
                        Debug.Log(this.name + ": Previous path is fine. Keeping it.");
                    return;
                }

                if (FitsLoggingRequirements()) Debug.Log(this.name + ": Getting failover patrol route");
                _pathMap.LookingFor = PatrolTarget;
                if (PatrolTarget == _currentBlock && _pathMap.Blocks[GridX, GridZ] != null)
                {
                    _pathMap.TargetBlock = _currentBlock;
                    _pathMap.WorkInProgress = false;
                    _pathMap.PathFound = true;
                    _pathMap.Blocks[GridX, GridZ].IsLastBlock = true;
                    _pathMap.Blocks[GridX, GridZ].DesiredDirection =
                        LevelData.AngleToDirection((int) LevelData.TargetAngleOf(this, FightTarget));
                    return;
                }

                LevelData.FindPath(_currentBlock, PatrolTarget, _pathMap,
                    LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
                    {
                        Requester = this,
                        WalkingObstructions = true,
                        IncludeOpenTrapdoors =
                            !CanFly && !CanSwim,
                        AvoidDrySpots = AvoidsDrySpots
                    }, true, true, LongestPathDistance);
            }
            else if ((!ShouldGetToSafeDistance() && !AvoidsCloseAttack())
                     || !CanGetToSafeDistance())
            {
                // The enemy approaches only when no special action is already possible; LookingFor
                // is set to the target, so ManualUpdate treats a failed search as an unreachable
                // target.
                if (!CanExecuteSpecialAction())
                {
                    if (FitsLoggingRequirements()) Debug.Log(
                        "Looking for close distance to attack (should: " + ShouldGetToSafeDistance() +
                        ", can:" + CanGetToSafeDistance() + ")");
                    _pathMap.LookingFor = FightTarget;
                    if (FitsLoggingRequirements())
                        Debug.Log(this.name + ": Getting target route from " + _currentBlock + " to " +
                                  FightTarget);
                    var closestBlock = FindFightableBlockFor(FightTarget);
                    if (closestBlock == _currentBlock && _pathMap.Blocks[GridX, GridZ] != null)
                    {
                        _pathMap.TargetBlock = _currentBlock;
                        _pathMap.WorkInProgress = false;
                        _pathMap.PathFound = true;
                        _pathMap.Blocks[GridX, GridZ].IsLastBlock = true;
                        _pathMap.Blocks[GridX, GridZ].DesiredDirection =
                            LevelData.AngleToDirection((int) LevelData.TargetAngleOf(this, FightTarget));
                        return;
                    }

                    LevelData.FindPath(_currentBlock, closestBlock, _pathMap,
                        LevelData.PathFindingMode.ShortestRoute, new BuildingBlock.ObstructionRequest()
                        {
                            Requester = this,
                            WalkingObstructions = true,
                            IncludeOpenTrapdoors =
                                !CanFly && !CanSwim,
                            AvoidDrySpots = AvoidsDrySpots
                        }, true, true, LongestPathDistance);
                }
            }
        }
        else if (PersistentData.Guard == GuardMode.Patrol)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Getting patrol route");
            if (!_pathMap.PathFound && _pathMap.LookingFor is BuildingBlock)
            {
                FindPatrolTarget();
            }

            if (_pathMap.TargetBlock == PatrolTarget &&
                _pathMap.IsStillValid(LevelData, transform.position - Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f)))
            {
                if (FitsLoggingRequirements() )
                    Debug.Log(this.name + ": Previous path is fine. Keeping it.");
                return;
            }

            _pathMap.LookingFor = PatrolTarget;
            if (PatrolTarget == _currentBlock && _pathMap.Blocks[GridX, GridZ] != null)
            {
                _pathMap.TargetBlock = _currentBlock;
                _pathMap.WorkInProgress = false;
                _pathMap.PathFound = true;
                _pathMap.Blocks[GridX, GridZ].IsLastBlock = true;
                _pathMap.Blocks[GridX, GridZ].DesiredDirection =
                    LevelData.AngleToDirection((int) LevelData.TargetAngleOf(this, FightTarget));
            }
            else
            {
                LevelData.FindPath(_currentBlock, PatrolTarget, _pathMap,
                    LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
                    {
                        Requester = this,
                        WalkingObstructions = true,
                        IncludeOpenTrapdoors =
                            !CanFly && !CanSwim,
                        AvoidDrySpots = AvoidsDrySpots
                    }, true, true, LongestPathDistance);
            }

            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Patrol set to " + PatrolTarget);
        }
    }

    /// <summary>
    /// Returns a free block from which the target can be attacked: within AttackDistance of it, in
    /// the same row or column, obstruction-free, with a clear line and a path from here. Outside
    /// automatic fighting, a target beyond FightStartDistance + 0.5 squares simply returns its own
    /// block as the destination.
    /// </summary>
    protected virtual BuildingBlock FindFightableBlockFor(Attackable fightTarget)
    {
        // The target's block is found at floor level; a ceiling-walking target's position is
        // lowered by LevelCeilingHeight first.
        var originalBlock = LevelData.GetBlockByCoordinates(!fightTarget
            ? new Vector3(-10f, -10f, -10f)
            : fightTarget.transform.position - Vector3.up * (fightTarget.IsUpsideDown ? LevelData.LevelCeilingHeight : 0f));
        if (!originalBlock)
        {
            if (FitsLoggingRequirements()) Debug.Log("No fightable block, there is no original block");
            return null;
        }

        if (!LevelData.FightMode || LevelData.ManualFightMode)
        {
            if (Vector3.Distance(fightTarget.GetRealPosition(), GetRealPosition()) > LevelData.SquareSize * (FightStartDistance + 0.5f))
            {
                if (FitsLoggingRequirements()) Debug.Log("Returning original block in this time of peace");
                return originalBlock;
            }
        }

        if (_fightableBlockPathMap == null)
        {
            _fightableBlockPathMap =
                new PathMap()
                {
                    Owner = this, PenalizeDrySpots = this is Mermaid, PenalizeWalls = CanFly
                };
        }

        if (LastFightableBlock)
        {
            // The last answer is reused while it stays within one orthogonal step of the target's
            // block (always, for WildMageBlock) and its path map remains valid.
            if (this is WildMageBlock ||
                Mathf.Abs(LastFightableBlock.GridX - originalBlock.GridX) +
                Mathf.Abs(LastFightableBlock.GridZ - originalBlock.GridZ) <= 1)
            {
                if (_fightableBlockPathMap.TargetBlock == LastFightableBlock)
                {
                    if (_fightableBlockPathMap.IsStillValid(LevelData, transform.position - Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f)))
                    {
                        if (FitsLoggingRequirements())
                            Debug.Log("Returning LastFightableBlock: " + LastFightableBlock);
                        return LastFightableBlock;
                    }
                }
            }
        }

        LastFightableBlock = null;
        var nearbyBlocks = LevelData.GetSquareRangeFrom(originalBlock, AttackDistance);
        nearbyBlocks.Remove(originalBlock);
        if (nearbyBlocks.Count <= 0)
        {
            if (FitsLoggingRequirements()) Debug.Log("No fightable block candidates left");
            return null;
        }

        // Candidates are ordered by distance to the target plus distance to this enemy. For ranged
        // attackers (AttackDistance > 1, except a few subclasses), cells within 1.5 squares of the
        // target get SquareSize squared added, so they are tried only after every cell farther
        // out.
        nearbyBlocks.Sort(delegate(BuildingBlock c1, BuildingBlock c2)
        {
            if (c1 == null || c2 == null)
            {
                return 0;
            }

            var firstPosition = c1.transform.position;
            var firstTotalDistance = Vector3.Distance(firstPosition, fightTarget.transform.position) +
                                     Vector3.Distance(firstPosition, transform.position);
            if (AttackDistance > 1 && !(this is Slaver) && !(this is Morighael) && !(this is WildMageBlock)
                && (Vector3.Distance(firstPosition, fightTarget.transform.position) < LevelData.SquareSize * 1.5f))
            {
                firstTotalDistance += LevelData.SquareSize * LevelData.SquareSize;
            }

            var secondPosition = c2.transform.position;
            var secondTotalDistance = Vector3.Distance(secondPosition, fightTarget.transform.position) +
                                      Vector3.Distance(secondPosition, transform.position);
            if (AttackDistance > 1 && !(this is Slaver) && !(this is Morighael) && !(this is WildMageBlock)
                && (Vector3.Distance(secondPosition, fightTarget.transform.position) < LevelData.SquareSize * 1.5f))
            {
                secondTotalDistance += LevelData.SquareSize * LevelData.SquareSize;
            }

            return firstTotalDistance.CompareTo(secondTotalDistance);
        });

        if (FitsLoggingRequirements()) Debug.Log("Has " + nearbyBlocks.Count + " candidates.");
        for (var index = 0; index < nearbyBlocks.Count; index++)
        {
            var nearbyBlock = nearbyBlocks[index];
            if (FitsLoggingRequirements()) Debug.Log(nearbyBlock + " is a candidate.");
            // Checks in order, each logged with its letter: same row or column (A), no character
            // on the cell unless it is our own (B), no obstruction (V), a clear line to the target
            // (D), a reachable path (E). A null character list counts as occupied.
            if (!(this is Morighael) && !(this is WildMageBlock) &&
                (originalBlock.GridX != nearbyBlock.GridX && originalBlock.GridZ != nearbyBlock.GridZ))
            {
                if (FitsLoggingRequirements())
                    Debug.Log("A " + nearbyBlock + " is not a good fightable block.");
                continue;
            }

            if (nearbyBlock != _currentBlock &&
                (LevelData.GetBlockCharacters(nearbyBlock, this)?.Count ?? 1) > 0)
            {
                if (FitsLoggingRequirements())
                    Debug.Log("B " + nearbyBlock + " is not a good fightable block.");
                continue;
            }

            // If the dragon transport shares a block with any neighbour of our current cell, open
            // trapdoors stop counting as obstructions.
            var fightTargetIsOnDragon = false;
            if (LevelData.DragonTransport)
            {
                var closestBlocks = LevelData.GetAllNeighbours(_currentBlock);
                for (var j = 0; j < closestBlocks.Count; j++)
                {
                    var neighbour = closestBlocks[j];
                    if (LevelData.DragonTransport.SharesBlockWith(neighbour))
                    {
                        fightTargetIsOnDragon = true;
                        break;
                    }
                }
            }

            if (nearbyBlock.GetObstruction(new BuildingBlock.ObstructionRequest()
            {
                Requester = this,
                WalkingObstructions = true,
                IncludeEnemies = true,
                UseClaims = true,
                IncludeOpenTrapdoors = !CanFly && !CanSwim && !fightTargetIsOnDragon,
                ItemsToExclude = new HashSet<EnvironmentItem>() {this}
            }) != null)
            {
                if (FitsLoggingRequirements()) Debug.Log("V " + nearbyBlock + " is not a good fightable block.");
                continue;
            }

            if (!(this is Morighael) && !(this is WildMageBlock) &&
                !LevelData.IsPathClear(originalBlock, nearbyBlock, new BuildingBlock.ObstructionRequest()
                {
                    Requester = this,
                    WalkingObstructions = !IsTargetDistant(fightTarget),
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    UseClaims = true,
                    ItemsToExclude = new HashSet<EnvironmentItem>() {this}
                }))
            {
                if (FitsLoggingRequirements()) Debug.Log("D " + nearbyBlock + " is not a good fightable block.");
                continue;
            }

            LevelData.FindPath(_currentBlock, nearbyBlock, _fightableBlockPathMap,
                LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
                {
                    Requester = this, WalkingObstructions = true
                }, false, false, LongestPathDistance);
            if (!_fightableBlockPathMap.PathFound)
            {
                if (FitsLoggingRequirements()) Debug.Log("E " + nearbyBlock + " is not a good fightable block.");
                continue;
            }

            if (FitsLoggingRequirements()) Debug.Log("Fightable block is " + nearbyBlock);
            // The winning probe map becomes the main route as a copy, so later probes on
            // _fightableBlockPathMap do not alter it.
            LastFightableBlock = nearbyBlock;
            _pathMap = new PathMap(_fightableBlockPathMap) {LookingFor = fightTarget};
            return nearbyBlock;
        }

        if (FitsLoggingRequirements()) Debug.Log("Not a single fightable block found in the end.");
        return null;
    }

    protected virtual bool AvoidsCloseAttack()
    {
        return false;
    }

    /// <summary>
    /// Retreat is wanted only for a non-Fixed enemy not already standing in a dry spot it avoids,
    /// and not already safe. Then either the enemy avoids close attack, or a feared character
    /// stands within 3.125 units.
    /// </summary>
    protected virtual bool ShouldGetToSafeDistance()
    {
        if (PersistentData.Guard == GuardMode.Fixed)
        {
            return false;
        }

        if (AvoidsDrySpots && LevelData.IsInDrySpot(_currentBlock.GetCenterPosition()))
        {
            return false;
        }

        if (IsInSafeDistance())
        {
            return false;
        }

        if (AvoidsCloseAttack())
        {
            return true;
        }

        for (var index = 0; index < LevelData.Characters.Count; index++)
        {
            var character = LevelData.Characters[index];
            if (Vector3.Distance(transform.position,
                    character.transform.position) >= 3.125f)
            {
                continue;
            }

            if (character.IsFearedBy(this))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Mirrors the target through the enemy to find the block behind it. For example, enemy at x 5
    /// and target at x 7.5 gives x 2.5.
    /// </summary>
    protected BuildingBlock GetStepBackBlock()
    {
        if (!this || !FightTarget)
        {
            return null;
        }

        var enemyPosition = TargetTransform.position;
        var fightTargetPosition = FightTarget.transform.position;
        var backPosition = enemyPosition - fightTargetPosition + enemyPosition;
        var backBlock = LevelData.GetBlockByCoordinates(backPosition);
        return backBlock;
    }

    /// <summary>
    /// Makes sure _pathMap and _currentBlock exist before searching. FindSafeDistance's result
    /// (possibly cached) is then converted to a bool.
    /// </summary>
    protected virtual bool CanGetToSafeDistance()
    {
        CheckDependencies();
        if (!_currentBlock)
        {
            _currentBlock = LevelData.GetBlockByCoordinates(transform.position);
            UnclaimAllBlocks();
            ClaimCurrentBlock();
        }

        if (!_currentBlock)
        {
            return false;
        }

        if (AvoidsDrySpots && LevelData.IsInDrySpot(_currentBlock.GetCenterPosition()))
        {
            return false;
        }

        var closestSafeBlock = FindSafeDistance();
        return closestSafeBlock;
    }

    /// <summary>
    /// Lazily creates the main path map and the damage indicator. The indicator starts fully faded,
    /// and Skip applies the fade at once so nothing flashes.
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();
        if (_pathMap == null)
        {
            _pathMap = new PathMap {Owner = this, PenalizeDrySpots = this is Mermaid, PenalizeWalls = CanFly};
        }

        if (!_blood)
        {
            _blood = Instantiate(Resources.Load<SmoothToolsUi>("gui_enemy_blood"));
            _bloodImage = _blood.GetComponentInChildren<Image>();
            _bloodText = _blood.GetComponentInChildren<Text>();
            _blood.transform.SetParent(transform);
            _blood.DisableOnZeroAlpha = true;
            _blood.SetTargetFade(0f);
            _blood.Skip();
            _blood.OnEnable();
            _blood.RectTransform.localScale = new Vector3(0.0075f, 0.0075f, 0.0075f);
            _blood.RectTransform.sizeDelta = new Vector2(100f, 100f);
            _blood.RectTransform.anchoredPosition3D = new Vector3(0f, 0f, 0f);
            _bloodText.fontSize = 24;
        }
    }

    protected virtual bool IsInSafeDistance()
    {
        return IsBlockSafe(_currentBlock, false, false);
    }

    /// <summary>
    /// A block is unsafe if a hostile character is within 1.25 squares of its centre and is either
    /// feared or the enemy avoids close attack. mustBeEmpty also requires the block to be
    /// steppable, and validatePath requires a path. Results are cached by block alone, so the first
    /// flag combination evaluated decides the answer for every call until the cache clear.
    /// </summary>
    protected virtual bool IsBlockSafe(BuildingBlock buildingBlock, bool mustBeEmpty, bool validatePath)
    {
        if (!buildingBlock)
        {
            return false;
        }

        bool isSafe;
        if (CachedSafeBlocks.TryGetValue(buildingBlock, out isSafe))
        {
            return isSafe;
        }

        var blockCenter = buildingBlock.GetCenterPosition();
        for (var index = 0; index < LevelData.Characters.Count; index++)
        {
            var character = LevelData.Characters[index];
            if (character.IsFriendly(this) == IsFriendly(this))
            {
                continue;
            }

            if(Vector3.Distance(blockCenter, character.GetRealPosition()) >= LevelData.SquareSize * 1.25f)
            {
                continue;
            }

            if (!AvoidsCloseAttack() && !character.IsFearedBy(this))
            {
                continue;
            }

            CachedSafeBlocks.Add(buildingBlock, false);
            return false;
        }

        if (mustBeEmpty && !IsBlockSteppable(buildingBlock))
        {
            CachedSafeBlocks.Add(buildingBlock, false);
            return false;
        }

        if (validatePath)
        {
            if (_safeBlockPathMap == null)
            {
                _safeBlockPathMap =
                    new PathMap()
                    {
                        Owner = this, PenalizeDrySpots = this is Mermaid, PenalizeWalls = CanFly
                    };
            }

            if (_safeBlockPathMap.TargetBlock == buildingBlock &&
                _safeBlockPathMap.IsStillValid(LevelData, transform.position - Vector3.up * (IsUpsideDown ? LevelData.LevelCeilingHeight : 0f)))
            {
                CachedSafeBlocks.Add(buildingBlock, true);
                return true;
            }

            LevelData.FindPath(_currentBlock, buildingBlock, _safeBlockPathMap,
                LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
                {
                    Requester = this,
                    WalkingObstructions = true,
                    IncludeOpenTrapdoors =
                        !CanFly && !CanSwim,
                    AvoidDrySpots = AvoidsDrySpots
                }, false, false, LongestPathDistance);
            if (_safeBlockPathMap.PathFound)
            {
                CachedSafeBlocks.Add(buildingBlock, true);
                return true;
            }
            else
            {
                CachedSafeBlocks.Add(buildingBlock, false);
                return false;
            }
        }

        CachedSafeBlocks.Add(buildingBlock, true);
        return true;
    }

    /// <summary>
    /// Computed only once per frame and only on the batch frame; other calls return LastSafeBlock.
    /// Candidates in order: the current block during automatic fighting, the last safe block, the
    /// block directly behind, then cells within 3 squares sorted by distance. If none qualifies,
    /// the result is null.
    /// </summary>
    protected virtual BuildingBlock FindSafeDistance()
    {
        if (LevelData.CurrentFrameBatch != ExpensiveCheckBatch)
        {
            return LastSafeBlock;
        }

        if (CheckedSafeDistanceThisFrame)
        {
            return LastSafeBlock;
        }

        CheckedSafeDistanceThisFrame = true;
        if (FitsLoggingRequirements()) Debug.Log("Last safe distance was " + LastSafeBlock);

        if (LevelData.FightMode && !LevelData.ManualFightMode && IsInSafeDistance() && _currentBlock)
        {
            LastSafeBlock = _currentBlock;
            if (FitsLoggingRequirements()) Debug.Log("Current block is just fine. " + _currentBlock);
            // If the route already ends here, its last cell is turned to face the target so the
            // enemy attacks from where it stands.
            if (_pathMap != null && _pathMap.TargetBlock == LastSafeBlock)
            {
                _pathMap.Blocks[LastSafeBlock.GridX, LastSafeBlock.GridZ].DesiredDirection =
                    LevelData.AngleToDirection((int) LevelData.TargetAngleOf(this, FightTarget));
            }

            return LastSafeBlock;
        }

        if (IsBlockSafe(LastSafeBlock, true, true))
        {
            if (FitsLoggingRequirements()) Debug.Log("And it is still safe! " + LastSafeBlock);
            FindNewRoute();
            return LastSafeBlock;
        }

        var backBlock = GetStepBackBlock();
        if (backBlock)
        {
            // The block behind must be enterable from the current block's side, and safe with no
            // path check, since it is adjacent.
            var stepItemsOnBlock = backBlock.GetObstructionFrom(_currentBlock, new BuildingBlock.ObstructionRequest()
            {
                Requester = this,
                WalkingObstructions = true,
                UseClaims = true,
                IncludeEnemies = true,
                IncludePlayers = true,
                IncludeOpenTrapdoors = !CanFly && !CanSwim
            }) != null;
            if (!stepItemsOnBlock &&
                IsBlockSafe(backBlock, true, false))
            {
                LastSafeBlock = backBlock;
                if (FitsLoggingRequirements()) Debug.Log("Block behind is just fine! " + LastSafeBlock);
                return LastSafeBlock;
            }
        }

        var enemyPosition = TargetTransform.position;
        var nearbyBlocks = LevelData.GetSquareRangeFrom(_currentBlock, 3);
        if (nearbyBlocks.Contains(_currentBlock))
        {
            nearbyBlocks.Remove(_currentBlock);
        }

        nearbyBlocks.Sort(delegate(BuildingBlock c1, BuildingBlock c2)
        {
            if (c1 == null || c2 == null)
            {
                return 0;
            }

            var firstTotalDistance = Vector3.Distance(c1.transform.position, enemyPosition);
            var secondTotalDistance = Vector3.Distance(c2.transform.position, enemyPosition);
            return firstTotalDistance.CompareTo(secondTotalDistance);
        });

        for (var index = 0; index < nearbyBlocks.Count; index++)
        {
            var nearbyBlock = nearbyBlocks[index];
            if (!nearbyBlock) continue;
            if (IsBlockSafe(nearbyBlock, true, true))
            {
                LastSafeBlock = nearbyBlock;
                if (FitsLoggingRequirements())
                    Debug.Log("Properly found safe block! " + LastSafeBlock);
                return LastSafeBlock;
            }
        }

        LastSafeBlock = null;
        if (FitsLoggingRequirements()) Debug.Log("Found no safe block at all..." + LastSafeBlock);
        return LastSafeBlock;
    }

    /// <summary>
    /// Starts one quarter-turn animation, right when the difference is above 180 and left otherwise
    /// (so exactly 180 turns left). Ceiling walkers swap the direction because their frame is
    /// flipped. Nothing happens while busy. Formations rotate TargetTransform by 90 themselves with
    /// root motion off.
    /// </summary>
    protected void Turn(int rotationDifference)
    {
        if (ActionInProgress)
        {
            return;
        }

        SmoothingEnabled = false;
        ActionInProgress = true;

        if (this is EnemyFormation)
        {
            EnemyAnimator.applyRootMotion = false;
            if (rotationDifference > 180)
            {
                TargetTransform.rotation = Quaternion.Euler(transform.rotation.eulerAngles.x,
                    transform.rotation.eulerAngles.y + (IsUpsideDown ? -90 : 90), transform.rotation.eulerAngles.z);
            }
            else
            {
                TargetTransform.rotation = Quaternion.Euler(transform.rotation.eulerAngles.x,
                    transform.rotation.eulerAngles.y + (IsUpsideDown ? 90 : -90), transform.rotation.eulerAngles.z);
            }
        }

        if (rotationDifference > 180)
        {
            if (!IsUpsideDown)
            {
                TriggerAnimator("TurnRight");
            }
            else
            {
                TriggerAnimator("TurnLeft");
            }
        }
        else
        {
            if (!IsUpsideDown)
            {
                TriggerAnimator("TurnLeft");
            }
            else
            {
                TriggerAnimator("TurnRight");
            }
        }
    }

    protected void Walk()
    {
        Walk("Walk");
    }

    /// <summary>
    /// A walk spends the fight action in fight mode and always spends one MoveCounter. A hidden
    /// enemy first unhides instead, and the walk is skipped.
    /// </summary>
    protected void Walk(string trigger)
    {
        if (ActionInProgress)
        {
            return;
        }

        if (UnhideBeforeAction())
        {
            return;
        }

        if (LevelData.FightMode)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Walking action");
            FightActionUsed = true;
        }

        SmoothingEnabled = false;
        ActionInProgress = true;
        PersistentData.MoveCounter--;
        TriggerAnimator(trigger);
    }

    /// <summary>
    /// Returns true if it started a TakeOff or Land animation, which then replaces the step.
    /// Grounded fliers take off when both blocks lack walls or the target block is obstructed;
    /// airborne fliers land before an unobstructed block with a wall. Swimmers that can fall switch
    /// by whether they stand in a dry spot.
    /// </summary>
    public bool LandOrTakeOff(BuildingBlock currentBlock, BuildingBlock targetBlock)
    {
        if (ActionInProgress)
        {
            return false;
        }

        if (CanFly && !IsGroundBound)
        {
            // An airborne flier never changes state over an open abyss or an open or moved
            // trapdoor.
            if (!currentBlock || currentBlock.IsOpenAbbys())
            {
                // we don't take off from the abbys (and pits)
                return false;
            }

            var trapDoor = _currentBlock.GetChildOfType<TrapDoor>();
            if (trapDoor && trapDoor.IsOpenOrMoved)
            {
                return false;
            }
        }

        if (CanFly && currentBlock && targetBlock)
        {
            var requestToDescripe = new BuildingBlock.ObstructionRequest()
            {
                WalkingObstructions = true,
                ThrowingObstructions = false,
                UseClaims = true,
                IncludeEnemies = true,
                IncludePlayers = true,
                IncludeOpenTrapdoors = true
            };

            if (IsGroundBound)
            {
                var lowWall = !currentBlock.HasAnyWall() && !targetBlock.HasAnyWall();
                if (lowWall || targetBlock.GetObstruction(requestToDescripe))
                {
                    IsGroundBound = false;
                    ActionInProgress = true;
                    TriggerAnimator("TakeOff");
                    return true;
                }
            }
            else
            {
                var highWall = targetBlock.HasAnyWall();
                if (highWall && targetBlock.GetObstruction(requestToDescripe) == null)
                {
                    IsGroundBound = true;
                    ActionInProgress = true;
                    TriggerAnimator("Land");
                    return true;
                }
            }
        }

        if (CanSwim && CanFall)
        {
            if (IsGroundBound)
            {
                if (!LevelData.IsInDrySpot(transform.position))
                {
                    IsGroundBound = false;
                    ActionInProgress = true;
                    TriggerAnimator("TakeOff");
                    return true;
                }
            }
            else
            {
                if (LevelData.IsInDrySpot(transform.position))
                {
                    LevelData.ActuallyUpdateStepSensitiveItems();
                    IsGroundBound = true;
                    ActionInProgress = true;
                    TriggerAnimator("Land");
                    return true;
                }
            }
        }

        return false;
    }

    public virtual bool CrawlInAndEndFight()
    {
        return false;
    }

    /// <summary>
    /// An underground digger first crawls out (turning a player target to face it) and returns true
    /// so the attack waits. Renderers come back at the end of the frame.
    /// </summary>
    protected bool CrawlOutBeforeAttacking()
    {
        if (!CanDig)
        {
            return false;
        }

        if (IsGroundBound)
        {
            return false;
        }

        var player = FightTarget as PlayerCharacter;
        if (player)
        {
            LevelData.ActivatePlayer(player);
            LevelData.GroupControls.RotateTo(LevelData.TargetAngleOf(player, this));
        }

        IsGroundBound = true;
        ActionInProgress = true;
        TriggerAnimator("CrawlOut");
        StartCoroutine(MakeVisibleLater());
        return true;
    }

    /// <summary>
    /// Revealing also clears Passive and forces fight mode. If there is no target and the last
    /// attacker is hostile, that attacker becomes the target. Returns true when an Unhide animation
    /// was started.
    /// </summary>
    public virtual bool UnhideBeforeAction()
    {
        if (!PersistentData.Hidden)
        {
            return false;
        }

        PersistentData.Hidden = false;
        PersistentData.Passive = false;
        ActionInProgress = true;
        TriggerAnimator("Unhide");

        if (!FightTarget && LastAttacker && LastAttacker.IsFriendly(this) != IsFriendly(this))
        {
            FightTarget = LastAttacker;
        }

        LevelData.FightMode = true;
        return true;
    }

    protected IEnumerator MakeVisibleLater()
    {
        yield return new WaitForEndOfFrame();
        ToggleRenderers(true);
    }

    /// <summary>
    /// Waits until no fight animation plays, then hides the renderers.
    /// </summary>
    protected IEnumerator MakeInvisibleAfterAnimation()
    {
        while (IsInFightAnimation())
        {
            yield return new WaitForEndOfFrame();
        }

        ToggleRenderers(false);
    }

    /// <summary>
    /// A local music attack scales the attack and rounds it; for example, 10 with a 0.8 penalty
    /// gives 8.
    /// </summary>
    public override int GetMinAttack()
    {
        var attack = MinAttack;
        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMinAttack without music: " + attack);
        var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
        if (musicAttack)
        {
            attack = Mathf.RoundToInt(attack * musicAttack.GetAttackNumberPenalty(this));
        }

        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMinAttack with music: " + attack);
        return attack;
    }

    public override int GetMaxAttack()
    {
        var attack = MaxAttack;
        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMaxAttack without music: " + attack);
        var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
        if (musicAttack)
        {
            attack = Mathf.RoundToInt(attack * musicAttack.GetAttackNumberPenalty(this));
        }

        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMaxAttack with music: " + attack);
        return attack;
    }

    /// <summary>
    /// The music penalty applies first, then uncovering while UncoveredForRounds is positive. For
    /// example, 10 * 0.8 = 8, then 8 * (1 - 0.25) = 6, rounded only at the end.
    /// </summary>
    public override int GetMinPhysicalDefense()
    {
        float defense = MinPhysicalDefense;
        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMinPhysicalDefense defense without music: " + defense);
        var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
        if (musicAttack)
        {
            defense *= musicAttack.GetPhysicalDefensePenalty(this);
        }

        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMinPhysicalDefense defense with music: " + defense);

        if (UncoveredForRounds > 0)
        {
            defense *= (1f - UncoverValue);
        }

        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMinPhysicalDefense defense with uncover: " + defense);
        return Mathf.RoundToInt(defense);
    }

    public override int GetMaxPhysicalDefense()
    {
        float defense = MaxPhysicalDefense;
        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMaxPhysicalDefense defense without music: " + defense);
        var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
        if (musicAttack)
        {
            defense *= musicAttack.GetPhysicalDefensePenalty(this);
        }

        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMaxPhysicalDefense defense with music: " + defense);

        if (UncoveredForRounds > 0)
        {
            defense *= (1f - UncoverValue);
        }

        if (FitsLoggingRequirements()) Debug.Log("Enemy GetMaxPhysicalDefense defense with uncover: " + defense);
        return Mathf.RoundToInt(defense);
    }

    public override int GetPsychicalDefense()
    {
        var defense = PsychicalDefense;
        var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
        if (musicAttack)
        {
            return Mathf.RoundToInt(defense * musicAttack.GetPsychicalDefensePenalty(this));
        }

        return defense;
    }

    /// <summary>
    /// Music lowers the defense fraction by subtraction, not by scaling.
    /// </summary>
    public override float GetMagicalDefense()
    {
        var defense = MagicalDefense;
        var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
        if (musicAttack)
        {
            defense -= musicAttack.GetMagicalDefenseDecrement(this);
        }

        return defense;
    }

    public override int GetSpeed()
    {
        var speed = Turns * 15;
        speed += Mathf.RoundToInt(LevelData.URand.Range(0, 15));

        var musicAttack = LevelData.GetLocalMusicAttack(transform.position);
        if (musicAttack)
        {
            speed -= musicAttack.GetSpeedDecrement(this);
        }

        return speed;
    }

    public override int GetTurns()
    {
        return Turns;
    }

    /// <summary>
    /// Easy halves with integer division and Hard doubles; any non-Normal result below 1 is raised
    /// to 1. For example, 1 on Easy gives 0, which is raised to 1.
    /// </summary>
    public override int GetMaxHealth()
    {
        var maxHealth = PersistentData.MaxHealth;
        if (LevelData.UserSettings.Difficulty != SettingsCanvas.UserSettings.DifficultyLevel.Normal)
        {
            switch (LevelData.UserSettings.Difficulty)
            {
                case SettingsCanvas.UserSettings.DifficultyLevel.Easy:
                    maxHealth /= 2;
                    break;
                case SettingsCanvas.UserSettings.DifficultyLevel.Hard:
                    maxHealth *= 2;
                    break;
            }

            if (maxHealth <= 0) maxHealth = 1;
        }

        return maxHealth;
    }

    /// <summary>
    /// An unhurt enemy is always reported at full health, so difficulty changes apply to it. Stored
    /// health above the maximum is clamped, and negative health reads as 0.
    /// </summary>
    public override int GetHealth()
    {
        var maxHealth = GetMaxHealth();
        if (!PersistentData.Hurt || PersistentData.Health > maxHealth)
        {
            PersistentData.Health = maxHealth;
        }

        return Mathf.Max(0, PersistentData.Health);
    }

    /// <summary>
    /// Snaps yaw to a multiple of 90 and moves to the block centre. Claims move to the new block
    /// only, and the target and patrol target are cleared so both are chosen afresh from there.
    /// </summary>
    public void TeleportTo(BuildingBlock targetBlock)
    {
        if (!this)
        {
            return;
        }

        transform.rotation =
            Quaternion.Euler(0f, Mathf.RoundToInt(transform.rotation.eulerAngles.y / 90f) * 90, 0f);
        transform.position = targetBlock.GetCenterPosition(true, this);
        UpdateCoordinates();
        UnclaimAllBlocks();
        targetBlock.ClaimBy(this);
        FightTarget = null;
        PatrolTarget = null;
    }

    protected virtual bool IsTargetInLine(Attackable target)
    {
        if (target == null) return false;
        if (this is Morighael && IsTargetDistant(target) || this is WildMageBlock) return true;
        return IsPositionInLine(target.transform.position);
    }

    /// <summary>
    /// In line means sharing a grid row or column with the position's anchor. Distant targets for
    /// Morighael, and any target for WildMageBlock, always count.
    /// </summary>
    protected bool IsPositionInLine(Vector3 position)
    {
        if (this is Morighael && Vector3.Distance(transform.position, position) > 2.5 * 1.25 || this is WildMageBlock) return true;
        UpdateCoordinates();
        var anchor = AnchoredItem.Anchor.PositionToAnchor(position);
        return anchor.GridX == GridX || anchor.GridZ == GridZ;
    }
    
    /// <summary>
    /// Drops a missing or same-side target. Hitting also fails while a possible retreat is needed,
    /// or when the target is on the other side of the ceiling.
    /// </summary>
    public virtual bool CanHitFightTarget(bool requireFacing)
    {
        if (!FightTarget || FightTarget.IsFriendly(this) == IsFriendly(this))
        {
            FightTarget = null;
            return false;
        }

        if (ShouldGetToSafeDistance() && CanGetToSafeDistance() || FightTarget.IsUpsideDown != IsUpsideDown)
        {
            if (FitsLoggingRequirements())
                Debug.Log(this.name + ": Cannot hit target, probably have to go somewhere safe");
            return false;
        }

        return CanHitChosenTarget(FightTarget, requireFacing);
    }

    /// <summary>
    /// Memoised until the batch-frame reset. The current target is checked first; otherwise, unless
    /// a retreat applies, hostile characters and summoned breakables on this floor and orientation
    /// are tried nearest first.
    /// </summary>
    public virtual bool CanHitAnyTarget()
    {
        if (HitAnyTargetCached)
        {
            return HitAnyTarget;
        }

        if (FightTarget && CanHitChosenTarget(FightTarget, false))
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Can hit " + FightTarget);
            HitAnyTargetCached = true;
            HitAnyTarget = true;
            return HitAnyTarget;
        }

        if (ShouldGetToSafeDistance() && CanGetToSafeDistance())
        {
            if (FitsLoggingRequirements())
                Debug.Log(this.name + ": Cannot hit target, probably have to go somewhere safe");
            HitAnyTargetCached = true;
            HitAnyTarget = false;
            return HitAnyTarget;
        }

        var sortedAttackables = new List<Attackable>();
        for (var index = 0; index < LevelData.Attackables.Count; index++)
        {
            var attackable = LevelData.Attackables[index];

            if (!(attackable is Character) && (!(attackable is BreakableEnvironmentItem) ||
                                               !((BreakableEnvironmentItem) attackable).PersistentData.Summoned))
                continue;
            if (attackable.IsUpsideDown != IsUpsideDown) continue;

            if (attackable.FloorNumber != FloorNumber)
            {
                continue;
            }

            if (attackable.IsFriendly(this) == IsFriendly(this))
            {
                continue;
            }

            sortedAttackables.Add(attackable);
        }

        sortedAttackables.Sort(delegate(Attackable c1, Attackable c2)
        {
            if (c1 == null || c2 == null)
            {
                return 0;
            }

            var firstRealDistance = Mathf.FloorToInt(Vector3.Distance(c1.transform.position, transform.position));
            var secondRealDistance = Mathf.FloorToInt(Vector3.Distance(c2.transform.position, transform.position));
            if (firstRealDistance == secondRealDistance)
            {
                var firstAngle = LevelData.TargetAngleOf(this, c1);
                if (firstAngle > 0)
                {
                    firstRealDistance += 1;
                }

                var secondAngle = LevelData.TargetAngleOf(this, c2);
                if (secondAngle > 0)
                {
                    secondRealDistance += 1;
                }
            }

            return firstRealDistance.CompareTo(secondRealDistance);
        });

        for (var index = 0; index < sortedAttackables.Count; index++)
        {
            var attackable = sortedAttackables[index];
            if (CanHitChosenTarget(attackable, false))
            {
                if (FitsLoggingRequirements())
                    Debug.Log(this.name + ": Can hit " + attackable);
                HitAnyTargetCached = true;
                HitAnyTarget = true;
                return HitAnyTarget;
            }
        }

        if (FitsLoggingRequirements())
            Debug.Log(this.name + ": Cannot hit anybody.");
        HitAnyTargetCached = true;
        HitAnyTarget = false;
        return HitAnyTarget;
    }

    /// <summary>
    /// Checks in order, each logged with its letter: availability and side (A), floor (B), retreat
    /// (C), range (D), line and facing (E), then a clear path. Range is AttackDistance + 0.25
    /// squares (1.25 for 1), further limited by FightStartDistance + 0.25 outside automatic
    /// fighting.
    /// </summary>
    protected virtual bool CanHitChosenTarget(Attackable target, bool requireFacing)
    {
        if (!target || target.GetHealth() <= 0 ||
            ((target is PlayerCharacter && ((PlayerCharacter) target).PersistentData.Availability !=
              PlayerCharacter.PlayerAvailability.Available) ||
             (target.IsInvisible() && !target.Equals(FightTarget)
              || target.IsFriendly(this) == IsFriendly(this))))
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": A Can't hit " + target);
            return false;
        }

        if (target.FloorNumber != FloorNumber)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": B Can't hit " + target);
            return false;
        }

        if (ShouldGetToSafeDistance() && CanGetToSafeDistance())
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": C Can't hit " + target);
            return false;
        }

        // Distant targets for Morighael, and any target for WildMageBlock, need no facing. Those
        // two and Troll also skip the clear-path test below.
        if (this is Morighael && IsTargetDistant(target) || this is WildMageBlock) requireFacing = false;
        var realDistance = Vector3.Distance(transform.position, target.GetRealPosition());
        if (realDistance > LevelData.SquareSize * (AttackDistance + 0.25f) ||
            ((!LevelData.FightMode || LevelData.ManualFightMode) &&
             realDistance > LevelData.SquareSize * (FightStartDistance + 0.25f)))
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": D Can't hit " + target);
            return false;
        }

        if (!IsTargetInLine(target) || (requireFacing &&
                                        !LevelData.IsInFrontOfMe(transform, target.transform.position)))
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": E Can't hit " + target);
            return false;
        }

        _currentBlock = LevelData.GetBlockByCoordinates(transform.position);
        var isPathClear = false;

        // Walls are checked with only the requester excluded. Other targets also count throwing
        // obstructions, enemies and claims, and count walking obstructions only when the target is
        // close.
        if (target.Type == EnvironmentItem.ItemType.Wall)
        {
            isPathClear = ((this is Morighael && IsTargetDistant(target)) || this is WildMageBlock || this is Troll) || LevelData.IsPathClear(_currentBlock,
                LevelData.GetBlockByCoordinates(target.transform.position), new BuildingBlock.ObstructionRequest()
                {
                    Requester = this,
                    ItemsToExclude = new HashSet<EnvironmentItem>() {this}
                });
        }
        else
        {
            isPathClear = ((this is Morighael && IsTargetDistant(target)) || this is WildMageBlock || this is Troll) || LevelData.IsPathClear(_currentBlock,
                LevelData.GetBlockByCoordinates(target.transform.position), new BuildingBlock.ObstructionRequest()
                {
                    Requester = this,
                    WalkingObstructions = !IsTargetDistant(target),
                    ThrowingObstructions = true,
                    IncludeEnemies = true,
                    UseClaims = true,
                    ItemsToExclude = new HashSet<EnvironmentItem>() {this}
                });
        }

        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Is path clear? " + isPathClear);
        if (isPathClear && !PersistentData.Passive)
        {
            // Side effect: a hittable target replaces FightTarget when there is none, or when the
            // current one cannot be hit. When target is already FightTarget this short-circuits,
            // keeping the two methods from recursing.
            if (!FightTarget || (target != FightTarget && !CanHitFightTarget(false)))
            {
                FightTarget = target;
            }
        }

        return isPathClear;
    }


    /// <summary>
    /// Applies pending damage. A hostile attacker with eye-for-eye rounds gets the multiplied
    /// damage back at once (10 at 0.5 gives 5). The attacker may become the target and the enemy
    /// unhides. Fight mode may start, frozen-blood buffs scale the damage, and the indicator shows
    /// its share of current health.
    /// </summary>
    public override bool HandleScheduledDamage()
    {
        if (LastAttacker && LastAttacker.IsFriendly(this) != IsFriendly(this) && LastAttacker.EyeForEyeRounds > 0)
        {
            LastAttacker.SetScheduledDamage(this,
                Mathf.RoundToInt(LastAttacker.EyeForEyeMultiplier * ScheduledDamage));
            LastAttacker.HandleScheduledDamage();
        }

        if (ScheduledDamage > 0 && EnemyAnimator)
        {
            PersistentData.Passive = false;
            if (LastAttacker && LastAttacker.IsFriendly(this) != IsFriendly(this))
            {
                if (!FightTarget || CanHitChosenTarget(LastAttacker, false))
                {
                    PersistentData.Passive = false;
                    FightTarget = LastAttacker;
                    UnhideBeforeAction();
                }
            }

            if (!LevelData.FightMode || LevelData.ManualFightMode)
            {
                if (LevelData.IsOnMinimap(this) || CanHitAnyTarget() || CanWalkToTheTarget(FightTarget, false))
                {
                    if (LevelData.ManualFightMode)
                    {
                        LevelData.ManualFightMode = false;
                    }

                    if (!LevelData.FightMode)
                    {
                        LevelData.FightMode = true;
                        TurnStartedAt = -1f;
                        FightActionUsed = false;
                    }
                }
            }

            for (var index = 0; index < LevelData.Buffs.Count; index++)
            {
                var buff = LevelData.Buffs[index];
                if (buff is FrozenBloodBuff && ((FrozenBloodBuff) buff).AssignedTarget == this)
                {
                    ScheduledDamage = Mathf.RoundToInt(ScheduledDamage * buff.GetDamageMultiplier(this));
                }
            }

            ShowDamage(ScheduledDamage, (float) ScheduledDamage / (float) PersistentData.Health);
            PersistentData.Health -= ScheduledDamage;
            ScheduledDamage = 0;
            // Hurt stops GetHealth from refilling the enemy to its maximum.
            PersistentData.Hurt = true;
            if (IsInIdleAnimation())
            {
                TriggerAnimator("Hit");
            }

            UpdateStats();
            FindNewRoute();
            ForcedHitAnimation = false;
            return true;
        }

        if (ForcedHitAnimation && IsInIdleAnimation())
        {
            TriggerAnimator("Hit");
        }

        ForcedHitAnimation = false;
        return false;
    }

    /// <summary>
    /// The stats panel is shown only when group controls exist, the enemy is in range and it is
    /// within the camera's far clip plane of the group.
    /// </summary>
    public void UpdateStats()
    {
        if (!this.EnemyStats)
        {
            return;
        }

        this.EnemyStats.UpdateData();
        this.EnemyStats.gameObject.SetActive(LevelData.GroupControls &&
                              InGameRange && Vector3.Distance(LevelData.GroupControls.TargetTransform.position, GetRealPosition()) <=
                              LevelData.GroupControls.PerspectiveCamera.farClipPlane);
    }

    /// <summary>
    /// Releases claims, destroys SourceTransform's object immediately and deregisters from
    /// LevelData, so the fight state is re-evaluated without this enemy.
    /// </summary>
    public override void OnDestroy()
    {
        UnclaimAllBlocks();
        if (SourceTransform && SourceTransform.gameObject)
        {
            DestroyImmediate(SourceTransform.gameObject);
        }

        if (LevelData)
        {
            LevelData.Enemies.Remove(this);
            LevelData.CheckFightMode();
        }

        base.OnDestroy();
    }

    /// <summary>
    /// A target counts as gone when it is missing, dead, or more than 1.5 times the camera's far
    /// clip plane away.
    /// </summary>
    protected bool DidTargetRunAway()
    {
        if (FightTarget == null || FightTarget.GetHealth() <= 0)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Target not found - maybe he run away");
            return true;
        }

        var distance = Vector3.Distance(transform.position, FightTarget.transform.position);
        if (distance > LevelData.GroupControls.PerspectiveCamera.farClipPlane * 1.5f)
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Target run away");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks are ordered by cost: a special action, any hittable target, a valid existing path to
    /// an attackable, direct walkability, and last a fightable-block search.
    /// </summary>
    public bool IsTargetAvailable()
    {
        if (!FightTarget)
        {
            FindFightTarget(false);
        }

        if (CanExecuteSpecialAction())
        {
            return true;
        }

        if (!FightTarget)
        {
            return false;
        }

        if (CanHitAnyTarget())
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Target is available and I can hit it");
            return true;
        }

        if (_pathMap != null && _pathMap.LookingFor is Attackable && _pathMap.PathFound &&
            _pathMap.IsStillValid(LevelData, GetRealPosition()))
        {
            if (FitsLoggingRequirements()) Debug.Log(this.name + ": Target is available, and path is found");
            return true;
        }

        if (FightTarget && CanWalkToTheTarget(FightTarget, false))
        {
            if (FitsLoggingRequirements())
                Debug.Log(this.name + ": Target is available by direct walkability");
            return true;
        }

        if (FindFightableBlockFor(FightTarget))
        {
            return true;
        }

        if (FitsLoggingRequirements()) Debug.Log(this.name + ": Target is unavailable (implicit)");

        return false;
    }

    public override void SetTargetPosition(Vector3 targetPosition)
    {
        SetTargetPosition(targetPosition, true);
    }

    public override void SetTargetLocalPosition(Vector3 targetPosition)
    {
        SetTargetLocalPosition(targetPosition, true);
    }

    /// <summary>
    /// Overrides called without the flag default to forced movement, so a later Skip re-syncs
    /// claims and target. Idle pose correction passes false.
    /// </summary>
    public void SetTargetPosition(Vector3 targetPosition, bool forced)
    {
        base.SetTargetPosition(targetPosition);
        if (forced)
        {
            _forcedMovement = true;
        }
    }

    public void SetTargetLocalPosition(Vector3 targetPosition, bool forced)
    {
        base.SetTargetLocalPosition(targetPosition);
        if (forced)
        {
            _forcedMovement = true;
        }
    }

    /// <summary>
    /// Finishing smoothing instantly ends the busy state. An enemy that can neither fly nor swim
    /// and lands on an open abyss this way dies.
    /// </summary>
    public override void Skip()
    {
        base.Skip();
        if (SmoothingEnabled)
        {
            ActionInProgress = false;
            SmoothingEnabled = false;
            _previousState = _currentState;
            _currentBlock = LevelData.GetBlockByCoordinates(GetRealPosition());
            if (_currentBlock && _currentBlock.IsOpenAbbys() && !CanFly && !CanSwim)
            {
                PersistentData.Hurt = true;
                PersistentData.Health = 0;
            }
        }

        if (_forcedMovement)
        {
            FixForcedMovement();
        }
    }

    private IEnumerator ReleaseSmoothFixingLater()
    {
        yield return new WaitForSeconds(1);
        ActionInProgress = false;
        SmoothingEnabled = false;
    }

    /// <summary>
    /// After being moved from outside, the enemy re-anchors claims to the block it now occupies.
    /// The route is reset and a forced target search runs.
    /// </summary>
    public void FixForcedMovement()
    {
        UpdateCoordinates();
        UnclaimAllBlocks();
        _currentBlock = LevelData.GetBlockByCoordinates(transform.position);
        if (_currentBlock)
        {
            _currentBlock.ClaimBy(this);
        }

        _pathMap.Reset();
        FindFightTarget(true);
        _forcedMovement = false;
    }

    /// <summary>
    /// Immunity needs the exact runtime type of the spell; a subclass of a listed spell does not
    /// match.
    /// </summary>
    public bool IsImmuneToSpell(Attack spell)
    {
        for (var index = 0; index < SpellImmunity.Count; index++)
        {
            var immuneToSpell = SpellImmunity[index];
            if (immuneToSpell.GetType() == spell.GetType())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The result is cached per frame and refreshed only on the batch frame or with ForceFriendly.
    /// The cached value ignores requester, even though buffs receive it when recomputing. A null
    /// PersistentData returns false without touching the cache.
    /// </summary>
    public override bool IsFriendly(EnvironmentItem requester)
    {
        if (!ForceFriendly && LevelData.CurrentFrameBatch != ExpensiveCheckBatch)
        {
            return LastFriendly;
        }

        ForceFriendly = false;
        if (FriendlyCheckedThisFrame)
        {
            return LastFriendly;
        }

        FriendlyCheckedThisFrame = true;
        if (PersistentData == null)
        {
            return false;
        }

        if (PersistentData.Friendly)
        {
            LastFriendly = true;
            return true;
        }

        for (var index = 0; index < LevelData.GetLocalBuffs(transform.position).Count; index++)
        {
            var buff = LevelData.GetLocalBuffs(transform.position)[index];
            if (buff.IsFriendly(requester, this))
            {
                LastFriendly = true;
                return LastFriendly;
            }
        }

        LastFriendly = false;
        return LastFriendly;
    }

    /// <summary>
    /// Derives the prefab path from the object name. Note that the space cut slices the original
    /// name, so a name like "Big Rat(Clone)" becomes "Big".
    /// </summary>
    public void FixEmptyFields()
    {
        if (string.IsNullOrEmpty(PersistentData.PrefabPath))
        {
            PersistentData.PrefabPath = name;
            if (PersistentData.PrefabPath.Contains("("))
            {
                PersistentData.PrefabPath = name.Substring(0, name.IndexOf("(", System.StringComparison.Ordinal));
            }

            if (PersistentData.PrefabPath.Contains(" "))
            {
                PersistentData.PrefabPath = name.Substring(0, name.IndexOf(" ", System.StringComparison.Ordinal));
            }

            PersistentData.PrefabPath = PersistentData.PrefabPath.Trim();
        }
    }

    /// <summary>
    /// A digger is affected by spells only while above ground.
    /// </summary>
    public override bool IsAffectedBySpell(Attack spell)
    {
        if (!base.IsAffectedBySpell(spell))
        {
            return false;
        }

        var result = !CanDig || IsGroundBound;
        return result;
    }

    public bool IsInIdleAnimation()
    {
        return _currentState == _idleHash || _currentState == _groundIdleHash;
    }

    public bool IsInFightAnimation()
    {
        return _currentState == _attackHash || _currentState == _longAttackHash || _currentState == _groundAttackHash ||
               _currentState == _hitHash || _currentState == _groundHitHash || _currentState == _summonHash ||
               _currentState == _crawlOutHash || _currentState == _crawlInHash || _currentState == _unhideHash ||
               _currentState == _singHash || _currentState == _groundSingHash || _currentState == _dieHash;
    }

    /// <summary>
    /// Any state that is neither idle nor in the fight list, such as walking, turning, take-off,
    /// landing or swimming, counts as movement.
    /// </summary>
    public bool IsInMovementAnimation()
    {
        return !IsInIdleAnimation() && !IsInFightAnimation();
    }

    /// <summary>
    /// Serialised per-enemy state. Health and MaxHealth default to 100, and MoveCounter is spent by
    /// Walk outside fights.
    /// </summary>
    [System.Serializable]
    public class PersistentEnemyData
    {
        [HideInInspector] public string EnemyId;
        public string PrefabPath;
        [HideInInspector] public GameSave.SimpleVector RawPosition;
        [HideInInspector] public GameSave.SimpleVector RawRotation;
        [HideInInspector] public bool Summoned;
        [HideInInspector] public int MoveCounter;
        public GuardMode Guard;
        public bool Friendly;
        public bool Passive;
        public bool Hidden;
        [HideInInspector] public string Extras;
        [HideInInspector] public string SecondaryExtras;
        public bool Hurt;
        public int Health = 100;
        public int MaxHealth = 100;
    }

    /// <summary>
    /// Patrol roams and routes, Waiting stays until alerted and then becomes Patrol, and Fixed
    /// never routes or patrols.
    /// </summary>
    public enum GuardMode
    {
        Patrol,
        Waiting,
        Fixed
    }
    
    /// <summary>
    /// Readable name for a state hash; unknown hashes give "N/A".
    /// </summary>
    public string GetStateName(int stateHash)
    {
        if (stateHash == _idleHash)
        {
            return "Base Idle";
        }

        if (stateHash == _walkingHash)
        {
            return "Walk";
        }

        if (stateHash == _rightHash)
        {
            return "TurnRight";
        }

        if (stateHash == _leftHash)
        {
            return "TurnLeft";
        }

        if (stateHash == _attackHash)
        {
            return "Attack";
        }

        if (stateHash == _hitHash)
        {
            return "Hit";
        }

        if (stateHash == _summonHash)
        {
            return "Summon";
        }

        if (stateHash == _takeOffHash)
        {
            return "TakeOff";
        }

        if (stateHash == _landHash)
        {
            return "Land";
        }

        if (stateHash == _groundIdleHash)
        {
            return "GroundIdle";
        }

        if (stateHash == _groundWalkingHash)
        {
            return "GroundWalk";
        }

        if (stateHash == _groundRightHash)
        {
            return "GroundTurnRight";
        }

        if (stateHash == _groundLeftHash)
        {
            return "GroundTurnLeft";
        }

        if (stateHash == _groundAttackHash)
        {
            return "GroundAttack";
        }

        if (stateHash == _groundHitHash)
        {
            return "GroundHit";
        }

        if (stateHash == _crawlOutHash)
        {
            return "CrawlOut";
        }

        if (stateHash == _crawlInHash)
        {
            return "CrawlIn";
        }

        if (stateHash == _swimHash)
        {
            return "Swim";
        }

        if (stateHash == _unhideHash)
        {
            return "Unhide";
        }

        if (stateHash == _singHash)
        {
            return "Sing";
        }

        if (stateHash == _groundSingHash)
        {
            return "GroundSing";
        }

        if (stateHash == _longAttackHash)
        {
            return "LongAttack";
        }

        if (stateHash == _dieHash)
        {
            return "Die";
        }

        return "N/A";
    }

    /// <summary>
    /// The icon is chosen by the damage share of current health: at most 0.1 uses icon 1, below 0.5
    /// icon 2, otherwise icon 3. For example, 30 of 100 gives 0.3, so icon 2. The indicator rises
    /// by collider height (plus 1 while flying), capped at 2.6.
    /// </summary>
    private void ShowDamage(int scheduledDamage, float percentage)
    {
        if (percentage <= 0.1f)
        {
            _bloodImage.sprite = LevelData.BloodIcon1;
        }
        else if (percentage < 0.5f)
        {
            _bloodImage.sprite = LevelData.BloodIcon2;
        }
        else
        {
            _bloodImage.sprite = LevelData.BloodIcon3;
        }

        _bloodText.text = scheduledDamage.ToString();
        _blood.RectTransform.localScale = new Vector3(0.006f, 0.006f, 0.006f);
        var bloodLift = ColliderHeight;
        if (CanFly && !IsGroundBound)
        {
            bloodLift += 1;
        }

        if (bloodLift > 2.6f)
        {
            bloodLift = 2.6f;
        }

        _blood.RectTransform.anchoredPosition3D = new Vector3(0f, bloodLift, 0.5f);
        _blood.ChangeActivation(true);
        _blood.SetTargetFade(1f);
        _lastDamageShownAt = Time.time;
        StartCoroutine(HideDamageLater());
    }

    /// <summary>
    /// Each new hit moves _lastDamageShownAt forward, so older coroutines keep waiting. The fade
    /// starts only after 1 s without new damage.
    /// </summary>
    private IEnumerator HideDamageLater()
    {
        while (Time.time - _lastDamageShownAt < 1f)
        {
            yield return new WaitForEndOfFrame();
        }

        _blood.SetTargetFade(0f);
    }

    /// <summary>
    /// Gates every diagnostic Debug.Log in this class; it returns false, so those branches do
    /// nothing.
    /// </summary>
    public bool FitsLoggingRequirements()
    {
        return false;
    }

    /// <summary>
    /// The stored walk endpoints move with the orientation flip, so a walk in progress keeps
    /// interpolating height correctly.
    /// </summary>
    protected override void OnUpsideDownChanged(bool upsidedown)
    {
        base.OnUpsideDownChanged(upsidedown);
        _positionFrom += Vector3.up * (upsidedown ? LevelData.LevelCeilingHeight : -LevelData.LevelCeilingHeight);
        _positionTo += Vector3.up * (upsidedown ? LevelData.LevelCeilingHeight : -LevelData.LevelCeilingHeight);
    }

    public virtual string CreateSecondaryExtras()
    {
        return null;
    }

    public virtual void ParseSecondaryExtras(string extras)
    {
    }

    /// <summary>
    /// The enemy cannot fight if it is passive or the pending damage will kill it; Morighael always
    /// can. Otherwise it can if something is hittable now, or if a path of at most
    /// LongestPathDistance leads to a hostile character shown on the minimap.
    /// </summary>
    public virtual bool CanPotentiallyFight()
    {
        if (PersistentData.Passive)
        {
            return false;
        }

        if (GetHealth() - ScheduledDamage <= 0)
        {
            return false;
        }

        if (this is Morighael) return true; // special case

        if (CanHitAnyTarget())
        {
            return true;
        }

        foreach (var target in LevelData.Characters)
        {
            if (!LevelData.IsOnMinimap(target)) continue;
            
            if (target.IsFriendly(this) == IsFriendly(this))
            {
                continue;
            }

            if (_helperPathMap == null)
            {
                _helperPathMap = new PathMap
                {
                    Owner = this, PenalizeDrySpots = this is Mermaid,
                    PenalizeWalls = CanFly
                };
            }

            var targetBlock = LevelData.GetBlockByCoordinates(target.GetRealPosition());
            if (!targetBlock) continue;
            LevelData.FindPath(_currentBlock, targetBlock, _helperPathMap,
                LevelData.PathFindingMode.AnyRoute, new BuildingBlock.ObstructionRequest()
                {
                    Requester = this,
                    WalkingObstructions = true,
                    DoNotOverride = true,
                    UseClaims = true
                }, false,
                false, LongestPathDistance);
            if (_helperPathMap.PathFound)
            {
                return true;
            }
        }

        return false;
    }
}
