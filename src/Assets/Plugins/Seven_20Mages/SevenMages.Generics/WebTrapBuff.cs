using System.Collections;
using UnityEngine;

/// <summary>
/// Buff to trap a target in a sticky web
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Web Trap Buff", 1)]
public class WebTrapBuff : Buff
{
	/// <summary>
	/// Buff to trap a target in a sticky web
	/// </summary>
	/// <seealso cref="Buff" />
	public WebTrapBuff () {}
	
	/// <summary>
	/// The associated prefab to show after creating this buff
	/// </summary>
	[HideInInspector] public GameObject FxInstance;

	/// <summary>
	/// Evaluates if the buff is currently in range
	/// </summary>
	public override bool IsInRange(Vector3 position)
	{
		if (AssignedTarget == null)
		{
			return false;
		}
		return Vector3.Distance(position, AssignedTarget.GetRealPosition()) <= 2.75f;
	}

	public override void OnDestroy()
	{
		if (FxInstance)
		{
			// The coroutine runs on LevelData because coroutines on this object would stop once it
			// is destroyed.
			LevelDataDependent.LevelData.StartCoroutine(DestroyEffectWithAnimation());
		}

		base.OnDestroy();
	}

	IEnumerator DestroyEffectWithAnimation()
	{
		Animation fxAnimation = null;
		Transform child = FxInstance.transform.Find("web");
		if (child)
		{
			fxAnimation = child.GetComponent<Animation>();
		}
		if (fxAnimation)
		{
			AnimationState clip = fxAnimation["Creation"];
			if (clip)
			{
				// Plays the creation clip backwards at triple speed from its end; a 1.5 second
				// clip takes 0.5 seconds.
				clip.speed = -3f;
				clip.time = clip.length;
				fxAnimation.Play("Creation");
		
				yield return new WaitForSeconds(clip.length / 3f);
			}
		}

		// Reached with or without the animation, so the effect is always removed.
		Destroy(FxInstance.gameObject);
	}

	/// <summary>
	/// Returns a flag indicating,if the enemy is stunned
	/// </summary>
	public override bool IsStunned (Attackable target) { return PersistentData.RemainingRounds > 0 && target == AssignedTarget; }
	
	/// <summary>
	/// Called during the round turnover
	/// </summary>
	public override void DoRoundAction ()
	{
		// Only the base round action runs; the web adds no effect of its own.
		base.DoRoundAction();
	}
}
