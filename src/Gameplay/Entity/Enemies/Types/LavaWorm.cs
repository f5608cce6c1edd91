/*
 * A digging, swimming enemy that is visible only when ground bound, with a separate dirt object
 * that smoothly follows it and shares its animation sync.
 */
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Lava Worm")]
public class LavaWorm : Enemy
{
	public SmoothTools DirtPrefab;
	private SmoothTools _dirt;

	public override void OnEnable()
	{
		CanSwim = true;
		CanDig = true;

		ToggleRenderers(IsGroundBound);

		base.OnEnable();
	}

	public override void ManualUpdate()
	{
		base.ManualUpdate();

		// The 0.01 threshold avoids resetting the dirt's target while the dirt already sits on the
		// worm.
		if (_dirt && Vector3.Distance(_dirt.transform.position, transform.position) > 0.01F)
		{
			_dirt.SetTargetPosition(transform.position);
		}
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();

		// Add dirt in case we're missing it
		if (_dirt == null)
		{
			_dirt = Instantiate(DirtPrefab);
			_dirt.SmoothingEnabled = true;
			_dirt.AnimatePosition = true;
			if (_dirt)
			{
				AddSyncedAnimator(_dirt.GetComponent<Animator>());
			}
		}
	}

	public override void OnDestroy()
	{
		base.OnDestroy();

		// The dirt is not parented to the worm, so it is destroyed separately.
		if (_dirt)
		{
			Destroy(_dirt.gameObject);
		}
	}
}
