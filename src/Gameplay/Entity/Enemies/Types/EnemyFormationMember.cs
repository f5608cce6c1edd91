/*
 * Holds the links that EnemyFormation fills in when it spawns a member, and plays clips sent by
 * animation events on the member's own AudioSource.
 */
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Enemy Formation Member")]
public class EnemyFormationMember : MonoBehaviour
{
	[HideInInspector]
	public EnemyFormation Owner;
	[HideInInspector]
	public Animator Animator;
	[HideInInspector]
	public AudioSource AudioSource;
	/// <summary>
	/// The slot index given at spawn, which SetMemberPosition reuses to place the member again
	/// after a rotation.
	/// </summary>
	[HideInInspector]
	public int OriginalIndex;

	public virtual void DealDamage(int effectType)
	{
		// Override me ^_*
	}

	public void PlaySound(AnimationEvent animationEvent)
	{
		if (animationEvent == null || animationEvent.objectReferenceParameter == null)
		{
			return;
		}

		AudioClip clip = animationEvent.objectReferenceParameter as AudioClip;
		if (AudioSource && AudioSource.isActiveAndEnabled && clip)
		{
			AudioSource.clip = clip;
			AudioSource.time = 0;
			AudioSource.loop = false;
			AudioSource.Play();
		}
	}
}
