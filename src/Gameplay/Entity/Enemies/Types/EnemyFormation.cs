/*
 * Represents one enemy as a squad of member objects whose count follows the enemy's remaining
 * health. CheckDependencies spawns members and CheckDeath trims them from the end of the list, and
 * both size the squad with GetTargetFormationSize. Each member is parented to the formation and
 * placed on a corner slot by SetMemberPosition. Attack values scale by the same fraction of the
 * squad, and sound and turning root motion are handed to the members.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu ("Seven Mages/Game/Enemy Formation")]
public class EnemyFormation : Enemy
{
	/// <summary>
	/// Prefab i is spawned as member i, so list order fixes each member's slot, and the list count
	/// is the full squad size.
	/// </summary>
	public List<EnemyFormationMember> MemberPrefabs;
	private List<EnemyFormationMember> _memberInstances = new List<EnemyFormationMember>();

	public override void CheckDependencies()
	{
		base.CheckDependencies();

		// Add members in case we're missing some
		while (_memberInstances.Count < GetTargetFormationSize())
		{
			EnemyFormationMember member = Instantiate(MemberPrefabs[_memberInstances.Count], transform.position, transform.rotation) as EnemyFormationMember;
			// A failed cast to EnemyFormationMember gives null and ends the loop instead of
			// letting it spin forever.
			if (member == null)
			{
				break;
			}

			member.Owner = this;
			member.OriginalIndex = _memberInstances.Count;
			member.AudioSource = member.GetComponent<AudioSource>();
			if(member.AudioSource)
			{
				member.AudioSource.dopplerLevel = 0;
				member.AudioSource.outputAudioMixerGroup = LevelData.AudioCharacterGroup;
			}
			member.Animator = member.GetComponent<Animator>();
			AddSyncedAnimator(member.Animator);
			member.transform.SetParent(transform);
			SetMemberPosition(member, member.OriginalIndex);
			_memberInstances.Add(member);
		}
	}

	private void SetMemberPosition(EnemyFormationMember member, int index)
	{
		// Rotate us back to be able to set the right member position
		int times = Mathf.RoundToInt(transform.rotation.eulerAngles.y / 90);
		index = (index + times) % MemberPrefabs.Count;

		// Slots 0 to 3 are the corners of a square 1.25 units wide, and any index above 3 sits at
		// the centre.
		switch (index)
		{
			default:
				member.transform.localPosition = Vector3.zero;
				break;
			case 0:
				member.transform.localPosition = new Vector3(-0.625f, 0, 0.625f);
				break;
			case 1:
				member.transform.localPosition = new Vector3(-0.625f, 0, -0.625f);
				break;
			case 2:
				member.transform.localPosition = new Vector3(0.625f, 0, -0.625f);
				break;
			case 3:
				member.transform.localPosition = new Vector3(0.625f, 0, 0.625f);
				break;
		}
	}

	public override int GetMinAttack()
	{
		// Example: a base of 20 with 3 of 4 members left gives round(20 * 0.75) = 15.
		return Mathf.RoundToInt(base.GetMinAttack() * ((float)GetTargetFormationSize() / MemberPrefabs.Count));
	}

	public override int GetMaxAttack()
	{
		return Mathf.RoundToInt(base.GetMaxAttack() * ((float)GetTargetFormationSize() / MemberPrefabs.Count));
	}

	private int GetTargetFormationSize()
	{
		// Example: with 4 prefabs at 60 of 100 health, ceil(2.4) gives 3 members, zero health
		// gives 0, and health above max is capped at the prefab count.
		return Mathf.Min(Mathf.CeilToInt((float)GetHealth() / GetMaxHealth() * MemberPrefabs.Count), MemberPrefabs.Count);
	}

	public override void OnDestroy()
	{
		base.OnDestroy();

		// Destroys each member still alive; the truthiness check skips members already destroyed
		// by CheckDeath.
		for (int i = 0; i < _memberInstances.Count; i++)
		{
			EnemyFormationMember originalMember = _memberInstances[i];
			if (originalMember)
			{
				Destroy(originalMember.gameObject);
			}
		}
	}

	public void FixMemberRotations()
	{
		// Re-aligns every member to the formation's rotation and reapplies its rotated slot before
		// the current block is claimed again.
		for (int i = 0; i < _memberInstances.Count; i++)
		{
			EnemyFormationMember member = _memberInstances[i];
			member.transform.rotation = transform.rotation;
			SetMemberPosition(member, member.OriginalIndex);
		}
		ClaimCurrentBlock();
	}

	public override bool CheckDeath()
	{
		bool result = base.CheckDeath();

		// Trimming only happens while alive; the last-added member goes first, so higher
		// OriginalIndex slots empty before lower ones.
		if (!result)
		{
			// Remove members in case we have too many
			int targetSize = GetTargetFormationSize();
			while (_memberInstances.Count > targetSize)
			{
				EnemyFormationMember member = _memberInstances[_memberInstances.Count - 1];
				_memberInstances.Remove(member);
				RemoveSyncedAnimator(member.Animator);
				// CustomDeathBlockEffect is used when set, otherwise the effect is loaded from
				// Resources, and if neither exists the member just disappears.
				GameObject deathEffectPrefab = CustomDeathBlockEffect ? CustomDeathBlockEffect : (Resources.Load("gfx_npc_death") as GameObject);
				if (deathEffectPrefab)
				{
					// The effect is spawned one unit above the formation's base height, at the
					// removed member's x and z.
					GameObject gameObject = Instantiate(deathEffectPrefab, new Vector3(member.transform.position.x, transform.position.y + 1, member.transform.position.z), Quaternion.identity) as GameObject;
					if (gameObject)
					{
						ParticleSystemAutoDestroy destroyer = gameObject.GetComponent<ParticleSystemAutoDestroy>();
						if (destroyer)
						{
							destroyer.Trigger();
						}
					}
				}
				Destroy(member.gameObject);
			}
			ClaimCurrentBlock();
		}

		return result;
	}

	public void OnDrawGizmos()
	{
		Gizmos.color = new Color(Color.red.r, Color.red.g, Color.red.b, 0.5f);
		Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1f);
	}

	public override void PlaySound(AnimationEvent animationEvent)
	{
		// Nothing here (use member calls instead)
	}

	public override void TriggerAnimator(string triggerName)
	{
		base.TriggerAnimator(triggerName);

		// Turn triggers give root motion to the members and take it from the formation's animator,
		// and any other trigger does the reverse.
		bool turning = triggerName.Contains("Turn");
		for (int i = 0; i < _memberInstances.Count; i++)
		{
			EnemyFormationMember member = _memberInstances[i];
			if (!member || !member.Animator)
			{
				continue;
			}
			member.Animator.applyRootMotion = turning;
		}
		EnemyAnimator.applyRootMotion = !turning;
	}
}
