using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A game object representing a trap door which can open and close, and
/// drop the player one level down when open or switched ON, or a certain item
/// when switched OFF.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Trap Door")]
public class TrapDoor : Door
{
    /// <summary>
    /// Target <see cref="EnvironmentItem">item</see> to remain on when this trap door gets switched OFF.
    /// </summary>
    /// <remarks>If not specified, trap door will populate <see cref="TargetBlock"/> on its own.</remarks>
    /// <seealso cref="TargetBlock"/>
    public EnvironmentItem Target;
    /// <summary>
    /// <see cref="BuildingBlock">Building block</see> representing the vertical position where the trap door will affect the subject when switched ON.
    /// </summary>
    [HideInInspector] public BuildingBlock TargetBlock;

    /// <summary>
    /// Whether we have already checked this trap door's dependencies.
    /// </summary>
    [System.NonSerialized] private bool _dependenciesChecked;
    /// <summary>
    /// Whether it is necessary to check the <see cref="InventoryItem">inventory items</see>.
    /// </summary>
    [System.NonSerialized] public bool CheckInventoryItems;
    /// <summary>
    /// An <see cref="InventoryItem">item</see> which, upon existing in the <see cref="TargetBlock"/> of this trap door, would not fall down and get damaged.
    /// </summary>
    public InventoryItem ItemToPreventDamage;

    /// <summary>
    /// Transform containing the fragment of mesh showing when this trap door is closed.
    /// </summary>
    private Transform _closedMesh;
    /// <summary>
    /// Transform containing the fragment of mesh showing when this trap door is open.
    /// </summary>
    private Transform _openMesh;
    /// <summary>
    /// Whether this trap door has initiated a "falling-down subroutine", which is to prevent those from getting called again.
    /// </summary>
    [HideInInspector] public bool Falling;
    /// <summary>
    /// List of <see cref="PlayerCharacter"/>s in <see cref="TargetBlock"/>.
    /// </summary>
    protected List<PlayerCharacter> BlockMembers = new List<PlayerCharacter>();
    /// <summary>
    /// The index of the player group to fade when the teleport ends, if either of them was in <see cref="TargetBlock"/>.
    /// </summary>
    protected int TeleportedGroupNumber = -1;


    /// <summary>
    /// Overrides the function that gets called when this <see cref="TrapDoor">trap door</see> is created, masking the inherited <see cref="EnvironmentItem.OnEnable"/>.
    /// </summary>
    /// <remarks>
    /// Ensures the item's smoothing system is not enabled for the trap
    /// door, declares the trap door over the <see cref="LevelData"/>,
    /// checks the trap door's dependencies, and tells its
    /// <see cref="EnvironmentItem.ParentBlock"/> that this trap door is its
    /// <see cref="BuildingBlock.TrapDoor"/>.
    /// </remarks>
    public override void OnEnable()
    {
        // Calls the base function.
        base.OnEnable();

        // Ensures optional smoothing is disabled for trap doors.
        SmoothingEnabled = false;

        // Declares this trap door over the environment's level data, if that level data exists.
        if (LevelDataDependent.LevelData)
        {
            // This guard keeps repeated enables from listing the same trap door twice.
            if (!LevelDataDependent.LevelData.Trapdoors.Contains(this))
            {
                LevelDataDependent.LevelData.Trapdoors.Add(this);
            }

            // Checks for dependencies.
            CheckDependencies();
        }

        // Tells this item's block to remember this trap door as its current TrapDoor.
        if (ParentBlock)
        {
            // When several trap doors share a block, the one enabled last is remembered.
            ParentBlock.TrapDoor = this;
        }
    }


