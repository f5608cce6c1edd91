using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using VoxelBusters.NativePlugins;

/// <summary>
/// GlobalData keeps global of data for a game.
/// </summary>
public class GlobalData : MonoBehaviour
{
	private const float CoverAspectRatio = 1.5711948f;

	private const int SaveSlotAuto = 11;

    private static GlobalData _instance;

	[HideInInspector] public Tooltip Tooltip;

	[HideInInspector] public Canvas LoadingCanvas;
	[HideInInspector] public RectTransform LoadingWrapper;
	[HideInInspector] public Image LoadingFill;
	[HideInInspector] public Text LoadingText;
	private Image _background;

	/// <summary>
	/// TransferPack is a place where the data of the player
	/// will be carried over when a new level loads.
	/// </summary>
	[HideInInspector] public GameSave TransferPack;

	[HideInInspector] public Teleport.LevelExitData _transferData;

	[NonSerialized] [HideInInspector] public bool IsTransfering;
	[NonSerialized] [HideInInspector] public bool IsLoading;

	private AsyncOperation _asyncLevelPreloader;
	private AsyncOperation _asyncLevelLoader;
	private double _lastCollect;

	/// <summary>
	/// The global data might be selected by only one level data instance,
	/// which is then returned as this parameter.
	/// </summary>
	[HideInInspector] public LevelData LevelData;

	/// <summary>
	/// This objects hold data that belong to levels.
	/// </summary>
	[HideInInspector] public Dictionary<string, LevelSpecifics> LevelSpecificData = new Dictionary<string, LevelSpecifics>();

	[HideInInspector] public List<string> AvailableLevels = new List<string>();
	[HideInInspector] public SerializableMapSquare.MapBundle WorldMap = new SerializableMapSquare.MapBundle();

	public void DisposeEverything()
	{
		for (var i = 0; i < _toDispose.Count; i++)
		{
			var go = _toDispose[i];
			DestroyImmediate(go);
		}
	}

	private List<GameObject> _toDispose = new List<GameObject>();

	private bool _transferMode;
	private int _iabProductsIterator;
	private BillingProduct[] _iabProducts;
	private bool _iabProductsRequestFinished;

	[HideInInspector] public Teleport.LevelExitData CtaLevelExitData;
	private Vector3 _ctaTeleportPosition;
	[HideInInspector] public GameSave CtaTransferPack;

	#region Public

	public void QuickSave(bool isAuto)
	{
		StartCoroutine(Save(SaveSlotAuto, isAuto, false));
	}

	public bool QuickLoad()
	{
		return Load(SaveSlotAuto);
	}

	public IEnumerator Save(int slotNumber, bool isAuto, bool showResult)
	{
		CheckDependencies();

		// Protect against potentially corrupt save
		if (!LevelData || LevelData.ShouldBlockSave())
		{
			if (showResult && LevelData)
				LevelData.ShowToast(LevelData.GetText("system_save_failed"), 3);
			yield break;
		}

		if (isAuto && LevelData && LevelData.AutoSaveIndicatorFrame)
		{
			LevelData.AutoSaveIndicatorFrame.gameObject.SetActive(true);
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
		}

		var gameSave = new GameSave();
		SaveDataTo(gameSave);

		var success = WriteSave(gameSave, slotNumber, isAuto);

		gameSave = null;
		GC.Collect();

		if (LevelData && LevelData.AutoSaveIndicatorFrame)
			LevelData.AutoSaveIndicatorFrame.gameObject.SetActive(false);

		if (showResult && LevelData)
		{
			if (success)
			{
				LevelData.ShowToast(LevelData.GetText("system_save_successful"), 2f);
				LevelData.HideSaveLoad();
			}
			else
				LevelData.ShowToast(LevelData.GetText("system_save_failed"), 3f);
		}

		// Do not remove this statement (could not find a better way to ensure the save completes)
		yield return new WaitForEndOfFrame();
	}

	private bool WriteSave(GameSave gameSave, int slotNumber, bool isAuto)
	{
		if (LevelData.ConfiguratorCanvas || LevelData.MainMenuCanvas)
			return false;

		var metaData = new GameSave.Meta();
		SaveMetaDataTo(metaData, isAuto);

		LevelData.StartCoroutine(LevelData.SaveScreenshot(GetSaveScreenshotPath(slotNumber), false, 80, new Vector2(461, 246)));

		try
		{
			using (var file = File.CreateText(GetSaveFilePath(slotNumber)))
			{
				var serializer = new JsonSerializer();
				serializer.Serialize(file, gameSave);
			}
			var metaDataFile = File.CreateText(GetMetaFilePath(slotNumber));
			metaDataFile.Write(JsonConvert.SerializeObject(metaData));
			metaDataFile.Close();
			GC.Collect();

			LevelData.UserSettings.LastSaveSlot = slotNumber;
			LevelData.SaveSettings();

			return true;
		}
		catch (Exception ex)
		{
			Debug.LogError(ex);
		}

		return false;
	}

	public bool Load(int slotNumber)
	{
		CheckDependencies();

		var gameSave = GetGameSave(slotNumber);
		if (gameSave != null)
		{
			try
			{
				if (gameSave.LevelName != Application.loadedLevelName)
				{
					var levelExitData = new Teleport.LevelExitData { TargetLevelName = gameSave.LevelName, NotTransfer = true };
					TransferBy(levelExitData, LevelData.GroupControls ? LevelData.GroupControls.TargetTransform.position : Vector3.zero, gameSave);
				}
				else
					LoadDataFrom(gameSave);

				return true;
			}
			catch (Exception ex)
			{
				Debug.LogError(ex);
			}
		}

		return false;
	}

	public static GlobalData Instance
	{
		get
		{
			if (!_instance)
			{
				_instance = FindObjectOfType<GlobalData>();
				if (_instance)
				{
					_instance.transform.SetParent(null);
					DontDestroyOnLoad(_instance.gameObject);
				}
			}
			if (_instance)
				_instance.CheckDependencies();
			return _instance;
		}
	}

	public void TransferBy(Teleport.LevelExitData levelExitData, Vector3 teleportPosition)
	{
        // If level is not accessible, show the toast.
        if (levelExitData!=null && !string.IsNullOrEmpty(levelExitData.TargetLevelName) && !Application.CanStreamedLevelBeLoaded(levelExitData.TargetLevelName))
        {
            LevelData.ShowToast(LevelData.GetText("map_no_route"), 3f);
            return;
        }
		TransferBy(levelExitData, teleportPosition, null);
	}

	public void TransferBy(Teleport.LevelExitData levelExitData, Vector3 teleportPosition, GameSave transferPack)
    {
        if (levelExitData != null && levelExitData.IsActive() && !IsLevelPurchased(levelExitData.TargetLevelName))
        {
            CtaLevelExitData = levelExitData;
            _ctaTeleportPosition = teleportPosition;
            CtaTransferPack = transferPack;
            LevelData.ShowPurchase();
            return;
        }

        CtaLevelExitData = null;
        CtaTransferPack = null;

		StartCoroutine(ActuallyTransferBy(levelExitData, teleportPosition, transferPack));
    }

	public Teleport.LevelExitData TransferData
	{
		get { return _transferData; }
		set { _transferData = value; }
	}

	public IEnumerator ActuallyTransferBy(Teleport.LevelExitData levelExitData, Vector3 teleportPosition, GameSave transferPack)
	{
		if (IsTransfering)
			yield break;

		LevelData.Paused = true;

		if (LoadingCanvas)
		{
			_background.sprite = Resources.Load<Sprite>("gui_cover");
			_background.color = Color.white;

			LevelData.UiCamera.gameObject.SetActive(false);
			LevelData.UiCameraOverlay.gameObject.SetActive(false);

			if (Tooltip)
				Tooltip.ShowMessage();

			if (LoadingFill)
				LoadingFill.fillAmount = 0f;

            if (LoadingText)
                LoadingText.text = LevelData.GetText("hud_loading");

			LoadingCanvas.gameObject.SetActive(true);
		}

		LevelData.Paused = true;
		IsTransfering = true;

		LevelData.SaveNearestPlayerPoint(teleportPosition);
		CheckDependencies();

		// There are two objects to destroy each frame, so waiting for their destroy will speed up the whole process.
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();

		TransferData = levelExitData;
		if (transferPack != null)
			TransferPack = transferPack;
		else
		{
			TransferPack = new GameSave();
			SaveDataTo(TransferPack);
		}

		StartCoroutine(PreloadLevelWithProgress());
	}

