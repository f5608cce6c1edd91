using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A game object representing a trap wall which can wait, then ram into the
/// player and push it from one block to another unless something gets in its
/// way
/// </summary>
[AddComponentMenu("Seven Mages/Game/Trap Wall")]
public class TrapWall : EnvironmentItem
{
    /// <summary>
    /// A sound to play when the trap wall moves to a new location.
    /// </summary>
    public AudioClip PushSound;
    /// <summary>
    /// A sound to play when the trap wall crushes player characters.
    /// </summary>
    public AudioClip KillSound;




    // TRAP WALL METHODS


    /// <summary>
    /// Overrides the function that gets called when this <see cref="TrapWall">trap wall</see> is created, masking the inherited <see cref="EnvironmentItem.OnEnable"/>.
    /// </summary>
    /// <remarks>
    /// Ensures the item's smoothing system and optional animation of transform
    /// position are set to true. Adds the wall to its level data's trap walls
    /// list.
    /// </remarks>
    public override void OnEnable()
    {
        // Calls the base function.
        base.OnEnable();

        // Sets the smoothing system and the animation of transform position to true.
        SmoothingEnabled = true;
        AnimatePosition = true;
        AnimateRotation = true;

        // Initializes transforms.
        InitTransforms();

        // Ensures the trap wall is not too fast.
        MovementSpeed = 0.3f;

        // Adds the wall to its level data's trap walls list.
        if (!LevelDataDependent.LevelData.TrapWalls.Contains(this))
        {
            LevelDataDependent.LevelData.TrapWalls.Add(this);
        }
    }


    /// <summary>
    /// Overrides the <see cref="OpenableObject.OpenOrMove"/> function,
    /// masking the behaviour inherited from <see cref="AnchoredItem"/>'s
    /// parent, <see cref="OpenableObject"/>.
    /// </summary>
    /// <remarks>
    /// When switched ON and any player is alive, starts <see cref="PushBy"/>
    /// as a coroutine towards the right.
    /// </remarks>
    public override void OpenOrMove()
    {
        // No push starts once every player is dead.
        if (LevelDataDependent.LevelData.GetLivingPlayersCount() <= 0)
            return;

        StartCoroutine(PushBy(Vector3.right));
    }
    /// <summary>
    /// Overrides the <see cref="OpenableObject.CloseOrReturn"/> function,
    /// masking the behaviour inherited from <see cref="AnchoredItem"/>'s
    /// parent, <see cref="OpenableObject"/>.
    /// </summary>
    /// <remarks>
    /// When switched OFF and any player is alive, starts <see cref="PushBy"/>
    /// as a coroutine towards the left.
    /// </remarks>
    public override void CloseOrReturn()
    {
        if (LevelDataDependent.LevelData.GetLivingPlayersCount() <= 0)
            return;

        StartCoroutine(PushBy(Vector3.left));
    }



