/*
 * Implements a boss enemy that never retreats, switches to an area attack when its fight target is
 * distant, and stages its own death scene. For a distant target, the attack numbers, damage, hit
 * test, damage distribution and animation use the Area fields. That attack hits every character in
 * the square range around the boss except on its own block; near targets defer to the base class.
 * A dialogue is created once from DialoguePrefab and started from EncounterAnchor the first time a
 * target is found in range, with the PersistentMorighaelExtras flags saved as JSON. Movement is
 * limited to blood pool blocks while the gemstone pool is full.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Morighael")]
public class Morighael : SummonerBase {
  /// <summary>
  /// Flags persisted through CreateSecondaryExtras and ParseSecondaryExtras; only Encountered is
  /// written by this class.
  /// </summary>
  [System.Serializable]
  public class PersistentMorighaelExtras {
    [HideInInspector]
    public bool Encountered;
    [HideInInspector]
    public bool CrystalsRemoved;
    [HideInInspector]
    public bool FirstFightStarted;
  }

  /// <summary>
  /// Magical part of area damage, scaled by the target's magical defense and skipped for enemies
  /// immune to AreaMagicalElement.
  /// </summary>
  public int AreaMagicalAttack;
  public Attack.ElementType AreaMagicalElement;
  /// <summary>
  /// Range of the area attack number before the local music penalty is applied.
  /// </summary>
  public int AreaMinAttack = 5;
  public int AreaMaxAttack = 10;
  public ParticleSystemAutoDestroy AreaAttackFxPrefab;
  public GameObject AreaAttackFxBone;
  /// <summary>
  /// Euler angles applied as the local rotation of area effects parented to AreaAttackFxBone.
  /// </summary>
  public Vector3 AreaBoneRotationAdjustment = new Vector3(0f, 270f, 0f);

  public Dialogue DialoguePrefab;
  public string EncounterAnchor;
  public string CrystalsAnchor;
  public string FirstFightAnchor;
  /// <summary>
  /// Runtime instance created by CheckDependencies and destroyed in OnDestroy.
  /// </summary>
  [HideInInspector]
  public Dialogue Dialogue;
  [HideInInspector]
  public PersistentMorighaelExtras PersistentBossExtras;

  /// <summary>
  /// The safe-distance overrides keep the boss in place: it never wants or can reach a safe
  /// distance, always counts as in one, and its current block serves as its safe block.
  /// </summary>
  protected override bool ShouldGetToSafeDistance() {
    return false;
  }

  protected override bool IsInSafeDistance() {
    return true;
  }

  protected override bool CanGetToSafeDistance() {
    return false;
  }

  protected override BuildingBlock FindSafeDistance() {
    return _currentBlock;
  }

  protected override bool IsBlockSafe(BuildingBlock buildingBlock, bool mustBeEmpty, bool validatePath) {
    return true;
  }

  public override void OnEnable() {
    base.OnEnable();

    // Registers the boss on LevelData; OnDestroy clears the reference again.
    if (LevelDataDependent.LevelData) {
      LevelDataDependent.LevelData.Morighael = this;
    }

    if (Dialogue) {
      Dialogue.SystemExitOnly = true;
    }
  }

  public override void OnDestroy() {
    if (Dialogue) {
      Destroy(Dialogue.gameObject);
    }

    if (LevelDataDependent.LevelData) {
      LevelDataDependent.LevelData.Morighael = null;
    }

    base.OnDestroy();
  }

  public override void DestroyEnemy() {
    // LevelData is notified of the defeat before the base class removes the enemy.
    LevelDataDependent.LevelData.OnBossDefeated();
    base.DestroyEnemy();
  }

  public override void CheckDependencies() {
    base.CheckDependencies();

    // Creates the dialogue at most once; later calls find Dialogue set and do nothing.
    if (!Dialogue && DialoguePrefab) {
      Dialogue = Instantiate(DialoguePrefab, Vector3.zero, Quaternion.identity) as Dialogue;
      if (Dialogue) {
        Dialogue.EnableInFight = true;
      }
    }
  }

  public override void FindFightTarget(bool overrideTimeout) {
    base.FindFightTarget(overrideTimeout);
    // Unity's bool conversion of this is false once the object is destroyed, so the method stops
    // then, as it does when LevelData is missing.
    if (!this || !LevelDataDependent.LevelData) return;
    CheckDependencies();

    // The encounter dialogue runs once per save: Encountered is set before starting and is
    // persisted, so later searches and reloads skip it; it is also skipped while loading.
    if (LevelDataDependent.LevelData.ActivePlayer && !GlobalData.Instance.IsLoading && Dialogue &&
      !PersistentBossExtras.Encountered && FightTarget != null && CheckGameRange()) {
      PersistentBossExtras.Encountered = true;
      Dialogue.StartFromAnchor(EncounterAnchor);
    }
  }

  public override int GetMinAttack() {
    if (!IsFightTargetDistant()) return base.GetMinAttack();
    var minAttack = AreaMinAttack;
    if (FitsLoggingRequirements()) Debug.Log("Area enemy GetMinAttack without music: " + minAttack);

    var musicAttack = LevelDataDependent.LevelData.GetLocalMusicAttack(transform.position);
    if (musicAttack) {
      // Scaled by the music penalty and rounded; e.g. AreaMinAttack 5 with a penalty of 0.5 gives
      // RoundToInt(2.5) = 2, since Mathf.RoundToInt rounds halves to even.
      minAttack = Mathf.RoundToInt((float)minAttack * musicAttack.GetAttackNumberPenalty(this));
    }

    if (FitsLoggingRequirements()) Debug.Log("Area enemy GetMinAttack with music: " + minAttack);
    return minAttack;
  }

  public override int GetMaxAttack() {
    if (!IsFightTargetDistant()) return base.GetMaxAttack();
    var maxAttack = AreaMaxAttack;
    if (FitsLoggingRequirements()) Debug.Log("Enemy GetMaxAttack without music: " + maxAttack);

    var musicAttack = LevelDataDependent.LevelData.GetLocalMusicAttack(transform.position);
    if (musicAttack) {
      // Same scaling as GetMinAttack; AreaMaxAttack 10 with a 0.5 penalty gives 5.
      maxAttack = Mathf.RoundToInt((float)maxAttack * musicAttack.GetAttackNumberPenalty(this));
    }

    if (FitsLoggingRequirements()) Debug.Log("Enemy GetMaxAttack with music: " + maxAttack);
    return maxAttack;
  }

  /// <summary>
  /// For distant targets, damage is a magical part plus a physical part that never goes below zero.
  /// Example: AreaMagicalAttack 8 against magical defense 0.25 gives 6, and an attack roll of 7
  /// against a defense roll of 3 adds 4, for 10 in total.
  /// </summary>
  protected override int CalculateDamage(Attackable fightTarget) {
    if (!IsFightTargetDistant()) return base.CalculateDamage(fightTarget);
    var damage = 0;
    if (AreaMagicalAttack > 0) {
      var elementImmunity = false;
      if (fightTarget is Enemy) {
        elementImmunity = (fightTarget as Enemy).ElementImmunity.Contains(AreaMagicalElement);
      }

      if (!elementImmunity) {
        damage += Mathf.RoundToInt((float)AreaMagicalAttack * (1f - fightTarget.GetMagicalDefense()));
      }
    }

    // GetMinAttack and GetMaxAttack are called again here, so the music penalty is read afresh for
    // each call.
    if (GetMinAttack() > 0 || GetMaxAttack() > 0) {
      var attackNumber = Mathf.RoundToInt(LevelDataDependent.LevelData.URand.Range(GetMinAttack(), GetMaxAttack()));
      if (FitsLoggingRequirements()) Debug.Log("Area enemy attack number: " + attackNumber);
      // A defense roll at or above the attack roll adds nothing rather than reducing the magical
      // part.
      var physicalDamage = attackNumber - Mathf.RoundToInt(LevelDataDependent.LevelData.URand.Range(fightTarget.GetMinPhysicalDefense(), fightTarget.GetMaxPhysicalDefense()));
      if (physicalDamage > 0) {
        damage += physicalDamage;
      }
    }

    return damage;
  }

  /// <summary>
  /// Any target in the square range of AttackDistance around the boss, except on its own block, can
  /// be hit without the base checks, so facing does not matter there.
  /// </summary>
  protected override bool CanHitChosenTarget(Attackable target, bool requireFacing) {
    var surroundingBlocks = LevelDataDependent.LevelData.GetSquareRangeFrom(_currentBlock, AttackDistance);
    surroundingBlocks.Remove(_currentBlock);
    var targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(target.GetRealPosition());
    if (surroundingBlocks.Contains(targetBlock)) return true;
    return base.CanHitChosenTarget(target, requireFacing);
  }

  protected override void DistributeDamage() {
    if (!IsFightTargetDistant()) {
      base.DistributeDamage();
      return;
    }

    // The boss's own block is excluded, so characters sharing it are not hit by the area attack.
    var affectedBlocks = LevelDataDependent.LevelData.GetSquareRangeFrom(_currentBlock, AttackDistance);
    affectedBlocks.Remove(_currentBlock);
    for (var i = 0; i < affectedBlocks.Count; i++) {
      var affectedBlock = affectedBlocks[i];
      var charactersInBlock = LevelDataDependent.LevelData.GetBlockCharacters(affectedBlock, FightTarget);
      for (var j = 0; j < charactersInBlock.Count; j++) {
        var character = charactersInBlock[j];
        ScheduleTargetDamage(character);
      }
    }
  }

  protected override void TriggerAttackAnimation() {
    // The long attack plays only when the animator has that state and the target is distant;
    // otherwise the normal attack and its effect play, even for a distant target.
    if (EnemyAnimator.HasState(0, _longAttackHash) && IsFightTargetDistant()) {
      if (AreaAttackFxPrefab) {
        var attackFxParticleSystem = AreaAttackFxBone ? Instantiate(AreaAttackFxPrefab, AreaAttackFxBone.transform.position, AreaAttackFxBone.transform.rotation) as ParticleSystemAutoDestroy :
          Instantiate(AreaAttackFxPrefab, transform.position, transform.rotation) as ParticleSystemAutoDestroy;
        if (attackFxParticleSystem) {
          if (AreaAttackFxBone) {
            attackFxParticleSystem.transform.SetParent(AreaAttackFxBone.transform);
            attackFxParticleSystem.transform.localRotation = Quaternion.Euler(AreaBoneRotationAdjustment);
          }
          // Local scale is reset after parenting, so a parented effect takes on the bone's world
          // scale rather than keeping its own.
          attackFxParticleSystem.transform.localScale = Vector3.one;
          attackFxParticleSystem.Trigger();
        }
      }
      TriggerAnimator("LongAttack");
    }
    else {
      if (AttackFxPrefab) {
        var attackFxParticleSystem = AttackFxBone ? Instantiate(AttackFxPrefab, AttackFxBone.transform.position, AttackFxBone.transform.rotation) as ParticleSystemAutoDestroy :
          Instantiate(AttackFxPrefab, transform.position, transform.rotation) as ParticleSystemAutoDestroy;
        if (attackFxParticleSystem) {
          if (AttackFxBone) {
            attackFxParticleSystem.transform.SetParent(AttackFxBone.transform);
            attackFxParticleSystem.transform.localRotation = Quaternion.Euler(BoneRotationAdjustment);
          }
          attackFxParticleSystem.transform.localScale = Vector3.one;
          attackFxParticleSystem.Trigger();
        }
      }
      TriggerAnimator("Attack");
    }
  }

  /// <summary>
  /// Blocks with a teleport are never steppable. While the gemstone pool is full, only blocks
  /// holding a blood pool whose channel level is above zero qualify before the base rules apply.
  /// </summary>
  protected override bool IsBlockSteppable(BuildingBlock targetBlock) {
    if (!targetBlock) return false;
    if (targetBlock.GetChildOfType<Teleport>()) return false;
    if (LevelDataDependent.LevelData.IsGemstonePoolFull()) {
      var bloodPool = targetBlock.GetChildOfType<BloodPool>();
      if (!bloodPool || LevelDataDependent.LevelData.GetBloodChannelLevel(bloodPool.Group) <= 0) return false;
    }

    return base.IsBlockSteppable(targetBlock);
  }

  protected override bool CanStepToNextBlock(BuildingBlock nextBlock) {
    if (!nextBlock) return false;
    // While the pool is full, each step only requires a blood pool; the channel level is checked
    // in IsBlockSteppable.
    if (LevelDataDependent.LevelData.IsGemstonePoolFull()) {
      var bloodPool = nextBlock.GetChildOfType<BloodPool>();
      if (!bloodPool) return false;
    }

    return base.CanStepToNextBlock(nextBlock);
  }

  public override string CreateSecondaryExtras() {
    return JsonConvert.SerializeObject(PersistentBossExtras);
  }

  public override void ParseSecondaryExtras(string extras) {
    var extraContainer = JsonConvert.DeserializeObject<PersistentMorighaelExtras>(extras);
    // A null result, as from the JSON text null, keeps the current extras instead of clearing
    // them.
    if (extraContainer == null) return;
    PersistentBossExtras = extraContainer;
  }

  /// <summary>
  /// Stages the boss death: all other enemies are killed through CheckDeath and all buffs
  /// destroyed. Speed and audio pitch are reset, and the player group is snapped onto the boss. The
  /// camera is then set to orbit and look at the boss before the base death visuals run.
  /// </summary>
  public override void VisualizeDeath() {
    LevelDataDependent.LevelData.BossDefeated = true;
    LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;
    for (var i = 0; i < LevelDataDependent.LevelData.Enemies.Count; i++) {
      var thisEnemy = LevelDataDependent.LevelData.Enemies[i];
      if (thisEnemy is Morighael) continue;
      thisEnemy.PersistentData.Hurt = true;
      thisEnemy.PersistentData.Health = 0;
      thisEnemy.CheckDeath();
    }

    // Iterates backwards so indices stay valid if destroying a buff removes it from the list.
    for (var i = LevelDataDependent.LevelData.Buffs.Count - 1; i >= 0; i--) {
      var buff = LevelDataDependent.LevelData.Buffs[i];
      Destroy(buff.gameObject);
    }

    EnemySpeed = 1f;
    SetAnimatorSpeed(EnemySpeed);
    if (AudioSource && AudioSource.isActiveAndEnabled) {
      AudioSource.pitch = EnemySpeed * LevelDataDependent.LevelData.SpeedMultiplier;
    }

    // Moving both the group and its target transform, then calling Skip, places the group at the
    // boss without a smoothed move.
    LevelDataDependent.LevelData.GroupControls.transform.position = transform.position;
    LevelDataDependent.LevelData.GroupControls.TargetTransform.position = transform.position;
    LevelDataDependent.LevelData.GroupControls.TargetTransform.rotation = Quaternion.identity;
    LevelDataDependent.LevelData.GroupControls.Skip();

    var cameraSmooth = LevelDataDependent.LevelData.GroupControls.CameraSmoothTools;
    var cameraPosition = transform.position + Vector3.up * 1.4f;
    var lookPosition = transform.position + Vector3.up * 1.8f;
    cameraSmooth.transform.position = cameraPosition;
    cameraSmooth.SetTargetPosition(cameraPosition);
    cameraSmooth.SaveUnchangedTransform();
    cameraSmooth.Skip();
    cameraSmooth.enabled = false;
    var cameraOrbit = cameraSmooth.GetComponent<LocalMovement>();
    // DestroyImmediate removes an existing orbit at once, because Destroy is deferred and two
    // components would otherwise coexist until the frame ends.
    if (cameraOrbit) DestroyImmediate(cameraOrbit);
    cameraOrbit = cameraSmooth.gameObject.AddComponent<LocalMovement>();
    cameraOrbit.RotationAxis = LocalMovement.Axis.Y;
    cameraOrbit.CircleRadius = 3.5f;
    cameraOrbit.CircleSpeed = 0.04f;
    // Degrees converted to radians: for a boss yaw of 90, the offset is 360 - 90 + 75 = 345
    // degrees, about 6.02 radians.
    cameraOrbit.CircleAngleOffset = 0.017453292f * (360f - transform.rotation.eulerAngles.y + 75f);
    cameraOrbit.OnEnable();
    cameraOrbit.Update();
    var debugTryCounter = 0;
    // If the orbiting camera is not over a level block, the camera is reset and the orbit turned
    // back by a quarter circle, trying at most three more angles before keeping the last one.
    while (!LevelDataDependent.LevelData.GetBlockByCoordinates(cameraOrbit.transform.position)) {
      cameraSmooth.transform.position = cameraPosition;
      cameraSmooth.SetTargetPosition(cameraPosition);
      cameraSmooth.SaveUnchangedTransform();
      cameraSmooth.Skip();
      cameraOrbit.CircleAngleOffset -= 1.5707964f;
      cameraOrbit.OnEnable();
      cameraOrbit.Update();
      debugTryCounter++;
      if (debugTryCounter >= 3) break;
    }

    var cameraLookAt = cameraSmooth.GetComponent<LookAt>();
    if (cameraLookAt) DestroyImmediate(cameraLookAt);
    cameraLookAt = cameraSmooth.gameObject.AddComponent<LookAt>();
    // Target is cleared so the camera looks at the fixed point 1.8 units above the boss.
    cameraLookAt.Target = null;
    cameraLookAt.Position = lookPosition;
    cameraLookAt.Update();

    LevelDataDependent.LevelData.FadeSpeed = 2f;

    base.VisualizeDeath();
  }
}