	private IEnumerator PreloadLevelWithProgress()
	{
		if (LevelData.Tutorial)
		{
			if (LevelData.Tutorial.Panel)
				LevelData.Tutorial.Panel.SetParent(LevelData.Tutorial.transform);
			if (LevelData.Tutorial.Arrow)
				LevelData.Tutorial.Arrow.SetParent(LevelData.Tutorial.transform);
		}

		// Destroy blocks
		for (var i = LevelData.BuildingBlocks.Count - 1; i >= 0; i--)
		{
			var buildingBlock = LevelData.BuildingBlocks[i];
			DestroyImmediate(buildingBlock.gameObject);
		}

		// Destroy env items
		for (var i = LevelData.AllItems.Count - 1; i >= 0; i--)
		{
			if (!LevelData || i >= LevelData.AllItems.Count)
				break;

			var item = LevelData.AllItems[i];
			if (item && item.gameObject)
				DestroyImmediate(item.gameObject);
		}

		// Destroy Configurator
		if (LevelData.ConfiguratorCanvas)
			DestroyImmediate(LevelData.ConfiguratorCanvas.gameObject);

		// Destroy Menu
		if (LevelData.MainMenuCanvas)
		{
			LevelData.MainMenuCanvas.DestroyLogo();
			DestroyImmediate(LevelData.MainMenuCanvas.gameObject);
		}

		LevelData.UiCamera.transform.SetParent(null);

		// Remove audio listener (we need to remove it first, otherwise we receive warning)
		var audioListener = FindObjectOfType<AudioListener>();
		if (audioListener)
		{
			audioListener.transform.SetParent(transform);
			_toDispose.Add(audioListener.gameObject);
		}

		// The container with everything else (on a regular level)
		DestroyImmediate(LevelData.transform.parent.gameObject);

		LevelDataDependent.LevelData = null;
		MapSquare.LevelData = null;
		WerewolfSpell.ClawsPrefab = null;
		WerewolfSpell.WerewolfPrefab = null;

		LevelData = null;

		GC.Collect();

		yield return new WaitForEndOfFrame();

		// This may proceed even further, but I want to show the Loading Screen as soon as possible.
		// May need to be reconsidered. Optimal would be to show loading screen and then unload everything.
		Resources.UnloadUnusedAssets();

		yield return new WaitForEndOfFrame();
		GC.Collect();

		Application.backgroundLoadingPriority = ThreadPriority.High;

		// Clear memory from old scene (as much as possible, Resources.UnloadAssets does not work as inteded, it dereferences the object).
		_asyncLevelPreloader = Application.LoadLevelAsync("Preloader");
		yield return _asyncLevelPreloader;

		GC.Collect();

		yield return new WaitForEndOfFrame();

		Resources.UnloadUnusedAssets();

		yield return new WaitForEndOfFrame();
		GC.Collect();

		Application.backgroundLoadingPriority = ThreadPriority.High;

		_asyncLevelLoader = Application.LoadLevelAsync(TransferData.TargetLevelName);
		yield return _asyncLevelLoader;
	}

	protected void Update()
	{
		if (IsTransfering)
		{
			if (_asyncLevelPreloader != null && !_asyncLevelPreloader.isDone)
			{
				if (LoadingFill)
					LoadingFill.fillAmount = _asyncLevelPreloader.progress * .1f;
			}
			else if (_asyncLevelLoader != null)
			{
				if (!_asyncLevelLoader.isDone)
				{
					if (LoadingFill)
						LoadingFill.fillAmount = _asyncLevelLoader.progress * .9f + .1f;
				}
				else
				{
					LevelData.CheckLevelAvailability();
					LoadDataFrom(TransferPack);

					if (LoadingFill)
						LoadingFill.fillAmount = 1f;

					_asyncLevelLoader.allowSceneActivation = true;
					_asyncLevelLoader = null;

					IsTransfering = false;
				}
			}
		}
	}

	public void SaveMetaDataTo(GameSave.Meta gameSaveMeta, bool isAuto)
	{
		gameSaveMeta.LevelName = Application.loadedLevelName;
		gameSaveMeta.RawFloorNumber = LevelData.ActivePlayer ? LevelData.ActivePlayer.FloorNumber : 0;
		gameSaveMeta.AdjustedFloorNumber = LevelData.GetAdjustedFloor(Application.loadedLevelName,
		                                                              LevelData.ActivePlayer ? LevelData.ActivePlayer.FloorNumber : 0);
		gameSaveMeta.Timestamp = DateTime.Now.ToFileTimeUtc();
		gameSaveMeta.IsAuto = isAuto;
	}

	public void SaveDataTo(GameSave gameSave)
	{
		CheckDependencies();

		if (LevelData.ActivePlayer)
			gameSave.ActivePlayerId = LevelData.ActivePlayer.UniqueObjectId;
		gameSave.LevelName = Application.loadedLevelName;
		gameSave.PlayerName = LevelData.PlayerName;
		gameSave.Money = LevelData.Money;
		gameSave.WorldMapUnlocked = LevelData.WorldMapUnlocked;
		gameSave.UnreadLog = LevelData.UnreadLog;
		gameSave.RoundCounter = LevelData.RoundCounter;
		gameSave.PausedMusicPlayers = LevelData.PausedMusicPlayers;
		gameSave.StoryEvents = LevelData.StoryEvents;
		gameSave.DiscoveredSpells = LevelData.DiscoveredSpells;
		gameSave.LocatedSpells = LevelData.LocatedSpells;
		gameSave.LearnedSpells = LevelData.LearnedSpells;
		gameSave.DiscoveredEnemies = LevelData.DiscoveredEnemies;
		gameSave.LogEntries = LevelData.LogEntries;
		gameSave.DismissedTutorialRowIds = LevelData.DismissedTutorialRowIds;
		gameSave.FiredTutorialEvents = LevelData.FiredTutorialEvents;
		gameSave.HiddenTutorialEvents = LevelData.HiddenTutorialEvents;
		gameSave.AvailableLevels = AvailableLevels;
		gameSave.WorldMap = WorldMap;

		// Store held item
		if (LevelData.HeldItem)
		{
			LevelData.HeldItem.PersistentData.ItemId = LevelData.HeldItem.UniqueObjectId;
			LevelData.HeldItem.FixEmptyFields();

			if (LevelData.HeldItem.TargetTransform)
			{
				LevelData.HeldItem.PersistentData.RawPosition = new GameSave.SimpleVector(LevelData.HeldItem.TargetTransform.position);
				LevelData.HeldItem.PersistentData.RawRotation = new GameSave.SimpleVector(LevelData.HeldItem.TargetTransform.rotation);
			}
			else
			{
				LevelData.HeldItem.PersistentData.RawPosition = new GameSave.SimpleVector(LevelData.HeldItem.transform.position);
				LevelData.HeldItem.PersistentData.RawRotation = new GameSave.SimpleVector(LevelData.HeldItem.transform.rotation);
			}

			gameSave.HeldItem = LevelData.HeldItem.PersistentData;
		}
		else
			gameSave.HeldItem = null;

		gameSave.Players.Clear();
		gameSave.PartyItems.Clear();
		gameSave.MusicPlayers.Clear();
		gameSave.Buffs.Clear();

		FixInventoryDuplicateIds();

		// Players and their equipment
		for (var i = 0; i < LevelData.Players.Count; i++)
		{
			var player = LevelData.Players[i];
			player.UpdateEquipment();
			player.FixEmptyFields();
			player.PersistentData.RawPosition = new GameSave.SimpleVector(player.GetRealPosition());
			player.PersistentData.RawRotation = new GameSave.SimpleVector(player.GetRealRotation());
			player.PersistentData.PlayerId = player.UniqueObjectId;
			player.PersistentData.WasUpsideDown = player.PersistentEnvironmentData.IsUpsideDown;
			player.PersistentData.UpsideDownRoundsRemained = player.PersistentEnvironmentData.UpsideDownRoundsRemaining;
			gameSave.Players.Add(player.PersistentData);

			// Equipment
			for (var j = 0; j < player.EquippedItems.Length; j++)
			{
				var item = player.EquippedItems[j];
				SavePartyItemDataTo(item, gameSave);
			}
		}

		// Items
		if (LevelData.Inventory)
		{
			LevelData.Inventory.UpdateInventory();
			for (var i = 0; i < LevelData.Inventory.GetComponentsInChildren<InventoryItem>(true).Length; i++)
			{
				var item = LevelData.Inventory.GetComponentsInChildren<InventoryItem>(true)[i];
				SavePartyItemDataTo(item, gameSave);
			}
		}

		// Music players
		for (var i = 0; i < LevelData.MusicPlayers.Count; i++)
		{
			var musicPlayer = LevelData.MusicPlayers[i];
			SaveMusicPlayerTo(musicPlayer, gameSave);
		}

		// Permanent buffs
		for (var i = 0; i < LevelData.Buffs.Count; i++)
		{
			var buff = LevelData.Buffs[i];
			SaveBuffTo(buff, gameSave);
		}

		// Level specifics
		var levelSpecifics = GetLevelSpecifics(Application.loadedLevelName);
		levelSpecifics.Items.Clear();
		levelSpecifics.Breakables.Clear();
		levelSpecifics.Money.Clear();
		levelSpecifics.States.Clear();
		levelSpecifics.Chests.Clear();
		levelSpecifics.Blocks.Clear();
		levelSpecifics.Enemies.Clear();
		levelSpecifics.MovableStructures.Clear();
		levelSpecifics.ReversedWatercourses = LevelData.ReversedWatercourses;
		levelSpecifics.BloodChannelLevels = LevelData.BloodChannelLevels;
		levelSpecifics.EnvironmentDamage = LevelData.ActiveEnvironmentDamage != null
			                                   ? LevelData.ActiveEnvironmentDamage.CreateExtras()
			                                   : null;

		// Store movable sructures BEFORE blocks, otherwise the parse already broken.
		for (var i = 0; i < LevelData.MovableStructures.Count; i++)
		{
			var structure = LevelData.MovableStructures[i];

			if(structure.EnvironmentItem.ParentBlock)
				structure.EnvironmentItem.ParentBlock.ClearCache();

			levelSpecifics.MovableStructures.Add(structure.EnvironmentItem.UniqueObjectId, structure.CreateExtras());
		}

		// Blocks
		for (var i = 0; i < LevelData.BuildingBlocks.Count; i++)
		{
			var block = LevelData.BuildingBlocks[i];
			if (block)
				SaveBuildingBlockTo(block, levelSpecifics);
		}

		// Enemies
		for (var i = 0; i < LevelData.Enemies.Count; i++)
		{
			var enemy = LevelData.Enemies[i];
			if (enemy)
			{
				enemy.FixEmptyFields();
				SaveEnemyTo(enemy, levelSpecifics);
			}
		}

		// Env items
		for (var i = 0; i < LevelData.EnvironmentItems.Count; i++)
		{
			var item = LevelData.EnvironmentItems[i];

			// Don't store rewards from defeated enemies
			if (item is InventoryItem && !String.IsNullOrEmpty(((InventoryItem) item).PersistentData.OwnerId))
				continue;

			if (item is InventoryItem || item is BreakableEnvironmentItem || item is TrapWall || item is MovableTomb
				|| item is ClickableEnvironmentItem || item is DirectionalStream || item is DragonTransport || item is BloodSpikes
				|| item is FrozenWall || item is EnemyPoint || item.GetComponent<TreasureChest>() != null || item is Teleport
				|| item is Siege || item is PoisonousMist || item is Belfry || item is StormCloud || item is StormWall || item is Tornado
				|| item is Platform || item is Collapse)
			{
				var trapDoor = item as TrapDoor;
				if (trapDoor && trapDoor.ParentBlock && trapDoor.ParentBlock.IsAbbys)
					continue;

				if (item is InventoryItem)
				{
					item.Skip();
					SaveLevelItemTo(item as InventoryItem, levelSpecifics);
				}
				else if (item is BreakableEnvironmentItem)
					SaveBreakableItemTo(item as BreakableEnvironmentItem, levelSpecifics);
				else if (item is Money)
					SaveMoneyTo(item as Money, levelSpecifics);
				else if (item is Merchant)
					SaveMerchantTo(item as Merchant, levelSpecifics);
				else
					SaveStateTo(item, levelSpecifics);
			}
		}

		gameSave.LevelSpecificData = LevelSpecificData;

		GC.Collect();
	}

