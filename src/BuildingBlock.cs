/*
 * Represents one grid cell of a multi-floor level and answers whether something blocks entering,
 * walking through or throwing into it. When enabled, the block registers itself in LevelData's
 * BlockMap at its floor and grid coordinates. GetObstruction checks claimers or characters first
 * and then child items. GetObstructionFrom adds edge checks between two adjacent blocks through
 * CheckWallItems, and GetWalkableNeighbours filters the direct neighbours with those checks.
 * Results are memoised against the ObstructionRequest instance, so reusing one request object
 * returns the stored answer until ClearCache runs on enable, claim or unclaim. Editor-time helpers
 * pick wall and pillar prefabs and decide whether a side needs a wall, based on which neighbours
 * are missing or marked IsAbbys.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

[AddComponentMenu("Seven Mages/Game/Building Block")]
[System.Serializable]
public class BuildingBlock : AnchoredItem
{
    /// <summary>
    /// Serializable record of the block's grid coordinates plus its Mapped and Visited flags.
    /// UpdateCoordinates copies the coordinates into it, and ClaimBy sets both flags when a
    /// PlayerCharacter claims the block.
    /// </summary>
    [System.Serializable]
    public class PersistentBlockData
    {
        [HideInInspector]
        public int FloorNumber;
        [HideInInspector]
        public int GridX;
        [HideInInspector]
        public int GridZ;
        [HideInInspector]
        public bool Mapped;
        [HideInInspector]
        public bool Visited;
    }
    /// <summary>
    /// Limits which axis a walking Character or GroupControls may move along through this block.
    /// With OnlyZ, GetObstructionFrom reports the floor as blocking any step that changes X. With
    /// OnlyX, it blocks any step that changes Z. None leaves movement to the other checks.
    /// </summary>
    public enum AxisRestriction
    {
        None = 0,
        OnlyX = 1,
        OnlyZ = 2
    }
    /// <summary>
    /// Holds the coordinates and exploration state. FilterWalkableNeighbours reads Mapped and
    /// Visited when a request sets MappedOnly or VisitedOnly.
    /// </summary>
    [HideInInspector]
    public PersistentBlockData PersistentData;

    /// <summary>
    /// Prefabs read by the wall and pillar builder helpers below. WallPrefabs is cycled by grid
    /// position in GetWallPrefab, and each Special* field, when set, replaces the generic prefab
    /// for its direction or corner.
    /// </summary>
    public GameObject FloorPrefab;
    public List<GameObject> WallPrefabs;
    public GameObject CeilingPrefab;
    public GameObject CentralPillarPrefab;
    public GameObject Pillar90Prefab;
    public GameObject Pillar180Prefab;
    public GameObject Pillar270Prefab;

    public GameObject SpecialEastWallPrefab;
    public GameObject SpecialWestWallPrefab;
    public GameObject SpecialNorthWallPrefab;
    public GameObject SpecialSouthWallPrefab;

    public GameObject SpecialNorthEastPillar90Prefab;
    public GameObject SpecialSouthEastPillar90Prefab;
    public GameObject SpecialNorthWestPillar90Prefab;
    public GameObject SpecialSouthWestPillar90Prefab;
    public GameObject SpecialEastPillar180Prefab;
    public GameObject SpecialWestPillar180Prefab;
    public GameObject SpecialNorthPillar180Prefab;
    public GameObject SpecialSouthPillar180Prefab;
    public GameObject SpecialNorthEastPillar270Prefab;
    public GameObject SpecialSouthEastPillar270Prefab;
    public GameObject SpecialNorthWestPillar270Prefab;
    public GameObject SpecialSouthWestPillar270Prefab;
    /// <summary>
    /// When set, NeedsNewWall reports that a side needs no wall if one of that side's corners
    /// qualifies for a 90 pillar, so the pillar stands in for the wall there. The 180 and 270 flags
    /// work the same way, with extra checks on the pillar's rotation.
    /// </summary>
    public bool Pillar90IsWall;
    public bool Pillar180IsWall;
    public bool Pillar270IsWall;

    /// <summary>
    /// Floor is the source of LowerFloorCollider, of the TrapDoor lookup and of the item returned
    /// for axis-restricted moves. UpperFloor feeds UpperFloorCollider when HasTwoLevels is set.
    /// </summary>
    [HideInInspector]
    public GameObject Floor;
    [HideInInspector]
    public GameObject UpperFloor;
    [HideInInspector]
    public GameObject Ceiling;
    /// <summary>
    /// Looked up lazily from Floor by IsOpenAbbys. GetObstruction may return it as the obstruction
    /// of an open abyss when the request includes open trapdoors.
    /// </summary>
    [HideInInspector]
    public TrapDoor TrapDoor;

    /// <summary>
    /// Per-block caches of occupants. They are not serialized and are reset to null by ClearCache,
    /// so a null value means they must be rebuilt by whoever fills them.
    /// </summary>
    [System.NonSerialized]
    [HideInInspector]
    public List<PlayerCharacter> CachedBlockMembers;
    [System.NonSerialized]
    [HideInInspector]
    public List<Character> CachedBlockCharacters;

    /// <summary>
    /// Memo for GetObstruction and GetChildObstruction. It is keyed by reference equality on the
    /// request, so a newly built ObstructionRequest always misses even if its flags match.
    /// ClearCache resets it.
    /// </summary>
    private ObstructionRequest _obstructionCachedForRequest;
    private EnvironmentItem _cachedObstruction;
    /// <summary>
    /// Holds the last result returned by GetObstructionFrom. It is reset by ClearCache.
    /// </summary>
    private EnvironmentItem _cachedObstructionFrom;
    /// <summary>
    /// Memo for GetWalkableNeighbours, keyed by the request reference in the same way as the
    /// obstruction memo.
    /// </summary>
    private ObstructionRequest _neighboursCachedForRequest;
    private List<BuildingBlock> _cachedNeighbours;

    /// <summary>
    /// Minimap-only shortcut. It is filled when GetChildObstruction finds an obstruction for a
    /// Minimap requester, and is then returned to later Minimap requests until ClearCache clears
    /// the flag.
    /// </summary>
    private EnvironmentItem _minimapCachedObstruction;
    private bool _minimapObstructionCached;

    /// <summary>
    /// Wall and pillar objects this block owns, keyed by side or corner. They are filled by
    /// AddWallWithDirection and AddPillarWithDirection and emptied by the Destroy* helpers. The
    /// lookups also fall back to a neighbour's matching entry.
    /// </summary>
    [HideInInspector]
    public Dictionary<CompassDirection, GameObject> Walls = new Dictionary<CompassDirection, GameObject>();
    [HideInInspector]
    public Dictionary<CompassDirection, GameObject> Pillars = new Dictionary<CompassDirection, GameObject>();
    /// <summary>
    /// Items that currently occupy this block. Each entry is mirrored by this block appearing in
    /// the claimer's ClaimedBlocks, and ClaimBy and Unclaim keep both sides in step.
    /// </summary>
    [System.NonSerialized]
    [HideInInspector]
    public List<EnvironmentItem> ClaimedBy = new List<EnvironmentItem>();
    /// <summary>
    /// Environment items belonging to this block, scanned in list order by every obstruction and
    /// type lookup here. Most loops skip entries that compare equal to null.
    /// </summary>
    [System.NonSerialized]
    [HideInInspector]
    public List<EnvironmentItem> AllChildren = new List<EnvironmentItem>();
    /// <summary>
    /// Per-side memo for CheckWallItems. A stored null means no item faces that side, and a stored
    /// item is the last non-SharpSticks item seen on that side.
    /// </summary>
    private Dictionary<CompassDirection, EnvironmentItem> _cachedWallObstructions = new Dictionary<CompassDirection, EnvironmentItem>();
    /// <summary>
    /// Direct neighbours, fetched from LevelData on first use by GetWalkableNeighbours and reused
    /// after that.
    /// </summary>
    private List<BuildingBlock> _walkableNeighbours = new List<BuildingBlock>();

    /// <summary>
    /// Top surfaces of the lower and upper floors. CheckFloorColliders resolves them, and
    /// GetCenterPosition and IsHeightInUpperLevel read them.
    /// </summary>
    [System.NonSerialized]
    [HideInInspector]
    public Collider LowerFloorCollider;
    [System.NonSerialized]
    [HideInInspector]
    public Collider UpperFloorCollider;
    /// <summary>
    /// Set once CheckFloorColliders has found a Floor to search, after which that method returns at
    /// once.
    /// </summary>
    [HideInInspector]
    public bool CollidersChecked;

    public AxisRestriction LowerAxisRestriction;
    public AxisRestriction UpperAxisRestriction;

    /// <summary>
    /// IsAbbys makes the block count as missing for wall and pillar placement and is the
    /// precondition of IsOpenAbbys. HasTwoLevels turns on the upper-level height checks.
    /// </summary>
    public bool IsAbbys;
    public bool IsWater;
    public bool IsFrozen;
    public bool IsProtective;
    public bool HasTwoLevels;

    /// <summary>
    /// Blocks with this set are dropped from neighbour lists when a request sets FastTravelOnly.
    /// </summary>
    public bool DisableFastTravel;

    /// <summary>
    /// Bundle of flags describing what counts as an obstruction. Each block memoises its last
    /// answer against the instance, so a search that reuses one request gets stored answers, while
    /// code that must see fresh state should build a new request or call ClearCache.
    /// </summary>
    public class ObstructionRequest
    {
        [HideInInspector]
        public LevelDataDependent Requester;
        [HideInInspector]
        public bool WalkingObstructions;
        [HideInInspector]
        public bool ThrowingObstructions;

        /// <summary>
        /// Chooses where characters are found: from this block's ClaimedBy list when true, or from
        /// LevelData.GetBlockCharacters when false.
        /// </summary>
        [HideInInspector]
        public bool UseClaims;
        [HideInInspector]
        public bool IncludeEnemies;
        [HideInInspector]
        public bool IncludePlayers;
        [HideInInspector]
        public bool IncludeCivillians;
        [HideInInspector]
        public bool IncludeOpenTrapdoors;
        [HideInInspector]
        public bool IncludeHiddenEnemies;
        [HideInInspector]
        public bool IncludePushObstructions;
        [HideInInspector]
        public bool IncludeOpenDoors;

        /// <summary>
        /// DelayCharacters makes GetObstruction check child items before characters.
        /// DelayBasicObstructions makes GetObstructionFrom run GetObstruction after the edge checks
        /// instead of before them.
        /// </summary>
        [HideInInspector]
        public bool DelayCharacters;
        [HideInInspector]
        public bool DelayBasicObstructions;

        /// <summary>
        /// Items that never count as obstructions. It may be null, and it is shared, not copied, by
        /// the copy constructor.
        /// </summary>
        [HideInInspector]
        public HashSet<EnvironmentItem> ItemsToExclude;

        [HideInInspector]
        public bool MappedOnly;
        [HideInInspector]
        public bool VisitedOnly;
        [HideInInspector]
        public bool FastTravelOnly;
        [HideInInspector]
        public bool AvoidDrySpots;
        /// <summary>
        /// Makes FilterWalkableNeighbours pass this request through unchanged instead of building
        /// its own reduced walking or throwing request.
        /// </summary>
        [HideInInspector]
        public bool DoNotOverride;

        public ObstructionRequest()
        {
        }

        /// <summary>
        /// A null source leaves every field at its default. ItemsToExclude is copied by reference,
        /// so both requests share one set. GetObstructionFrom uses this constructor to derive a
        /// variant with a changed IncludePushObstructions.
        /// </summary>
        public ObstructionRequest(ObstructionRequest originalRequest)
        {
            if (originalRequest == null)
            {
                return;
            }
            this.Requester = originalRequest.Requester;
            this.WalkingObstructions = originalRequest.WalkingObstructions;
            this.ThrowingObstructions = originalRequest.ThrowingObstructions;
            this.UseClaims = originalRequest.UseClaims;
            this.IncludeEnemies = originalRequest.IncludeEnemies;
            this.IncludePlayers = originalRequest.IncludePlayers;
            this.IncludeCivillians = originalRequest.IncludeCivillians;
            this.IncludeOpenTrapdoors = originalRequest.IncludeOpenTrapdoors;
            this.IncludeHiddenEnemies = originalRequest.IncludeHiddenEnemies;
            this.IncludePushObstructions = originalRequest.IncludePushObstructions;
            this.IncludeOpenDoors = originalRequest.IncludeOpenDoors;
            this.DelayCharacters = originalRequest.DelayCharacters;
            this.DelayBasicObstructions = originalRequest.DelayBasicObstructions;
            this.ItemsToExclude = originalRequest.ItemsToExclude;
            this.MappedOnly = originalRequest.MappedOnly;
            this.VisitedOnly = originalRequest.VisitedOnly;
            this.FastTravelOnly = originalRequest.FastTravelOnly;
            this.AvoidDrySpots = originalRequest.AvoidDrySpots;
            this.DoNotOverride = originalRequest.DoNotOverride;
        }
    }

    /// <summary>
    /// Only removes the block from the BuildingBlocks list, and only while LevelData exists; the
    /// BlockMap entry written in OnEnable is left as it is.
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();
        if (LevelDataDependent.LevelData)
        {
            LevelDataDependent.LevelData.BuildingBlocks.Remove(this);
        }
    }

    /// <summary>
    /// Registers the block at its floor and grid cell in BlockMap and BlockCacheMap. This needs
    /// LevelData to be set and the coordinates to be inside the map bounds. The Contains check
    /// keeps BuildingBlocks free of duplicates across repeated enables.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        LevelDataDependent.LevelData.BlockMap[FloorNumber, GridX, GridZ] = this;
        LevelDataDependent.LevelData.BlockCacheMap[FloorNumber, GridX, GridZ] = true;
        if (!LevelDataDependent.LevelData.BuildingBlocks.Contains(this))
        {
            LevelDataDependent.LevelData.BuildingBlocks.Add(this);
        }
        ClearCache();
    }

    /// <summary>
    /// Runs after the base update so that the persistent record holds the block's current floor and
    /// grid values.
    /// </summary>
    public override void UpdateCoordinates()
    {
        base.UpdateCoordinates();
        PersistentData.FloorNumber = FloorNumber;
        PersistentData.GridX = GridX;
        PersistentData.GridZ = GridZ;
    }

    /// <summary>
    /// Works only in the editor outside play mode and returns without doing anything otherwise.
    /// After clearing the tracked walls, ceiling and pillars, it also destroys any remaining Wall
    /// or Pillar children that were not listed in the dictionaries.
    /// </summary>
    public void DestroyChildren()
    {
        if (!Application.isEditor)
        {
            return;
        }
        if (Application.isPlaying)
        {
            return;
        }
        DestroyWallsAndCeiling();
        DestroyPillars();
        // Walks the children backwards because DestroyImmediate removes a child at once, which
        // would shift the indices of the ones still to visit.
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            Transform child = transform.GetChild(i);
            EnvironmentItem childItem = child.GetComponent<EnvironmentItem>();
            if (childItem != null)
            {
                if (childItem.Type == EnvironmentItem.ItemType.Wall)
                {
                    DestroyImmediate(child.gameObject);
                }
                else if (childItem.Type == EnvironmentItem.ItemType.Pillar)
                {
                    DestroyImmediate(child.gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Destroys the ceiling and every tracked wall, then clears the dictionary. Any exception is
    /// caught and logged, so a failure leaves Walls partly destroyed and not cleared.
    /// </summary>
    public void DestroyWallsAndCeiling()
    {
        try
        {
            if (Ceiling)
            {
                DestroyImmediate(Ceiling);
                Ceiling = null;
            }
            foreach (KeyValuePair<CompassDirection, GameObject> wallKvp in Walls)
            {
                if (wallKvp.Value)
                {
                    DestroyImmediate(wallKvp.Value.gameObject);
                }
            }
            // Clearing happens after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            Walls.Clear();
        }
        catch (System.Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Same pattern as DestroyWallsAndCeiling, applied to the tracked pillars.
    /// </summary>
    public void DestroyPillars()
    {
        try
        {
            foreach (KeyValuePair<CompassDirection, GameObject> pillarKvp in Pillars)
            {
                if (pillarKvp.Value)
                {
                    DestroyImmediate(pillarKvp.Value.gameObject);
                }
            }
            Pillars.Clear();
        }
        catch (System.Exception e)
        {
            Debug.Log(e.ToString());
        }
    }

    /// <summary>
    /// Resets every per-request and per-side memo of this block only. The stored minimap item and
    /// _walkableNeighbours are not touched, and neighbours keep their own caches.
    /// </summary>
    public void ClearCache()
    {
        _cachedWallObstructions.Clear();
        _cachedObstruction = null;
        _obstructionCachedForRequest = null;
        _cachedNeighbours = null;
        _neighboursCachedForRequest = null;
        _cachedObstructionFrom = null;
        _minimapObstructionCached = false;
        CachedBlockMembers = null;
        CachedBlockCharacters = null;
    }

    /// <summary>
    /// Returns the item on the given side of this block that blocks the request, or null. The
    /// per-side cache is tried first except for GroupControls requesters. A cached item that fails
    /// every flag test falls through to a full scan of AllChildren instead of returning null.
    /// </summary>
    public EnvironmentItem CheckWallItems(CompassDirection direction, ObstructionRequest request)
    {
        EnvironmentItem cachedValue;
        if (!(request.Requester is GroupControls))
        {
            if (_cachedWallObstructions.TryGetValue(direction, out cachedValue))
            {
                // A stored null, or a destroyed item that compares as null, means the last scan
                // found nothing on this side, so the answer is null without scanning.
                if (cachedValue == null)
                {
                    return null;
                }
                if (request.WalkingObstructions && !cachedValue.WalkThrough)
                {
                    return cachedValue;
                }
                // Throwing is blocked by items that are not ThrowThrough, and also by doors when
                // the requester is an Attack, even if they are ThrowThrough. Items that are
                // WalkThrough never block a throw.
                if (request.ThrowingObstructions && (!cachedValue.ThrowThrough || ((request.Requester is Attack) && (cachedValue is Door))) && !cachedValue.WalkThrough)
                {
                    return cachedValue;
                }
                if (request.IncludePushObstructions && cachedValue is PushObstruction)
                {
                    return cachedValue;
                }
                if (request.IncludeOpenDoors && cachedValue is Door)
                {
                    return cachedValue;
                }
            }
        }
        // Records whether any non-SharpSticks item faces this side. Each such item also overwrites
        // the cache, so the cache ends up holding the last one scanned, or the one that caused an
        // early return.
        bool foundDirection = false;
        for (int i = 0; i < AllChildren.Count; i++)
        {
            EnvironmentItem envItem = AllChildren[i];
            if (envItem == null)
            {
                continue;
            }
            // SharpSticks are handled separately from ordinary edge items. They block only when
            // they lie on the surface the requester stands on: the ceiling for an upside-down
            // requester, the floor otherwise.
            bool isObstruction = envItem is SharpSticks;
            if (envItem.Direction == direction && !isObstruction)
            {
                foundDirection = true;
                AddOrUpdateCachedObstruction(direction, envItem);
            }
            // A GroupControls requester takes its orientation from the active group through
            // LevelData. Any other requester that is not Attackable counts as upright.
            bool flippedRequester = false;
            if (request.Requester is Attackable)
            {
                flippedRequester = (request.Requester as Attackable).IsUpsideDown;
            }
            else if (request.Requester is GroupControls && LevelDataDependent.LevelData && LevelDataDependent.LevelData.ActivePlayer)
            {
                flippedRequester = LevelDataDependent.LevelData.IsActiveGroupUpsideDown();
            }
            if (envItem.Direction == direction)
            {
                if (request.WalkingObstructions && !isObstruction && !envItem.WalkThrough)
                {
                    return envItem;
                }
                // Example: sticks of type ItemOnFloor on the East side block an upright requester
                // moving through East, but let an upside-down requester pass.
                if (isObstruction && (((envItem.Type == EnvironmentItem.ItemType.ItemOnCeiling) && flippedRequester) || ((envItem.Type == EnvironmentItem.ItemType.ItemOnFloor) && !flippedRequester)))
                {
                    return envItem;
                }
                if (request.ThrowingObstructions && (!envItem.ThrowThrough || ((request.Requester is Attack) && (envItem is Door))) && !envItem.WalkThrough)
                {
                    return envItem;
                }
                else if (request.IncludePushObstructions && envItem is PushObstruction)
                {
                    return envItem;
                }
                else if (request.IncludeOpenDoors && envItem is Door)
                {
                    return envItem;
                }
            }
        }
        // The second pass also counts SharpSticks, so a side holding only sticks is not cached as
        // empty and the sticks are judged again on every call.
        if (!foundDirection)
        {
            for (int i = 0; i < AllChildren.Count; i++)
            {
                EnvironmentItem envItem = AllChildren[i];
                if (envItem)
                {
                    if (envItem.Direction == direction)
                    {
                        foundDirection = true;
                    }
                }
            }
        }
        // Caches null for this side only when nothing at all faces it, which lets later calls
        // return null from the cache right away.
        if (!foundDirection)
        {
            AddOrUpdateCachedObstruction(direction, null);
        }
        return null;
    }

    /// <summary>
    /// Replaces the cached entry for a side only when the value actually differs; removing and then
    /// adding has the same effect as assigning through the indexer.
    /// </summary>
    public void AddOrUpdateCachedObstruction(CompassDirection direction, EnvironmentItem wallObstruction)
    {
        EnvironmentItem oldValue;
        if (_cachedWallObstructions.TryGetValue(direction, out oldValue))
        {
            if (oldValue != wallObstruction)
            {
                _cachedWallObstructions.Remove(direction);
                _cachedWallObstructions.Add(direction, wallObstruction);
            }
        }
        else
        {
            _cachedWallObstructions.Add(direction, wallObstruction);
        }
    }

    public void ClearCachedObstruction(CompassDirection direction)
    {
        ClearCachedObstruction(direction, true);
    }

    /// <summary>
    /// Clears both halves of a shared edge. For example, clearing North here also clears South on
    /// the north neighbour. The neighbour call passes false so the clearing does not bounce back.
    /// Diagonal directions clear only this block.
    /// </summary>
    private void ClearCachedObstruction(CompassDirection direction, bool clearNeighbour)
    {
        EnvironmentItem oldValue;
        if (_cachedWallObstructions.TryGetValue(direction, out oldValue))
        {
            _cachedWallObstructions.Remove(direction);
        }
        if (!clearNeighbour)
        {
            return;
        }
        switch (direction)
        {
            case CompassDirection.North:
                BuildingBlock northNeighbour = LevelDataDependent.LevelData.GetNorthNeighbour(FloorNumber, GridX, GridZ);
                if (northNeighbour)
                {
                    northNeighbour.ClearCachedObstruction(CompassDirection.South, false);
                }
                break;
            case CompassDirection.South:
                BuildingBlock southNeighbour = LevelDataDependent.LevelData.GetSouthNeighbour(FloorNumber, GridX, GridZ);
                if (southNeighbour)
                {
                    southNeighbour.ClearCachedObstruction(CompassDirection.North, false);
                }
                break;
            case CompassDirection.West:
                BuildingBlock westNeighbour = LevelDataDependent.LevelData.GetWestNeighbour(FloorNumber, GridX, GridZ);
                if (westNeighbour)
                {
                    westNeighbour.ClearCachedObstruction(CompassDirection.East, false);
                }
                break;
            case CompassDirection.East:
                BuildingBlock eastNeighbour = LevelDataDependent.LevelData.GetEastNeighbour(FloorNumber, GridX, GridZ);
                if (eastNeighbour)
                {
                    eastNeighbour.ClearCachedObstruction(CompassDirection.West, false);
                }
                break;
        }
    }

    /// <summary>
    /// Builds a fresh request each call, so the memo never hits, but the result is still stored
    /// against that new request.
    /// </summary>
    public bool CanThrowThere()
    {
        EnvironmentItem obstruction = GetObstruction(
            new ObstructionRequest()
            {
                ThrowingObstructions = true
            });
        return (obstruction == null);
    }

    /// <summary>
    /// While a MobileBridge is held, a block with a TrapDoor child accepts the throw whatever else
    /// stands there. Otherwise the answer comes from GetObstructionFrom, including the edge checks
    /// between the two blocks.
    /// </summary>
    public bool CanThrowThereFrom(BuildingBlock originBlock)
    {
        if (LevelDataDependent.LevelData.HeldItem is MobileBridge)
        {
            TrapDoor td = GetChildOfType<TrapDoor>();
            if (td)
            {
                return true;
            }
        }
        EnvironmentItem obstruction = GetObstructionFrom(
            originBlock,
            new ObstructionRequest()
            {
                ThrowingObstructions = true
            });
        return (obstruction == null);
    }

    /// <summary>
    /// A drop is safe when nothing blocks walking or throwing. Two exceptions apply when an item is
    /// given: a MobileBridge onto a block with a TrapDoor, and any item whose PrefabPath matches
    /// the RequiredItem of a FishFountain here. With a null item only the obstruction test counts.
    /// </summary>
    public bool IsSafeToDrop(InventoryItem item)
    {
        bool safe = (GetObstruction(new ObstructionRequest() { WalkingObstructions = true, ThrowingObstructions = true }) == null);
        if (item)
        {
            if (!safe)
            {
                if (item is MobileBridge)
                {
                    TrapDoor td = GetChildOfType<TrapDoor>();
                    if (td)
                    {
                        safe = true;
                    }
                }
            }
            if (!safe)
            {
                List<FishFountain> fishFountains = GetChildrenOfType<FishFountain>();
                foreach (FishFountain fountain in fishFountains)
                {
                    if (!fountain.RequiredItem)
                    {
                        continue;
                    }
                    if (fountain.RequiredItem.PersistentData.PrefabPath != item.PersistentData.PrefabPath)
                    {
                        continue;
                    }
                    safe = true;
                    break;
                }
            }
        }
        return safe;
    }

    /// <summary>
    /// Checks run in this order: the memo, the open-abyss shortcut, child items when
    /// DelayCharacters is set, claimers or characters, the minimap shortcut, then child items. The
    /// first hit wins. When nothing is found, null is stored against the request so repeated calls
    /// return at once.
    /// </summary>
    public EnvironmentItem GetObstruction(ObstructionRequest request)
    {
        if (request == _obstructionCachedForRequest)
        {
            return _cachedObstruction;
        }
        if (IsOpenAbbys())
        {
            // An open abyss with at most one child item, no claimers and no dragon transport on
            // the block ends the search early. It reports the TrapDoor only if the request
            // includes open trapdoors, otherwise null.
            if (AllChildren.Count <= 1)
            {
                if (ClaimedBy.Count <= 0)
                {
                    if (!LevelDataDependent.LevelData.DragonTransport || !LevelDataDependent.LevelData.DragonTransport.SharesBlockWith(this))
                    {
                        _cachedObstruction = request.IncludeOpenTrapdoors ? TrapDoor : null;
                        _obstructionCachedForRequest = request;
                        return _cachedObstruction;
                    }
                }
            }            
        }
        // With DelayCharacters set, a child obstruction takes priority over any character standing
        // here.
        if (request.DelayCharacters)
        {
            EnvironmentItem obstruction = GetChildObstruction(request);
            if (obstruction)
            {
                return obstruction;
            }
        }
        if (request.UseClaims)
        {
            if (ClaimedBy.Count > 0)
            {
                // Check for obstructions by other character
                for (int i = 0; i < ClaimedBy.Count; i++)
                {
                    // The first claimer that survives every filter below becomes the obstruction.
                    // Claimers do not have to be characters; any EnvironmentItem in ClaimedBy can
                    // be returned.
                    EnvironmentItem claimer = ClaimedBy[i];
                    if (!claimer)
                    {
                        continue;
                    }
                    if (claimer is Civillian)
                    {
                        if (!request.IncludeCivillians)
                        {
                            continue;
                        }
                    }
                    // Claimers at zero health or below never block.
                    if (claimer is Attackable)
                    {
                        if ((claimer as Attackable).GetHealth() <= 0)
                        {
                            continue;
                        }
                    }
                    if (claimer is PlayerCharacter)
                    {
                        // A player is ignored when players are excluded or the player is not
                        // Available. A player is also ignored by a pure throw request, meaning
                        // throwing without walking, while at most 4 items claim the block.
                        // Example: 3 claimers, so the throw passes; 5 claimers, so the player
                        // blocks.
                        if (!request.IncludePlayers || (claimer as PlayerCharacter).PersistentData.Availability != PlayerCharacter.PlayerAvailability.Available || (request.ThrowingObstructions && !request.WalkingObstructions && ClaimedBy.Count <= 4))
                        {
                            continue;
                        }
                    }
                    if (claimer is Enemy)
                    {
                        // A Medusa blocks every walking request, even one that excludes enemies.
                        // Other enemies are ignored when enemies are excluded, or when a
                        // non-walking request meets an enemy that CanDig and is not IsGroundBound.
                        if (!(claimer is Medusa) || !request.WalkingObstructions)
                        {
                            if (!request.IncludeEnemies || (!request.WalkingObstructions && (claimer as Enemy).CanDig && !(claimer as Enemy).IsGroundBound))
                            {
                                continue;
                            }
                        }
                    }
                    if (request.ItemsToExclude != null && request.ItemsToExclude.Contains(claimer))
                    {
                        continue;
                    }
                    if (request.Requester)
                    {
                        if (request.Requester is Character || request.Requester is GroupControls)
                        {
                            // For a Character or GroupControls requester, a claimer more than 2
                            // units higher or lower is ignored, for example one on the other level
                            // of a two-level block.
                            if (Mathf.Abs(request.Requester.transform.position.y - claimer.transform.position.y) > 2f)
                            {
                                continue;
                            }
                        }
                    }
                    _cachedObstruction = claimer;
                    _obstructionCachedForRequest = request;
                    return _cachedObstruction;
                }
            }
        }
        if (!request.UseClaims)
        {
            // Check for obstructions by other characters
            if (request.IncludePlayers || request.IncludeEnemies)
            {
                // Without claims, the occupants come from LevelData. UseClaims is always false on
                // this branch.
                List<Character> blockCharacters = LevelDataDependent.LevelData.GetBlockCharacters(this, request.Requester, request.IncludeHiddenEnemies, request.UseClaims);
                for (int j = 0; j < blockCharacters.Count; j++)
                {
                    Character character = blockCharacters[j];
                    // A character whose health minus ScheduledDamage is zero or below is ignored.
                    // For example, health 3 with scheduled damage 3 does not block.
                    if (character.GetHealth() - character.ScheduledDamage <= 0)
                    {
                        continue;
                    }
                    if (request.ItemsToExclude != null && request.ItemsToExclude.Contains(character))
                    {
                        continue;
                    }
                    if (request.Requester is Character || request.Requester is GroupControls)
                    {
                        if (Mathf.Abs(request.Requester.transform.position.y - character.transform.position.y) > 2f)
                        {
                            continue;
                        }
                    }
                    PlayerCharacter player = character as PlayerCharacter;
                    Enemy enemy = character as Enemy;
                    if (player && player.PersistentData.Availability == PlayerCharacter.PlayerAvailability.Available && request.IncludePlayers)
                    {
                        // Same player rule as the claims branch, except that the crowd threshold
                        // counts the characters returned for this block: a pure throw passes
                        // unless there are more than 4 of them.
                        if (!request.ThrowingObstructions || request.WalkingObstructions || blockCharacters.Count > 4)
                        {
                            _cachedObstruction = player;
                            _obstructionCachedForRequest = request;
                            return _cachedObstruction;
                        }
                    }
                    if (enemy && request.IncludeEnemies)
                    {
                        // An enemy blocks walking requests. It blocks other requests only if it
                        // cannot dig or is ground bound. A hidden enemy blocks only when the
                        // request includes hidden enemies.
                        if (request.WalkingObstructions || !enemy.CanDig || enemy.IsGroundBound)
                        {
                            if (!enemy.PersistentData.Hidden || request.IncludeHiddenEnemies)
                            {
                                _cachedObstruction = enemy;
                                _obstructionCachedForRequest = request;
                                return _cachedObstruction;
                            }
                        }
                    }
                }
            }
        }
        // A Minimap requester reuses the child obstruction found on an earlier minimap call. This
        // return does not update the per-request memo.
        if (_minimapObstructionCached && request.Requester && request.Requester is Minimap)
        {
            return _minimapCachedObstruction;
        }
        if (!request.DelayCharacters)
        {
            EnvironmentItem obstruction = GetChildObstruction(request);
            if (obstruction)
            {
                return obstruction;
            }
        }
        // Nothing blocks, and null is stored so the same request instance is answered from the
        // memo next time.
        _cachedObstruction = null;
        _obstructionCachedForRequest = request;
        return _cachedObstruction;
    }

    /// <summary>
    /// Scans AllChildren for the first item that blocks the request and stores it against the
    /// request. Items typed Door, Wall or ItemOnWall are skipped here because CheckWallItems judges
    /// those per side. A null result is not stored here; GetObstruction stores it.
    /// </summary>
    private EnvironmentItem GetChildObstruction(ObstructionRequest request)
    {
        if (_obstructionCachedForRequest == request)
        {
            return _cachedObstruction;
        }
        // An open abyss reports its TrapDoor when open trapdoors are included. This result is not
        // stored in the memo.
        if (request.IncludeOpenTrapdoors)
        {
            if (IsOpenAbbys())
            {
                return TrapDoor;
            }
        }
        // Check for child obstructions
        for (int i = 0; i < AllChildren.Count; i++)
        {
            EnvironmentItem childItem = AllChildren[i];
            if (request.Requester is Enemy)
            {
                // Enemies may not enter a block with a RocketJump or Teleport lying on the floor
                // or stairs, even when that item is otherwise passable.
                if (childItem is RocketJump || childItem is Teleport)
                {
                    if ((childItem.Type == EnvironmentItem.ItemType.Floor) ||
                        (childItem.Type == EnvironmentItem.ItemType.ItemOnFloor) ||
                        (childItem.Type == EnvironmentItem.ItemType.StairsDown) ||
                        (childItem.Type == EnvironmentItem.ItemType.StairsUp))
                    {
                        _cachedObstruction = childItem;
                        _obstructionCachedForRequest = request;
                        return _cachedObstruction;
                    }
                }
            }
            if (request.IncludePushObstructions)
            {
                // With push obstructions included, a Graves child blocks whenever IsBlocking
                // reports true.
                if (childItem is Graves)
                {
                    Graves childTomb = childItem as Graves;
                    if (childTomb.IsBlocking())
                    {
                        _cachedObstruction = childItem;
                        _obstructionCachedForRequest = request;
                        return _cachedObstruction;
                    }
                }
            }
            // Default candidate rule: the child exists, is not excluded, and is not one of the
            // edge types handled by CheckWallItems.
            bool hasObstruction = childItem
                && (request.ItemsToExclude == null || !request.ItemsToExclude.Contains(childItem)) 
                && (childItem.Type != EnvironmentItem.ItemType.Door)
                && (childItem.Type != EnvironmentItem.ItemType.Wall) 
                && (childItem.Type != EnvironmentItem.ItemType.ItemOnWall);
            // For Character and GroupControls requesters, SharpSticks override the default rule
            // and count only on the surface the requester stands on; a GroupControls requester
            // uses the ActivePlayer's orientation. Other requesters keep the default rule.
            if (childItem is SharpSticks && request.Requester)
            {
                LevelDataDependent requester = request.Requester;
                if (requester is Character || requester is GroupControls)
                {
                    Character character = requester is Character ? (requester as Character) : LevelDataDependent.LevelData.ActivePlayer;
                    if (character.IsUpsideDown && childItem.Type == EnvironmentItem.ItemType.ItemOnCeiling)
                    {
                        hasObstruction = true;
                    }
                    else if (!character.IsUpsideDown && childItem.Type == EnvironmentItem.ItemType.ItemOnFloor)
                    {
                        hasObstruction = true;
                    }
                    else
                    {
                        hasObstruction = false;
                    }
                }
            }
            if (!hasObstruction)
            {
                continue;
            }
            bool flippedRequester = (request.Requester is Attackable && (request.Requester as Attackable).IsUpsideDown)
                                 || (request.Requester is GroupControls && LevelDataDependent.LevelData.ActivePlayer.IsUpsideDown);
            // Sticks on the surface the requester is not standing on count as flat, so a walking
            // request can pass them the same way as a WalkThrough item.
            bool isFlatSticks = false;
            if (childItem is SharpSticks)
            {
                if ((childItem.Type == EnvironmentItem.ItemType.ItemOnFloor && flippedRequester) ||
                    (childItem.Type == EnvironmentItem.ItemType.ItemOnCeiling && !flippedRequester))
                {
                    isFlatSticks = true;
                }
            }
            // A candidate is passable for walking when it is WalkThrough or flat sticks, unless it
            // is an active Teleport while LevelData reports the exit blocked for a group, or, when
            // open trapdoors are included, it is a DragonPond or an open trapdoor on the
            // requester's surface. Non-walking requests skip this test.
            if (!request.WalkingObstructions
                || ((isFlatSticks || childItem.WalkThrough)
                    && !(request.Requester is GroupControls && childItem is Teleport && (childItem as Teleport).ExitData.IsActive() && LevelDataDependent.LevelData.IsExitBlocked())
                    && (!request.IncludeOpenTrapdoors || !(childItem is DragonPond || (childItem is TrapDoor && ((childItem as TrapDoor).IsOpenOrMoved && ((flippedRequester && childItem.Type == EnvironmentItem.ItemType.Ceiling) || (!flippedRequester && childItem.Type == EnvironmentItem.ItemType.Floor))))))))
            {
                // Passing the walking test is not enough: a throw request is still blocked by an
                // item that is not ThrowThrough, or by a Door against an Attack, unless the item
                // is WalkThrough.
                if (!request.ThrowingObstructions || (childItem.ThrowThrough && !((request.Requester is Attack) && (childItem is Door))) || childItem.WalkThrough)
                {
                    continue;
                }
            }
            // A blocked Teleport is returned to the group without entering the memo, so each call
            // checks the exit state again.
            if (request.Requester is GroupControls && childItem is Teleport && (childItem as Teleport).ExitData.IsActive() && LevelDataDependent.LevelData.IsExitBlocked())
            {
                return childItem;
            }
            _cachedObstruction = childItem;
            _obstructionCachedForRequest = request;
            // Minimap results are also kept apart, and GetObstruction returns them to later
            // Minimap requests before scanning children.
            if (request.Requester && request.Requester is Minimap)
            {
                _minimapObstructionCached = true;
                _minimapCachedObstruction = _cachedObstruction;
            }
            return _cachedObstruction;
        }
        return null;
    }

    /// <summary>
    /// Decides whether moving from originBlock into this block is blocked. The sign of the position
    /// difference picks which shared sides to test. For example, an origin at X 2 and this block at
    /// X 3 give a positive X difference, so the origin's East side and this block's West side are
    /// checked. A diagonal step tests both axes.
    /// </summary>
    public EnvironmentItem GetObstructionFrom(BuildingBlock originBlock, ObstructionRequest request)
    {
        // By default the contents of the block are checked before its edges;
        // DelayBasicObstructions moves this check to the end.
        if (!request.DelayBasicObstructions)
        {
            EnvironmentItem obstruction = GetObstruction(request);
            if (obstruction)
            {
                _cachedObstructionFrom = obstruction;
                return _cachedObstructionFrom;
            }
        }
        if (originBlock)
        {
            Vector3 originDiff = transform.position - originBlock.transform.position;
            if (originDiff.x > 0)
            {
                if (request.WalkingObstructions && request.Requester)
                {
                    if ((request.Requester is GroupControls) || (request.Requester is Character))
                    {
                        // The && binds tighter than ||, so there are four separate tests: the
                        // lower or upper restriction of either block, with the level chosen by the
                        // requester's height. Any OnlyZ restriction blocks an X step and returns
                        // this block's Floor item as the obstruction.
                        if (!IsHeightInUpperLevel(request.Requester.transform.position.y) && LowerAxisRestriction == AxisRestriction.OnlyZ ||
                            (!originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.LowerAxisRestriction == AxisRestriction.OnlyZ) ||
                            (IsHeightInUpperLevel(request.Requester.transform.position.y) && UpperAxisRestriction == AxisRestriction.OnlyZ) ||
                            (originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.UpperAxisRestriction == AxisRestriction.OnlyZ))
                        {
                            _cachedObstructionFrom = Floor.GetComponent<EnvironmentItem>();
                            return _cachedObstructionFrom;
                        }
                    }
                }
                // The side leaving the origin block uses the request unchanged.
                EnvironmentItem obstruction = originBlock.CheckWallItems(CompassDirection.East, request);
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
                // The side of the entered block ignores push obstructions when the excluded items
                // contain a MovableTomb, so a tomb being pushed is not blocked by a push
                // obstruction on this side.
                obstruction = CheckWallItems(CompassDirection.West, new ObstructionRequest(request)
                {
                    IncludePushObstructions = request.IncludePushObstructions && !ItemsContainType<MovableTomb>(request.ItemsToExclude)
                });
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
            }
            if (originDiff.x < 0)
            {
                if (request.WalkingObstructions && request.Requester)
                {
                    if ((request.Requester is GroupControls) || (request.Requester is Character))
                    {
                        if (!IsHeightInUpperLevel(request.Requester.transform.position.y) && LowerAxisRestriction == AxisRestriction.OnlyZ ||
                            (!originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.LowerAxisRestriction == AxisRestriction.OnlyZ) ||
                            (IsHeightInUpperLevel(request.Requester.transform.position.y) && UpperAxisRestriction == AxisRestriction.OnlyZ) ||
                            (originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.UpperAxisRestriction == AxisRestriction.OnlyZ))
                        {
                            _cachedObstructionFrom = Floor.GetComponent<EnvironmentItem>();
                            return _cachedObstructionFrom;
                        }
                    }
                }
                EnvironmentItem obstruction = originBlock.CheckWallItems(CompassDirection.West, request);
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
                obstruction = CheckWallItems(CompassDirection.East, new ObstructionRequest(request)
                {
                    IncludePushObstructions = request.IncludePushObstructions && !ItemsContainType<MovableTomb>(request.ItemsToExclude)
                });
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
            }
            if (originDiff.z > 0)
            {
                if (request.WalkingObstructions && request.Requester)
                {
                    if ((request.Requester is GroupControls) || (request.Requester is Character))
                    {
                        // The Z axis mirrors the X case: an OnlyX restriction on either block
                        // blocks a step that changes Z.
                        if (!IsHeightInUpperLevel(request.Requester.transform.position.y) && LowerAxisRestriction == AxisRestriction.OnlyX ||
                            (!originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.LowerAxisRestriction == AxisRestriction.OnlyX) ||
                            (IsHeightInUpperLevel(request.Requester.transform.position.y) && UpperAxisRestriction == AxisRestriction.OnlyX) ||
                            (originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.UpperAxisRestriction == AxisRestriction.OnlyX))
                        {
                            _cachedObstructionFrom = Floor.GetComponent<EnvironmentItem>();
                            return _cachedObstructionFrom;
                        }
                    }
                }
                EnvironmentItem obstruction = originBlock.CheckWallItems(CompassDirection.North, request);
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
                obstruction = CheckWallItems(CompassDirection.South, new ObstructionRequest(request)
                {
                    IncludePushObstructions = request.IncludePushObstructions && !ItemsContainType<MovableTomb>(request.ItemsToExclude)
                });
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
            }
            if (originDiff.z < 0)
            {
                if (request.WalkingObstructions && request.Requester)
                {
                    if ((request.Requester is GroupControls) || (request.Requester is Character))
                    {
                        if (!IsHeightInUpperLevel(request.Requester.transform.position.y) && LowerAxisRestriction == AxisRestriction.OnlyX ||
                            (!originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.LowerAxisRestriction == AxisRestriction.OnlyX) ||
                            (IsHeightInUpperLevel(request.Requester.transform.position.y) && UpperAxisRestriction == AxisRestriction.OnlyX) ||
                            (originBlock.IsHeightInUpperLevel(request.Requester.transform.position.y) && originBlock.UpperAxisRestriction == AxisRestriction.OnlyX))
                        {
                            _cachedObstructionFrom = Floor.GetComponent<EnvironmentItem>();
                            return _cachedObstructionFrom;
                        }
                    }
                }
                EnvironmentItem obstruction = originBlock.CheckWallItems(CompassDirection.South, request);
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
                obstruction = CheckWallItems(CompassDirection.North, new ObstructionRequest(request)
                {
                    IncludePushObstructions = request.IncludePushObstructions && !ItemsContainType<MovableTomb>(request.ItemsToExclude)
                });
                if (obstruction)
                {
                    _cachedObstructionFrom = obstruction;
                    return _cachedObstructionFrom;
                }
            }
            // A group may not step into the block that a Waterfall on the origin block targets;
            // the waterfall itself is returned as the obstruction.
            if (request.Requester && request.Requester is GroupControls)
            {
                Waterfall oldFall = originBlock.GetChildOfType<Waterfall>();
                if (oldFall && oldFall.TargetBlock == this)
                {
                    _cachedObstructionFrom = oldFall;
                    return _cachedObstructionFrom;
                }
            }
        }
        Enemy tempEnemy = request.Requester as Enemy;
        if (tempEnemy)
        {
            // For an enemy, a difference of more than 2 units between the elevated centres of the
            // two blocks at the enemy's level counts as blocked, and the enemy itself is returned
            // as the obstruction.
            if (Mathf.Abs(GetCenterPosition(true, tempEnemy).y - originBlock.GetCenterPosition(true, tempEnemy).y) > 2.0f)
            {
                _cachedObstructionFrom = tempEnemy;
                return _cachedObstructionFrom;
            }
        }
        if (request.DelayBasicObstructions)
        {
            EnvironmentItem obstruction = GetObstruction(request);
            if (obstruction)
            {
                _cachedObstructionFrom = obstruction;
                return _cachedObstructionFrom;
            }
        }
        return null;
    }

    /// <summary>
    /// Reports whether any item in the set is of type T. A null set returns false.
    /// </summary>
    public bool ItemsContainType<T>(HashSet<EnvironmentItem> items)
    {
        if (items == null)
        {
            return false;
        }
        foreach (EnvironmentItem item in items)
        {
            if (item is T)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first live child of the given type in AllChildren order, or null.
    /// </summary>
    public EnvironmentItem FindItemWithType(EnvironmentItem.ItemType targetType)
    {
        for (int i = 0; i < AllChildren.Count; i++)
        {
            EnvironmentItem childItem = AllChildren[i];
            if (!childItem)
            {
                continue;
            }
            if ((childItem.Type == targetType))
            {
                return childItem;
            }
        }
        return null;
    }

    public List<EnvironmentItem> FindAllItemsWithType(EnvironmentItem.ItemType targetType)
    {
        List<EnvironmentItem> toReturn = new List<EnvironmentItem>();
        for (int i = 0; i < AllChildren.Count; i++)
        {
            EnvironmentItem childItem = AllChildren[i];
            if (!childItem)
            {
                continue;
            }
            if ((childItem.Type == targetType))
            {
                toReturn.Add(childItem);
            }
        }
        return toReturn;
    }

    /// <summary>
    /// Same scan with a list of types. An empty targetTypes list yields an empty result.
    /// </summary>
    public List<EnvironmentItem> FindAllItemsWithTypes(List<EnvironmentItem.ItemType> targetTypes)
    {
        List<EnvironmentItem> toReturn = new List<EnvironmentItem>();
        for (int i = 0; i < AllChildren.Count; i++)
        {
            EnvironmentItem childItem = AllChildren[i];
            if (!childItem)
            {
                continue;
            }
            if ((targetTypes.Contains(childItem.Type)))
            {
                toReturn.Add(childItem);
            }
        }
        return toReturn;
    }

    /// <summary>
    /// X and Z are the cell centre: for example GridX 3 with SquareSize 2 gives X 7. Y is the floor
    /// base FloorNumber times FloorDistance, unless elevate is set and a lower collider exists. In
    /// that case Y is the top of the lower collider, or of the upper one when a two-level block has
    /// a requester nearer the upper floor.
    /// </summary>
    public Vector3 GetCenterPosition(bool elevate = false, MonoBehaviour requester = null)
    {
        CheckFloorColliders();
        float yPos = FloorNumber * LevelDataDependent.LevelData.FloorDistance;
        if (elevate && LowerFloorCollider)
        {
            if (HasTwoLevels && requester)
            {
                yPos = IsHeightInUpperLevel(requester.transform.position.y) ? UpperFloorCollider.bounds.max.y : LowerFloorCollider.bounds.max.y;
            }
            else
            {
                yPos = LowerFloorCollider.bounds.max.y;
            }
        }
        return new Vector3((GridX + 0.5f) * LevelData.SquareSize,
                            yPos,
                            (GridZ + 0.5f) * LevelData.SquareSize);
    }

    /// <summary>
    /// True when a generic or any directional special wall prefab is set.
    /// </summary>
    public bool HasWallPrefab()
    {
        return (WallPrefabs != null && WallPrefabs.Count > 0)
            || SpecialEastWallPrefab || SpecialWestWallPrefab || SpecialNorthWallPrefab || SpecialSouthWallPrefab;
    }

    /// <summary>
    /// A special prefab for the side wins. Otherwise a wall is chosen from WallPrefabs by (gridX +
    /// gridZ + offset) modulo its count, with offsets North 0, East 1, South 2 and West 3; diagonal
    /// directions also use 0. Example: 3 prefabs, gridX 4, gridZ 2, South gives (4+2+2) % 3 = 2.
    /// </summary>
    public GameObject GetWallPrefab(CompassDirection direction, int gridX, int gridZ)
    {
        if (direction == CompassDirection.East && SpecialEastWallPrefab)
        {
            return SpecialEastWallPrefab;
        }
        if (direction == CompassDirection.West && SpecialWestWallPrefab)
        {
            return SpecialWestWallPrefab;
        }
        if (direction == CompassDirection.North && SpecialNorthWallPrefab)
        {
            return SpecialNorthWallPrefab;
        }
        if (direction == CompassDirection.South && SpecialSouthWallPrefab)
        {
            return SpecialSouthWallPrefab;
        }
        int antiCloneInteger = 0;
        switch (direction)
        {
            case CompassDirection.East:
                antiCloneInteger = 1;
                break;
            case CompassDirection.South:
                antiCloneInteger = 2;
                break;
            case CompassDirection.West:
                antiCloneInteger = 3;
                break;
        }
        // With no generic prefabs, null is returned for any side that has no special prefab.
        if (WallPrefabs == null || WallPrefabs.Count == 0)
        {
            return null;
        }
        int wallPrefabIndex = (gridX + gridZ + antiCloneInteger) % WallPrefabs.Count;
        GameObject wallPrefab = WallPrefabs[wallPrefabIndex];
        return wallPrefab;
    }

    /// <summary>
    /// True when any 90, 180 or 270 pillar prefab, generic or special, is set.
    /// </summary>
    public bool HasPillarPrefabs()
    {
        return (HasPillar90Prefab() || HasPillar180Prefab() || HasPillar270Prefab());
    }

    public bool HasPillar90Prefab()
    {
        return Pillar90Prefab
            || SpecialNorthEastPillar90Prefab
            || SpecialSouthEastPillar90Prefab
            || SpecialSouthWestPillar90Prefab
            || SpecialNorthWestPillar90Prefab;
    }

    /// <summary>
    /// A special prefab is used only for its own corner. Every other direction, including the
    /// cardinals, gets Pillar90Prefab, which may be null.
    /// </summary>
    public GameObject GetPillar90Prefab(CompassDirection direction)
    {
        GameObject requiredPrefab = null;
        if (direction == CompassDirection.NorthEast && SpecialNorthEastPillar90Prefab)
        {
            requiredPrefab = SpecialNorthEastPillar90Prefab;
        }
        else if (direction == CompassDirection.SouthEast && SpecialSouthEastPillar90Prefab)
        {
            requiredPrefab = SpecialSouthEastPillar90Prefab;
        }
        else if (direction == CompassDirection.SouthWest && SpecialSouthWestPillar90Prefab)
        {
            requiredPrefab = SpecialSouthWestPillar90Prefab;
        }
        else if (direction == CompassDirection.NorthWest && SpecialNorthWestPillar90Prefab)
        {
            requiredPrefab = SpecialNorthWestPillar90Prefab;
        }
        else
        {
            requiredPrefab = Pillar90Prefab;
        }
        return requiredPrefab;
    }

    public bool HasPillar180Prefab()
    {
        return Pillar180Prefab
            || SpecialEastPillar180Prefab
            || SpecialWestPillar180Prefab
            || SpecialSouthPillar180Prefab
            || SpecialNorthPillar180Prefab;
    }

    /// <summary>
    /// Same fallback pattern as the 90 pillar, keyed by cardinal sides instead of corners.
    /// </summary>
    public GameObject GetPillar180Prefab(CompassDirection direction)
    {
        GameObject requiredPrefab = null;
        if (direction == CompassDirection.East && SpecialEastPillar180Prefab)
        {
            requiredPrefab = SpecialEastPillar180Prefab;
        }
        else if (direction == CompassDirection.West && SpecialWestPillar180Prefab)
        {
            requiredPrefab = SpecialWestPillar180Prefab;
        }
        else if (direction == CompassDirection.South && SpecialSouthPillar180Prefab)
        {
            requiredPrefab = SpecialSouthPillar180Prefab;
        }
        else if (direction == CompassDirection.North && SpecialNorthPillar180Prefab)
        {
            requiredPrefab = SpecialNorthPillar180Prefab;
        }
        else
        {
            requiredPrefab = Pillar180Prefab;
        }
        return requiredPrefab;
    }

    public bool HasPillar270Prefab()
    {
        return Pillar270Prefab
            || SpecialNorthEastPillar270Prefab
            || SpecialSouthEastPillar270Prefab
            || SpecialSouthWestPillar270Prefab
            || SpecialNorthWestPillar270Prefab;
    }

    /// <summary>
    /// Same fallback pattern as the 90 pillar, for the 270 prefabs.
    /// </summary>
    public GameObject GetPillar270Prefab(CompassDirection direction)
    {
        GameObject requiredPrefab = null;
        if (direction == CompassDirection.NorthEast && SpecialNorthEastPillar270Prefab)
        {
            requiredPrefab = SpecialNorthEastPillar270Prefab;
        }
        else if (direction == CompassDirection.SouthEast && SpecialSouthEastPillar270Prefab)
        {
            requiredPrefab = SpecialSouthEastPillar270Prefab;
        }
        else if (direction == CompassDirection.SouthWest && SpecialSouthWestPillar270Prefab)
        {
            requiredPrefab = SpecialSouthWestPillar270Prefab;
        }
        else if (direction == CompassDirection.NorthWest && SpecialNorthWestPillar270Prefab)
        {
            requiredPrefab = SpecialNorthWestPillar270Prefab;
        }
        else
        {
            requiredPrefab = Pillar270Prefab;
        }
        return requiredPrefab;
    }

    /// <summary>
    /// Characters at zero health or below and hidden enemies are not recorded as claimers. An enemy
    /// with CancelsMoses triggers the local MusicAttack visual effect. A player claim marks the
    /// block Mapped and Visited. The link is added on both sides without duplicates, and the caches
    /// are reset because occupancy changed.
    /// </summary>
    public void ClaimBy(EnvironmentItem claimer)
    {
        Character characterClaimer = claimer as Character;
        if (characterClaimer)
        {
            if (characterClaimer.GetHealth() <= 0)
            {
                return;
            }
        }
        Enemy enemyClaimer = claimer as Enemy;
        if (enemyClaimer)
        {
            if (enemyClaimer.PersistentData.Hidden)
            {
                return;
            }
            if (enemyClaimer.CancelsMoses)
            {
                MusicAttack music = LevelDataDependent.LevelData.GetLocalMusicAttack(transform.position);
                if (music)
                {
                    music.HandleVisualEffect();
                }
            }
        }
        PlayerCharacter playerClaimer = claimer as PlayerCharacter;
        if (playerClaimer)
        {
            PersistentData.Mapped = true;
            PersistentData.Visited = true;
        }
        if (!ClaimedBy.Contains(claimer))
        {
            ClaimedBy.Add(claimer);
        }
        if (!claimer.ClaimedBlocks.Contains(this))
        {
            claimer.ClaimedBlocks.Add(this);
        }
        ClearCache();
    }

    /// <summary>
    /// Removes the link on both sides whatever the claimer's state. It repeats the CancelsMoses
    /// effect and resets the caches.
    /// </summary>
    public void Unclaim(EnvironmentItem claimer)
    {
        if (ClaimedBy.Contains(claimer))
        {
            ClaimedBy.Remove(claimer);
        }
        claimer.ClaimedBlocks.Remove(this);
        Enemy enemyClaimer = claimer as Enemy;
        if (enemyClaimer)
        {
            if (enemyClaimer.CancelsMoses)
            {
                MusicAttack music = LevelDataDependent.LevelData.GetLocalMusicAttack(transform.position);
                if (music)
                {
                    music.HandleVisualEffect();
                }
            }
        }
        ClearCache();
    }

    public void UnclaimAll()
    {
        // Iterates backwards because Unclaim removes entries from ClaimedBy. Entries that compare
        // as null are not passed to Unclaim; the final Clear removes them.
        for (int i = ClaimedBy.Count - 1; i >= 0; i--)
        {
            EnvironmentItem claimer = ClaimedBy[i];
            if (claimer)
            {
                Unclaim(claimer);
            }
        }
        ClaimedBy.Clear();
    }

    /// <summary>
    /// Answers from the memo when the same request instance is passed again. The memo does not take
    /// blocksToSkip into account, so a repeat call with that instance returns the earlier filtered
    /// list until ClearCache runs.
    /// </summary>
    public List<BuildingBlock> GetWalkableNeighbours(HashSet<BuildingBlock> blocksToSkip, ObstructionRequest request)
    {
        if (request == _neighboursCachedForRequest)
        {
            return _cachedNeighbours;
        }
        // The raw neighbour list is fetched once and kept. It is fetched again only while it is
        // empty.
        if (_walkableNeighbours.Count <= 0)
        {
            _walkableNeighbours = LevelDataDependent.LevelData.GetDirectNeighbours(FloorNumber, GridX, GridZ);
        }
        _cachedNeighbours = FilterWalkableNeighbours(_walkableNeighbours, blocksToSkip, request);
        _neighboursCachedForRequest = request;
        return _cachedNeighbours;
    }

    /// <summary>
    /// Works on a copy so the stored neighbour list stays intact. With a null request the copy is
    /// returned unfiltered.
    /// </summary>
    private List<BuildingBlock> FilterWalkableNeighbours(List<BuildingBlock> candidates, HashSet<BuildingBlock> blocksToSkip, ObstructionRequest request)
    {
        List<BuildingBlock> toReturn = candidates.GetRange(0, candidates.Count);
        if (request == null)
        {
            return toReturn;
        }
        // Iterates backwards so that RemoveAt does not shift entries still to be checked.
        for (int i = toReturn.Count - 1; i >= 0; i--)
        {
            BuildingBlock block = toReturn[i];
            if (!block)
            {
                toReturn.RemoveAt(i);
                continue;
            }
            // With open trapdoors included, open abyss blocks are dropped outright instead of
            // being passed through the obstruction checks.
            if (request.IncludeOpenTrapdoors && block.IsOpenAbbys())
            {
                toReturn.RemoveAt(i);
                continue;
            }
            if (blocksToSkip != null && blocksToSkip.Contains(block))
            {
                toReturn.RemoveAt(i);
                continue;
            }
            if (request.MappedOnly && !block.PersistentData.Mapped)
            {
                toReturn.RemoveAt(i);
                continue;
            }
            if (request.VisitedOnly && !block.PersistentData.Visited)
            {
                toReturn.RemoveAt(i);
                continue;
            }
            if (request.FastTravelOnly && block.DisableFastTravel)
            {
                toReturn.RemoveAt(i);
                continue;
            }
            if (request.WalkingObstructions)
            {
                // Unless DoNotOverride is set, a fresh walking request is built with claims,
                // enemies and players on and only some flags copied over. Because the request is
                // new on every call, the neighbour's per-request memo never answers this query.
                EnvironmentItem obstruction = block.GetObstructionFrom(this, request.DoNotOverride ? request : new ObstructionRequest()
                {
                    Requester = request.Requester,
                    WalkingObstructions = true,
                    UseClaims = true,
                    IncludeEnemies = true,
                    IncludePlayers = true,
                    IncludeOpenTrapdoors = request.IncludeOpenTrapdoors,
                    IncludeOpenDoors = request.IncludeOpenDoors,
                    ItemsToExclude = request.ItemsToExclude
                });
                if (obstruction)
                {
                    toReturn.RemoveAt(i);
                    continue;
                }
            }
            if (request.ThrowingObstructions)
            {
                // The throw check likewise uses a minimal fresh request, built from the requester
                // alone, unless DoNotOverride is set.
                EnvironmentItem obstruction = block.GetObstructionFrom(this, request.DoNotOverride ? request : new ObstructionRequest()
                {
                    Requester = request.Requester,
                    ThrowingObstructions = true
                });
                if (obstruction)
                {
                    toReturn.RemoveAt(i);
                    continue;
                }
            }
            if (request.AvoidDrySpots)
            {
                // With AvoidDrySpots set, a neighbour whose floor-level centre lies in a dry spot
                // is dropped.
                if (LevelDataDependent.LevelData.IsInDrySpot(block.GetCenterPosition(false, null)))
                {
                    toReturn.RemoveAt(i);
                    continue;
                }
            }
        }
        return toReturn;
    }

    /// <summary>
    /// If LevelData is unset it first tries CheckDependencies, and returns null if LevelData is
    /// still missing. Any direction outside the eight compass points also returns null.
    /// </summary>
    public BuildingBlock GetNeighbourByDirection(CompassDirection direction)
    {
        if (LevelDataDependent.LevelData == null)
        {
            CheckDependencies();
        }
        if (LevelDataDependent.LevelData == null)
        {
            return null;
        }
        switch (direction)
        {
            case CompassDirection.East:
                return LevelDataDependent.LevelData.GetEastNeighbour(FloorNumber, GridX, GridZ);
            case CompassDirection.South:
                return LevelDataDependent.LevelData.GetSouthNeighbour(FloorNumber, GridX, GridZ);
            case CompassDirection.North:
                return LevelDataDependent.LevelData.GetNorthNeighbour(FloorNumber, GridX, GridZ);
            case CompassDirection.West:
                return LevelDataDependent.LevelData.GetWestNeighbour(FloorNumber, GridX, GridZ);
            case CompassDirection.SouthEast:
                return LevelDataDependent.LevelData.GetSouthEastNeighbour(FloorNumber, GridX, GridZ);
            case CompassDirection.NorthEast:
                return LevelDataDependent.LevelData.GetNorthEastNeighbour(FloorNumber, GridX, GridZ);
            case CompassDirection.SouthWest:
                return LevelDataDependent.LevelData.GetSouthWestNeighbour(FloorNumber, GridX, GridZ);
            case CompassDirection.NorthWest:
                return LevelDataDependent.LevelData.GetNorthWestNeighbour(FloorNumber, GridX, GridZ);
        }
        return null;
    }

    /// <summary>
    /// Swimming is required only when a Floor exists and the first Floor-typed child is a
    /// DragonPond.
    /// </summary>
    public bool RequiresSwimming()
    {
        if (Floor)
        {
            EnvironmentItem floorItem = FindItemWithType(EnvironmentItem.ItemType.Floor);
            if (floorItem is DragonPond)
            {
                return true;
            }
        }
        return false;
    }

    public GameObject GetWallByDirection(CompassDirection direction)
    {
        return GetWallByDirection(direction, true);
    }

    /// <summary>
    /// Replaces the entry for the side without destroying the previous wall object. The wall's
    /// EnvironmentItem is added to AllChildren once so that obstruction scans see it.
    /// </summary>
    public void AddWallWithDirection(GameObject wall, CompassDirection direction)
    {
        if (Walls.ContainsKey(direction))
        {
            Walls.Remove(direction);
        }
        Walls.Add(direction, wall);
        EnvironmentItem envItem = wall.GetComponent<EnvironmentItem>();
        if (envItem)
        {
            if (!AllChildren.Contains(envItem))
            {
                AllChildren.Add(envItem);
            }
        }
    }

    /// <summary>
    /// Looks for this block's own wall first. Otherwise it takes the neighbour's wall on the facing
    /// side, as long as the neighbour is not IsAbbys. The neighbour call passes false, so the
    /// search goes one step only.
    /// </summary>
    private GameObject GetWallByDirection(CompassDirection direction, bool recursively)
    {
        GameObject wall = null;
        Walls.TryGetValue(direction, out wall);
        if (wall == null && recursively)
        {
            BuildingBlock neighbour = GetNeighbourByDirection(direction);
            if (neighbour && !neighbour.IsAbbys)
            {
                wall = neighbour.GetWallByDirection(InvertDirection(direction), false);
            }
        }
        return wall;
    }

    /// <summary>
    /// Returns true only when the side faces a missing or IsAbbys neighbour, no wall exists yet,
    /// and no pillar on that side's corners stands in for the wall. When the neighbour exists, or a
    /// pillar covers the side, the existing wall is destroyed if removeExistingIfNotNeeded is set.
    /// That wall may belong to the neighbour, since the lookup falls back to it.
    /// </summary>
    public bool NeedsNewWall(CompassDirection direction, bool removeExistingIfNotNeeded)
    {
        BuildingBlock neighbourBlock = GetNeighbourByDirection(direction);
        bool neighbourHasNoWallThere = (neighbourBlock == null || neighbourBlock.IsAbbys);
        GameObject existingWall = GetWallByDirection(direction);
        if (!neighbourHasNoWallThere)
        {
            DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
        }
        // using90Pillar and calculated270Rotation are reused for all three pillar kinds and only
        // hold the result of the latest corner checked.
        bool using90Pillar = false;
        int calculated270Rotation = -1;
        // Each side checks its two corners, for example West checks NorthWest and SouthWest. If
        // either corner is an outer corner taking a 90 pillar, that pillar covers the side.
        if (neighbourHasNoWallThere && Pillar90IsWall)
        {
            if (direction == CompassDirection.West)
            {
                using90Pillar = ShouldUse90Pillar(CompassDirection.NorthWest, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse90Pillar(CompassDirection.SouthWest, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.North)
            {
                using90Pillar = ShouldUse90Pillar(CompassDirection.NorthWest, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse90Pillar(CompassDirection.NorthEast, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.East)
            {
                using90Pillar = ShouldUse90Pillar(CompassDirection.NorthEast, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse90Pillar(CompassDirection.SouthEast, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.South)
            {
                using90Pillar = ShouldUse90Pillar(CompassDirection.SouthWest, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse90Pillar(CompassDirection.SouthEast, out calculated270Rotation);
                if (using90Pillar)
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
        }
        // A 180 pillar covers the side only if it is rotated to face it, using the rotation
        // ShouldUse180Pillar picks from the first empty side: West 0, North 90, East 180, South
        // 270.
        if (neighbourHasNoWallThere && Pillar180IsWall)
        {
            if (direction == CompassDirection.West)
            {
                using90Pillar = ShouldUse180Pillar(CompassDirection.NorthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 0))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse180Pillar(CompassDirection.SouthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 0))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.North)
            {
                using90Pillar = ShouldUse180Pillar(CompassDirection.NorthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 90))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse180Pillar(CompassDirection.NorthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 90))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.East)
            {
                using90Pillar = ShouldUse180Pillar(CompassDirection.NorthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 180))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse180Pillar(CompassDirection.SouthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 180))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.South)
            {
                using90Pillar = ShouldUse180Pillar(CompassDirection.SouthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 270))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse180Pillar(CompassDirection.SouthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 270))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
        }
        // For 270 pillars, the covering rotations differ per corner and side, following the table
        // in ShouldUse270Pillar. For example, on West a NorthWest pillar covers unless its
        // rotation is 90, and a SouthWest one covers unless it is 0.
        if (neighbourHasNoWallThere && Pillar270IsWall)
        {
            if (direction == CompassDirection.West)
            {
                using90Pillar = ShouldUse270Pillar(CompassDirection.NorthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation != 90))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse270Pillar(CompassDirection.SouthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation != 0))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.North)
            {
                using90Pillar = ShouldUse270Pillar(CompassDirection.NorthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 180))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse270Pillar(CompassDirection.NorthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 90))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.East)
            {
                using90Pillar = ShouldUse270Pillar(CompassDirection.NorthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 270))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse270Pillar(CompassDirection.SouthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 180))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
            else if (direction == CompassDirection.South)
            {
                using90Pillar = ShouldUse270Pillar(CompassDirection.SouthWest, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 270))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
                using90Pillar = ShouldUse270Pillar(CompassDirection.SouthEast, out calculated270Rotation);
                if (using90Pillar && (calculated270Rotation == 0))
                {
                    DestroyExistingWallIfNotNeeded(existingWall, removeExistingIfNotNeeded);
                    return false;
                }
            }
        }
        // Past all pillar checks, a side facing empty space needs a wall only if no wall, its own
        // or the neighbour's, is already there.
        if (neighbourHasNoWallThere)
        {
            neighbourHasNoWallThere = (existingWall == null);
        }
        return neighbourHasNoWallThere;
    }

    private void DestroyExistingWallIfNotNeeded(GameObject existingWall, bool removeExistingIfNotNeeded)
    {
        if (existingWall && removeExistingIfNotNeeded)
        {
            DestroyImmediate(existingWall);
        }
    }

    /// <summary>
    /// True when any owned wall is not WalkThrough, or when any cardinal neighbour is missing
    /// entirely. Neighbours marked IsAbbys still count as present here.
    /// </summary>
    public bool HasAnyWall()
    {
        foreach (KeyValuePair<CompassDirection, GameObject> kvp in Walls)
        {
            GameObject wallObject = kvp.Value;
            if (wallObject)
            {
                EnvironmentItem wallItem = wallObject.GetComponent<EnvironmentItem>();
                if (wallItem)
                {
                    if (!wallItem.WalkThrough)
                    {
                        return true;
                    }
                }
            }
        }
        List<CompassDirection> cardinals = new List<CompassDirection>(new CompassDirection[] { CompassDirection.North, CompassDirection.South, CompassDirection.West, CompassDirection.East });
        for (int c = 0; c < cardinals.Count; c++)
        {
            CompassDirection cardinal = cardinals[c];
            BuildingBlock cardinalNeighbour = GetNeighbourByDirection(cardinal);
            if (cardinalNeighbour == null)
            {
                return true;
            }
        }
        return false;
    }

    #region PILLARS

    public GameObject GetPillarByDirection(CompassDirection direction)
    {
        return GetPillarByDirection(direction, true);
    }

    /// <summary>
    /// Same replace-and-register pattern as AddWallWithDirection, for pillars.
    /// </summary>
    public void AddPillarWithDirection(GameObject pillar, CompassDirection direction)
    {
        if (Pillars.ContainsKey(direction))
        {
            Pillars.Remove(direction);
        }
        Pillars.Add(direction, pillar);
        EnvironmentItem envItem = pillar.GetComponent<EnvironmentItem>();
        if (envItem)
        {
            if (!AllChildren.Contains(envItem))
            {
                AllChildren.Add(envItem);
            }
        }
    }

    /// <summary>
    /// Looks for this block's own pillar first. Then it tries the diagonal neighbour's opposite
    /// corner, then each orthogonal neighbour on that side at the corner MirrorDirection maps to.
    /// Neighbours marked IsAbbys are skipped. The first pillar found wins, and the neighbour calls
    /// pass false so the search does not recurse further.
    /// </summary>
    private GameObject GetPillarByDirection(CompassDirection direction, bool recursively)
    {
        GameObject pillar = null;
        Pillars.TryGetValue(direction, out pillar);
        if (pillar == null && recursively)
        {
            bool north = (direction == CompassDirection.North || direction == CompassDirection.NorthEast || direction == CompassDirection.NorthWest);
            bool south = (direction == CompassDirection.South || direction == CompassDirection.SouthEast || direction == CompassDirection.SouthWest);
            bool west = (direction == CompassDirection.West || direction == CompassDirection.NorthWest || direction == CompassDirection.SouthWest);
            bool east = (direction == CompassDirection.East || direction == CompassDirection.NorthEast || direction == CompassDirection.SouthEast);
            BuildingBlock neighbour = null;
            neighbour = GetNeighbourByDirection(direction);
            if (neighbour != null && !neighbour.IsAbbys)
            {
                pillar = neighbour.GetPillarByDirection(InvertDirection(direction), false);
                if (pillar)
                {
                    return pillar;
                }
            }
            if (north)
            {
                neighbour = GetNeighbourByDirection(CompassDirection.North);
                if (neighbour != null && !neighbour.IsAbbys)
                {
                    pillar = neighbour.GetPillarByDirection(MirrorDirection(direction, CompassDirection.North), false);
                    if (pillar)
                    {
                        return pillar;
                    }
                }
            }
            if (south)
            {
                neighbour = GetNeighbourByDirection(CompassDirection.South);
                if (neighbour != null && !neighbour.IsAbbys)
                {
                    pillar = neighbour.GetPillarByDirection(MirrorDirection(direction, CompassDirection.South), false);
                    if (pillar)
                    {
                        return pillar;
                    }
                }
            }
            if (west)
            {
                neighbour = GetNeighbourByDirection(CompassDirection.West);
                if (neighbour != null && !neighbour.IsAbbys)
                {
                    pillar = neighbour.GetPillarByDirection(MirrorDirection(direction, CompassDirection.West), false);
                    if (pillar)
                    {
                        return pillar;
                    }
                }
            }
            if (east)
            {
                neighbour = GetNeighbourByDirection(CompassDirection.East);
                if (neighbour != null && !neighbour.IsAbbys)
                {
                    pillar = neighbour.GetPillarByDirection(MirrorDirection(direction, CompassDirection.East), false);
                    if (pillar)
                    {
                        return pillar;
                    }
                }
            }
        }
        return pillar;
    }

    /// <summary>
    /// For a corner this returns three entries: the diagonal neighbour and the two orthogonal ones.
    /// For a cardinal direction the same neighbour appears twice. Missing neighbours are kept as
    /// null entries.
    /// </summary>
    public List<BuildingBlock> GetCornerNeighbours(CompassDirection direction)
    {
        bool north = (direction == CompassDirection.North || direction == CompassDirection.NorthEast || direction == CompassDirection.NorthWest);
        bool south = (direction == CompassDirection.South || direction == CompassDirection.SouthEast || direction == CompassDirection.SouthWest);
        bool west = (direction == CompassDirection.West || direction == CompassDirection.NorthWest || direction == CompassDirection.SouthWest);
        bool east = (direction == CompassDirection.East || direction == CompassDirection.NorthEast || direction == CompassDirection.SouthEast);
        List<BuildingBlock> neighbours = new List<BuildingBlock>();
        neighbours.Add(GetNeighbourByDirection(direction));
        if (north)
        {
            neighbours.Add(GetNeighbourByDirection(CompassDirection.North));
        }
        if (south)
        {
            neighbours.Add(GetNeighbourByDirection(CompassDirection.South));
        }
        if (west)
        {
            neighbours.Add(GetNeighbourByDirection(CompassDirection.West));
        }
        if (east)
        {
            neighbours.Add(GetNeighbourByDirection(CompassDirection.East));
        }
        return neighbours;
    }

    /// <summary>
    /// A 90 pillar fits an outer corner, where every corner neighbour is missing or IsAbbys. Its
    /// rotation is NorthWest 0, NorthEast 90, SouthEast 180 and SouthWest 270, and 0 for any other
    /// direction.
    /// </summary>
    public bool ShouldUse90Pillar(CompassDirection direction, out int targetPillarRotation)
    {
        targetPillarRotation = 0;
        switch (direction)
        {
            case CompassDirection.NorthWest:
                targetPillarRotation = 0;
                break;
            case CompassDirection.NorthEast:
                targetPillarRotation = 90;
                break;
            case CompassDirection.SouthEast:
                targetPillarRotation = 180;
                break;
            case CompassDirection.SouthWest:
                targetPillarRotation = 270;
                break;
        }
        List<BuildingBlock> checkBlocks = GetCornerNeighbours(direction);
        for (int i = 0; i < checkBlocks.Count; i++)
        {
            BuildingBlock block = checkBlocks[i];
            if (block && !block.IsAbbys)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A 180 pillar needs an empty diagonal and exactly one present orthogonal neighbour. The
    /// rotation faces the first empty side in the order West, North, East, South. Example:
    /// NorthWest with North present and West empty gives 0; with West present and North empty it
    /// gives 90.
    /// </summary>
    public bool ShouldUse180Pillar(CompassDirection direction, out int targetPillarRotation)
    {
        bool north = (direction == CompassDirection.North || direction == CompassDirection.NorthEast || direction == CompassDirection.NorthWest);
        bool south = (direction == CompassDirection.South || direction == CompassDirection.SouthEast || direction == CompassDirection.SouthWest);
        bool west = (direction == CompassDirection.West || direction == CompassDirection.NorthWest || direction == CompassDirection.SouthWest);
        bool east = (direction == CompassDirection.East || direction == CompassDirection.NorthEast || direction == CompassDirection.SouthEast);
        targetPillarRotation = 0;
        List<BuildingBlock> checkBlocks = new List<BuildingBlock>();
        BuildingBlock checkBlock = GetNeighbourByDirection(direction);
        checkBlocks.Add(checkBlock);
        if (checkBlock && !checkBlock.IsAbbys)
        {
            return false;
        }
        bool northNeighbour = false, southNeighbour = false, westNeighbour = false, eastNeighbour = false;
        if (north)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.North);
            checkBlocks.Add(checkBlock);
            northNeighbour = checkBlock && !checkBlock.IsAbbys;
        }
        if (south)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.South);
            checkBlocks.Add(checkBlock);
            southNeighbour = checkBlock && !checkBlock.IsAbbys;
        }
        if (west)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.West);
            checkBlocks.Add(checkBlock);
            westNeighbour = checkBlock && !checkBlock.IsAbbys;
        }
        if (east)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.East);
            checkBlocks.Add(checkBlock);
            eastNeighbour = checkBlock && !checkBlock.IsAbbys;
        }
        if (west && !westNeighbour)
        {
            targetPillarRotation = 0;
        }
        else if (north && !northNeighbour)
        {
            targetPillarRotation = 90;
        }
        else if (east && !eastNeighbour)
        {
            targetPillarRotation = 180;
        }
        else if (south && !southNeighbour)
        {
            targetPillarRotation = 270;
        }
        int neighbourCount = 0;
        for (int i = 0; i < checkBlocks.Count; i++)
        {
            BuildingBlock block = checkBlocks[i];
            if (block && !block.IsAbbys)
            {
                neighbourCount++;
            }
        }
        return (neighbourCount == 1);
    }

    /// <summary>
    /// A 270 pillar needs exactly two of the three corner neighbours present. Example for
    /// NorthWest: diagonal and North present gives 0; diagonal and West present gives 180; both
    /// orthogonals present with the diagonal empty gives 90.
    /// </summary>
    public bool ShouldUse270Pillar(CompassDirection direction, out int targetPillarRotation)
    {
        bool north = (direction == CompassDirection.North || direction == CompassDirection.NorthEast || direction == CompassDirection.NorthWest);
        bool south = (direction == CompassDirection.South || direction == CompassDirection.SouthEast || direction == CompassDirection.SouthWest);
        bool west = (direction == CompassDirection.West || direction == CompassDirection.NorthWest || direction == CompassDirection.SouthWest);
        bool east = (direction == CompassDirection.East || direction == CompassDirection.NorthEast || direction == CompassDirection.SouthEast);
        targetPillarRotation = 0;
        List<BuildingBlock> checkBlocks = new List<BuildingBlock>();
        BuildingBlock checkBlock = GetNeighbourByDirection(direction);
        checkBlocks.Add(checkBlock);
        bool neighbourPresent = checkBlock && !checkBlock.IsAbbys;
        bool northNeighbour = false, southNeighbour = false;
        if (north)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.North);
            checkBlocks.Add(checkBlock);
            northNeighbour = checkBlock && !checkBlock.IsAbbys;
        }
        if (south)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.South);
            checkBlocks.Add(checkBlock);
            southNeighbour = checkBlock && !checkBlock.IsAbbys;
        }
        if (west)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.West);
            checkBlocks.Add(checkBlock);
        }
        if (east)
        {
            checkBlock = GetNeighbourByDirection(CompassDirection.East);
            checkBlocks.Add(checkBlock);
        }
        switch (direction)
        {
            case CompassDirection.NorthWest:
                targetPillarRotation = neighbourPresent ? (northNeighbour ? 0 : 180) : 90;
                break;
            case CompassDirection.NorthEast:
                targetPillarRotation = neighbourPresent ? (northNeighbour ? 270 : 90) : 180;
                break;
            case CompassDirection.SouthEast:
                targetPillarRotation = neighbourPresent ? (southNeighbour ? 180 : 0) : 270;
                break;
            case CompassDirection.SouthWest:
                targetPillarRotation = neighbourPresent ? (southNeighbour ? 90 : 270) : 0;
                break;
        }
        int neighbourCount = 0;
        for (int i = 0; i < checkBlocks.Count; i++)
        {
            BuildingBlock block = checkBlocks[i];
            if (block && !block.IsAbbys)
            {
                neighbourCount++;
            }
        }
        return (neighbourCount == 2);
    }

    /// <summary>
    /// Tries 90, then 180, then 270, and returns the generic prefab of the first match; the special
    /// per-corner prefabs are not used here. With no match it falls back to CentralPillarPrefab
    /// with rotation 0.
    /// </summary>
    public GameObject GetRequiredPillarPrefab(CompassDirection direction, out int targetPillarRotation)
    {
        if (ShouldUse90Pillar(direction, out targetPillarRotation))
        {
            return Pillar90Prefab;
        }
        else if (ShouldUse180Pillar(direction, out targetPillarRotation))
        {
            return Pillar180Prefab;
        }
        else if (ShouldUse270Pillar(direction, out targetPillarRotation))
        {
            return Pillar270Prefab;
        }
        targetPillarRotation = 0;
        return CentralPillarPrefab;
    }

    #endregion PILLARS

    /// <summary>
    /// Looks in the level-wide inventory for a loose item on this exact cell with the same
    /// PrefabPath. Items that are teleporting, MobileBridges or owned by someone are skipped. An
    /// empty or null inventory returns false.
    /// </summary>
    public bool ContainsItem(InventoryItem requiredItem)
    {
        List<InventoryItem> inventory = LevelDataDependent.LevelData.InventoryItems;
        if ((inventory != null) && inventory.Count > 0)
        {
            for (int i = 0; i < inventory.Count; i++)
            {
                InventoryItem item = inventory[i];
                if (item.Teleporting) {continue;}
                if (item is MobileBridge) {continue;}
                if (!string.IsNullOrEmpty(item.PersistentData.OwnerId)) {continue; }
                if (item.FloorNumber == FloorNumber && item.GridX == GridX && item.GridZ == GridZ && requiredItem.PersistentData.PrefabPath == item.PersistentData.PrefabPath)
                {
                    return true;
                }
            }
        }
        return false;

    }

    /// <summary>
    /// Returns the first child of type T in AllChildren order, or null when there is none.
    /// </summary>
    public T GetChildOfType<T>() where T : EnvironmentItem
    {
        for (int i = 0; i < AllChildren.Count; i++)
        {
            EnvironmentItem childItem = AllChildren[i];
            if (childItem is T)
            {
                return childItem as T;
            }
        }
        return default(T);
    }

    public List<T> GetChildrenOfType<T>() where T : EnvironmentItem
    {
        List<T> children = new List<T>();
        for (int i = 0; i < AllChildren.Count; i++)
        {
            EnvironmentItem childItem = AllChildren[i];
            if (childItem is T)
            {
                children.Add(childItem as T);
            }
        }
        return children;
    }

    /// <summary>
    /// The lower collider is resolved once a Floor exists, and that call sets CollidersChecked.
    /// Later calls return at once, so the upper collider is looked up only up to and including that
    /// call. Until a Floor exists every call searches again.
    /// </summary>
    public void CheckFloorColliders()
    {
        if (CollidersChecked)
        {
            return;
        }
        if (!LowerFloorCollider && Floor)
        {
            CollidersChecked = true;
            LowerFloorCollider = Floor.GetComponentInChildren<Collider>();
        }
        if (!HasTwoLevels)
        {
            return;
        }
        if (!UpperFloorCollider && UpperFloor)
        {
            UpperFloorCollider = UpperFloor.GetComponentInChildren<Collider>();
        }
    }

    /// <summary>
    /// Chooses the level whose collider top is nearer the given height. Example: lower top 0, upper
    /// top 3, height 2 gives differences 2 and 1, so upper. A tie, a single-level block or a
    /// missing collider all count as lower.
    /// </summary>
    public bool IsHeightInUpperLevel(float height)
    {
        if (!HasTwoLevels)
        {
            return false;
        }
        CheckFloorColliders();
        if (!LowerFloorCollider || !UpperFloorCollider)
        {
            return false;
        }
        float lowerDiff = Mathf.Abs(LowerFloorCollider.bounds.max.y - height);
        float upperDiff = Mathf.Abs(UpperFloorCollider.bounds.max.y - height);
        bool upperCloser = upperDiff < lowerDiff;
        return upperCloser;
    }

    /// <summary>
    /// Draws abyss blocks in the editor as a translucent grey box of half height, in the block's
    /// own position and rotation.
    /// </summary>
    void OnDrawGizmos()
    {
        if (IsAbbys)
        {
            Color abbysColour = Color.grey;
            abbysColour.a = 0.3f;
            Gizmos.color = abbysColour;
            Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
            Gizmos.DrawCube(Vector3.zero, Vector3.one - Vector3.up * 0.5f);
        }
    }

    /// <summary>
    /// An abyss is open when it has no Floor or its Floor carries no TrapDoor; otherwise it is open
    /// while the trapdoor is open or moved. A block that is not IsAbbys is never open. The TrapDoor
    /// lookup is stored for later calls.
    /// </summary>
    public bool IsOpenAbbys()
    {
        if (!IsAbbys)
        {
            return false;
        }
        if (!Floor)
        {
            return true;
        }
        if (!TrapDoor)
        {
            TrapDoor = Floor.GetComponent<TrapDoor>();
        }
        if (!TrapDoor)
        {
            return true;
        }
        return TrapDoor.IsOpenOrMoved;
    }
}