    /// <summary>
    /// Overrides the <see cref="OpenableObject.InvokeOpenOrMovedFrame"/>
    /// function, masking the behaviour inherited from
    /// <see cref="Door"/>'s parent, <see cref="OpenableObject"/>.
    /// </summary>
    /// <remarks>
    /// Ensures the trap door is open, shows the last frame of its "open"
    /// animation, and hides or shows the correct mesh fragment.
    /// </remarks>
    public override void InvokeOpenOrMovedFrame()
    {
        // Checks for dependencies.
        CheckDependencies();

        // Plays the "open" animation.
        AnimationState openAnimation = !Animation ? null : Animation["open"];
        if (openAnimation)
        {
            // With speed 0, the clip is held at its last frame, or at its first frame when
            // reversed, with no visible motion.
            openAnimation.time = OpenAnimation.ReverseAnimation ? 0 : openAnimation.length;
            openAnimation.speed = 0;
            Animation.Play("open");
            // Starting the coroutine on LevelData ties its lifetime to LevelData rather than to
            // this trap door.
            LevelDataDependent.LevelData.StartCoroutine(StopAnimationLater());
        }

        // Toggles the values of this trap door fragments.
        IsOpenOrMoved = true;

        // The following fragments are used for meshes that only vertex-animate when the trap door opens or closes.
        if (_closedMesh)
        {
            _closedMesh.gameObject.SetActive(false);
        }
        if (_openMesh)
        {
            _openMesh.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Overrides the <see cref="OpenableObject.InvokeClosedOrReturnedFrame"/>
    /// function, masking the behaviour inherited from
    /// <see cref="Door"/>'s parent, <see cref="OpenableObject"/>.
    /// </summary>
    /// <remarks>
    /// If a <see cref="MobileBridge"/> shares this trap door's block, the
    /// trap door stays open and the bridge is put onto it instead. Otherwise
    /// shows the last frame of the "close" animation, and hides or shows the
    /// correct mesh fragment.
    /// </remarks>
    public override void InvokeClosedOrReturnedFrame()
    {
        // Checks for dependencies.
        CheckDependencies();

        // Looks for any bridges lying on this trap door. They should be listed in LevelData.
        for (int i = 0; i < LevelDataDependent.LevelData.InventoryItems.Count; i++)
        {
            InventoryItem item = LevelDataDependent.LevelData.InventoryItems[i];

            MobileBridge mobileBridge = item as MobileBridge;
            if (!mobileBridge)
                continue;

            // Only the first bridge sharing this block is handled. The door is kept open under it,
            // and the return skips the close frame and the IsOpenOrMoved = false below.
            if (!mobileBridge.SharesBlockWith(this))
                continue;

            // Opens this trap door and makes the bridge land firmly.
            InvokeOpenOrMovedFrame();
            // InvokeOpenOrMovedFrame has already set IsOpenOrMoved to true before the bridge is
            // put down.
            mobileBridge.OnPut(ParentBlock);
            return;
        }

        // Plays the "close" animation.
        AnimationState closeAnimation = !Animation ? null : Animation["close"];
        if (closeAnimation)
        {
            closeAnimation.time = CloseAnimation.ReverseAnimation ? 0 : closeAnimation.length;
            closeAnimation.speed = 0;
            Animation.Play("close");
            LevelDataDependent.LevelData.StartCoroutine(StopAnimationLater());
        }

        // Toggles the values of this trap door fragments.
        IsOpenOrMoved = false;

        // The following fragments are used for meshes that only vertex-animate when the trap door opens or closes.
        if (_closedMesh)
        {
            _closedMesh.gameObject.SetActive(true);
        }
        if (_openMesh)
        {
            _openMesh.gameObject.SetActive(false);
        }
    }


    /// <summary>
    /// Overrides the <see cref="OpenableObject.OpenOrMove"/> function,
    /// masking the behaviour inherited from <see cref="Door"/>'s parent,
    /// <see cref="OpenableObject"/>.
    /// </summary>
    /// <remarks>
    /// Ensures <see cref="TargetBlock"/> is populated before opening the trap door, plays the "open" animation
    /// and sound, or hides or shows the correct mesh fragment when there is
    /// no animation, and finally updates the trap door.
    /// </remarks>
    public override void OpenOrMove()
    {
        // An already open door only snaps to its open frame. No sound plays and nothing is
        // dropped.
        if (IsOpenOrMoved)
        {
            InvokeOpenOrMovedFrame();
            return;
        }

        // Checks for dependencies.
        CheckDependencies();

        // Updates the values of this trap door fragments.
        IsOpenOrMoved = true;
        // This makes the next UpdateTrapdoor scan inventory items on this cell.
        CheckInventoryItems = true;

        // Plays the "open" animation.
        AnimationState openAnimation = !Animation ? null : Animation["open"];
        if (openAnimation == null)
        {
            // The following fragments are used for meshes that do not need to vertex-animate when the trap door opens or closes.
            if (_closedMesh)
            {
                _closedMesh.gameObject.SetActive(false);
            }
            if (_openMesh)
            {
                _openMesh.gameObject.SetActive(true);
            }

            // Even though we have not opened any doors, we still need to use this value, so it won't appear closed in the code that follows.
            IsOpenOrMoved = true;

            // Updates the trapdoors.
            UpdateTrapdoor(false);
            return;
        }

        // Animation is present, so we let it do its magic.
        float openAnimationTime = 0;
        if (Animation.isPlaying)
        {
            string currentPlayingClip = GetCurrentPlayingAnimationClipName(Animation);
            AnimationState playingClip = Animation[currentPlayingClip];
            if (playingClip)
            {
                // This is the fraction of the currently playing clip still left to run. For
                // example, a clip of length 1.2 at time 0.3 gives 1 - 0.25 = 0.75. A clip sitting
                // at its end gives 0, which falls through to a fresh start.
                openAnimationTime = 1 - playingClip.time / playingClip.length;
            }
        }
        if (openAnimationTime > 0)
        {
            // This resumes from the matching point of an interrupted clip so the door does not
            // jump. If the two clips run in opposite directions, the remaining fraction is
            // mirrored. For example, with length 2 and 0.75 left, the time becomes 0.5 when the
            // flags differ and 1.5 when they match.
            openAnimation.time = CloseAnimation.ReverseAnimation != OpenAnimation.ReverseAnimation ? openAnimation.length - openAnimationTime * openAnimation.length : openAnimationTime * openAnimation.length;
        }
        else
        {
            // A reversed clip starts at its end and runs with speed -1, as set below.
            openAnimation.time = OpenAnimation.ReverseAnimation ? openAnimation.length : 0;
        }
        openAnimation.speed = OpenAnimation.ReverseAnimation ? -1 : 1;
        Animation.Play("open");

        // Plays possible sound.
        if (OpenAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.clip = OpenAnimation.Sound;
            // This holds only while the fraction is below 1. A sound that would start at or past
            // its own end is left unplayed.
            if (openAnimationTime * OpenAnimation.Sound.length < OpenAnimation.Sound.length)
            {
                AudioSource.time = openAnimationTime * OpenAnimation.Sound.length;
                AudioSource.Play();
            }
        }

        // Updates the trap doors after the animation starts.
        LevelDataDependent.LevelData.StartCoroutine(WaitForOpen(0));
    }

    /// <summary>
    /// Overrides the <see cref="OpenableObject.CloseOrReturn"/> function,
    /// masking the behaviour inherited from <see cref="Door"/>'s parent,
    /// <see cref="OpenableObject"/>.
    /// </summary>
    /// <remarks>
    /// Ensures <see cref="TargetBlock"/> is populated before closing the trap door, plays the "close" animation
    /// and sound, or hides or shows the correct mesh fragment when there is
    /// no animation.
    /// </remarks>
    public override void CloseOrReturn()
    {
        // An already closed door only snaps to its closed frame.
        if (!IsOpenOrMoved)
        {
            InvokeClosedOrReturnedFrame();
            return;
        }

        // Checks for dependencies.
        CheckDependencies();

        // Plays the "close" animation.
        AnimationState closeAnimation = Animation == null ? null : Animation["close"];

        // Updates the values of this trap door fragments.
        IsOpenOrMoved = false;

        // Closing never calls UpdateTrapdoor, so nothing falls on close.
        if (closeAnimation == null)
        {
            // The following fragments are used for meshes that do not need to vertex-animate when the trap door opens or closes.
            if (_closedMesh)
            {
                _closedMesh.gameObject.SetActive(true);
            }
            if (_openMesh)
            {
                _openMesh.gameObject.SetActive(false);
            }

            return;
        }

        // Animation is present, so we let it do its magic.
        float closeAnimationTime = 0;
        if (Animation.isPlaying)
        {
            string currentPlayingClip = GetCurrentPlayingAnimationClipName(Animation);
            AnimationState playingClip = Animation[currentPlayingClip];
            if (playingClip)
            {
                closeAnimationTime = 1 - playingClip.time / playingClip.length;
            }
        }
        if (closeAnimationTime > 0)
        {
            closeAnimation.time = CloseAnimation.ReverseAnimation != OpenAnimation.ReverseAnimation ? closeAnimation.length - closeAnimationTime * closeAnimation.length : closeAnimationTime * closeAnimation.length;
        }
        else
        {
            closeAnimation.time = CloseAnimation.ReverseAnimation ? closeAnimation.length : 0;
        }
        closeAnimation.speed = CloseAnimation.ReverseAnimation ? -1 : 1;
        Animation.Play("close");

        // Plays possible sound.
        if (CloseAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
            AudioSource.clip = CloseAnimation.Sound;
            if (closeAnimationTime * CloseAnimation.Sound.length < CloseAnimation.Sound.length)
            {
                AudioSource.time = closeAnimationTime * CloseAnimation.Sound.length;
                AudioSource.Play();
            }
        }
    }


    /// <summary>
    /// Runs after some waiting time and updates this trap door.
    /// </summary>
    /// <remarks>
    /// Calls <see cref="UpdateTrapdoor"/>. Differs from its base function in
    /// that it updates trap doors instead of doors.
    /// </remarks>
    /// <param name="waitingTime">How much time to wait before running this function.</param>
    protected override IEnumerator WaitForOpen(float waitingTime)
    {
        // Waits for the wait time specified as in-method parameter.
        yield return new WaitForSeconds(waitingTime);

        // Updates trap doors.
        UpdateTrapdoor(false);
    }





    /// <summary>
    /// Overrides the <see cref="IAnchored.CheckDependencies"/> method to masking the one inherited from <see cref="OpenableObject"/>.
    /// </summary>
    /// <remarks>
    /// Ensures trap doors have proper dependencies. Instead of finding a door as its parent, a trap door tries to find its target when not set.
    /// Additionally, this function checks and adds animation clips, for interaction purposes, with <see cref="Door.OpenAnimation"/> or <see cref="Door.CloseAnimation"/> to this door's <see cref="Animation"/>.
    /// </remarks>
    public override void CheckDependencies()
    {
        // Checks for dependencies.
        base.CheckDependencies();

        // Finds target if none was set automatically.
        if (!TargetBlock)
        {
            if (Target)
            {
                // Inherits target block from game object setup in level editor.
                TargetBlock = Target.transform.parent.GetComponent<BuildingBlock>();
            }
            else if (Type == ItemType.Floor)
            {
                // A floor trap door targets the block one floor below in the same cell, so a door
                // on floor 3 targets floor 2. A ceiling door targets the block one floor above. An
                // explicit Target overrides both.
                TargetBlock = LevelDataDependent.LevelData.GetBlockByAnchor(FloorNumber - 1, GridX, GridZ);
            }
            else if (Type == ItemType.Ceiling)
            {
                TargetBlock = LevelDataDependent.LevelData.GetBlockByAnchor(FloorNumber + 1, GridX, GridZ);
            }

            // Even if target was not set the way we intended, we must search for a fallback value that is safe to break down into.
            if (!TargetBlock)
            {
                // When no target is found yet, the search is deferred because this item's
                // coordinates may not be current. The coroutine refreshes them before searching.
                LevelDataDependent.LevelData.StartCoroutine(FindFallbackTargetNextFrame());
            }
        }

        // Dependencies of this trap door are already checked.
        if (_dependenciesChecked)
        {
            // Everything below runs once per instance. TargetBlock resolution above runs on every
            // call while it is still empty.
            return;
        }

        // Since we are checking for this trap door's dependencies, let's confirm we know its fragments.
        _openMesh = transform.FindChild("open");
        _closedMesh = transform.FindChild("closed");

        // Imports animation clips so they can be played by name.
        if (Animation)
        {
            // Imports opening animation clip.
            if (OpenAnimation.Clip)
            {
                Animation.AddClip(OpenAnimation.Clip, "open");
                // Clearing the clip after import means later code must play it by the name "open"
                // or "close", not through OpenAnimation.Clip.
                OpenAnimation.Clip = null;
            }

            // Imports closing animation clip.
            if (CloseAnimation.Clip)
            {
                Animation.AddClip(CloseAnimation.Clip, "close");
                CloseAnimation.Clip = null;
            }
        }

        _dependenciesChecked = true;
    }

    /// <summary>
    /// Waits until the end of the frame, then searches for a safe target block.
    /// </summary>
    /// <remarks>Calls <see cref="UpdateCoordinates"/>.</remarks>
    private IEnumerator FindFallbackTargetNextFrame()
    {
        // Waits for the end of the next frame.
        yield return new WaitForEndOfFrame();

        // Recalculates this item's coordinates.
        UpdateCoordinates();

        // Checks for algorithm without the wait.
        if (Target)
        {
            TargetBlock = Target.transform.parent.GetComponent<BuildingBlock>();
        }
        else if (Type == ItemType.Floor)
        {
            TargetBlock = LevelDataDependent.LevelData.GetBlockByAnchor(FloorNumber - 1, GridX, GridZ);
        }
        else if (Type == ItemType.Ceiling)
        {
            TargetBlock = LevelDataDependent.LevelData.GetBlockByAnchor(FloorNumber + 1, GridX, GridZ);
        }

        // Checks also if the parent block got assigned by now.
        if (!TargetBlock && ParentBlock)
        {
            // Lists candidate blocks in the current level.
            List<BuildingBlock> myBlocks = new List<BuildingBlock>();

            // Returns blocks in the current floor on x axis.
            for (int x = GridX - 4; x <= GridX + 4; x++)
            {
                // The search covers up to four cells either way along the row, on the same floor,
                // excluding the door's own cell and anything outside 0 to 199.
                if (x >= 200 || x < 0 || x == GridX)
                    continue;

                BuildingBlock block = LevelDataDependent.LevelData.GetBlockByAnchor(FloorNumber, x, GridZ);

                if (!block || myBlocks.Contains(block))
                    continue;

                myBlocks.Add(block);
            }

            // Returns blocks in the current floor on z axis.
            for (int z = GridZ - 4; z <= GridZ + 4; z++)
            {
                // The column search works the same way, bounded to 0 to 99.
                if (z >= 100 || z < 0 || z == GridZ)
                    continue;

                BuildingBlock block = LevelDataDependent.LevelData.GetBlockByAnchor(FloorNumber, GridX, z);

                if (!block || myBlocks.Contains(block))
                    continue;

                myBlocks.Add(block);
            }

            // Sorts the candidates, starting with nearby ones.
            myBlocks.Sort((c1, c2) =>
            {
                if (c1 == null || c2 == null)
                    return 0;

                float distance1 = Vector3.Distance(c1.GetRealPosition(), ParentBlock.GetRealPosition());
                float distance2 = Vector3.Distance(c2.GetRealPosition(), ParentBlock.GetRealPosition());

                return distance1.CompareTo(distance2);
            });

            // Checks the candidates for a target.
            for (int i = 0; i < myBlocks.Count; i++)
            {
                BuildingBlock myBlock = myBlocks[i];
                
                if (!myBlock)
                    continue;

                // Abyss blocks with an open trap door are skipped, as are blocks that are not safe
                // to drop into. The first block that passes becomes the target.
                TrapDoor trapDoor = FindTrapDoor(myBlock);

                if (trapDoor)
                    continue;

                if (!myBlock.IsSafeToDrop(null))
                    continue;

                TargetBlock = myBlock;
                break;
            }
        }
    }

    /// <summary>
    /// Returns a trap door associated with a block.
    /// </summary>
    /// <remarks>This method will return <see langword="null"/> if the <paramref name="buildingBlock"/> is not an "abbys" block or if it has no open trap doors.</remarks>
    /// <param name="buildingBlock">The block whose <see cref="BuildingBlock.IsAbbys">abbys state</see> will be checked.</param>
    private TrapDoor FindTrapDoor(BuildingBlock buildingBlock)
    {
        TrapDoor trapDoor = null;

        // A door is reported only for an abyss block whose trap door is open. Closed or absent
        // doors yield null.
        if (buildingBlock.IsAbbys)
        {
            trapDoor = buildingBlock.GetChildOfType<TrapDoor>();

            bool noOpenTrapdoorsNearby = trapDoor != null && !trapDoor.IsOpenOrMoved;
            if (noOpenTrapdoorsNearby)
                trapDoor = null;
        }

        return trapDoor;
    }


    /// <summary>
    /// Updates an open- or moved state trap door and drops the inventory
    /// items, players and enemies standing on it.
    /// </summary>
    /// <remarks>
    /// <para>Inventory items without an owner that lie on this trap door
    /// start falling down.</para>
    /// 
    /// <para>Unless a water stream flows in the block, party members in the
    /// block start falling down, and so does the group controls if a member
    /// of the active group is among them.</para>
    /// 
    /// <para>Enemies that can neither fly nor swim away start falling down.</para>
    /// </remarks>
    /// <param name="skipCharacters">Whether to skip updating characters.</param>
    public virtual void UpdateTrapdoor(bool skipCharacters)
    {
        // A closed door, or one whose target is still unresolved, drops nothing.
        if (!IsOpenOrMoved || !TargetBlock)
            return;

        // Prevents the player from being dragged while riding a dragon 
        if (LevelDataDependent.LevelData && LevelDataDependent.LevelData.DragonTransport && LevelDataDependent.LevelData.DragonTransport.SharesBlockWith(this))
        {
            return;
        }

        // Checks dependencies.
        CheckDependencies();

        if (!LevelDataDependent.LevelData)
        {
            return;
        }

        // Checks inventory items.
        if (CheckInventoryItems)
        {
            List<InventoryItem> items = LevelDataDependent.LevelData.InventoryItems;
            if (items != null && items.Count > 0)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    InventoryItem item = items[i];

                    // Items already falling, carried by someone, or bridges do not fall.
                    if (item.Teleporting || !string.IsNullOrEmpty(item.PersistentData.OwnerId) || item is MobileBridge)
                        continue;

                    // Only items in exactly this trap door's cell, by floor, x and z, are dropped.
                    if (item.FloorNumber == FloorNumber && item.GridX == GridX && item.GridZ == GridZ)
                    {
                        item.Teleporting = true;
                        StartCoroutine(WaitAndFallDown(item, 0f));
                        // The flag is cleared only after the loop, so every matching item in this
                        // pass falls. Later passes skip the scan until OpenOrMove sets it again.
                        CheckInventoryItems = false;
                    }
                }
            }
        }

        // Characters will only fall by themselves if not asked to skip this trap door updating routines, and only from a claimed block.
        if (skipCharacters || ParentBlock.ClaimedBy.Count <= 0)
            return;

        // We won't let characters fall into the depths if there is a water stream in the current block.
        List<WaterStream> waterStreams = ParentBlock.GetChildrenOfType<WaterStream>();
        for (int j = 0; j < waterStreams.Count; j++)
        {
            WaterStream stream = waterStreams[j];
            if (stream.IsFlowing())
            {
                // This return also skips the enemy pass below, so while a stream flows here, no
                // enemies are dropped either. User input is handed back in case an earlier fall
                // had disabled it.
                LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;
                
                // Stops searching for trap doors relative to this block, as we won't do characters any well.
                return;
            }
        }

        // We won't fall the group if there is no group to fall away...
        bool fadeNecessary = false;

        // We won't fall the group if there is not anyone to fall away... ;-)
        BlockMembers = LevelDataDependent.LevelData.GetBlockMembers(ParentBlock, this);

        if (BlockMembers.Count > 0)
        {
            for (int j = 0; j < BlockMembers.Count; j++)
            {
                PlayerCharacter member = BlockMembers[j];

                // Bounds are suspended in the air.
                if (member.IsFlying() || member.Teleporting || (member.IsUpsideDown && Type == ItemType.Floor || !member.IsUpsideDown && Type == ItemType.Ceiling))
                    continue;

                // The screen fade and group move are needed only if a member of the active group
                // falls.
                if (member.PersistentData.GroupNumber == LevelDataDependent.LevelData.GetActiveGroup())
                {
                    fadeNecessary = true;
                }

                member.Teleporting = true;
                // Falling is cleared again by WaitAndTeleportSubject or StopFalling.
                Falling = true;
                StartCoroutine(WaitAndFallDown(member, 0f));
            }
        }

        // We fall the group if there is a group to fall away...
        if (fadeNecessary && !LevelDataDependent.LevelData.GroupControls.Teleporting)
        {
            TeleportedGroupNumber = LevelDataDependent.LevelData.GetActiveGroup();
            LevelDataDependent.LevelData.GroupControls.Teleporting = true;
            LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;
            StartCoroutine(WaitAndFallDown(LevelDataDependent.LevelData.GroupControls, 0f));
        }

        // Checks enemies.
        List<Enemy> enemies = LevelDataDependent.LevelData.Enemies;
        if (enemies != null && enemies.Count > 0)
        {
            for (int j = 0; j < enemies.Count; j++)
            {
                Enemy enemy = enemies[j];

                // Flying or teleporting enemies suffer no pain.
                if (enemy.GetHealth() <= 0 || enemy.Teleporting || enemy.CanFly || (enemy.CanSwim && (!enemy.CanFall || !LevelDataDependent.LevelData.IsInDrySpot(transform.position))) || (enemy.IsUpsideDown && Type == ItemType.Floor || !enemy.IsUpsideDown && Type == ItemType.Ceiling))
                    continue;

                // Updates coordinates of this enemy.
                enemy.UpdateCoordinates();

                // This enemy is of this target block.
                if (enemy.SharesBlockWith(this))
                {
                    enemy.Teleporting = true;
                    StartCoroutine(WaitAndFallDown(enemy, 0f));
                }
            }
        }
    }