	public void SavePartyItemDataTo(InventoryItem item, GameSave gameSave)
	{
		if (!item)
			return;
		item.PersistentData.ItemId = item.UniqueObjectId;
		item.FixEmptyFields();
		gameSave.PartyItems.Add(item.PersistentData);
	}

	public void SaveMusicPlayerTo(MusicPlayer musicPlayer, GameSave gameSave)
	{
		if (!musicPlayer)
			return;
		if (musicPlayer.Attack == null)
			return;
		musicPlayer.PersistentData.AttackStepCount = musicPlayer.Attack.StepCount;
		gameSave.MusicPlayers.Add(musicPlayer.PersistentData);
	}

	public void SaveBuffTo(Buff buff, GameSave gameSave)
	{
		if (!buff)
			return;
        if (buff.PersistentData.RemainingRounds <= 0) //stops saving of dead permanent buffs
            return;
		if (buff.AssignedItem)
			buff.PersistentData.AssignedItemId = buff.AssignedItem.UniqueObjectId;
		if (buff.AssignedTarget)
			buff.PersistentData.AssignedTargetId = buff.AssignedTarget.UniqueObjectId;
		if (buff.Caster)
			buff.PersistentData.CasterId = buff.Caster.UniqueObjectId;
		buff.PersistentData.CastingSpellName = buff.CastingSpell.DisplayName;
		buff.PersistentData.Extras = buff.CreateExtras();

		gameSave.Buffs.Add(buff.PersistentData);
	}

	public void SaveLevelItemTo(InventoryItem item, LevelSpecifics levelSpecifics)
	{
		if (!item)
			return;

		// This should be covered by removal of held item from inventory, but I have never seen inventory items in a feild while playing.
		if (item == LevelData.HeldItem)
			return;

		item.PersistentData.ItemId = item.UniqueObjectId;
		item.FixEmptyFields();

		if (item.TargetTransform)
		{
			item.PersistentData.RawPosition = new GameSave.SimpleVector(item.TargetTransform.position);
			item.PersistentData.RawRotation = new GameSave.SimpleVector(item.TargetTransform.rotation);
		}
		else
		{
			item.PersistentData.RawPosition = new GameSave.SimpleVector(item.transform.position);
			item.PersistentData.RawRotation = new GameSave.SimpleVector(item.transform.rotation);
		}

		levelSpecifics.Items.Add(item.PersistentData);
	}

	public void SaveBreakableItemTo(BreakableEnvironmentItem item, LevelSpecifics levelSpecifics)
	{
		if (!item)
			return;

		item.PersistentData.ItemId = item.UniqueObjectId;

        if (item.ParentBlock) {
            item.PersistentData.ParentBlock = item.ParentBlock.GetAnchor();
        }

		item.FixEmptyFields();

		if (item.TargetTransform)
		{
			item.PersistentData.RawPosition = new GameSave.SimpleVector(item.TargetTransform.position);
			item.PersistentData.RawRotation = new GameSave.SimpleVector(item.TargetTransform.rotation);
		}
		else
		{
			item.PersistentData.RawPosition = new GameSave.SimpleVector(item.transform.position);
			item.PersistentData.RawRotation = new GameSave.SimpleVector(item.transform.rotation);
		}

		levelSpecifics.Breakables.Add(item.PersistentData);

		// This save the additional state for destuctible items that should be alive despite the destruction
		if (item.PersistentData.DoNotDestroy)
			SaveStateTo(item, levelSpecifics);
	}

	public void SaveMoneyTo(Money money, LevelSpecifics levelSpecifics)
	{
		if (!money)
			return;

		money.PersistentData.ItemId = money.UniqueObjectId;
		money.FixEmptyFields();

		if (money.TargetTransform)
		{
			money.PersistentData.RawPosition = new GameSave.SimpleVector(money.TargetTransform.position);
			money.PersistentData.RawRotation = new GameSave.SimpleVector(money.TargetTransform.rotation);
		}
		else
		{
			money.PersistentData.RawPosition = new GameSave.SimpleVector(money.transform.position);
			money.PersistentData.RawRotation = new GameSave.SimpleVector(money.transform.rotation);
		}

		levelSpecifics.Money.Add(money.PersistentData);
	}

	public void SaveMerchantTo(Merchant merchant, LevelSpecifics levelSpecifics)
	{
		if (!merchant)
			return;

		if (levelSpecifics.Merchants.ContainsKey(merchant.UniqueObjectId))
			levelSpecifics.Merchants.Remove(merchant.UniqueObjectId);

		levelSpecifics.Merchants.Add(merchant.UniqueObjectId, merchant.SerializeStock());
	}

	public void SaveStateTo(EnvironmentItem item, LevelSpecifics levelSpecifics)
	{
		if (!item)
			return;

		item.PersistentEnvironmentData.ItemId = item.UniqueObjectId;
		item.PersistentEnvironmentData.IsOpenOrMoved = item.IsOpenOrMoved;

		if (item.TargetTransform)
		{
			item.PersistentEnvironmentData.RawPosition = new GameSave.SimpleVector(item.TargetTransform.position);
			item.PersistentEnvironmentData.RawRotation = new GameSave.SimpleVector(item.TargetTransform.rotation);
		}
		else
		{
			item.PersistentEnvironmentData.RawPosition = new GameSave.SimpleVector(item.transform.position);
			item.PersistentEnvironmentData.RawRotation = new GameSave.SimpleVector(item.transform.rotation);
		}

		item.PersistentEnvironmentData.Extras = item.CreateExtras();
		levelSpecifics.States.Add(item.PersistentEnvironmentData);

		// Treasure chests can have loot
		var chest = item.GetComponent<TreasureChest>();
		if (chest)
		{
			chest.PersistentData.ItemId = item.UniqueObjectId;
			levelSpecifics.Chests.Add(chest.PersistentData);
		}
	}

	public void SaveBuildingBlockTo(BuildingBlock block, LevelSpecifics levelSpecifics)
	{
		if (!block)
			return;

		block.PersistentData.FloorNumber = block.FloorNumber;
		block.PersistentData.GridX = block.GridX;
		block.PersistentData.GridZ = block.GridZ;

		levelSpecifics.Blocks.Add(block.PersistentData);
	}

	public void SaveEnemyTo(Enemy enemy, LevelSpecifics levelSpecifics)
	{
		if (!enemy)
			return;

		// Protect against blocking combats. However, statue & decoys are never included, which is ok.
		if (enemy.GetHealth() <= 0)
			return;

		var block = LevelData.GetBlockByCoordinates(enemy.transform.position);
		enemy.PersistentData.EnemyId = enemy.UniqueObjectId;
		enemy.PersistentData.RawPosition = block == null
			                                   ? new GameSave.SimpleVector(enemy.transform.position)
			                                   : new GameSave.SimpleVector(block.GetCenterPosition(true, this));
		enemy.PersistentData.RawRotation = new GameSave.SimpleVector(
			0, Mathf.RoundToInt(enemy.transform.rotation.eulerAngles.y/90f)*90, 0);
		enemy.PersistentData.Extras = enemy.CreateExtras();
		enemy.PersistentData.SecondaryExtras = enemy.CreateSecondaryExtras();

		levelSpecifics.Enemies.Add(enemy.PersistentData);
	}

