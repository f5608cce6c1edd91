using UnityEngine;
using System;

using System.Collections;

using System.Collections.Generic;

using Newtonsoft.Json;

/**
 * <p>A dragon gate is a distance-activated obstacle that can be negotiated with the proper counter item.</p>
 */
[AddComponentMenu("AlvaNex/Game/Dragon Gate")]
public class DragonGate : EnvironmentItem
{
	/// <summary>
	/// Saved and restored through CreateExtras and ParseExtras, so the approach tracking survives a
	/// reload.
	/// </summary>
	[HideInInspector]
	public PersistentDragonGateExtras PersistentExtras;

	/**
	 * <p>The warnings to display when approaching.</p>
	 */
	public List<string> TextWarnings = new List<string>();

	/**
	 * <p>The prefab for the item that would protect the player.</p>
	 */
	public InventoryItem ProtectiveItem;

	/**
	 * <p>The prefab for the kill effect to spawn at the bone specified below, when there are two blocks left to the gate.</p>
	 */
	public ParticleSystemAutoDestroy KillFxStatic;

	/**
	 * <p>The prefab for the kill effect to spawn at the bone specified below, when there are two blocks left to the gate.</p>
	 */
	public Projectile KillFxProjectile;

	/**
	 * <p>The bone where to spawn the effect.</p>
	 */
	public GameObject InnerEffectBone;

	/**
	 * <p>Wait for the given time until the second effect begins.</p>
	 */
	public float ProjectileDelay = 0;

	/**
	 * <p>The rotation adjustment for the effect bone.</p>
	 */
	public Vector3 BoneRotationAdjustment = new Vector3(0, 270, 0);

    /// <summary>How long to wait until the group is killed.</summary>
    public float KillDelay = 1.5f;

    /// <summary>Speed for the second effect.</summary>
    public float ProjectileSpeed = 1;

    /// <summary>Animation that should play when a player does not have the correct item equipped and is still further away.</summary>
    public AnimationEntry SpeakAnimation;

    /// <summary>Animation that should play when a player does not have the correct item equipped.</summary>
    public AnimationEntry AttackAnimation;

    /// <summary>Set to true once the dependency check has been made for this (Unity) component.</summary>
    [NonSerialized]
    bool _dependenciesChecked = false;

