/*
 * Drives an item that can be picked up from the floor, held in front of the camera, put down on a
 * floor square, thrown up to four squares (possibly through a teleport), consumed, and described
 * as a stat line. ManualUpdate turns a mouse press and release near the party, while the inventory
 * is hidden, into either ThrowItem or PickOrPutItem. Picking flies the item toward the owner's
 * portrait slot through GiveItemToPlayerEventually, and Skip completes pending work: a teleport
 * hop and the hand-over to the inventory. State is shared across items through the static
 * LastActionTime, LevelData.HeldItem and the LevelData item lists that OnEnable and OnDestroy
 * keep. Stat getters scale raw fields by LooterMultiplier and feed GetInfoString and
 * FitsRequirements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Random = UnityEngine.Random;
using UnityEngine.UI;

/// <summary>
/// Equippable or consumable item.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Inventory Item")]
public class InventoryItem : EnvironmentItem
{
    /// <summary>
    /// Static, so it is shared by every item: pick, put and throw all stamp it, and ManualUpdate
    /// ignores a mouse release that comes within one frame's delta time of the last stamp, so one
    /// click cannot act on two items.
    /// </summary>
    [HideInInspector]
    public static float _lastActionTime = 0.0f;

    public static float LastActionTime
    {
        get { return _lastActionTime; }
        set { _lastActionTime = value; }
    }

    /// <summary>
    /// Per-item state in a [Serializable] class; the code here treats a null or empty OwnerId as an
    /// item lying in the world, and clears OwnerId and Equipped whenever the item is put down or
    /// thrown.
    /// </summary>
    [Serializable]
    public class PersistentItemData
    {
        /// <summary>
        /// UniqueObjectId of the player the item belongs to; GiveItemToPlayerEventually sets it and
        /// dropping or throwing sets it back to null.
        /// </summary>
        public string OwnerId;
        public bool Equipped;

        public LevelData.Hand InHand;

        /// <summary>
        /// Scales every stat getter; 1.0 leaves stats unchanged, while e.g. Strength 3 with 1.2
        /// gives 3.6, rounded to 4.
        /// </summary>
        [HideInInspector]
        public float LooterMultiplier = 1.0f;

        [HideInInspector]
        public int InventoryX;
        [HideInInspector]
        public int InventoryY;

        /// <summary>
        /// Copied from UniqueObjectId in OnEnable.
        /// </summary>
        [HideInInspector]
        public string ItemId;
        [HideInInspector]
        public GameSave.SimpleVector RawPosition;
        [HideInInspector]
        public GameSave.SimpleVector RawRotation;

        [HideInInspector]
        public bool Expirable;
        [HideInInspector]
        public int RemainingRounds;
        /// <summary>
        /// DoRoundAction destroys the item's GameObject while this is set.
        /// </summary>
        [HideInInspector]
        public bool DestroyInNextTurn;

        /// <summary>
        /// Compared with ClickableEnvironmentItem.RequiredItem after a throw or teleport to find a
        /// spot that accepts this item; FixEmptyFields fills it from the object name when empty.
        /// </summary>
        public string PrefabPath;
    }
    /// <summary>
    /// Selects which buff OnConsume removes from the active player; Nothing removes none.
    /// </summary>
    public enum HealingAbility
    {
        Nothing,
        Poison,
        Werewolf,
    }
    public enum Rarity
    {
        Common,
        Rare,
        Unique,
    }
    public enum Wearability
    {
        NotWearable,
        InOneHand,
        InBothHands,
        ArmorUpper,
        ArmorLower,
        ArmorFull,
        Helmet,
        Boots,
        Gloves,
        Baggage,
        ExclusiveArmor,
    }

    public PersistentItemData PersistentData;
    /// <summary>
    /// Raw bonuses; read them through the Get* methods below, which apply LooterMultiplier.
    /// </summary>
    public int Strength = 0;
    public int Speed = 0;
    public int Magic = 0;
    public int Charisma = 0;

    public int MinAttack = 0;
    public int MaxAttack = 0;
    public int MinPhysicalDefense = 0;
    public int MaxPhysicalDefense = 0;
    public int PsychicalDefense = 0;
    /// <summary>
    /// A fraction, shown by GetInfoString as a percentage (0.25 is shown as 25).
    /// </summary>
    public float MagicalDefense = 0;

    /// <summary>
    /// Unlike the stats above, this one has no getter and is shown without LooterMultiplier.
    /// </summary>
    public int MagicalAttack;
    public Attack.ElementType MagicalElement = Attack.ElementType.None;

    public int Health = 0;
    public int Energy = 0;
    public int Satiation = 0;

    public int InventoryExpansion = 0;

    /// <summary>
    /// Checked by FitsRequirements; GetInfoString lists only those above zero.
    /// </summary>
    public int RequiredStrength = 0;
    public int RequiredSpeed = 0;
    public int RequiredMagic = 0;
    public int RequiredCharisma = 0;
    public int RequiredLevel = 0;

    public int BasePrice;

    public HealingAbility Healing;
    /// <summary>
    /// Also chooses the health, energy and satiation label templates in GetInfoString: restored
    /// amounts for consumables, maximum bonuses otherwise.
    /// </summary>
    public bool Consumable;
    public bool RetainOnConsume;

    public Wearability Wearable;
    public Rarity Rare = Rarity.Common;

    /// <summary>
    /// Player the item is flying toward after a pick; Skip hands the item to that player's
    /// inventory and clears it, and while set the world label stays hidden.
    /// </summary>
    private PlayerCharacter _willGiveTo;
    public GameObject MaleWearableMesh;
    public GameObject FemaleWearableMesh;
    [HideInInspector]
    public GameObject WearableInstance;

    public string DisplayName;

    public Texture2D InventoryIcon;
    [HideInInspector]
    public RectTransform InventoryIconInstance;

    [HideInInspector]
    public Merchant.StockItem StockItem;

    [HideInInspector]
    public RectTransform Label;

    public Attack.WeaponType WeaponType;

    public Attack.InstrumentType InstrumentType;

    private bool _picking;

    /// <summary>
    /// Only used to remove duplicated items in the inventory.
    /// </summary>
    protected bool BlockPicking;

    /// <summary>
    /// Screen position of the last left press; set to float.MinValue when the press lands on the
    /// HUD, so the release distance is huge and never counts as a click.
    /// </summary>
    private Vector2 _mouseDownPosition;

    /// <summary>
    /// Teleport found on a throw path; once the item is within 1.5 units of it, ManualUpdate calls
    /// CalculateTeleportedTarget, and _teleportedThrowSteps holds the squares still to travel
    /// beyond its exit.
    /// </summary>
    private Teleport _teleportInWay;
    private int _teleportedThrowSteps;

    public bool ScheduledForRemoval;

    /// <summary>
    /// Put down at the square's center instead of the clicked quarter; squares with a trap door
    /// always use the center anyway.
    /// </summary>
    public bool PutInMiddle;

    /// <summary>
    /// Loads the label prefab once into the static field shared by all items, then gives each item
    /// its own instance 0.75 units above it with the localized display name, and finally applies
    /// the current visibility rules.
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (!WorldLabelPrefab)
        {
            WorldLabelPrefab = Resources.Load<SmoothToolsUi>("inventory_item_world_label");
        }
        if (!_worldLabelInstance)
        {
            _worldLabelInstance = Instantiate(WorldLabelPrefab);
            _worldLabelInstance.transform.SetParent(transform);
            _worldLabelInstance.transform.localPosition = Vector3.up * 0.75f;
            // With this flag the label can be shown or hidden purely by fading;
            // UpdateWorldLabelVisibility relies on it.
            _worldLabelInstance.DisableOnZeroAlpha = true;
            _worldLabelInstance.GetComponent<Text>().text = LevelData.GetText(DisplayName);
        }

        UpdateWorldLabelVisibility();
    }
        
    public static SmoothToolsUi WorldLabelPrefab;
    private SmoothToolsUi _worldLabelInstance;

    /// <summary>
    /// Smoothing and transforms are set up before base.OnEnable, and ItemId is copied afterwards
    /// from UniqueObjectId.
    /// </summary>
    public override void OnEnable()
    {
        SmoothingEnabled = true;

        InitTransforms();

        base.OnEnable();
        PersistentData.ItemId = UniqueObjectId;

        AnimatePosition = true;
        AnimateRotation = true;
        AnimateScale = true;

        // The Contains checks keep re-enabling from adding duplicates; OnDestroy removes the item
        // from both lists.
        if (!LevelData.WeightedItems.Contains(this))
        {
            LevelData.WeightedItems.Add(this);
        }
        if (!LevelData.InventoryItems.Contains(this))
        {
            LevelData.InventoryItems.Add(this);
        }

        // Only a null OwnerId resets Equipped here; an empty string leaves it as is.
        if (PersistentData.OwnerId == null)
        {
            PersistentData.Equipped = false;
        }

        MovementSpeed = 0.15f;
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();

        // Equipped items ignore the mouse unless the inventory is open, and an item without
        // LevelData does nothing.
        if (!LevelData || (PersistentData.Equipped && !LevelData.InventoryShown))
        {
            return;
        }

        if (!LevelData.InventoryShown)
        {
            if (Input.GetMouseButtonDown(0))
            {
                if (LevelData.GroupControls.IsMouseOverHUD())
                {
                    _mouseDownPosition.x = float.MinValue;
                    _mouseDownPosition.y = float.MinValue;
                }
                else
                {
                    _mouseDownPosition.x = Input.mousePosition.x;
                    _mouseDownPosition.y = Input.mousePosition.y;
                }
            }

            // A click means the release is within GlobalDragThreshold pixels of the press, so
            // camera drags are ignored, and more than one frame after the last pick, put or throw
            // by any item.
            if (Input.GetMouseButtonUp(0)
                && Vector2.Distance(_mouseDownPosition, Input.mousePosition) < LevelData.GlobalDragThreshold
                && Time.realtimeSinceStartup - LastActionTime > Time.deltaTime)
            {
                var camera = LevelData.InventoryShown ? LevelData.UiCamera : LevelData.GroupControls.PerspectiveCamera;

                // Only items within 3.75 units of the camera's parent react, the same reach used
                // for drops and nearby colliders.
                if (Vector3.Distance(camera.transform.parent.position, transform.position) <= 3.75f)
                {
                    // This item's collider is switched on only for the raycasts below and switched
                    // off again afterwards.
                    SwitchCollider(true);

                    // The && operators bind tighter than ||, so this branch runs when the head is
                    // straight, the cursor is in the upper half of the screen and this item is
                    // held, or whenever HasObstructionInbetween is true; ThrowItem itself returns
                    // unless the item is held.
                    if (LevelData.GroupControls.CurrentHeadState == GroupControls.HeadState.Straight
                        && (Input.mousePosition.y > Screen.height / 2 && LevelData.HeldItem == this) || HasObstructionInbetween())
                    {
                        // Party colliders are turned off and nearby clickable items turned on so
                        // the ray reaches scenery and clickables; both are restored in reverse
                        // order once the throw decision is made.
                        LevelData.TogglePlayerColliders(false);

                        SwitchNearbyColliders(true);

                        Ray ray = camera.ScreenPointToRay((Vector3)Input.mousePosition);
                        RaycastHit hit;

                        // A ray that hits a clickable item does not throw; a hit on anything else,
                        // or no hit at all, throws the held item.
                        if (Physics.Raycast(ray, out hit))
                        {
                            var clickOnSomething = hit.transform
                                ? hit.transform.GetComponentInChildren<ClickableEnvironmentItem>()
                                : null;
                            if (clickOnSomething)
                            {
                            }
                            else
                            {
                                ThrowItem();
                            }
                        }
                        else
                        {
                            ThrowItem();
                        }

                        SwitchNearbyColliders(false);

                        LevelData.TogglePlayerColliders(true);
                    }
                    else
                    {
                        PickOrPutItem(camera);
                    }
                    
                    SwitchCollider(false);
                }
            }
        }

        // The held item keeps its collider off every frame so it never intercepts rays aimed past
        // it.
        if (LevelData.HeldItem == this)
        {
            SwitchCollider(false);
        }

        if (_teleportInWay
            && Vector3.Distance(transform.position, _teleportInWay.transform.position) <= 1.5f)
        {
            CalculateTeleportedTarget();
        }
    }

    /// <summary>
    /// Returns true only when the item and the party stand in different blocks and a wall item
    /// stops throwing, checked on the party's block in the facing direction and on the item's block
    /// in the opposite direction; if either position has no block the answer is false.
    /// </summary>
    private bool HasObstructionInbetween()
    {
        var itemBlock = LevelData.GetBlockByCoordinates(transform.position);
        if (!itemBlock)
        {
            return false;
        }

        var playerBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);
        if (!playerBlock)
        {
            return false;
        }
        if (playerBlock.SharesBlockWith(itemBlock))
        {
            return false;
        }

        if (playerBlock.CheckWallItems(
            LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y),
            new BuildingBlock.ObstructionRequest() { ThrowingObstructions = true }))
        {
            return true;
        }

        if (itemBlock.CheckWallItems(
            LevelData.AngleToDirection(LevelData.GroupControls.transform.rotation.eulerAngles.y + 180),
            new BuildingBlock.ObstructionRequest() { ThrowingObstructions = true }))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Sets the collider state of every active clickable item within 3.75 units of the party;
    /// destroyed or inactive entries are skipped.
    /// </summary>
    private void SwitchNearbyColliders(bool targetState)
    {
        foreach (var nearbyItem in LevelData.ClickableEnvironmentItems)
        {
            if (!nearbyItem || !nearbyItem.isActiveAndEnabled)
            {
                continue;
            }

            if (Vector3.Distance(nearbyItem.transform.position, LevelData.GroupControls.transform.position) > 3.75f)
            {
                continue;
            }

            nearbyItem.SwitchCollider(targetState);
        }
    }

    /// <summary>
    /// Moves the item to one unit above the teleport target's center, turns it to TargetAngle when
    /// that is zero or more, or else to the yaw of its current target, then continues the remaining
    /// throw steps from there using the same block rules as ThrowItem.
    /// </summary>
    private void CalculateTeleportedTarget()
    {
        var teleportedTargetTransform = _teleportInWay.TargetBlock.GetCenterPosition(true, _teleportInWay.Target);
        transform.position = new Vector3(
            teleportedTargetTransform.x,
            teleportedTargetTransform.y + 1,
            teleportedTargetTransform.z);

        transform.localScale = Vector3.one;

        if (_teleportInWay.TargetAngle >= 0)
        {
            transform.rotation = Quaternion.Euler(0, _teleportInWay.TargetAngle, 0);
        }
        else
        {
            transform.rotation = Quaternion.Euler(0, TargetTransform.rotation.eulerAngles.y, 0);
        }

        var recentBlock = _teleportInWay.TargetBlock;

        for (int step = 1; step <= _teleportedThrowSteps; ++step)
        {
            // TransformPoint uses the rotation just set, so steps go forward along the exit
            // heading; e.g. a teleport found on step 2 of a four-step throw leaves 2 steps here.
            var block = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.forward * step * LevelData.SquareSize));
            if (block)
            {
                if (block.CanThrowThereFrom(recentBlock))
                {
                    // An unsafe block does not end the walk; the landing block stays at the last
                    // safe one and later steps are checked for throwing from it.
                    if (block.IsSafeToDrop(this))
                    {
                        recentBlock = block;

                        // too fancy, breaks quests
                        if (this is MobileBridge)
                        {
                            if (recentBlock.GetChildOfType<TrapDoor>())
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    break;
                }
            }
            else
            {
                break;
            }
        }

        SetTargetPosition(recentBlock.GetCenterPosition(true, this));
        SetTargetRotation(transform.rotation);
        SetTargetScale(Vector3.one);

        OnPut(recentBlock);

        // The first clickable on the landing block whose required item has the same PrefabPath
        // receives this item as its candidate and is triggered, so a thrown item can satisfy it
        // without a click.
        var whitespots = recentBlock.GetChildrenOfType<ClickableEnvironmentItem>();
        for (int i = 0; i < whitespots.Count; ++i)
        {
            var carefulLittleWhiteSpot = whitespots[i];

            if (carefulLittleWhiteSpot.RequiredItem
                && carefulLittleWhiteSpot.RequiredItem.PersistentData.PrefabPath == PersistentData.PrefabPath)
            {
                carefulLittleWhiteSpot.RequiredItemCandidate = this;
                carefulLittleWhiteSpot.OnItemClicked();
                break;
            }
        }

        // Cleared so ManualUpdate does not trigger the hop again.
        _teleportInWay = null;
    }

    public Vector3 GetInventoryIconPosition(PlayerCharacter player)
    {
        // Each portrait takes a sixth of the height: index 0 gives y 0.5 and index 3 gives 0; x is
        // the negative aspect ratio (about -1.78 at 1920x1080), the left edge at depth 1 in the
        // camera-parented space.
        var relativeY = player.PersistentData.PortraitIndex / 6.0f;
        return new Vector3(
            -Screen.width / (float)Screen.height,
            1 - relativeY - 0.5f,
            1);
    }

    public void SetInventoryStartingPosition()
    {
        transform.localPosition = GetInventoryIconPosition(LevelData.ActivePlayer);
    }

    /// <summary>
    /// Parents the item and its target to the camera rig so it moves with the view, then flies it
    /// linearly at twice the speed toward the owner's portrait; Skip later completes the hand-over.
    /// </summary>
    public void GiveItemToPlayerEventually(PlayerCharacter player)
    {
        InitTransforms();
        transform.SetParent(LevelData.GroupControls.CameraSmoothTools.transform);
        TargetTransform.SetParent(transform.parent);

        SmoothingEnabled = true;

        // Orientation and scale are recomputed only for an item that had no owner, i.e. one picked
        // from the world.
        if (string.IsNullOrEmpty(PersistentData.OwnerId))
        {
            AdjustTargetToScreen();
        }

        PersistentData.OwnerId = player.UniqueObjectId;
        _willGiveTo = player;

        LinearMode = true;
        MovementSpeedCoefficient = 2.0f;
        SetTargetLocalPosition(GetInventoryIconPosition(player));
    }

    public void SetTargetHoldingPosition()
    {
        LinearMode = false;
        MovementSpeedCoefficient = 1.0f;
        // Lower right of the view at depth 1: x is 0.46 of the aspect ratio, about 0.82 for 16:9.
        SetTargetLocalPosition(new Vector3((Screen.width / (float)Screen.height)*0.46f, -0.33f, 1));

        AdjustTargetToScreen();
    }

    // rotate item so it is aligned with camera plane
    // scale item so it's roughly 1/3 height of the screen
    private void AdjustTargetToScreen()
    {
        // The first renderer's bounds are measured with the item unparented at unit scale,
        // identity rotation and origin, and the old pose is restored afterwards, so only the
        // target rotation and scale change.
        CheckRenderers();

        var angleX = 0f;
        var angleY = 270f;
        var angleZ = 90f;

        var itemSize = 0.5f;

        var cachedParent = transform.parent;
        var cachedScale = transform.localScale;
        var cachedRotation = transform.rotation;
        var cachedPosition = transform.position;
        transform.parent = null;
        transform.localScale = Vector3.one;
        transform.rotation = Quaternion.identity;
        transform.position = Vector3.zero;

        // Without renderers the defaults are kept: fixed angles and a half-size scale.
        if (Renderers != null && Renderers.Length > 0)
        {
            var bounds = Renderers[0].bounds;

            var maxBounds = bounds.extents.x;
            if (bounds.extents.y > maxBounds)
            {
                maxBounds = bounds.extents.y;
            }
            if (bounds.extents.z > maxBounds)
            {
                maxBounds = bounds.extents.z;
            }

            // LookAt supplies a yaw facing the camera; the checks below then override pitch and
            // roll so the longest extent points up, and on equal extents the later check wins.
            // E.g. extents x 0.1, y 0.4, z 0.2 take the y branch and, since z is larger than x,
            // add 90 to the yaw.
            TargetTransform.LookAt(LevelData.GroupControls.PerspectiveCamera.transform);

            angleX = TargetTransform.rotation.eulerAngles.x;
            angleY = TargetTransform.rotation.eulerAngles.y;
            angleZ = TargetTransform.rotation.eulerAngles.z;

            if (bounds.extents.x >= bounds.extents.y
                && bounds.extents.x >= bounds.extents.z)
            {
                // x is up!
                angleX = 0;
                angleZ = 90;
                if (bounds.extents.z > bounds.extents.y)
                {
                    angleY -= 90;
                }
            }
            if (bounds.extents.y >= bounds.extents.x
                && bounds.extents.y >= bounds.extents.z)
            {
                // y is up!
                angleX = 0;
                angleZ = 0;
                if (bounds.extents.z > bounds.extents.x)
                {
                    angleY += 90;
                }
            }
            if (bounds.extents.z >= bounds.extents.y
                && bounds.extents.z >= bounds.extents.x)
            {
                // z is up!
                angleX = 90;
                angleZ = 0;
                if (bounds.extents.y > bounds.extents.x)
                {
                    angleY -= 180;
                }
            }

            // Scales the longest half-extent to 0.33: a half-extent of 0.5 gives 0.66, while 0.2
            // would give 1.65, which is clamped to 1 below, so items are only ever shrunk.
            itemSize = 0.33f / maxBounds;
        }

        if (itemSize > 1.0f)
        {
            itemSize = 1.0f;
        }

        transform.parent = cachedParent;
        transform.localScale = cachedScale;
        transform.rotation = cachedRotation;
        transform.position = cachedPosition;

        SetTargetRotation(Quaternion.Euler(angleX, angleY, angleZ));
        SetTargetScale(new Vector3(itemSize, itemSize, itemSize));
    }

    /// <summary>
    /// Walks up to four squares ahead of the party, stopping at a missing block or one that cannot
    /// be thrown into from the current landing block; only safe blocks become the landing block.
    /// </summary>
    public void ThrowItem()
    {
        if (LevelData.HeldItem != this)
        {
            return;
        }

        var recentBlock = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.position);

        for (int step = 1; step <= 4; ++step)
        {
            var block = LevelData.GetBlockByCoordinates(LevelData.GroupControls.transform.TransformPoint(Vector3.forward * step * LevelData.SquareSize));
            if (block)
            {
                if (block.CanThrowThereFrom(recentBlock))
                {
                    // Teleports are looked for on steps 1 to 3, within 0.8 squares of the party's
                    // height; if several match, the last one found wins, and e.g. one on step 1
                    // leaves 3 steps for CalculateTeleportedTarget.
                    if (step < 4)
                    {
                        // teleport check
                        var teleports = block.GetChildrenOfType<Teleport>();

                        for (int i = 0; i < teleports.Count; ++i)
                        {
                            var teleport = teleports[i];

                            if (teleport && teleport.Target)
                            {
                                if (Mathf.Abs(teleport.transform.position.y - LevelData.GroupControls.transform.position.y) < LevelData.SquareSize * 0.8f)
                                {
                                    _teleportInWay = teleport;
                                    _teleportedThrowSteps = 4 - step;
                                }
                            }
                        }
                    }

                    if (block.IsSafeToDrop(this))
                    {
                        recentBlock = block;

                        // too fancy, breaks quests
                        if (this is MobileBridge)
                        {
                            if (recentBlock.GetChildOfType<TrapDoor>())
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    break;
                }
            }
            else
            {
                break;
            }
        }

        // If the party stands on no block, recentBlock is null and nothing moves, though the label
        // is still refreshed.
        if (recentBlock)
        {
            // The item leaves the camera rig and animates in throwing mode to the landing block's
            // center, upright at its current yaw, at unit scale.
            BallisticMode = false;
            ThrowingMode = true;
            LevelData.HeldItem = null;

            Vector3 localPos = new Vector3(transform.position.x, transform.position.y, transform.position.z);
            transform.SetParent(null);
            transform.localPosition = localPos;
            SetTargetPosition(recentBlock.GetCenterPosition(true, LevelData.GroupControls));
            SetTargetRotation(Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0));
            SetTargetScale(Vector3.one);

            var environmentItem = gameObject.GetComponent<EnvironmentItem>();

            if (environmentItem)
            {
                // Thrown items always occupy the middle of the square, unlike put-down items,
                // which take a quarter.
                environmentItem.FloorSegment = CompassDirection.Middle;
            }

            PersistentData.OwnerId = null;
            LastActionTime = Time.realtimeSinceStartup;

            // When a teleport lies on the path, OnPut and the required-item check wait for
            // CalculateTeleportedTarget at the final block.
            if (!_teleportInWay)
            {
                OnPut(recentBlock);

                var whitespots = recentBlock.GetChildrenOfType<ClickableEnvironmentItem>();
                for (int i = 0; i < whitespots.Count; ++i)
                {
                    var carefulLittleWhiteSpot = whitespots[i];

                    if (carefulLittleWhiteSpot.RequiredItem
                        && carefulLittleWhiteSpot.RequiredItem.PersistentData.PrefabPath == PersistentData.PrefabPath)
                    {
                        carefulLittleWhiteSpot.RequiredItemCandidate = this;
                        carefulLittleWhiteSpot.OnItemClicked();
                        break;
                    }
                }
            }
        }

        UpdateWorldLabelVisibility();
    }

    /// <summary>
    /// Hooks for subclasses: returning false cancels a put or pick in PickOrPutItem, while throws
    /// and teleports ignore the result of OnPut.
    /// </summary>
    public virtual bool OnPut(BuildingBlock block)
    {
        return true;
    }

    public virtual bool OnPick(BuildingBlock block)
    {
        return true;
    }

    /// <summary>
    /// Removes the matching illness buff from the active player, if one exists.
    /// </summary>
    public virtual void OnConsume()
    {
        switch (Healing)
        {
            case HealingAbility.Poison:
            {
                var illness = LevelData.ActivePlayer.FindMagicalIllnessBuff();
                if (illness)
                {
                    Destroy(illness.gameObject);
                }
                break;
            }
            case HealingAbility.Werewolf:
            {
                var illness = LevelData.ActivePlayer.FindWerewolfBuff();
                if (illness)
                {
                    Destroy(illness.gameObject);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Raycasts from the mouse: if nothing is held, the ray hits this object and no fight is on,
    /// the item is picked; if this item is held and the ray hits a floor item of a safe block
    /// within 3.75 units of the party, it is put there. Every other case just restores the party
    /// colliders.
    /// </summary>
    public void PickOrPutItem(Camera activeCamera)
    {
        LevelData.TogglePlayerColliders(false);
        // The collider is on only when this item is not held, so a held item does not catch the
        // ray meant for the floor.
        SwitchCollider(LevelData.HeldItem != this);

        Ray ray = activeCamera.ScreenPointToRay((Vector3)Input.mousePosition);
        RaycastHit hit;

        if (Physics.Raycast(ray, out hit))
        {
            ThrowingMode = false;
            BallisticMode = false;

            if (LevelData.HeldItem == null
                && gameObject == hit.transform.gameObject
                && !LevelData.FightMode)
            {
                if (!OnPick(LevelData.GetBlockByCoordinates(transform.position)))
                {
                    LevelData.TogglePlayerColliders(true);
                    return;
                }

                // BlockPicking swallows exactly one pick: the flag is cleared and the item stays
                // put, but LastActionTime is still stamped.
                if (!BlockPicking)
                {
                    PersistentData.Equipped = false;
                    PersistentData.OwnerId = null;

                    GiveItemToPlayerEventually(LevelData.ActivePlayer);

                    LevelData.ActuallyUpdateStepSensitiveItems();

                    // Quests
                    if (name.Contains("sword"))
                    {
                        LevelData.Tutorial.FireEvent("pick_sword");
                    }
                    else if (name.Contains("flute"))
                    {
                        LevelData.Tutorial.FireEvent("pick_flute");
                    }
                    else if (this is SpellRune)
                    {
                        LevelData.Tutorial.FireEvent("pick_spell");
                    }
                }
                else
                {
                    BlockPicking = false;
                }

                LastActionTime = Time.realtimeSinceStartup;
            }
            else if (LevelData.HeldItem == this)
            {
                var environmentItem = hit.transform.gameObject.GetComponent<EnvironmentItem>();

                // AAAH SO UGLY PEOPLE WILL KILL ME
                var recentBlock = environmentItem == null || environmentItem.transform.parent == null
                    ? null
                    : environmentItem.transform.parent.GetComponent<BuildingBlock>();

                if (environmentItem == null
                    || environmentItem.Type != ItemType.Floor
                    || recentBlock == null
                    || !recentBlock.IsSafeToDrop(this))
                {
                    LevelData.TogglePlayerColliders(true);
                    return;
                }

                // Reach is measured from the party to the hit point, not to the square's center.
                if (Vector3.Distance(LevelData.GroupControls.transform.position, hit.point) > 3.75f)
                {
                    LevelData.TogglePlayerColliders(true);
                    return;
                }

                if (!OnPut(recentBlock))
                {
                    LevelData.TogglePlayerColliders(true);
                    return;
                }

                _picking = false;
                PersistentData.Equipped = false;
                LevelData.HeldItem = null;

                // Center of the hit grid square; e.g. GridX 2 with SquareSize 2 gives x = 5.
                float x = (environmentItem.GridX + 0.5f) * LevelData.SquareSize;
                float z = (environmentItem.GridZ + 0.5f) * LevelData.SquareSize;

                bool inHalfRight, inHalfTop;
                inHalfRight = hit.point.x > x;
                inHalfTop = hit.point.z > z;

                Vector3 scopedPosition;

                // Height comes from the floor's collider top when one exists, else from floor
                // number times floor distance.
                var floorHeight = environmentItem.FloorNumber * LevelData.FloorDistance;
                var floorCollider = environmentItem.GetComponentInChildren<Collider>();
                if (floorCollider)
                {
                    floorHeight = floorCollider.bounds.max.y;
                }

                // On a trap-door square the item goes to the center; unless it is a MobileBridge,
                // an open trap door drops it after 0.15 seconds, and a closed one is flagged to
                // check items.
                if (recentBlock.GetChildOfType<TrapDoor>())
                {
                    scopedPosition = new Vector3(x, floorHeight, z);

                    if (!(this is MobileBridge))
                    {
                        if (recentBlock.GetChildOfType<TrapDoor>().IsOpenOrMoved)
                        {
                            StartCoroutine(recentBlock.GetChildOfType<TrapDoor>().WaitAndFallDown(this, 0.15f));
                        }
                        else
                        {
                            recentBlock.GetChildOfType<TrapDoor>().CheckInventoryItems = true;
                        }
                    }
                }
                else if (PutInMiddle)
                {
                    scopedPosition = new Vector3(x, floorHeight, z);
                }
                else
                {
                    if (inHalfRight && inHalfTop)
                    {
                        // Offsets of a quarter square put the item at the center of the clicked
                        // quarter; with SquareSize 2 that is 0.5 from the square's center on each
                        // axis.
                        scopedPosition = new Vector3(x + (LevelData.SquareSize / 4.0f), floorHeight, z + (LevelData.SquareSize / 4.0f));
                    }
                    else if (inHalfRight && !inHalfTop)
                    {
                        scopedPosition = new Vector3(x + (LevelData.SquareSize / 4.0f), floorHeight, z - (LevelData.SquareSize / 4.0f));
                    }
                    else if (!inHalfRight && inHalfTop)
                    {
                        scopedPosition = new Vector3(x - (LevelData.SquareSize / 4.0f), floorHeight, z + (LevelData.SquareSize / 4.0f));
                    }
                    else
                    {
                        scopedPosition = new Vector3(x - (LevelData.SquareSize / 4.0f), floorHeight, z - (LevelData.SquareSize / 4.0f));
                    }
                }

                SetTargetPosition(scopedPosition);
                SetTargetRotation(Quaternion.Euler(0, transform.rotation.eulerAngles.y, 0));
                SetTargetScale(Vector3.one);

                transform.SetParent(null);
                TargetTransform.SetParent(null);

                // Records which quarter holds the item, following the clicked half in x and z with
                // this mapping.
                var environmentItemAgain = gameObject.GetComponent<EnvironmentItem>();
                if (environmentItemAgain)
                {
                    if (inHalfRight && inHalfTop)
                    {
                        environmentItemAgain.FloorSegment = CompassDirection.NorthEast;
                    }
                    else if (inHalfRight && !inHalfTop)
                    {
                        environmentItemAgain.FloorSegment = CompassDirection.NorthWest;
                    }
                    else if (!inHalfRight && inHalfTop)
                    {
                        environmentItemAgain.FloorSegment = CompassDirection.SouthEast;
                    }
                    else
                    {
                        environmentItemAgain.FloorSegment = CompassDirection.SouthWest;
                    }
                }

                PersistentData.OwnerId = null;
                LastActionTime = Time.realtimeSinceStartup;

                // Waits 0.3 seconds so the item can move before its coordinates and the
                // step-sensitive items are updated.
                StartCoroutine(UpdateStepsLater());
            }

            UpdateWorldLabelVisibility();
        }

        LevelData.TogglePlayerColliders(true);
    }

    private IEnumerator UpdateStepsLater()
    {
        yield return new WaitForSeconds(0.3f);

        UpdateFutureCoordinates();

        LevelData.UpdateStepSensitiveItems();
    }

    /// <summary>
    /// The teleport hop runs before base.Skip, and a pending give then hides the item, hands it to
    /// the inventory and clears HeldItem.
    /// </summary>
    public override void Skip()
    {
        if (_teleportInWay)
        {
            CalculateTeleportedTarget();
        }

        base.Skip();
        
        if (_willGiveTo)
        {
            ToggleRenderers(false);
            LevelData.Inventory.GiveItemToPlayer(this, _willGiveTo);
            _willGiveTo = null;
            LevelData.HeldItem = null;
        }

        if (_picking)
        {
            _picking = false;
        }

        // An item left in the world makes the trap door on its anchor block check items again.
        if (string.IsNullOrEmpty(PersistentData.OwnerId))
        {
            var block = LevelData.GetBlockByAnchor(this);
            if (block)
            {
                var trapDoor = block.GetChildOfType<TrapDoor>();
                if (trapDoor)
                {
                    trapDoor.CheckInventoryItems = true;
                }
            }
        }

        LevelData.UpdateStepSensitiveItems();
    }

    /// <summary>
    /// Unregisters from the LevelData lists and destroys the wearable mesh, inventory icon and
    /// world label it created.
    /// </summary>
    public override void OnDestroy()
    {
        if (LevelData)
        {
            LevelData.WeightedItems.Remove(this);
            LevelData.InventoryItems.Remove(this);
        }

        if (WearableInstance)
        {
            DestroyImmediate(WearableInstance);
            WearableInstance = null;
        }
        if (InventoryIconInstance)
        {
            Destroy(InventoryIconInstance.gameObject);
        }
        if (_worldLabelInstance)
        {
            Destroy(_worldLabelInstance.gameObject);
        }

        base.OnDestroy();
    }
        
    /// <summary>
    /// Each integer getter multiplies by LooterMultiplier and rounds to the nearest integer.
    /// </summary>
    public int GetStrength()
    {
        return Mathf.RoundToInt(Strength * PersistentData.LooterMultiplier);
    }
    public int GetSpeed()
    {
        return Mathf.RoundToInt(Speed * PersistentData.LooterMultiplier);
    }
    public int GetMagic()
    {
        return Mathf.RoundToInt(Magic * PersistentData.LooterMultiplier);
    }
    public int GetCharisma()
    {
        return Mathf.RoundToInt(Charisma * PersistentData.LooterMultiplier);
    }

    public int GetMinAttack()
    {
        return Mathf.RoundToInt(MinAttack * PersistentData.LooterMultiplier);
    }
    public int GetMaxAttack()
    {
        return Mathf.RoundToInt(MaxAttack * PersistentData.LooterMultiplier);
    }
    public int GetMinPhysicalDefense()
    {
        return Mathf.RoundToInt(MinPhysicalDefense * PersistentData.LooterMultiplier);
    }
    public int GetMaxPhysicalDefense()
    {
        return Mathf.RoundToInt(MaxPhysicalDefense * PersistentData.LooterMultiplier);
    }
    public int GetPsychicalDefense()
    {
        return Mathf.RoundToInt(PsychicalDefense * PersistentData.LooterMultiplier);
    }
    /// <summary>
    /// Returned unrounded because it is a fraction; GetInfoString turns it into a percentage.
    /// </summary>
    public float GetMagicalDefense()
    {
        return MagicalDefense * PersistentData.LooterMultiplier;
    }
    public int GetHealth()
    {
        return Mathf.RoundToInt(Health * PersistentData.LooterMultiplier);
    }
    public int GetEnergy()
    {
        return Mathf.RoundToInt(Energy * PersistentData.LooterMultiplier);
    }
    public int GetSatiation()
    {
        return Mathf.RoundToInt(Satiation * PersistentData.LooterMultiplier);
    }

    public string GetTitle()
    {
        return LevelData.GetText(DisplayName);
    }

    /// <summary>
    /// Builds a localized, comma-separated stat line; isFirst decides whether a separator is
    /// needed, and zero stats are skipped. E.g. Strength 2, attack 3 to 5 and RequiredLevel 4 give
    /// strength, attack "3-5" and then the level in parentheses.
    /// </summary>
    public string GetInfoString()
    {
        StringBuilder stringBuilder = new StringBuilder();

        bool isFirst = true;

        // Flaming-weapon buffs on this item come first, showing the spell name and its fire
        // damage.
        for (int i = 0; i < LevelData.Buffs.Count; ++i)
        {
            var buff = LevelData.Buffs[i];

            if (buff is FlamingWeaponBuff)
            {
                if (buff.AssignedItem && buff.AssignedItem == this)
                {
                    stringBuilder.Append(string.Format(LevelData.GetText(buff.CastingSpell.DisplayName)));
                    stringBuilder.Append(", ");
                    stringBuilder.Append(LevelData.GetElementName(Attack.ElementType.Fire) + ": " + buff.GetMagicalAttack());
                    isFirst = false;
                }
            }
        }

        if (GetStrength() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_strength_template"),
            GetStrength()));
            isFirst = false;
        }
        if (GetSpeed() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_speed_template"),
            GetSpeed()));
            isFirst = false;
        }
        if (GetMagic() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_magic_template"),
            GetMagic()));
            isFirst = false;
        }
        if (GetCharisma() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_charisma_template"),
            GetCharisma()));
            isFirst = false;
        }

        if (GetMinAttack() != 0 || GetMaxAttack() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");

            // Equal bounds print one number; different bounds print "min-max".
            if (GetMinAttack() == GetMaxAttack())
            {
                stringBuilder.Append(
                string.Format(LevelData.GetText(
                "stat_attack_template"),
                GetMinAttack()));
            }
            else
            {
                stringBuilder.Append(
                string.Format(LevelData.GetText(
                "stat_attack_template"),
                GetMinAttack() + "-" + GetMaxAttack()));
            }

            isFirst = false;
        }
        if (GetMinPhysicalDefense() != 0 || GetMaxPhysicalDefense() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");

            if (GetMinPhysicalDefense() == GetMaxPhysicalDefense())
            {
                stringBuilder.Append(
                string.Format(LevelData.GetText(
                "stat_physical_defense_template"),
                GetMinPhysicalDefense()));
            }
            else
            {
                stringBuilder.Append(
                string.Format(LevelData.GetText(
                "stat_physical_defense_template"),
                GetMinPhysicalDefense() + "-" + GetMaxPhysicalDefense()));
            }

            isFirst = false;
        }
        if (GetPsychicalDefense() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_psychical_defense_template"),
            GetPsychicalDefense()));
            isFirst = false;
        }
        // Values within 0.001 of zero count as none; e.g. 0.15 prints 15.
        if (Math.Abs(GetMagicalDefense()) > 0.001f)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_magical_defense_template"),
            Mathf.RoundToInt(GetMagicalDefense()*100.0f)));
            isFirst = false;
        }

        if (MagicalAttack != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            if (MagicalElement != Attack.ElementType.None)
            {
                stringBuilder.Append(LevelData.GetElementName(MagicalElement) + ": " + MagicalAttack);
            }
            else
            {
                stringBuilder.Append(
                string.Format(LevelData.GetText(
                "stat_magical_attack_template"),
                MagicalAttack));
            }
            isFirst = false;
        }

        if (GetHealth() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            Consumable ? "stat_health_template" : "stat_max_health_template"),
            GetHealth()));
            isFirst = false;
        }
        if (GetEnergy() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            Consumable ? "stat_energy_template" : "stat_max_energy_template"),
            GetEnergy()));
            isFirst = false;
        }
        if (GetSatiation() != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            Consumable ? "stat_satiation_template" : "stat_max_satiation_template"),
            GetSatiation()));
            isFirst = false;
        }
        if (InventoryExpansion != 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_inventory_rows_template"),
            InventoryExpansion));
            isFirst = false;
        }

        // With no positive requirement the line ends here, without parentheses.
        if (RequiredStrength <= 0
            && RequiredSpeed <= 0
            && RequiredMagic <= 0
            && RequiredCharisma <= 0
            && RequiredLevel <= 0)
        {
            return stringBuilder.ToString();
        }

        // Requirements go in parentheses after a space, with their own separator state; with no
        // stats shown the line starts with the parenthesis.
        if (!isFirst) stringBuilder.Append(" ");
        stringBuilder.Append("(");
        isFirst = true;

        if (RequiredStrength > 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_strength_template"),
            RequiredStrength));
            isFirst = false;
        }
        if (RequiredSpeed > 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_speed_template"),
            RequiredSpeed));
            isFirst = false;
        }
        if (RequiredMagic > 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_magic_template"),
            RequiredMagic));
            isFirst = false;
        }
        if (RequiredCharisma > 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_charisma_template"),
            RequiredCharisma));
            isFirst = false;
        }
        if (RequiredLevel > 0)
        {
            if (!isFirst) stringBuilder.Append(", ");
            stringBuilder.Append(
            string.Format(LevelData.GetText(
            "stat_level_template"),
            RequiredLevel));
            isFirst = false;
        }

        stringBuilder.Append(")");

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Derives PrefabPath from the object name by cutting at "(" and at the first space; e.g.
    /// "Sword (1)" becomes "Sword".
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

    public override void DoRoundAction()
    {
        if (PersistentData.DestroyInNextTurn)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Every stat and the level must be at least the requirement, so a zero requirement is met by
    /// any non-negative value.
    /// </summary>
    public bool FitsRequirements(PlayerCharacter player)
    {
        return player.GetStrength() >= RequiredStrength
            && player.GetSpeed() >= RequiredSpeed
            && player.GetMagic() >= RequiredMagic
            && player.GetCharisma() >= RequiredCharisma
            && player.PersistentData.Level >= RequiredLevel;
    }

    /// <summary>
    /// Children, including the world label, follow the toggle but are kept inactive while the
    /// inventory is shown.
    /// </summary>
    public override void ToggleRenderers(bool targetToggle)
    {
        base.ToggleRenderers(targetToggle);

        UpdateWorldLabelVisibility();

        for (int i = 0; i < transform.childCount; ++i)
        {
            var childTransform = transform.GetChild(i);
            var childTarget = targetToggle;
            if (childTarget && LevelData.InventoryShown)
            {
                childTarget = false;
            }
            childTransform.gameObject.SetActive(childTarget);
        }
    }

    /// <summary>
    /// The label shows only for an item that is rendered, unowned, unequipped, not held, not flying
    /// to a player, within 3.75 units of the party's target position and not in the party's block.
    /// </summary>
    public void UpdateWorldLabelVisibility()
    {
        if (!_worldLabelInstance)
        {
            return;
        }

        bool targetToggle = CurrentVisibility;

        if (targetToggle)
        {
            if (!string.IsNullOrEmpty(PersistentData.OwnerId)
                || PersistentData.Equipped
                || LevelData.HeldItem == this
                || _willGiveTo)
            {
                targetToggle = false;
            }
        }
        if (targetToggle && TargetTransform && LevelData && LevelData.GroupControls
            && LevelData.GroupControls.TargetTransform
            && Vector3.Distance(
                LevelData.GroupControls.TargetTransform.position,
                TargetTransform.position) > 3.75f)
        {
            targetToggle = false;
        }
        if (targetToggle)
        {
            UpdateFutureCoordinates();
            if (SharesBlockWith(LevelData.GroupControls))
            {
                targetToggle = false;
            }
        }

        // Activated first so it can fade in or out; the zero-alpha flag set in CheckDependencies
        // turns it off once a fade-out ends.
        _worldLabelInstance.ChangeActivation(true);
        _worldLabelInstance.SetTargetFade(targetToggle ? 1.0f : 0.0f);
    }
}