	public void LoadDataFrom(GameSave gameSave)
	{
		if (gameSave == null)
			return;

		CheckDependencies();

		IsLoading = true;
		if (LevelData.GroupControls && LevelData.GroupControls.PerspectiveCamera)
			LevelData.UiCameraOverlay.enabled = LevelData.GroupControls.PerspectiveCamera.enabled = !IsLoading;

		LevelData.FightMode = false;
		LevelData.FightOrderEntries.Clear();
		LevelData.SetTargetSpeed(1f, true);
		LevelData.RevertGameOver();

		try
		{
			// Display correct global values
			if (Application.loadedLevelName != "MainMenu" && Application.loadedLevelName != "DemoMenu")
			{
				if (LevelData.AudioCharacterGroup)
				{
					LevelData.AudioCharacterGroup.audioMixer.SetFloat("CharacterVolume", LevelData.UserSettings.CharacterVolumeDb);
					LevelData.AudioCharacterGroup.audioMixer.SetFloat("MusicVolume", LevelData.UserSettings.MusicVolumeDb);
					LevelData.AudioCharacterGroup.audioMixer.SetFloat("AmbientVolume", LevelData.UserSettings.AmbientVolumeDb);
					LevelData.AudioCharacterGroup.audioMixer.SetFloat("FxVolume", LevelData.UserSettings.FxVolumeDb);
				}

				// Added this, because it turned to persistable
				LevelData.BossDefeated = false;

				// New values will be applied at Start()
				LevelData.PlayerName = gameSave.PlayerName;
				LevelData.Money = gameSave.Money;
				LevelData.WorldMapUnlocked = gameSave.WorldMapUnlocked;
				LevelData.UnreadLog = gameSave.UnreadLog;
				LevelData.RoundCounter = gameSave.RoundCounter;
				LevelData.PausedMusicPlayers = gameSave.PausedMusicPlayers;
				LevelData.StoryEvents = gameSave.StoryEvents;
				LevelData.DiscoveredSpells = gameSave.DiscoveredSpells;
				LevelData.LocatedSpells = gameSave.LocatedSpells;
				LevelData.LearnedSpells = gameSave.LearnedSpells;
				LevelData.DiscoveredEnemies = gameSave.DiscoveredEnemies;
				LevelData.LogEntries = gameSave.LogEntries;
				LevelData.DismissedTutorialRowIds = gameSave.DismissedTutorialRowIds;
				LevelData.FiredTutorialEvents = gameSave.FiredTutorialEvents;
				LevelData.HiddenTutorialEvents = gameSave.HiddenTutorialEvents;
				AvailableLevels = gameSave.AvailableLevels;
				WorldMap = gameSave.WorldMap;
			}

			// Remove held item
			if (LevelData.HeldItem)
				DestroyImmediate(LevelData.HeldItem.gameObject);

			var retainScene = TransferPack != null && TransferData != null && TransferData.RetainScene;
			if (!retainScene)
			{
				// Remove Players
				for (var i = LevelData.Players.Count - 1; i >= 0; i--)
				{
					var player = LevelData.Players[i];
					LevelData.Players.Remove(player);
					DestroyImmediate(player.gameObject);
				}
				// Remove HUDs
				for (var i = LevelData.Huds.Count - 1; i >= 0; i--)
				{
					var hud = LevelData.Huds[i];
					LevelData.Huds.Remove(hud);
					DestroyImmediate(hud.gameObject);
				}
				Resources.UnloadUnusedAssets();
				GC.Collect();
			}

			// Get starting position for players.
			var occupiedPoints = new HashSet<PlayerPoint>();
			PlayerPoint startPoint = null;
			var groupNumber = 0;

			_transferMode = TransferPack != null && TransferData != null && !TransferData.NotTransfer;
			if (_transferMode)
			{
				if (string.IsNullOrEmpty(TransferData.TargetPointName))
				{
					startPoint = LevelData.FindPreferedStartingPoint(null);
				}
				else
				{
					for (var i = 0; i < LevelData.PlayerPoints.Count; i++)
					{
						var point = LevelData.PlayerPoints[i];
						if (point.Name == TransferData.TargetPointName)
						{
							startPoint = point;
							break;
						}
					}
				}
				if (startPoint == null && LevelData.PlayerPoints.Count > 0)
					startPoint = LevelData.PlayerPoints[0];
			}
			if (startPoint == null)
				_transferMode = false;

			// Instantiate Players
			if (!retainScene)
			{
				for (var i = 0; i < gameSave.Players.Count; i++)
				{
					var persitentData = gameSave.Players[i];
					var go = (GameObject) Instantiate(Resources.Load(persitentData.PrefabPath));
					var player = go.GetComponent<PlayerCharacter>();
					player.PersistentData = persitentData;
					player.UniqueObjectId = persitentData.PlayerId;
					player.PersistentEnvironmentData.IsUpsideDown = persitentData.WasUpsideDown;
					player.PersistentEnvironmentData.UpsideDownRoundsRemaining = persitentData.UpsideDownRoundsRemained;

					player.OnEnable();

					if (_transferMode)
					{
						player.transform.position = startPoint.transform.position;
						player.transform.rotation = startPoint.transform.rotation;

						player.Reset();

						// This way I skip searching for speed penalty for starting point, since I already know everything about them.
						player.PersistentData.GroupNumber = groupNumber;
						player.PersistentData.SpeedPenalty = 0;

						// Lets try to avoid single character only points
						if (startPoint.SingleCharacterOnly)
						{
							occupiedPoints.Add(startPoint);
							startPoint = LevelData.FindPreferedStartingPoint(occupiedPoints);
							groupNumber++;
						}
					}
					else
					{
						player.transform.position = persitentData.RawPosition.ToVector();
						player.transform.rotation = persitentData.RawRotation.ToQuaternion();

						player.Reset();
					}

					player.Skip();
					player.CheckUpsideDown();

					if (persitentData.PlayerId == gameSave.ActivePlayerId)
						LevelData.ActivatePlayer(player);
				}
			}

			//  Re-Parent
			LevelData.UpdateHUD(true);

			// Level items
			if (!retainScene)
			{
				// Remove music players (immediate)
				var musicPlayers = LevelData.MusicPlayers;
				for (var i = musicPlayers.Count - 1; i >= 0; i--)
				{
					var musicPlayer = musicPlayers[i];
					if (musicPlayer)
						DestroyImmediate(musicPlayer.gameObject);
				}

				// Remove buffs (immediate)
				var buffs = LevelData.Buffs;
				for (var i = buffs.Count - 1; i >= 0; i--)
				{
					var buff = buffs[i];
					DestroyImmediate(buff.gameObject);
				}

				Resources.UnloadUnusedAssets();
				GC.Collect();

				LevelSpecificData = gameSave.LevelSpecificData;

				LevelSpecifics levelSpecifics = null;
				LevelSpecificData.TryGetValue(Application.loadedLevelName, out levelSpecifics);
				if (levelSpecifics != null)
				{
					LevelData.ReversedWatercourses = levelSpecifics.ReversedWatercourses;
					LevelData.BloodChannelLevels = levelSpecifics.BloodChannelLevels;
					// Remove items
					var items = LevelData.Inventory.GetComponentsInChildren<InventoryItem>(true);
					for (var i = items.Length - 1; i >= 0; i--)
					{
						var item = items[i];
						if (item)
							DestroyImmediate(item.gameObject);
					}
					for (var i = LevelData.InventoryItems.Count - 1; i >= 0; i--)
					{
						var item = LevelData.InventoryItems[i];
						DestroyImmediate(item.gameObject);
					}

					// Remove enemies
					for (var i = LevelData.Enemies.Count - 1; i >= 0; i--)
					{
						var enemy = LevelData.Enemies[i];
						enemy.SystemKill = true;
						LevelData.Enemies.Remove(enemy);
						DestroyImmediate(enemy.gameObject);
					}

					Resources.UnloadUnusedAssets();
					GC.Collect();

					// Load block states
					for (var i = 0; i < LevelData.BuildingBlocks.Count; i++)
					{
						var block = LevelData.BuildingBlocks[i];
						for (var j = 0; j < levelSpecifics.Blocks.Count; j++)
						{
							var blockData = levelSpecifics.Blocks[j];
							if (block.PersistentData.FloorNumber == blockData.FloorNumber &&
							    block.PersistentData.GridX == blockData.GridX && block.PersistentData.GridZ == blockData.GridZ)
							{
								block.PersistentData = blockData;
								break;
							}
						}
					}

					// Add enemies
					for (var i = 0; i < levelSpecifics.Enemies.Count; i++)
					{
						var enemyData = levelSpecifics.Enemies[i];

						var prefab = Resources.Load(enemyData.PrefabPath);
						if (!prefab)
							continue;

						var go = (GameObject) Instantiate(prefab);
						var enemy = go.GetComponent<Enemy>();
						enemy.OnEnable();
						enemy.PersistentData = enemyData;
						enemy.UniqueObjectId = enemyData.EnemyId;
						enemy.transform.position = enemyData.RawPosition.ToVector();
						enemy.transform.rotation = enemyData.RawRotation.ToQuaternion();
						enemy.SetTargetPosition(enemyData.RawPosition.ToVector());
						enemy.SetTargetRotation(enemyData.RawRotation.ToQuaternion());
						enemy.ParseExtras(enemyData.Extras);
						enemy.ParseSecondaryExtras(enemyData.SecondaryExtras);
						enemy.Skip();
						enemy.CheckUpsideDown();
					}

					for (var i = LevelData.EnvironmentItems.Count - 1; i >= 0; i--)
					{
						var item = LevelData.EnvironmentItems[i];
						// Do not remove rewards from defeated enemies
						if (item is InventoryItem && !String.IsNullOrEmpty(((InventoryItem) item).PersistentData.OwnerId))
							continue;

						// Entity restore.
						if (item && levelSpecifics.MovableStructures.ContainsKey(item.UniqueObjectId))
						{
							var movableStructure = item.GetComponent<MovableStructure>();
							if (movableStructure)
							{
								movableStructure.OnEnable();
								string extras;
								if (levelSpecifics.MovableStructures.TryGetValue(item.UniqueObjectId, out extras))
									movableStructure.ParseExtras(extras);
							}
						}

						// Remove used treasures, money, and breakable (permanently destroyed)
						if (item is InventoryItem || item is BreakableEnvironmentItem || item is TrapWall || item is MovableTomb
							|| item is ClickableEnvironmentItem || item is DirectionalStream || item is DragonTransport || item is BloodSpikes
							|| item is FrozenWall || item is EnemyPoint || item.GetComponent<TreasureChest>() != null || item is Teleport
							|| item is Siege || item is PoisonousMist || item is Belfry || item is StormCloud || item is StormWall || item is Tornado
							|| item is Platform || item is Collapse)
						{
							var trapDoor = item as TrapDoor;
							if (trapDoor && trapDoor.ParentBlock && trapDoor.ParentBlock.IsAbbys)
							{
								if (trapDoor is Swamp)
									trapDoor.OnEnable();
							}
							else if ((item is InventoryItem || item is Money || (item is BreakableEnvironmentItem && !((BreakableEnvironmentItem)item).PersistentData.DoNotDestroy)))
								DestroyImmediate(item.gameObject);
							else if (item is Merchant)
							{
								if (!_transferMode)
								{
									string merchantStock;
									levelSpecifics.Merchants.TryGetValue(item.UniqueObjectId, out merchantStock);
									if (!string.IsNullOrEmpty(merchantStock))
									{
										((Merchant) item).DeserializeStock(merchantStock);
									}
								}
							}
							else
							{
								for (var j = 0; j < levelSpecifics.States.Count; j++)
								{
									var state = levelSpecifics.States[j];
									if (item.UniqueObjectId != state.ItemId)
										continue;

									item.transform.position = state.RawPosition.ToVector();
									item.transform.rotation = state.RawRotation.ToQuaternion();

									if (state.Extras != null)
										item.ParseExtras(state.Extras);

									// Move the row and also the children
									if (item is MovableTomb)
									{
										item.UnclaimAllBlocks();
										if (item.ParentBlock)
											item.ParentBlock.AllChildren.Remove(item);

										// Hack: Level Start is started in a coroutine; If I would call parenting directly, level start would happen afterwards.
										StartCoroutine(((MovableTomb) item).PushLaterTo(0,
										                                                LevelData.GetBlockByCoordinates(item.transform.position),
										                                                LevelData.GetBlockByCoordinates(state.RawPosition.ToVector())));
									}
									// Move the row and also the children
									else if (item is TrapWall)
									{
										item.UnclaimAllBlocks();
										if (item.ParentBlock)
											item.ParentBlock.AllChildren.Remove(item);

										// Hack: Level Start is started in a coroutine; If I would call parenting directly, level start would happen afterwards.
										StartCoroutine(((TrapWall) item).PushLaterTo(0,
										                                             LevelData.GetBlockByCoordinates(item.transform.position),
										                                             LevelData.GetBlockByCoordinates(state.RawPosition.ToVector())));
									}
									else
									{
										item.UnclaimCurrentBlock();

										item.PersistentEnvironmentData = state;
										item.transform.position = state.RawPosition.ToVector();
										item.transform.rotation = state.RawRotation.ToQuaternion();
										if (!item.gameObject.isStatic)
										{
											if (item.SmoothingEnabled || item is Attackable)
											{
												item.SetTargetPosition(state.RawPosition.ToVector());
												item.SetTargetRotation(state.RawRotation.ToQuaternion());
											}
										}
										item.Skip();
									}
									item.IsOpenOrMoved = state.IsOpenOrMoved;
									item.FixOpenOrMoved();

									var tc = item.GetComponent<TreasureChest>();
									if (tc)
									{
										for (var k = 0; k < levelSpecifics.Chests.Count; k++)
										{
											var chestData = levelSpecifics.Chests[k];
											if (chestData.ItemId == item.UniqueObjectId)
											{
												tc.PersistentData = chestData;
												break;
											}
										}
									}
								}
							}
						}
					}

					Resources.UnloadUnusedAssets();
					GC.Collect();

					// Instantiate items.
					for (var i = 0; i < levelSpecifics.Items.Count; i++)
					{
						var itemData = levelSpecifics.Items[i];
						var prefab = Resources.Load(itemData.PrefabPath);
						if (prefab == null)
							continue;

						var go = (GameObject) Instantiate(prefab);
						var item = go.GetComponent<InventoryItem>();
						item.OnEnable();
						item.PersistentData = itemData;
						item.UniqueObjectId = itemData.ItemId;
						item.transform.position = itemData.RawPosition.ToVector();
						item.transform.rotation = itemData.RawRotation.ToQuaternion();
						item.SetTargetPosition(itemData.RawPosition.ToVector());
						item.SetTargetRotation(itemData.RawRotation.ToQuaternion());
						item.Skip();
						if (go.GetComponent<MobileBridge>())
							item.OnPut(LevelData.GetBlockByCoordinates(itemData.RawPosition.ToVector()));
					}

					// Instantiate breakables.
					for (var i = 0; i < levelSpecifics.Breakables.Count; i++)
					{
						var itemData = levelSpecifics.Breakables[i];

						// Try immediate
						if (itemData.DoNotDestroy)
						{
							for (var j = 0; j < LevelData.BreakableItems.Count; j++)
							{
								var item = LevelData.BreakableItems[j];
								if (item.UniqueObjectId == itemData.ItemId)
								{
									item.PersistentData = itemData;

									var ravens = item.GetComponent<Ravens>();
									if (ravens)
										ravens.ToggleState(false);

									// Fix Glaciers?
									if (item.GetComponent<Glacier>() || item.GetComponent<Keel>())
										item.FixOpenOrMoved();
								}
							}
						}
						else
						{
							var prefab = Resources.Load(itemData.PrefabPath);
							if (prefab == null)
								continue;

							var go = (GameObject) Instantiate(prefab);
							var item = go.GetComponent<BreakableEnvironmentItem>();
							item.OnEnable();
							item.PersistentData = itemData;
							item.UniqueObjectId = itemData.ItemId;
							item.transform.position = itemData.RawPosition.ToVector();
							item.transform.rotation = itemData.RawRotation.ToQuaternion();

							var block = itemData.ParentBlock == null || itemData.ParentBlock.IsEmpty()
								            ? LevelData.GetBlockByCoordinates(itemData.RawPosition.ToVector())
								            : LevelData.GetBlockByAnchor(itemData.ParentBlock);
							if (block)
							{
								item.transform.SetParent(block.transform);
								item.OnEnable();
							}

							item.SetTargetPosition(itemData.RawPosition.ToVector());
							item.SetTargetRotation(itemData.RawRotation.ToQuaternion());
							item.Skip();

							// Hollow Tree
							var hollowTree = go.GetComponent<HollowTree>();
							if (hollowTree)
							{
								hollowTree.SwitchMesh();
							}
						}
					}

					// Instantiate money.
					for (var i = 0; i < levelSpecifics.Money.Count; i++)
					{
						var moneyData = levelSpecifics.Money[i];
						var prefab = Resources.Load(moneyData.PrefabPath);
						if (prefab == null)
							continue;

						var go = (GameObject) Instantiate(prefab);
						var money = go.GetComponent<Money>();
						money.OnEnable();
						money.PersistentData = moneyData;
						money.UniqueObjectId = moneyData.ItemId;
						money.transform.position = moneyData.RawPosition.ToVector();
						money.transform.rotation = moneyData.RawRotation.ToQuaternion();
						money.SetTargetPosition(moneyData.RawPosition.ToVector());
						money.SetTargetRotation(moneyData.RawRotation.ToQuaternion());
						money.Skip();
					}
				}

				if (levelSpecifics != null)
				{
					StartCoroutine(LoadDelayedLevelSpecifics(levelSpecifics));
				}
			}

			// The rest is done in a corouting because some of the objects are destroyed only at the end of the frame.
			StartCoroutine(LoadDelayedItems(gameSave, retainScene));
		}
		catch (Exception ex)
		{
			Debug.LogError(ex);
			IsLoading = false;
			if (LevelData.GroupControls && LevelData.GroupControls.PerspectiveCamera)
				LevelData.UiCameraOverlay.enabled = LevelData.GroupControls.PerspectiveCamera.enabled = !IsLoading;
		}

		// Should be already nullified.
		TransferPack = null;
		TransferData = null;

		gameSave = null;
		GC.Collect();
	}

