using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Music attack to allow the user to walk through water.
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Moses", 1)]
public class Moses : MusicAttack
{
	public BlockEffect EffectPrefab;
	
	#region Cache
	/// <summary>
	/// Per-frame caches, reset in ManualUpdate. _cachedAffectedBlocks survives the reset but is
	/// rebuilt because the flag is cleared. ClearCache drops it outright.
	/// </summary>
	private bool _checkedAffectedBlocksThisFrame;
	private HashSet<MusicPlayer> _checkedPlayerBlocksThisFrame = new HashSet<MusicPlayer>();
	private HashSet<BuildingBlock> _cachedAffectedBlocks;
	private Dictionary<MusicPlayer, HashSet<BuildingBlock>> _cachedPlayerBlocks = new Dictionary<MusicPlayer, HashSet<BuildingBlock>>();
	#endregion Cache
	
	public override bool UseBy(PlayerCharacter player)
	{
		var result = base.UseBy(player);
		// Started on LevelData so the wall refresh runs after this frame ends.
		LevelData.StartCoroutine(UpdateWallsLater());
		return result;
	}
	
	// We only allow it to be played on underwater maps.
	public override bool CanUse(PlayerCharacter player, int level)
	{
		if (!LevelData || !LevelData.ActiveEnvironmentDamage || !LevelData.ActiveEnvironmentDamage.IsUnderwater)
		{
			return false;
		}
		return base.CanUse(player, level);
	}
	
	public override void OnEnable()
	{
		base.OnEnable();
		// The flag keeps this receiver from being added twice when OnEnable runs again.
		// ManualUpdate is what resets the caches each frame.
		if (!ManualUpdateReceiverAdded)
		{
			ManualUpdateReceiverAdded = true;
			LevelData.ManualUpdateReceivers.Add(this);
		}
		LevelData.UpdateStepSensitiveItems();
	}
	
	/// <summary>
	/// Static, so the list is shared by every Moses instance. Destroying any one instance destroys
	/// all listed effects.
	/// </summary>
	private static List<BlockEffect> _effectInstances = new List<BlockEffect>();
	public override void OnDestroy()
	{
		base.OnDestroy();
		// Walks backward so that RemoveAt does not shift entries that have not been visited yet.
		for (var i = _effectInstances.Count - 1; i >= 0; i--)
		{
			var effect = _effectInstances[i];
			if (effect)
			{
				Destroy(effect.gameObject);
			}
			_effectInstances.RemoveAt(i);
		}
		// LevelData may already be destroyed here. Coroutines run on LevelData, so they outlive
		// this component.
		if (LevelData)
		{
			LevelData.UpdateLimitedVisibility();
			LevelData.StartCoroutine(UpdateWallsLater());
			LevelData.UpdateStepSensitiveItems();
		}
	}
	
	public override void HandleVisualEffect()
	{
		if (EffectPrefab == null)
		{
			return;
		}
		var musicInstances = GetAllMusicPlayers();
		for (var i = 0; i < musicInstances.Count; i++)
		{
			var instance = musicInstances[i];
			// Effects are built once per player. A player keeps its existing ones until
			// EffectInstances is emptied.
			if (instance.EffectInstances.Count > 0)
			{
				continue;
			}
			var effectPositions = GetPlayerEffectsCoordinates(instance);
			for (var j = 0; j < effectPositions.Count; j++)
			{
				var effectPosition = effectPositions[j];
				var effectInstance = Instantiate(EffectPrefab);
				effectInstance.transform.position = effectPosition;
				effectInstance.transform.localScale = Vector3.one;
				effectInstance.transform.rotation = Quaternion.identity;
				effectInstance.AssignedAttack = this;
				effectInstance.AssignedPlayer = instance;
				effectInstance.SetVirtualParent(instance.Player);
				effectInstance.OnEnable();
				instance.EffectInstances.Add(effectInstance);
				_effectInstances.Add(effectInstance);
			}
			// Rearange them the way we want.
			_effectInstances.Sort((c1, c2) => {
				if (c1 == null || c2 == null)
				{
					return 0;
				}
				return c1.Order.CompareTo(c2.Order);
			});
			LevelData.UpdateLimitedVisibility();
		}
		LevelData.StartCoroutine(UpdateWallsLater());
	}
	
