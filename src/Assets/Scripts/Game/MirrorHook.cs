/*
 * Hook that switches between holding and not holding a mirror. Clicking a filled hook spawns the
 * required item at the inner mirror and hands it to the active player. Clicking an empty hook
 * while a candidate item is present consumes that item. The open-or-moved flag is the filled state
 * and controls whether the inner mirror is shown.
 */
using UnityEngine;

// hook that takes a mirror item and gives it back on click
[AddComponentMenu("Seven Mages/Game/Mirror Hook")]
public class MirrorHook:ClickableEnvironmentItem
{
	public ProjectedDoor LinkedDoor;
	public GameObject InnerMirror;

	public override void OnEnable()
	{
		base.OnEnable();
		DisableInteractionsWithoutItem = false;
	}

	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();
		if (InnerMirror)
		{
			InnerMirror.SetActive(IsOpenOrMoved);
		}
	}

	public override void OnItemClicked()
	{
		base.OnItemClicked();
		if (IsOpenOrMoved)
		{
			IsOpenOrMoved = false;
			InventoryItem mirror =
				Instantiate(RequiredItem, InnerMirror ? InnerMirror.transform.position : transform.position,
					InnerMirror ? InnerMirror.transform.rotation : transform.rotation) as InventoryItem;
			mirror.transform.localScale = Vector3.one;
			mirror.GiveItemToPlayerEventually(LevelDataDependent.LevelData.ActivePlayer);
		}
		else if (!IsOpenOrMoved && RequiredItemCandidate)
		{
			IsOpenOrMoved = true;
			Destroy(RequiredItemCandidate.gameObject);
		}
		// Runs after either branch so the inner mirror matches the new state before step-sensitive
		// items are refreshed.
		FixOpenOrMoved();
		LevelDataDependent.LevelData.UpdateStepSensitiveItems();
	}
}