	private IEnumerator LoadDelayedLevelSpecifics(LevelSpecifics levelSpecifics)
	{
		yield return new WaitForEndOfFrame();

		if (LevelData.ActiveEnvironmentDamage)
			LevelData.ActiveEnvironmentDamage.ParseExtras(levelSpecifics.EnvironmentDamage);

		for (var i = 0; i < LevelData.Dialogues.Count; i++)
		{
			var dialogue = LevelData.Dialogues[i];
			if (!dialogue)
				continue;
			dialogue.CheckDestroyed();
		}
	}

	private IEnumerator LoadDelayedItems(GameSave gameSave, bool retainScene)
	{
		// Wait a frame so gameobjects will be well initialized (they are loaded for the first time)
		yield return new WaitForEndOfFrame();

		// Fix Acidity for blocks and regular switches
		for (var i = 0; i < LevelData.BuildingBlocks.Count; i++)
		{
			var buildingBlock = LevelData.BuildingBlocks[i];
			buildingBlock.ClearCache();
			buildingBlock.UnclaimAll();
		}

		for (var i = 0; i < LevelData.WatercourseSwitchers.Count; i++)
		{
			var switcher = LevelData.WatercourseSwitchers[i];
			switcher.Switch(LevelData.ReversedWatercourses.Contains(switcher.Group));
		}

		// Fix spikes count
		for (var i = 0; i < LevelData.Spikes.Count; i++)
		{
			var spike = LevelData.Spikes[i];
			LevelData.IncreaseBloodLevel(spike.Group, 0, false);
		}

		// Reset inventory
		LevelData.ShowInventory(Inventory.InventoryMode.Inventory, false);

		if (!retainScene)
		{
			// Add party-items to inventory - it has to be delayed, because all of the items were destroyed
			for (var i = 0; i < gameSave.PartyItems.Count; i++)
			{
				var itemData = gameSave.PartyItems[i];
				if (String.IsNullOrEmpty(itemData.PrefabPath))
					continue;

				var prefab = Resources.Load(itemData.PrefabPath);
				if (prefab == null)
				{
					Debug.LogWarning("Prefab path " + itemData.PrefabPath + " is invalid. Skipping item!");
					continue;
				}

				var go = (GameObject) Instantiate(prefab);
				var item = go.GetComponent<InventoryItem>();
				item.OnEnable();
				item.PersistentData = itemData;
				item.UniqueObjectId = itemData.ItemId;

				var targetPlayer = LevelData.GetPlayerById(item.PersistentData.OwnerId);
				if (targetPlayer)
				{
					// Equip the wearable
					if (item.PersistentData.Equipped && item.Wearable != InventoryItem.Wearability.NotWearable)
					{
						if (item.Wearable == InventoryItem.Wearability.InOneHand || item.Wearable == InventoryItem.Wearability.InBothHands)
							LevelData.Inventory.EquipHandItem(item, targetPlayer, item.PersistentData.InHand);
						else
							LevelData.Inventory.EquipWearableItem(item, targetPlayer);
					}
					else
						LevelData.Inventory.PutItemToInventory(item, item.PersistentData.InventoryX, item.PersistentData.InventoryY, targetPlayer);
				}
			}
		}

		// Fix party modes
		if (LevelData.Inventory)
		{
			LevelData.Inventory.UpdateInventory();
			LevelData.HideInventory();
		}

		for (var i = 0; i < LevelData.Players.Count; i++)
		{
			var player = LevelData.Players[i];
			player.UpdateEquipment();
		}

		// Set selected character
		LevelData.ActivatePlayer(LevelData.GetPlayerById(gameSave.ActivePlayerId));

		// Create Music
		if (!retainScene)
		{
			for (var i = 0; i < gameSave.MusicPlayers.Count; i++)
			{
				var musicPlayerData = gameSave.MusicPlayers[i];
				var musicPlayerInstance = (GameObject) Instantiate(Resources.Load("tools_music_player"));
				var musicPlayer = musicPlayerInstance.GetComponent<MusicPlayer>();
				musicPlayer.PersistentData = musicPlayerData;
				musicPlayer.Player = LevelData.GetPlayerById(musicPlayer.PersistentData.PlayerId);
				musicPlayer.Attack = LevelData.ClearOldMusicOrReturnCurrent(musicPlayer.Player, musicPlayer.PersistentData.AttackName);
				musicPlayer.Attack.StepCount = musicPlayerData.AttackStepCount;
				musicPlayer.Attack.HandleVisualEffect();
				musicPlayer.OnEnable();
			}
		}

		// Create Buffs
		if (!retainScene)
		{
			for (var i = 0; i < gameSave.Buffs.Count; i++)
			{
				var buffData = gameSave.Buffs[i];
				var castingSpell = LevelData.SpellsController.GetAttackByName(buffData.CastingSpellName);
				if (castingSpell == null)
					continue;
				var caster = LevelData.GetCharacterById(buffData.CasterId);
				var assignedTarget = LevelData.GetAttackableById(buffData.AssignedTargetId);
				var assignedItem = LevelData.GetItemById<InventoryItem>(buffData.AssignedItemId);
				castingSpell.SkipVisualEffect = true;
				var newBuff = castingSpell.InstantiateBuff(buffData.Level, caster, assignedTarget, assignedItem);
				if (newBuff == null)
					continue;
				newBuff.PersistentData = buffData;
				newBuff.ParseExtras(buffData.Extras);
			}
		}

		LevelData.UpdateStepSensitiveItems();

		yield return new WaitForEndOfFrame();

		// Regular interactive - smooth env items
		for (var i = 0; i < LevelData.AllItems.Count; i++)
		{
			var item = LevelData.AllItems[i] as EnvironmentItem;
			if (!(item is MovableTomb) && !(item is TrapWall))
				continue;
			if (item.ParentBlock)
				item.ParentBlock.AllChildren.Remove(item);
			item.Skip();
		}

		// Fix enemy ranges
		for (var i = 0; i < LevelData.Enemies.Count; i++)
		{
			var enemy = LevelData.Enemies[i];
			enemy.CheckGameRange();
		}

		// Fix invisible enmies
		for (var i = 0; i < LevelData.InvisibleEnemies.Count; i++)
		{
			var enemy = LevelData.InvisibleEnemies[i];
			enemy.IsInvisible();
		}

		// Display spells effects
		for (var i = 0; i < LevelData.MusicPlayers.Count; i++)
		{
			var musicPlayer = LevelData.MusicPlayers[i];
			if (musicPlayer && musicPlayer.Attack)
			{
				if (musicPlayer.Attack.CanUse(musicPlayer.Player))
					musicPlayer.Attack.HandleVisualEffect();
				else
					LevelData.StopMusicPlayer(musicPlayer, true);
			}
		}

		// Re-calculate always on levels
		for (var i = 0; i < LevelData.BuildingBlocks.Count; i++)
		{
			var buildingBlock = LevelData.BuildingBlocks[i];
			buildingBlock.ClearCache();
		}

		// Reanable player rendering
		for (var i = 0; i < LevelData.Players.Count; i++)
		{
			var player = LevelData.Players[i];
			player.ToggleRenderers();
		}

		// Game Over effect removal
		LevelData.RevertGameOver();

		// Fix blocks and update speed penalties
		LevelData.GetAvailableFloors();

		// Fix HUD messages and stats
		LevelData.UpdateHUD(true);

		// Fix music players
		LevelData.CheckAllMusicPlayers();

		// Enable the controls
		LevelData.OnEnable();

		// So we make sure every gameobject is destroyed and fully initialized
		if (_transferMode)
		{
			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();

			LevelData.OnTransfered();

			yield return new WaitForEndOfFrame();
			yield return new WaitForEndOfFrame();
		}

		LevelData.FadeSpeed = 12f;
		LevelData.Paused = false;

		IsLoading = false;
		LevelData.SetTargetSpeed(1, false);

		LevelData.ActivatePlayer(LevelData.ActivePlayer);
		LevelData.ForcedUpdateLimitedVisibility();
		if (LevelData.GroupControls)
		{
			LevelData.GroupControls.DisableUserInput = false;
			LevelData.PreventHudInteractions = false;
			if (LevelData.GroupControls.PerspectiveCamera)
			{
				LevelData.UiCameraOverlay.enabled = LevelData.GroupControls.PerspectiveCamera.enabled = !IsLoading;
				if (LevelData.GroupControls.CameraSmoothTools)
				{
					LevelData.GroupControls.CameraSmoothTools.enabled = true;
					var localMovement = LevelData.GroupControls.CameraSmoothTools.GetComponent<LocalMovement>();
					if (localMovement)
						DestroyImmediate(localMovement);
					var lookAt = LevelData.GroupControls.CameraSmoothTools.GetComponent<LookAt>();
					if (lookAt)
						DestroyImmediate(lookAt);
				}
			}
		}

		if (gameSave.HeldItem != null)
		{
			var itemPrefab = Resources.Load(gameSave.HeldItem.PrefabPath);
			if (itemPrefab != null)
			{
				var itemInstance = (GameObject) Instantiate(itemPrefab);
				var inventoryItem = itemInstance.GetComponent<InventoryItem>();
				inventoryItem.OnEnable();
				inventoryItem.PersistentData = gameSave.HeldItem;
				inventoryItem.UniqueObjectId = gameSave.HeldItem.ItemId;

				LevelData.Inventory.PrepareItemToMoveAround(inventoryItem);
				inventoryItem.Skip();
			}
		}

		// Check if there is music to resume
		for (var i = 0; i < LevelData.PausedMusicPlayers.Count; i++)
		{
			var entry = LevelData.PausedMusicPlayers[i];
			var music = LevelData.SpellsController.GetAttackByName(entry.AttackName);
			if (music && LevelData.ResumeMusicButton)
			{
				LevelData.ResumeMusicButton.image.sprite = music.Icon;
				break;
			}
		}

		var tutorial = LevelData.Tutorial;
		if (tutorial)
			tutorial.Init();

		if (LevelData.UserSettings.AutoSave && _transferMode)
		{
			yield return new WaitForEndOfFrame();
			QuickSave(true);
			yield return new WaitForEndOfFrame();
		}

		if (LoadingCanvas)
		{
			LevelData.UiCamera.gameObject.SetActive(true);
			LevelData.UiCameraOverlay.gameObject.SetActive(true);

			LoadingCanvas.gameObject.SetActive(false);

			if (_transferMode && Application.loadedLevelName != "MainMenu" && Application.loadedLevelName != "DemoMenu" && _background)
			{
				if (_background.mainTexture)
					try
					{
						Resources.UnloadAsset(_background.mainTexture);
					}
					catch { }
				_background.color = Color.black;
			}
		}
	}

