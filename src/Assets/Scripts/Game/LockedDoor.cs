/*
 * Door that stays shut until its click handler runs, which removes the offered item, marks the
 * door unlocked, plays an optional sound and can open it at once; the unlocked flag is the only
 * state saved through the JSON extras.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Locked Door")]
public class LockedDoor:Door
{
	[Serializable]
	public class PersistentLockedDoorExtras
	{
		[HideInInspector]
		public bool Unlocked;
	}

	[HideInInspector]
	public PersistentLockedDoorExtras PersistentLockedExtras;

	public AudioClip UnlockingSound;
	public bool OpenOnUnlock;
	
	public override bool CanOpen()
	{
		return PersistentLockedExtras.Unlocked;
	}

	public override void OnEnable()
	{
		ClickingEnabled = true;
		base.OnEnable();
	}

	public override void OnItemClicked()
	{
		base.OnItemClicked();
		if (RequiredItemCandidate)
		{
			Destroy(RequiredItemCandidate.gameObject);
		}
		// Set even when no candidate item was present, so CanOpen returns true from then on.
		PersistentLockedExtras.Unlocked = true;
		if (UnlockingSound && AudioSource && AudioSource.isActiveAndEnabled)
		{
			AudioSource.clip = UnlockingSound;
			AudioSource.time = 0;
			AudioSource.Play();
		}
		if (OpenOnUnlock)
		{
			OpenOrMove();
		}
	}

	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentLockedExtras);
	}

	public override void ParseExtras(string extras)
	{
		PersistentLockedDoorExtras transferred = JsonConvert.DeserializeObject<PersistentLockedDoorExtras>(extras);
		// A null result keeps the current extras.
		if (transferred == null) return;
		PersistentLockedExtras = transferred;
	}

}