	// In case the impact is not completed when the transition is done, we have a little bit more time to figure it out after the whole effect is showing.
	private IEnumerator CheckUnderwaterStuffLater()
	{
		// Waits for the end of the frame so the walls set up in UpdateWallsLater are in place
		// first.
		yield return new WaitForEndOfFrame();
		// Lock the active streams now, since we show details about that right after.
		LevelData.GroupControls.CheckCameraEffect();
		foreach (var directionalStream in LevelData.DirectionalStreams)
		{
			directionalStream.IsFlowing();
		}
		foreach (var underwaterEffect in LevelData.UnderwaterEffects)
		{
			underwaterEffect.IsActive();
		}
		LevelData.UpdateLimitedVisibility();
	}
	
	private IEnumerator UpdateWallsLater()
	{
		yield return new WaitForEndOfFrame();
		
		// Two passes: every effect updates its coordinates before any effect builds walls.
		for (var i = 0; i < _effectInstances.Count; i++)
		{
			var effectInstance = _effectInstances[i];
			if (!effectInstance)
			{
				continue;
			}
			effectInstance.UpdateCoordinates();
		}
		for (var i = 0; i < _effectInstances.Count; i++)
		{
			var effectInstance = _effectInstances[i];
			if (!effectInstance)
			{
				continue;
			}
			effectInstance.UpdateWalls();
		}
		
		// Refresh all current obstructions.
		foreach (var enemy in LevelData.Enemies)
		{
			enemy.LandOrTakeOff(null, null);
		}
		
		// Since the walls cross the statistics/targeting area, we delay it until the framework is updated.
		LevelData.StartCoroutine(CheckUnderwaterStuffLater());
	}
	
	public override void ManualUpdate()
	{
		base.ManualUpdate();
		// Clears the per-player marker and the stored sets together, so a cache hit needs both.
		_checkedPlayerBlocksThisFrame.Clear();
		_cachedPlayerBlocks.Clear();
		_checkedAffectedBlocksThisFrame = false;
	}
	
	public void ClearCache()
	{
		_cachedAffectedBlocks = null;
		_checkedAffectedBlocksThisFrame = false;
	}
	
	public HashSet<BuildingBlock> GetAllAffectedBlocks()
	{
		// A hit needs both the flag and a set. After ClearCache the set is null, so the blocks are
		// recomputed.
		if (_checkedAffectedBlocksThisFrame && _cachedAffectedBlocks != null)
		{
			return _cachedAffectedBlocks;
		}
		
		_checkedAffectedBlocksThisFrame = true;
		
		var result = new HashSet<BuildingBlock>();
		var musicInstances = GetAllMusicPlayers();
		
		for (var i = 0; i < musicInstances.Count; i++)
		{
			var instance = musicInstances[i];
			var instanceBlocks = GetPlayerBlocks(instance);
			foreach (var block in instanceBlocks)
			{
				if (result.Contains(block) || IsBlockCanceled(block))
				{
					continue;
				}
				result.Add(block);
			}
		}
		
		_cachedAffectedBlocks = result;
		
		return result;
	}
	
	public HashSet<BuildingBlock> GetPlayerBlocks(MusicPlayer musicPlayer)
	{
		var result = new HashSet<BuildingBlock>();
		
		if (_checkedPlayerBlocksThisFrame.Contains(musicPlayer) && _cachedPlayerBlocks.TryGetValue(musicPlayer, out result))
		{
			return result;
		}
		
		_checkedPlayerBlocksThisFrame.Add(musicPlayer);
		
		// A hack to make sure we get the future coordinates.
		musicPlayer.Player.UpdateFutureCoordinates();
		// The radius is LevelMultipliers[level] rounded to an int. It is taken while the future
		// coordinates are active.
		var blocksAround = LevelData.GetSquareRangeFrom(musicPlayer.Player.FloorNumber, musicPlayer.Player.GridX, musicPlayer.Player.GridZ, Mathf.RoundToInt(LevelMultipliers[musicPlayer.PersistentData.Level]));
		
		for (var i = 0; i < blocksAround.Count; i++)
		{
			var block = blocksAround[i];
			if (result.Contains(block) || IsBlockCanceled(block))
			{
				continue;
			}
			result.Add(block);
		}
		
		// Must stay after GetSquareRangeFrom so the range uses future coordinates and the player
		// is left on its current ones.
		musicPlayer.Player.UpdateCoordinates();
		
		// Dictionary.Add throws on a duplicate key. The marker check above returns early for a
		// player already stored this frame.
		_cachedPlayerBlocks.Add(musicPlayer, result);
		
		return result;
	}
	