	public void Awake()
	{
		if (_instance == null)
		{
			CheckDependencies();

			_instance = this;
			transform.SetParent(null);
			DontDestroyOnLoad(gameObject);
		}
		else if (this != _instance)
		{
			Destroy(gameObject);
		}
	}

	public string GetSaveFileRoot(int slotNumber)
	{
		return Application.persistentDataPath + @"/" + slotNumber;
	}

	public string GetSaveFilePath(int slotNumber)
	{
		return GetSaveFileRoot(slotNumber) + ".sav";
	}

	public string GetMetaFilePath(int slotNumber)
	{
		return GetSaveFileRoot(slotNumber) + ".meta";
	}

	public string GetSaveScreenshotPath(int slotNumber)
	{
		return GetSaveFileRoot(slotNumber) + ".jpg";
	}

	public GameSave GetGameSave(int slotNumber)
	{
		var path = GetSaveFilePath(slotNumber);
		if (File.Exists(path))
		{
			try
			{
				using (var file = File.OpenText(path))
				{
					var serializer = new JsonSerializer();
					return serializer.Deserialize(file, typeof (GameSave)) as GameSave;
				}
			}
			catch (Exception ex)
			{
				Debug.LogError(ex);
			}
		}
		return null;
	}

	public GameSave.Meta GetGameSaveMeta(int slotNumber)
	{
		var path = GetMetaFilePath(slotNumber);
		if (File.Exists(path))
		{
			try
			{
				var rawFile = File.ReadAllText(path);
				return JsonConvert.DeserializeObject<GameSave.Meta>(rawFile);
			}
			catch (Exception ex)
			{
				Debug.LogError(ex);
			}
		}
		return null;
	}