	/// <summary>
	/// <p>Adds the component as a player-added round action receiver.</p>
	/// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        
        // Enable adding it to the round action receivers list.
        if(!LevelData.RoundActionReceivers.Contains(this))
        {
            LevelData.RoundActionReceivers.Add(this);
        }
    }

	public override void DoRoundAction()
	{
        base.DoRoundAction();

        // Make sure that a dragon gate would be in the way of a player when evaluated.
        if (!LevelData.IsInFrontOfMe(transform, LevelData.GroupControls.TargetTransform.position))
        {
            return;
        }

        float distance = Vector3.Distance(LevelData.GroupControls.TargetTransform.position, transform.position);
		// Acts only while the group approaches. Because LastDistance starts at 0, the first
		// evaluation never acts unless a saved value was restored.
		if(distance < PersistentExtras.LastDistance)
		{
			// The distance is converted to whole squares. For example, 9.5 units with SquareSize 4
			// gives 2.375, which rounds to 2.
			int midDistance = Mathf.RoundToInt(distance / LevelData.SquareSize);
			// Warnings start at Count + 2 squares. For example, three warnings start at 5 squares.
			if(midDistance <= (TextWarnings.Count + 2))
            {
				List<InventoryItem> items = new List<InventoryItem>();
				items.AddRange(LevelData.Inventory.AllContainedItems);
				// A gate without a ProtectiveItem treats the group as protected and never reacts.
				bool isProtected = ProtectiveItem == null;
				if(!isProtected)
				{
					for(int i = 0; i < items.Count; i ++)
					{
						InventoryItem item = items[i];
						if(item.PersistentData.PrefabPath == ProtectiveItem.PersistentData.PrefabPath)
						{
							// A matching item protects only if its owner shares a block with the
							// active player.
							PlayerCharacter pc = LevelData.GetPlayerById(item.PersistentData.OwnerId);
									isProtected = (pc && pc.SharesBlockWith(LevelData.ActivePlayer));
							if(isProtected)
							{
								break;
							}
						}
					}
				}
				if(isProtected)
				{
					return;
				}
				// Within two squares the gate attacks. User input stays disabled until KillLater
				// re-enables it.
				if(midDistance <= 2)
				{
					LevelData.GroupControls.DisableUserInput = true;
					if(Animation)
					{
						AnimationState growlClip = Animation["attack"];
						// The attack clip must be registered in Animation, since growlClip is used
						// unchecked.
						growlClip.speed = AttackAnimation.ReverseAnimation? -1 : 1; // Not to stop the animation in the end.
						growlClip.time = AttackAnimation.ReverseAnimation? growlClip.length : 0;
						Animation.Play("attack");

						// Play attack sound.
						if(AttackAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
						{
							AudioSource.clip = AttackAnimation.Sound;
							AudioSource.time = 0;
							AudioSource.Play();
						}
					}

					StartCoroutine(KillLater());
				}
				else
				{
					if(Animation)
					{
						AnimationState speakClip = Animation["speak"];
						speakClip.speed = SpeakAnimation.ReverseAnimation? -1 : 1; // Not to stop the animation in the end.
						speakClip.time = SpeakAnimation.ReverseAnimation? speakClip.length : 0;
						Animation.Play("speak");

						// Play speak sound.
						if(SpeakAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
						{
							AudioSource.clip = SpeakAnimation.Sound;
							AudioSource.time = 0;
							AudioSource.Play();
						}
					}

					// This index picks the nearer warnings as the group approaches. For example,
					// with three warnings, 5 squares gives index 0, 4 gives 1 and 3 gives 2; 2 or
					// fewer is handled by the attack branch.
					LevelData.ShowToast(LevelData.GetText(TextWarnings[TextWarnings.Count - (midDistance - 2)]), 5);
				}
			}
		}
		// Stored on every round the gate is in front, whether or not the group moved closer.
		PersistentExtras.LastDistance = distance;
	}

	/**
	 * <p>Waits until the kill effects have played for a while, and kills the group after the specified delay.</p>
	 * 
	 * @return	The enumerator for the coroutine.
	 */
	private IEnumerator KillLater()
	{
		if(KillFxStatic && InnerEffectBone)
		{
			ParticleSystemAutoDestroy fx = Instantiate(KillFxStatic, InnerEffectBone.transform.position, InnerEffectBone.transform.rotation) as ParticleSystemAutoDestroy;
			if(fx)
			{
				// Parented to the bone so the effect follows the attack animation.
				fx.transform.SetParent(InnerEffectBone.transform);
				fx.transform.localRotation = Quaternion.Euler(BoneRotationAdjustment);
				fx.Trigger();
			}
		}
		if(KillFxProjectile && InnerEffectBone)
		{
			// ProjectileDelay applies only when a projectile is configured. KillDelay is counted
			// after it.
			yield return new WaitForSeconds(ProjectileDelay);
			Projectile fx = Instantiate(KillFxProjectile, InnerEffectBone.transform.position, InnerEffectBone.transform.rotation) as Projectile;
			if(fx)
			{
				fx.MovementSpeedCoefficient = ProjectileSpeed;
				fx.SetTargetPosition(LevelData.ActivePlayer.transform.position);
			}
		}
		yield return new WaitForSeconds(KillDelay);
		List<BuildingBlock> targetBlocks = new List<BuildingBlock>();
		// The gate's own block and the two squares ahead of it.
		targetBlocks.Add(LevelData.GetBlockByCoordinates(transform.position));
		targetBlocks.Add(LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * LevelData.SquareSize)));
		targetBlocks.Add(LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * LevelData.SquareSize * 2)));
		for(int i = 0; i < targetBlocks.Count; i ++)
		{
			BuildingBlock block = targetBlocks[i];
			if(!block)
			{
				continue;
			}
			List<PlayerCharacter> members = LevelData.GetLivingGroupMembers(LevelData.GetActiveGroup());
			for(int n = 0; n < members.Count; n ++)
			{
				PlayerCharacter player = members[n];
				// The scheduled damage equals the current health, and it is applied at once.
				player.SetScheduledDamage(null, player.GetHealth());
				player.HandleScheduledDamage();
			}
		}

		// User input returns one second after the kill.
		yield return new WaitForSeconds(1);
		LevelData.GroupControls.DisableUserInput = false;
	}

    /// <summary>
    /// Returns a serialized string that contains current settings of an environment item.
    /// </summary>
    /// <returns>Serialized string or null, if no settings ought to be saved.</returns>
    public override string CreateExtras()
    {
        // Serializes LastDistance so the approach check continues after loading.
        return JsonConvert.SerializeObject(PersistentExtras);
    }

    /// <summary>
    /// Parses the given serialized string to restore the settings of an environment item.
    /// </summary>
    /// <param name="extras">Serialized string to parse the data from.</param>
    public override void ParseExtras(string extras)
    {
        PersistentDragonGateExtras persistentExtras = JsonConvert.DeserializeObject<PersistentDragonGateExtras>(extras);
        // A null result leaves the current extras in place.
        if(persistentExtras == null)
        {
            return;
        }
        PersistentExtras = persistentExtras;
    }

    /// <summary>
    /// Checks the dependencies of the given game object, such as animation components with animation state entries.
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if(_dependenciesChecked)
        {
            return;
        }

        if(Animation)
        {
            // Transfer legacy content.
            if(SpeakAnimation.Clip)
            {
                // Registered under the names DoRoundAction plays, "speak" and "attack". The fields
                // are then cleared so the clips are not added again.
                Animation.AddClip(SpeakAnimation.Clip, "speak");
                SpeakAnimation.Clip = null;
            }
			if(AttackAnimation.Clip)
            {
                Animation.AddClip(AttackAnimation.Clip, "attack");
                AttackAnimation.Clip = null;
            }
        }

        _dependenciesChecked = true;
    }

	[Serializable]
	public class PersistentDragonGateExtras
    {
    	[HideInInspector]
    	public float LastDistance = 0;
	}
}