	// Note that we cannot use blocks, since we need the virtual transform.
	public List<Vector3> GetPlayerEffectsCoordinates(MusicPlayer musicPlayer)
	{
		var result = new List<Vector3>();
		var block = LevelData.GetBlockByCoordinates(musicPlayer.Player.GetRealPosition());
		if (block == null)
		{
			return result;
		}
		// With a radius of 1 this yields 9 positions, center first. A radius of 2 yields 25
		// positions.
		var level = Mathf.RoundToInt(LevelMultipliers[musicPlayer.PersistentData.Level]);
		
		// We create the "final" effect, that is to be copied before each instantiation.
		var blockPosition = block.GetCenterPosition();
		result.Add(blockPosition);
		
		if (level <= 0)
		{
			return result;
		}
		
		// We create all other effects at once.
		for (var i = -level; i <= level; i++)
		{
			for (var j = -level; j <= level; j++)
			{
				if (i == 0 && j == 0)
				{
					continue;
				}
				// Offsets are whole squares at the center's height.
				result.Add(new Vector3(blockPosition.x + i * LevelData.SquareSize, blockPosition.y, blockPosition.z + j * LevelData.SquareSize));
			}
		}
		
		return result;
	}
	
	public override bool IsInRange(Vector3 targetPosition, MusicPlayer musicPlayer)
	{
		// Get the anchor, we ask because the convertion we want, to floor/x/z, exists already through this method.
		var candidateAnchor = AnchoredItem.Anchor.PositionToAnchor(targetPosition);
		
		// Level 0 has a special case, same as with the heal spell.
		if (musicPlayer.PersistentData.Level <= 0)
		{
			// Just in case we use this in different way.
			musicPlayer.Player.UpdateFutureCoordinates();
			// At level 0 only the player's own block counts.
			return musicPlayer.Player.SharesBlockWith(candidateAnchor);
		}
		
		// The level, however, is spread by dimension.
		if (musicPlayer.Player.FloorNumber != candidateAnchor.FloorNumber)
		{
			return false;
		}
		
		// Next is obvious.
		var level = (int) LevelMultipliers[musicPlayer.PersistentData.Level];
		// A square range: level 1 covers the 3x3 squares around the player on the same floor.
		return Mathf.Abs(musicPlayer.Player.GridX - candidateAnchor.GridX) <= level && Mathf.Abs(musicPlayer.Player.GridZ - candidateAnchor.GridZ) <= level;
	}
	
	public override bool IsInDrySpot(Vector3 targetPosition)
	{
		CheckDependencies();
		var block = LevelData.GetBlockByCoordinates(targetPosition);
		if (!block)
		{
			return false;
		}
		
		if (IsBlockCanceled(TargetBlock))
		{
			return false;
		}
		
		var affectedBlocks = GetAllAffectedBlocks();
		return affectedBlocks.Contains(block);
	}
	
	public bool IsBlockCanceled(BuildingBlock block)
	{
		// A null block is never treated as canceled.
		if (!block)
		{
			return false;
		}
		
		// An enemy triggers, when they are able, that renders the water active.
		for (var i = 0; i < block.ClaimedBy.Count; i++)
		{
			var item = block.ClaimedBy[i];
			var enemy = item as Enemy;
			// Any claiming enemy with CancelsMoses cancels the block.
			if (enemy && enemy.CancelsMoses)
			{
				return true;
			}
		}
		
		return false;
	}
}