	public void CheckDependencies()
	{
		if (!LevelData)
		{
			LevelData = FindObjectOfType<LevelData>();
			if (LevelData)
				LevelData.CheckDependencies();
		}

		if (!LoadingCanvas)
		{
			LoadingCanvas = GetComponentsInChildren<Canvas>(true)[0];
			if (LoadingCanvas)
			{
				LoadingWrapper = LoadingCanvas.transform.Find("Graph").GetComponent<RectTransform>();

				if (LoadingWrapper)
				{
					float height = Screen.height/7f;
					LoadingWrapper.sizeDelta = new Vector2(height/141*600, height);

                    if (LoadingWrapper.childCount > 0)
                    {
                        LoadingText = LoadingWrapper.GetComponentsInChildren<Text>(true)[0];
                        LoadingText.fontSize = Mathf.RoundToInt(Screen.height*0.03f);

                        LoadingFill = LoadingWrapper.FindChild("Image").GetComponentsInChildren<Image>(true)[0];

                        var outline = LoadingText.GetComponent<Outline>();
                        if (outline)
                            outline.enabled = true;
                    }
				}

				Tooltip = LoadingCanvas.GetComponentInChildren<Tooltip>();
				if (Tooltip)
				{
					Tooltip.OnEnable();
					Tooltip.Text.text = LevelData.GetText("hud_loading");
					Tooltip.Text.fontSize = Mathf.RoundToInt(Screen.height*0.04f);
					var outline = Tooltip.Text.GetComponent<Outline>();
					if (outline)
						outline.enabled = false;

					Tooltip.Text.rectTransform.offsetMin = new Vector2(Screen.height*0.05f, Screen.height*0.05f);
					Tooltip.Text.rectTransform.offsetMax = new Vector2(-Screen.height*0.05f, -Screen.height*0.075f);
				}

				LevelData.UiCamera.gameObject.SetActive(true);
				LevelData.UiCameraOverlay.gameObject.SetActive(true);
				LoadingCanvas.gameObject.SetActive(false);
			}
		}
		if (!_background)
		{
			_background = LoadingCanvas.transform.FindChild("Background").GetComponent<Image>();
			if (_background)
			{
				var aspectRatio = (float) Screen.width/Screen.height;
				if (aspectRatio < CoverAspectRatio)
				{
					_background.rectTransform.sizeDelta = new Vector2(Screen.height*1.2f * CoverAspectRatio, Screen.height*1.2f);
					_background.rectTransform.anchoredPosition3D = new Vector3(0,
					                                                            -_background.rectTransform.sizeDelta.y*0.052f, 0);
				}
				else
				{
					_background.rectTransform.sizeDelta = new Vector2(Screen.width*1.2f, Screen.width*1.2f/ CoverAspectRatio);
					_background.rectTransform.anchoredPosition3D = new Vector3(0,
					                                                            -_background.rectTransform.sizeDelta.y*0.044f, 0);
				}
			}
		}
	}

	/// <summary>
	/// Returns LevelSpecifics based on levelName. Creates new one if the LevelSpecifics with such key does not exist.
	/// </summary>
	public LevelSpecifics GetLevelSpecifics(string levelName)
	{
		LevelSpecifics levelSpecifics;
		LevelSpecificData.TryGetValue(levelName, out levelSpecifics);
		if (levelSpecifics == null)
		{
			levelSpecifics = new LevelSpecifics();

			if (LevelSpecificData.ContainsKey(levelName))
				LevelSpecificData.Remove(levelName);
			LevelSpecificData.Add(levelName, levelSpecifics);

			// Call the first round action manually
			if (LevelData)
			{
				for (var i = 0; i < LevelData.PlayerPoints.Count; i++)
				{
					var playerPoint = LevelData.PlayerPoints[i];
					playerPoint.DoRoundAction();
				}
			}
		}
		return levelSpecifics;
	}

    private void FixInventoryDuplicateIds()
	{
		// Some items (like potions) were replicated from the inventory with the same IDs. I need to make sure we fix it (apparently only when saving)
		var usedIds = new HashSet<string>();

		var replacedIds = 0;
		for (var i = 0; i < LevelData.InventoryItems.Count; i++)
		{
			var item = LevelData.InventoryItems[i];

			var isDup = false;
			while (string.IsNullOrEmpty(item.UniqueObjectId) || usedIds.Contains(item.UniqueObjectId))
			{
				item.UniqueObjectId = Guid.NewGuid().ToString();
				isDup = true;
			}
			if (isDup)
			{
				Debug.Log(item + " was duplicate.");
				replacedIds++;
			}

			usedIds.Add(item.UniqueObjectId);
		}
	}

	public string GetProductForLevel(string targetLevelName)
    {
        if (!NPBinding.Billing.IsSupported())
            return null;

        if (string.IsNullOrEmpty(targetLevelName))
            return null;

        targetLevelName = targetLevelName.ToLower();

        switch (targetLevelName)
        {
            case "bones":
                return "bones";
            case "darkwood":
                return "darkforest";
            case "dragon":
                return "dragon";
            case "mountains":
                return "mountains";
            case "sea":
                return "sea";
            case "storm":
                return "storm";
            case "swamp":
                return "swamp";
            case "temple":
                return "temple";
            case "skeldal":
                return "skeldal";
            case "fish":
                return "labyrint";
        }

        return null;
    }

    private bool IsLevelPurchased(string targetLevelName)
    {
        if (!NPBinding.Billing.IsSupported())
            return true;

        var product = GetProductForLevel(targetLevelName);
        if (string.IsNullOrEmpty(product))
            return true;

        if (IsProductPurchased("fullgame"))
            return true;

        return IsProductPurchased(product);
    }

    #endregion Public

    #region IAB

    /// <summary>
    /// Subscribe for events and request products we can buy
    /// </summary>
    public void OnEnable()
    {
        InitializeIab();
    }