    /// <summary>
    /// Moves this trap wall one block along the provided vector, crushing
    /// any players in the target block, unless something else obstructs it.
    /// </summary>
    public IEnumerator PushBy(Vector3 movementVector)
    {
        // TransformPoint applies the wall's rotation and scale. So right and left are the wall's
        // own directions, one square away.
        Vector3 targetPosition = TargetTransform.TransformPoint(movementVector * LevelData.SquareSize);
        BuildingBlock targetBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(targetPosition);

        // Our target block does not exist in this floor.
        if (!targetBlock)
            yield break;

        // Waits a little for player character movement to stop.
        LevelDataDependent.LevelData.GroupControls.DisableUserInput = true;
        yield return new WaitForSeconds(0.1f);

        // Other trap walls are exempt of pushing checks.
        HashSet<EnvironmentItem> itemsToExclude = new HashSet<EnvironmentItem>();
        for (int i = 0; i < LevelDataDependent.LevelData.TrapWalls.Count; i++)
        {
            TrapWall trapWall = LevelDataDependent.LevelData.TrapWalls[i];
            itemsToExclude.Add(trapWall);
        }

        // Looks for anything obstructing the way to the target block.
        BuildingBlock currentBlock = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
        EnvironmentItem obstruction = targetBlock.GetObstructionFrom(currentBlock, new BuildingBlock.ObstructionRequest{
            Requester = this,
            WalkingObstructions = true,
            IncludeEnemies = true,
            IncludePlayers = true,
            IncludePushObstructions = true,
            IncludeOpenTrapdoors = true,
            DelayCharacters = true,
            ItemsToExclude = itemsToExclude,
        });

        // Obstruction: Nothing.
        if (obstruction == null)
        {
            // Plays a push sound.
            if (AudioSource && AudioSource.isActiveAndEnabled && PushSound)
            {
                AudioSource.clip = PushSound;
                AudioSource.time = 0;
                AudioSource.loop = false;
                AudioSource.Play();
            }

            // Moves this trap wall to the target block.
            SetTargetPosition(new Vector3(targetBlock.GridX * LevelData.SquareSize + 1.25f, targetBlock.FloorNumber * LevelDataDependent.LevelData.FloorDistance, targetBlock.GridZ * LevelData.SquareSize + 1.25f));
            // SetParent does not update AllChildren, so the old block's list is pruned by hand
            // below. The new block is claimed before the old one is released, so the wall never
            // holds no claim in between.
            transform.SetParent(targetBlock.transform);
            TargetTransform.SetParent(transform.parent);

            // Forgets their past, claims the new neighbour, and allows other trap walls to use their old location.
            targetBlock.ClaimBy(this);
            currentBlock.Unclaim(this);
            currentBlock.AllChildren.Remove(this);
        }
        // Obstruction: Some party characters.
        else if (obstruction is PlayerCharacter)
        {
            // Moves partway into the target block.
            SetTargetPosition(TargetTransform.TransformPoint(movementVector * 1));

            // Smashes all party members at the target.
            List<PlayerCharacter> playersToKill = LevelDataDependent.LevelData.GetBlockMembers(targetBlock, this);

            // Plays an impact sound.
            if (AudioSource && AudioSource.isActiveAndEnabled && KillSound)
            {
                AudioSource.clip = KillSound;
                AudioSource.time = 0;
                AudioSource.loop = false;
                AudioSource.Play();
            }

            // Smashes all party members in the target block.
            for (int i = 0; i < playersToKill.Count; i++)
            {
                PlayerCharacter player = playersToKill[i];

                // Each crushed member is zeroed and a death check runs straight after, one member
                // at a time.
                player.PersistentData.Health = 0;
                LevelDataDependent.LevelData.GroupControls.CheckDeath();
            }

            // Cleans up, claims, and allows other trap walls to use their old location too!
            transform.SetParent(targetBlock.transform);
            TargetTransform.SetParent(transform.parent);
            targetBlock.ClaimBy(this);
            currentBlock.Unclaim(this);
            currentBlock.AllChildren.Remove(this);
        }
        // Obstruction: Enemy, rock, or anything else that blocks it.
        else
        {
            // Gives control back to the player.
            LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;

            // Exits the coroutine.
            yield break;
        }

        // Waits a little for new user input to be queried.
        yield return new WaitForSeconds(0.75f);
        LevelDataDependent.LevelData.GroupControls.DisableUserInput = false;
    }

    /// <summary>
    /// Postpones this trap wall's move to another block.
    /// </summary>
    /// <remarks>Unclaims <paramref name="currentBlock"/> and claims <paramref name="targetBlock"/>. Clears the <see cref="EnvironmentItem.ParentBlock"/> and removes this instance from <paramref name="currentBlock"/>'s <see cref="BuildingBlock.AllChildren"/>.</remarks>
    /// <param name="delay">How long should the trap wall wait to push.</param>
    /// <param name="currentBlock">From where we leave to get to the <paramref name="targetBlock"/>.</param>
    /// <param name="targetBlock">The block we get unloaded to.</param>
    public IEnumerator PushLaterTo(float delay, BuildingBlock currentBlock, BuildingBlock targetBlock)
    {
        if (!targetBlock)
            yield break;

        // The target is claimed before the delay, so it stays reserved while the wall waits.
        ParentBlock = null;
        currentBlock.Unclaim(this);
        targetBlock.ClaimBy(this);

        if (delay > 0)
            yield return new WaitForSeconds(delay);

        transform.SetParent(targetBlock.transform);
        TargetTransform.SetParent(transform.parent);
        currentBlock.AllChildren.Remove(this);

        // Pushes the trap wall away.
        SetTargetPosition(new Vector3(targetBlock.GridX * LevelData.SquareSize + 1.25f, targetBlock.FloorNumber * LevelDataDependent.LevelData.FloorDistance, targetBlock.GridZ * LevelData.SquareSize + 1.25f));
    }



    /// <summary>
    /// Overrides the inherited <see cref="EnvironmentItem.ManualUpdate"/>.
    /// </summary>
    /// <remarks>
    /// Calls inherited function and checks dependencies, then ensures the
    /// trap wall claims the block it stands on if it claims none.
    /// </remarks>
    public override void ManualUpdate()
    {
        // Calls inherited function and check dependences.
        base.ManualUpdate();
        CheckDependencies();

        // Ensures that the trap wall claims its block if it claims none.
        if (LevelDataDependent.LevelData && ClaimedBlocks.Count <= 0)
        {
            BuildingBlock block = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
            if (block)
                block.ClaimBy(this);
        }
    }

    public override void Skip()
    {
        base.Skip();

        // Frees claimed blocks of this trap wall.
        UnclaimAllBlocks();

        // Re-registers the trap wall with the block it now stands on.
        BuildingBlock block = LevelDataDependent.LevelData.GetBlockByCoordinates(transform.position);
        if (block)
        {
            if (!block.AllChildren.Contains(this))
                block.AllChildren.Add(this);
            ParentBlock = block;
            block.ClaimBy(this);
        }
    }
}