    /// <summary>
    /// Waits for a number of seconds specified in the function parameters,
    /// then makes the subject fall down.
    /// </summary>
    /// <remarks>Calls <see cref="ActualFallDown"/>.</remarks>
    /// <param name="subject">The <see cref="SmoothTools"/> that will be smoothly, vertically shifted.</param>
    /// <param name="waitTime">The time to wait before <see cref="ActualFallDown"/> gets called.</param>
    /// <returns></returns>
    public virtual IEnumerator WaitAndFallDown(SmoothTools subject, float waitTime)
    {
        yield return new WaitForSeconds(waitTime);
        // Every fall moves the subject 3 units down and allows the fade for GroupControls.
        ActualFallDown(subject, 3, true);
    }

    /// <summary>
    /// Moves the subject down, applies impact and <see cref="SharpSticks"/>
    /// damage to characters when appropriate, fades the screen for the group
    /// controls, and schedules the teleport to the target block.
    /// </summary>
    /// <param name="subject">The <see cref="SmoothTools"/> to fall down the trapdoor through a smooth transaction, influenced by or disregarding <see cref="ItemToPreventDamage"/>.</param>
    /// <param name="depth">How far down the subject is moved, in Unity Units.</param>
    /// <param name="fade">If true, the fading subroutine will be called.</param>
    protected void ActualFallDown(SmoothTools subject, float depth, bool fade)
    {
        // Ensures smoothing system is enabled.
        subject.SmoothingEnabled = true;

        // Asks subject to fall.
        subject.TargetTransform.Translate(Vector3.down * depth);
        subject.InvalidatePosition();

        // Checks for sharp sticks.
        SharpSticks sharpSticks = TargetBlock.GetChildOfType<SharpSticks>();

        // Sees whether the subject should receive damage or not. In order to, an items to prevent damage must not be set or an object with the prevent damage of fall item name must exist in the target block.
        bool subjectShouldReceiveDamage = DamageOnImpact > 0 && ((ItemToPreventDamage == null) || !TargetBlock.ContainsItem(ItemToPreventDamage)) || (sharpSticks && sharpSticks.StickDamage > 0 && sharpSticks.Type == ItemType.ItemOnFloor && subject is Character && !((Character)subject).IsUpsideDown) || (sharpSticks && sharpSticks.StickDamage > 0 && sharpSticks.Type == ItemType.ItemOnCeiling && subject is Character && ((Character)subject).IsUpsideDown);

        // Character hath no state whilst this thing is going on.
        if (subject is PlayerCharacter && subjectShouldReceiveDamage)
        {
            // Makes this character get hurt.
            int damage = DamageOnImpact + (sharpSticks ? sharpSticks.StickDamage : 0);
            ((PlayerCharacter)subject).SetScheduledDamage(null, damage);
            ((PlayerCharacter)subject).HandleScheduledDamage();
        }
        else if (subject is Enemy && subjectShouldReceiveDamage)
        {
            // Makes this enemy get hurt.
            int damage = DamageOnImpact + (sharpSticks ? sharpSticks.StickDamage : 0);
            ((Enemy)subject).SetScheduledDamage(null, damage);
            ((Enemy)subject).HandleScheduledDamage();
        }
        else if (subject is GroupControls && fade)
        {
            LevelDataDependent.LevelData.SetTargetFade(Color.black, 1);
        }

        // Delays enemy elevation by the script, so subject is vertically repositioned on its smoothing system's time.
        subject.DelayElevation = true;

        // Waits a little and then teleports the subject to its landing block.
        StartCoroutine(WaitAndTeleportSubject(subject, 0.35f));
    }