    /// <summary>
    /// Call this method when enter scene - init products and subscribe for events
    /// </summary>
    public void InitializeIab()
    {
        if (NPBinding.Billing.IsSupported())         // using correct IAB SDK
        {
            // fast initialization
            if (_iabProducts == null || _iabProducts.Length <= 10)
                _iabProducts = NPSettings.Billing.Products;

            _iabProductsRequestFinished = false;

            #if UNITY_ANDROID

            //validation
            if (string.IsNullOrEmpty(NPSettings.Billing.Android.PublicKey))
                Debug.Log("[NOTE] Add public key in NPSettings for billing on Android. Else purchase process will be aborted.");
            #endif

            // subscribe to purchase events
            Billing.DidFinishProductsRequestEvent += DidFinishProductsRequestEvent;
            Billing.DidReceiveTransactionInfoEvent += DidReceiveTransactionInfoEvent;

            //     request for billing products
            RequestBillingProducts(_iabProducts);
        }
    }

    /// <summary>
    /// Unsubscribe
    /// </summary>
    public void OnDisable()
    {
        if (NPBinding.Billing && NPBinding.Billing.IsSupported())
        {
            Billing.DidFinishProductsRequestEvent -= DidFinishProductsRequestEvent;
            Billing.DidReceiveTransactionInfoEvent -= DidReceiveTransactionInfoEvent;
        }
    }

    /// <summary>
    /// Request for products you want to buy
    /// </summary>
    private void RequestBillingProducts(BillingProduct[] _products)
    {
        NPBinding.Billing.RequestForBillingProducts(_products);
    }

    /// <summary>
    /// Call this method to restore earlier purchased non-consumable products
    /// </summary>
    public void RestoreCompletedTransactions()
    {
        NPBinding.Billing.RestoreCompletedTransactions();
    }

    /// <summary>
    /// Purchase product by its identifier
    /// </summary>
    /// <param name="_productIdentifier">_product identifier.</param>
    public void BuyProduct(string _productIdentifier)
    {
        NPBinding.Billing.BuyProduct(_productIdentifier);
    }

    /// <summary>
    /// Determine if product is purchased, checking the cached value first.
    /// </summary>
    /// <returns></returns>
    public bool IsProductPurchased(string _productIdentifier)
    {
        if (!NPBinding.Billing.IsSupported())
            return true;

        if (PlayerPrefs.GetInt("iab_cache_" + _productIdentifier, 0) > 0)
            return true;

        var result = NPBinding.Billing.IsProductPurchased(_productIdentifier);
        return result;
    }

    /// <summary>
    /// Find product by its identifier in loaded products list
    /// </summary>
    public BillingProduct GetProductById(string _productIdentifier)
    {
        if (_iabProducts == null)
        {
            return null;
        }

        foreach (var product in _iabProducts)
        {
            if (product.ProductIdentifier == _productIdentifier)
            {
                return product;
            }
        }
        return null;
    }

    /// <summary>
    /// Raises the did finish products request event event.
    /// </summary>
    private void DidFinishProductsRequestEvent(BillingProduct[] _regProductsList, string _error)
    {
        if (_regProductsList != null)
        {
            _iabProductsRequestFinished = true;
            _iabProducts = _regProductsList;
        }
    }

    /// <summary>
    /// Handles the results of purchases and restores.
    /// </summary>
    void DidReceiveTransactionInfoEvent(BillingTransaction[] _transactionList, string _error)
    {
        if (_transactionList != null)
        {
            // Hide loading
            if (LevelData && LevelData.PurchaseCanvas)
            {
                LevelData.PurchaseCanvas.InRestore = false;
                LevelData.PurchaseCanvas.InBuyLevel = false;
                LevelData.PurchaseCanvas.InBuyFullGame = false;
            }

            // Handle result
            foreach (var transaction in _transactionList)
            {
                if (string.IsNullOrEmpty(transaction.Error))
                {
                    // Apparently these states are states of "Restore" actions.
                    if (transaction.VerificationState == eBillingTransactionVerificationState.SUCCESS)
                    {
                        if (transaction.TransactionState == eBillingTransactionState.PURCHASED ||
                            transaction.TransactionState == eBillingTransactionState.RESTORED)
                        {
                            // Only reaction to FullGame unlock. No credits to give = no consumable content.
                            if (transaction.ProductIdentifier == "fullgame" ||
                                (CtaLevelExitData != null &&
                                 transaction.ProductIdentifier == GetProductForLevel(CtaLevelExitData.TargetLevelName)))
                            {
                                if (CtaLevelExitData != null)
                                {
                                    TransferBy(CtaLevelExitData, _ctaTeleportPosition, CtaTransferPack);
                                }
                                else
                                {
                                    if (!LevelData)
                                        continue;
                                    if (LevelData.PurchaseShown)
                                        LevelData.HidePurchase();
                                }

                                // Remember that there was a purchase. Used for ads.
                                PlayerPrefs.SetInt("purchased_anything", 1);

                                // Cache
                                PlayerPrefs.SetInt("iab_cache_" + transaction.ProductIdentifier, 1);
                                PlayerPrefs.Save();
                            }
                        }
                    }
                    // Otherwise it is not verification state.
                    if (transaction.VerificationState != eBillingTransactionVerificationState.SUCCESS ||
                        transaction.TransactionState == eBillingTransactionState.FAILED ||
                        transaction.TransactionState == eBillingTransactionState.REFUNDED)
                    {
                        PlayerPrefs.SetInt("iab_cache_" + transaction.ProductIdentifier, 0);
                        PlayerPrefs.Save();
                    }
                }
                else
                    LevelData.ShowToast(LevelData.GetText("system_general_error"), 3f);
            }
        }

        if (LevelData && LevelData.MainMenuCanvas)
            LevelData.MainMenuCanvas.FixPositions();
    }

    BillingProduct GetCurrentProduct()
    {
        return _iabProducts[_iabProductsIterator];
    }

    void GotoNextProduct()
    {
        _iabProductsIterator++;
        if (_iabProductsIterator >= _iabProducts.Length)
        {
            _iabProductsIterator = 0;
        }
    }

    void GotoPreviousProduct()
    {
        _iabProductsIterator--;
        if (_iabProductsIterator < 0)
        {
            _iabProductsIterator = _iabProducts.Length - 1;
        }
    }

    int GetProductsCount()
    {
        return _iabProducts.Length;
    }
    #endregion

    #region Level Specifics

    public class LevelSpecifics
    {
        public string LastPlayerPointName;
        public string EnvironmentDamage;

        public List<InventoryItem.PersistentItemData> Items = new List<InventoryItem.PersistentItemData>();
        public List<BreakableEnvironmentItem.PersistentBreakableData> Breakables = new List<BreakableEnvironmentItem.PersistentBreakableData>();
        public List<Money.PersistentMoneyData> Money = new List<Money.PersistentMoneyData>();

        /// <summary>
        /// States of env items like containers, doors, covers, windows, etc.
        /// </summary>
        public List<EnvironmentItem.PersistentEnvironmentItemData> States = new List<EnvironmentItem.PersistentEnvironmentItemData>();

        public List<TreasureChest.PersistentChestData> Chests = new List<TreasureChest.PersistentChestData>();

        /// <summary>
        /// Blocks state data such as IsOpen.
        /// </summary>
        public List<BuildingBlock.PersistentBlockData> Blocks = new List<BuildingBlock.PersistentBlockData>();

        public List<Enemy.PersistentEnemyData> Enemies = new List<Enemy.PersistentEnemyData>();

        /// <summary>
        /// A list of floor numbers that will be available on a floor indicator
        /// </summary>
        public List<int> AvailableFloors = new List<int>();

        /// <summary>
        /// A list of discovered maps for each floor.
        /// </summary>
        public Dictionary<int, SerializableMapSquare.MapBundle> FloorMaps = new Dictionary<int, SerializableMapSquare.MapBundle>();

        public Dictionary<string, string> Merchants = new Dictionary<string, string>(); 

        /// <summary>
        /// This one stores a counter for spent countable dialogue rows (on dialogues that are set to countable)
        /// </summary>
        public Dictionary<string, Dialogue.PersistentDialogueData> Dialogues = new Dictionary<string, Dialogue.PersistentDialogueData>();

        public List<int> ReversedWatercourses = new List<int>();
        public Dictionary<int, int> BloodChannelLevels = new Dictionary<int, int>(); 

        /// <summary>
        /// Stores the extras of movable structures by their item id.
        /// </summary>
        public Dictionary<string, string> MovableStructures = new Dictionary<string, string>();

        public SerializableMapSquare.MapBundle GetFloorMap(int floorNumber)
        {
            SerializableMapSquare.MapBundle map;
            FloorMaps.TryGetValue(floorNumber, out map);
            if (map == null)
            {
                map = new SerializableMapSquare.MapBundle();
                if (FloorMaps.ContainsKey(floorNumber))
                    FloorMaps.Remove(floorNumber);
				FloorMaps.Add(floorNumber, map);
            }

            return map;
        }

        public Dialogue.PersistentDialogueData GetDialogueData(string dialogueName)
        {
            Dialogue.PersistentDialogueData dialogueData;
            Dialogues.TryGetValue(dialogueName, out dialogueData);
            if (dialogueData == null)
            {
                dialogueData = new Dialogue.PersistentDialogueData();
                if (Dialogues.ContainsKey(dialogueName))
                    Dialogues.Remove(dialogueName);
				Dialogues.Add(dialogueName, dialogueData);
            }
            return dialogueData;
        }
    }

    #endregion
}
