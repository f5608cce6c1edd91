/*
 * Pickable money that, on its first click, adds its value times a looter multiplier to the level's
 * money, plays a sound, hides itself and is destroyed after twice the sound's length. A
 * world-space label showing the amount is created lazily from a shared prefab and placed above the
 * money. The label fades in only while the group is within 3.75 units and not on the same block.
 * The item adds itself to the level's money list on enable and removes itself and its label on
 * destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// money with world (in 3D space) label
/// </summary>
[AddComponentMenu("Seven Mages/Game/Money")]
public class Money:ClickableEnvironmentItem
{
	[Serializable]
	public class PersistentMoneyData
	{		
		[HideInInspector]
		public string ItemId;
		[HideInInspector]
		public GameSave.SimpleVector RawPosition;
		[HideInInspector]
		public GameSave.SimpleVector RawRotation;
		public long MoneyValue;
		public string PrefabPath;
		/// <summary>
		/// Scales MoneyValue for both the payout and the label; e.g. a value of 10 with a
		/// multiplier of 1.5 gives 15.
		/// </summary>
		[HideInInspector]
		public float LooterMultiplier = 1;
	}

	public PersistentMoneyData PersistentData;
	public AudioClip Sound;
	
	/// <summary>
	/// Blocks a second payout from clicks made before destruction.
	/// </summary>
	private bool _picked;

	/// <summary>
	/// Static, so the label prefab is loaded once and shared by all money items.
	/// </summary>
	public static SmoothToolsUi WorldLabelPrefab;
	private SmoothToolsUi _worldLabelInstance;

	public override void OnItemClicked()
	{
		if (_picked) return;
		CheckDependencies();
		_picked = true;
		LevelDataDependent.LevelData.Money += Mathf.RoundToInt(PersistentData.MoneyValue * PersistentData.LooterMultiplier);
		if (Sound && AudioSource && AudioSource.isActiveAndEnabled)
		{
			AudioSource.clip = Sound;
			AudioSource.time = 0;
			AudioSource.Play();
		}
		// Runs after _picked is set, so the label fades out.
		UpdateWorldLabelVisibility();
		StartCoroutine(DestroyLater());
	}

	private IEnumerator DestroyLater()
	{
		ToggleRenderers(false);
		yield return new WaitForSeconds(Sound ? Sound.length * 2 : 0);
		Destroy(gameObject);
	}

	/// <summary>
	/// Builds a prefab path from the object name when none is set: it cuts at the first "(", then
	/// at the first space, and trims; e.g. "Coins (Clone)" becomes "Coins".
	/// </summary>
	public void FixEmptyFields()
	{
		if (string.IsNullOrEmpty(PersistentData.PrefabPath))
		{
			PersistentData.PrefabPath = name;
			if (PersistentData.PrefabPath.Contains("("))
			{
				PersistentData.PrefabPath = name.Substring(0, name.IndexOf("(", StringComparison.Ordinal));
			}
			if (PersistentData.PrefabPath.Contains(" "))
			{
				PersistentData.PrefabPath = name.Substring(0, name.IndexOf(" ", StringComparison.Ordinal));
			}
			PersistentData.PrefabPath = PersistentData.PrefabPath.Trim();
		}
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();
		if (!WorldLabelPrefab)
		{
			WorldLabelPrefab = Resources.Load<SmoothToolsUi>("inventory_item_world_label");
		}
		if (!_worldLabelInstance)
		{
			// clone prefab and setup some flags
			_worldLabelInstance = Instantiate(WorldLabelPrefab);
			_worldLabelInstance.transform.SetParent(transform);
			_worldLabelInstance.transform.localPosition = Vector3.up * 0.75f;
			_worldLabelInstance.DisableOnZeroAlpha = true;
			// The amount shown uses the same rounding as the payout.
			_worldLabelInstance.GetComponent<Text>().text = string.Format(LevelDataDependent.LevelData.GetText("money_template"),
				Mathf.RoundToInt(PersistentData.MoneyValue * PersistentData.LooterMultiplier));
		}
		UpdateWorldLabelVisibility();
	}

	public override void OnEnable()
	{
		base.OnEnable();
		if (!LevelDataDependent.LevelData.MoneyItems.Contains(this))
		{
			LevelDataDependent.LevelData.MoneyItems.Add(this);
		}
	}

	public override void OnDestroy()
	{
		base.OnDestroy();
		if (_worldLabelInstance)
		{
			Destroy(_worldLabelInstance.gameObject);
		}
		if (LevelDataDependent.LevelData)
		{
			LevelDataDependent.LevelData.MoneyItems.Remove(this);
		}
	}

	/// <summary>
	/// nothing too optimized here, just some distance checks and fades
	/// </summary>
	public void UpdateWorldLabelVisibility()
	{
		if (!_worldLabelInstance)
		{
			return;
		}
		// The label starts visible only while the money has not been picked.
		bool label = !_picked;
		// check distance to hero, continue on true
		if (label && TargetTransform && LevelDataDependent.LevelData && LevelDataDependent.LevelData.GroupControls && LevelDataDependent.LevelData.GroupControls.TargetTransform &&
			Vector3.Distance(LevelDataDependent.LevelData.GroupControls.TargetTransform.position, TargetTransform.position) > 3.75f)
		{
			label = false;
		}

		if (label)
		{
			// Coordinates are refreshed before the shared-block test; standing on the same block
			// hides the label.
			UpdateFutureCoordinates();
			if (SharesBlockWith(LevelDataDependent.LevelData.GroupControls))
			{
				label = false;
			}
		}

		// The label is activated in every case; hiding happens through the fade to 0.
		_worldLabelInstance.ChangeActivation(true);
		_worldLabelInstance.SetTargetFade(label ? 1 : 0);
	}
}