    /// <summary>
    /// Asks a non-player character to fall, and decides whether it should receive damage or not. Handles logically what does not change position.
    /// </summary>
    /// <param name="subject">The subject to receive ask things.</param>
    /// <param name="willGetDamage">Whether subject might get damage at its current legacy of life.</param>
    /// <param name="dropIsOppositeToDamage">Whether the subject and this trap door have opposite and incompatible states.</param>
    /// <returns>The state of possible damage in form of a <see cref="bool"/> value.</returns>
    protected bool StagedFallDown(SmoothTools subject, bool willGetDamage, bool dropIsOppositeToDamage)
    {
        // Ensures optional smoothing is enabled.
        subject.SmoothingEnabled = true;
        subject.InvalidatePosition();

        // Defines whether a drop will not deal damage on its impact.
        bool dropWillBeSafe = dropIsOppositeToDamage && !willGetDamage;

        if (subject is PlayerCharacter && willGetDamage)
        {
            if (!dropIsOppositeToDamage)
            {
                dropWillBeSafe = !((PlayerCharacter)subject).PersistentData.HalfDrowned;
            }

            // Damages this character.
            if (!dropWillBeSafe)
            {
                int damage = DamageOnImpact;
                ((PlayerCharacter)subject).SetScheduledDamage(null, damage);
                ((PlayerCharacter)subject).HandleScheduledDamage();
            }
        }
        else if (subject is Enemy && willGetDamage)
        {
            // Damages this enemy.
            int damage = DamageOnImpact;
            ((Enemy)subject).SetScheduledDamage(null, damage);
            ((Enemy)subject).HandleScheduledDamage();
        }
        else if (subject is GroupControls)
        {
            if (!dropIsOppositeToDamage)
            {
                dropWillBeSafe = !LevelDataDependent.LevelData.IsActiveGroupHalfDrowned();
            }
            if (LevelDataDependent.LevelData.IsActiveGroupHalfDrowned())
            {
                LevelDataDependent.LevelData.SetTargetFade(Color.black, 1);
            }
        }

        return dropWillBeSafe;
    }

