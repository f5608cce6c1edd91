using System;
using System.Collections;
using UnityEngine;
using Newtonsoft.Json;

/// <summary>
/// An interactive tree that gives the player a lillipad when clicked and regrows its leaves over rounds.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Lillipad Tree")]
public class LillipadTree : ClickableEnvironmentItem
{
	[HideInInspector]
	public PersistenLillipadTreeExtras PersistentExtras;

	#region Point of Interest

	/// <summary>
	/// A prefab that is given to the player.
	/// Must have RequiresScript = false.
	/// </summary>
	public MobileBridge LillipadPrefab;

	/// <summary>
	/// Used both as the number of rounds until the tree can be clicked again and as the number of
	/// rounds the given lillipad lasts.
	/// </summary>
	public int LeafLifespan = 8;

	Dissolver _dissolver;
	#endregion

	#region Unity methods

	/// <summary>
	/// Called when the item is being initialized. Registers the item for round actions.
	/// </summary>
	public override void OnEnable()
	{
		base.OnEnable();
		
		// The check keeps the tree from being registered twice when it is enabled again.
		if (!LevelData.RoundActionReceivers.Contains(this))
		{
			LevelData.RoundActionReceivers.Add(this);
		}
	}

	public override void FixOpenOrMoved() {
		base.FixOpenOrMoved();

		if (!_dissolver) {
			return;
		}

		// Restores the leaves from the saved counter without animation; they are visible once the
		// counter reaches 0.
		if (PersistentExtras.RoundsToRefill <= 0) {
			_dissolver.Appear();
		} else {
			_dissolver.Hide();
		}
		_dissolver.Skip();
	}

	public override void CheckDependencies() {
		base.CheckDependencies();

		if (!_dissolver) {
			_dissolver = GetComponentInChildren<Dissolver>();
		}
	}

	#endregion

	#region Clickable interactions and Pick and throw

	/// <summary>
	/// Invokes the interaction with the item. Depends on the type of interaction specified.
	/// </summary>
	public override void OnItemClicked()
	{
		base.OnItemClicked();

		// While the leaves regrow, a click does nothing.
		if (PersistentExtras.RoundsToRefill > 0) {
			return;
		}

		PersistentExtras.RoundsToRefill = LeafLifespan;
        if (_dissolver) {
            _dissolver.Hide();
            _dissolver.Skip();
        }

		// LillipadPrefab must be assigned. The lillipad is placed 2.6 above the tree and 0.1 lower
		// in world x, and Skip snaps it there.
		MobileBridge lillipad = Instantiate(LillipadPrefab);
		lillipad.SetTargetPosition(new Vector3(transform.position.x - 0.1f, transform.position.y + 2.6f, transform.position.z));
		lillipad.SetTargetRotation(transform.rotation);
		lillipad.transform.localScale = Vector3.one;
		lillipad.Skip();
		lillipad.PersistentData.Expirable = true;
		lillipad.PersistentData.RemainingRounds = LeafLifespan;

		// The lillipad is handed to the active player at the end of the frame.
		StartCoroutine(GiveItemLater(lillipad));
	}

	public override void DoRoundAction() {
		base.DoRoundAction();

		// Counts down one round per call. Example: with LeafLifespan 8, the leaves reappear on the
		// eighth round action after a click.
		if (PersistentExtras.RoundsToRefill > 0) {
			PersistentExtras.RoundsToRefill--;
			if (PersistentExtras.RoundsToRefill <= 0 && _dissolver) {
				_dissolver.Appear();
			}
		}
		// Negative values, for example from saved data, are clamped to 0.
		if (PersistentExtras.RoundsToRefill < 0) {
			PersistentExtras.RoundsToRefill = 0;
		}
	}

	private IEnumerator GiveItemLater(InventoryItem lillipad)
	{
		yield return new WaitForEndOfFrame();
		lillipad.GiveItemToPlayerEventually(LevelData.ActivePlayer);
	}

	#endregion

	#region Persistance

	/// <summary>
	/// Restores the refill counter of the tree from the extras JSON.
	/// </summary>
	/// <param name='extras'>
	/// The extras string to be parsed.
	/// </param>
	public override void ParseExtras(string extras)
	{
		var parsedExtras = JsonConvert.DeserializeObject<PersistenLillipadTreeExtras>(extras);
		
		// A null result keeps the current counter.
		if (parsedExtras == null)
		{
			return;
		}

		PersistentExtras = parsedExtras;
	}

	/// <summary>
	/// If the item has any additional information to be saved, it should be added as a JSON string
	/// and returned by this method. Otherwise an empty string should be returned.
	/// </summary>
	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentExtras);
	}
	[Serializable]
	public class PersistenLillipadTreeExtras {
		[HideInInspector]
		public int RoundsToRefill;
	}
	#endregion
}