    /// <summary>
    /// Wait for a number of seconds specified in the function parameters,
    /// then sets the
    /// <see cref="PlayerCharacterPersistentData.HalfDrowned"/> state of the
    /// given <i>subject</i>, or of every living member of the active group,
    /// to <b>true</b>.
    /// </summary>
    /// <param name="subject">The <see cref="SmoothTools"/> that will be smoothly, vertically shifted.</param>
    /// <param name="waitTime">The time to wait before the state changes.</param>
    protected virtual IEnumerator StopFalling(SmoothTools subject, float waitTime)
    {
        yield return new WaitForSeconds(waitTime);

        if (subject is PlayerCharacter)
        {
            // Puts this player pawn in danger, after having survived a minor shock.
            ((PlayerCharacter)subject).PersistentData.HalfDrowned = true;
        }
        else if (subject is GroupControls)
        {
            // Puts the entire group in deadly peril.
            List<PlayerCharacter> groupMembers = LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup());
            for (int i = 0; i < groupMembers.Count; i++)
            {
                PlayerCharacter member = groupMembers[i];
                member.PersistentData.HalfDrowned = true;
            }
        }
        // This also releases the Falling flag set when members started to fall.
        Falling = false;
    }

    /// <summary>
    /// Waits for a number of seconds specified in the function parameters,
    /// then teleports the subject to its landing block.
    /// </summary>
    /// <param name="subject">The <see cref="SmoothTools"/> that will be teleported to one of the lower floors of the level.</param>
    /// <param name="waitTime">The time to wait before <see cref="ActualTeleport"/> gets called.</param>
    protected virtual IEnumerator WaitAndTeleportSubject(SmoothTools subject, float waitTime)
    {
        yield return new WaitForSeconds(waitTime);

        ActualTeleport(subject);
        Falling = false;
    }

    /// <summary>
    /// Causes a player pawn, a non-player one, the group controls or an
    /// inventory item to get teleported to the landing block after falling
    /// through this trap door.
    /// </summary>
    /// <remarks>
    /// <para>Enemies, and player pawns or the group controls when an enemy
    /// occupies the target block, land on a walkable neighbour of the target
    /// block instead.</para>
    /// 
    /// <para>Inventory items land on a random floor segment of the landing
    /// block, unless they match <see cref="ItemToPreventDamage"/>, in which
    /// case they land at its centre.</para>
    /// </remarks>
    /// <param name="subject">The <see cref="SmoothTools"/> to be dropped onto the landing block.</param>
    protected void ActualTeleport(SmoothTools subject)
    {
        // New target block is the one trap door fell in.
        BuildingBlock targetBlock = TargetBlock;

        // Fires up an alarm when an enemy is detected in landing zone, moving aside the arrival point of the subject.
        bool enemyWillBeHitByLanding = false;
        // Any enemy on the landing block reroutes players and GroupControls to a neighbour.
        // Enemies themselves always go to a neighbour.
        for (int i = 0; i < LevelDataDependent.LevelData.Enemies.Count; i++)
        {
            Enemy enemy = LevelDataDependent.LevelData.Enemies[i];
            if (enemy.SharesBlockWith(targetBlock))
            {
                enemyWillBeHitByLanding = true;
                break;
            }
        }

        // An enemy, a player pawn or a group controls returns the coordinates of the block in which trap door fell.
        if (subject is Enemy || ((subject is PlayerCharacter || subject is GroupControls) && enemyWillBeHitByLanding))
        {
            List<BuildingBlock> possibleTargets = targetBlock.GetWalkableNeighbours(null, new BuildingBlock.ObstructionRequest
                {
                    IncludeEnemies = true,
                    IncludeHiddenEnemies = true,
                    UseClaims = false,
                    WalkingObstructions = true
                });
            for (int i = 0; i < possibleTargets.Count; i++)
            {
                BuildingBlock possibleTarget = possibleTargets[i];

                if (!possibleTarget)
                    continue;

                // Hits the mark with our alternative arrival block.
                if (possibleTarget == TargetBlock)
                    continue;

                targetBlock = possibleTarget;
                break;
            }
        }

        // A member of a non-active group snaps straight to the landing centre with smoothing off.
        // The ceiling height is added when they are upside down. Members of the active group match
        // no branch here, because their move happens through GroupControls.MoveTo.
        if (subject is PlayerCharacter && ((PlayerCharacter)subject).PersistentData.GroupNumber != LevelDataDependent.LevelData.GetActiveGroup())
        {
            // A benched companion should not remain half drowned upon dropping elsewhere. We apply this behaviour immediately.
            ((PlayerCharacter)subject).PersistentData.HalfDrowned = false;

            // We teleport this subject with no smooth whatsoever.
            subject.SmoothingEnabled = false;
            subject.SetTargetPosition(targetBlock.GetCenterPosition(true, Target) + Vector3.up * (((PlayerCharacter)subject).IsUpsideDown ? LevelDataDependent.LevelData.LevelCeilingHeight : 0));
            subject.Skip();
        }
        else if (subject is Enemy)
        {
            // Enemy is teleported to the block indicated above or another nearby one if another enemy was there.
            ((Enemy)subject).TeleportTo(targetBlock);

            // Fight mode will be turned on by enemy landing if necessary.
            LevelDataDependent.LevelData.CheckFightMode();
        }
        else if (subject is GroupControls)
        {
            // Player pawn is teleported to the block indicated above or another nearby one if an enemy is standing there.
            if (LevelDataDependent.LevelData.GetActiveGroup() == TeleportedGroupNumber)
            {
                LevelDataDependent.LevelData.GroupControls.WaitingForAnimation = false;
                LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;
                LevelDataDependent.LevelData.GroupControls.MoveTo(targetBlock, LevelDataDependent.LevelData.GetLivingGroupMembers(LevelDataDependent.LevelData.GetActiveGroup()), false);
            }
            LevelDataDependent.LevelData.GroupControls.UpdateCoordinates();

            // Shows the landing floor and fades the screen back in.
            LevelDataDependent.LevelData.ToggleFloorVisibility(true, LevelDataDependent.LevelData.GroupControls.FloorNumber);
            LevelDataDependent.LevelData.SetTargetFade(LevelDataDependent.LevelData.Fade.color, 0);
            LevelDataDependent.LevelData.UpdateStepSensitiveItems();
            LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;
            LevelDataDependent.LevelData.GroupControls.ResetCameraPosition(false);

            GroupControlsPostEffect();
        }
        else if (subject is InventoryItem)
        {
            // Weird condition, isn't it? We mean whether we fell the item the player cannot reach or any other item.
            bool fallenIntoDarkness = ItemToPreventDamage && ((InventoryItem)subject).DisplayName == ItemToPreventDamage.DisplayName;
            subject.SetTargetPosition(fallenIntoDarkness ? targetBlock.GetCenterPosition(true, Target) : LevelDataDependent.LevelData.ChooseRandomFloorSegmentAndElevate(targetBlock));
            subject.Skip();
        }

        // Fight mode will be turned on by subject landing if necessary.
        LevelDataDependent.LevelData.CheckFightMode();
    }


    /// <summary>
    /// Does nothing; trap doors leave their colliders as they are.
    /// </summary>
    /// <param name="enable">Whether to enable the trap door's collider. Does not apply.</param>
    public override void SwitchCollider(bool enable)
    {
    }

    // Symbolizes, to the level builder, what a trap door does in their level.
    /// <summary>
    /// Draws a small cube (calls <see cref="Gizmos.DrawCube"/>) at the
    /// position of this trap door game object in order to determine its
    /// purpose to the level builder.
    /// </summary>
    private void OnDrawGizmos()
    {
        Color color = Color.yellow;
        color.a = 0.3f;
        Gizmos.color = color;

        // Ensures an integral Gizmos system.
        Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);

        // Draws the cube, raised for ceiling trap doors.
        Gizmos.DrawCube(Vector3.zero + Vector3.up * (Type == ItemType.Ceiling ? 5 : 0), Vector3.one - Vector3.up * 0.5f);
    }

    protected virtual void GroupControlsPostEffect()
    {
        // GroupControls is placed 0.25 above the landing centre and then targeted at the centre,
        // so smoothing settles it downward. The ceiling height is added when the active player is
        // upside down.
        Vector3 closestBlockCenter = LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.GroupControls.transform.position).GetCenterPosition(true, LevelDataDependent.LevelData.GroupControls) + Vector3.up * (LevelDataDependent.LevelData.ActivePlayer.IsUpsideDown ? LevelDataDependent.LevelData.LevelCeilingHeight : 0);
        LevelDataDependent.LevelData.GroupControls.transform.position = closestBlockCenter + Vector3.up * 0.25f;
        LevelDataDependent.LevelData.GroupControls.SetTargetPosition(closestBlockCenter);
    }
}
