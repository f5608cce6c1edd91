using System;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

/// <summary>
/// Elevator class, handles the special animations and players coming/going to/from an elevator.
/// </summary>
#pragma warning disable 0219
// Disable warning about variables that are assigned but never used
[AddComponentMenu("AlvaNex/Game/Elevator")]

public class Elevator : Teleport
{
    //----------------------------------------------------------
    // Variables

    public Elevator LinkedElevator;
    public AnimationEntry LeavingAnimation, ReturningAnimation;
    [HideInInspector]
    public Transform RootBone;     // Used to parent dudes to the elevator


	//variable to check if dependencies have been assigned
	[NonSerialized] private bool _dependenciesChecked;
    
    
    //----------------------------------------------------------
    // Methods

    /// <summary>
    /// Called when component is enabled
    /// </summary>
    public override void OnEnable()
    {
		base.OnEnable();
        Renderers = null;

        // Register to level data
        if (LevelData && !LevelData.Elevators.Contains(this))
        {
            LevelData.Elevators.Add(this);
        }
    }


    /// <summary>
    /// Invoke "Open / Moved" frame from external script
    /// </summary>
    public override void InvokeOpenOrMovedFrame()
    {
        // Inherit function
        base.InvokeOpenOrMovedFrame();

        // Check dependencies
        CheckDependencies();

        // Play leaving animation
        AnimationState leavingState = Animation == null ? null : Animation["leave"];
        if (leavingState)
        {
            // Speed 0 holds the clip on its final pose: the end, or the start when reversed.
            leavingState.time = LeavingAnimation.ReverseAnimation ? 0f : leavingState.length;
            leavingState.speed = 0f;
            Animation.Play("leave");
            LevelData.StartCoroutine(StopAnimationLater());
        }
        
        // Close door
        WalkThrough = false;

        // Let the other elevator return
        if (LinkedElevator)
        {
            // The linked elevator is shown at its returned pose, so both ends stay consistent.
            LinkedElevator.InvokeClosedOrReturnedFrame();
        }
    }


    /// <summary>
    /// Invoke "Closed / Returned" frame from external script
    /// </summary>
    public override void InvokeClosedOrReturnedFrame()
    {
        // Inherit function
        base.InvokeClosedOrReturnedFrame();

        // Check dependencies
        CheckDependencies();

		// Check whether an animation is assigned       
        if (Animation == null)
        {
            return;
        }
        
        // Play returning animation
        AnimationState returningState = Animation["return"];
        if (returningState)
        {
            returningState.time = ReturningAnimation.ReverseAnimation ? 0f : returningState.length;
            returningState.speed = 0f;
            Animation.Play("return");
            LevelData.StartCoroutine(StopAnimationLater());
        }

        // Open door
        WalkThrough = true;
    }


    /// <summary>
    /// Move to the other side
    /// </summary>
    public override void OpenOrMove()
    {
        // Already moved: only the moved pose is reapplied.
        if (IsOpenOrMoved)
        {
            InvokeOpenOrMovedFrame();
            return;
        }

        // Sync animation positions when already playing
        float startTime = 0f;
        if (Animation && Animation.isPlaying)
        {
            string animName = GetCurrentPlayingAnimationClipName(Animation);
            AnimationState reverseState = Animation[animName];
            if (reverseState != null)
            {
                // This is the fraction still left of the running clip, used as the start of the
                // opposite clip. Example: time 0.75 of length 1 gives 0.25.
                startTime = 1f - reverseState.time / reverseState.length;
            }
        }

        // Call the Leave function
        Leave(startTime, true);
    }

        
    /// <summary>
    /// Return to standard position
    /// </summary>
    public override void CloseOrReturn()
    {
        if (!IsOpenOrMoved)
        {
            InvokeClosedOrReturnedFrame();
            return;
        }

        // Sync animation positions while playing
        float startTime = 0f;
        if (Animation && Animation.isPlaying)
        {
            string animName = GetCurrentPlayingAnimationClipName(Animation);
            AnimationState reverseState = Animation[animName];
            if (reverseState != null)
            {
                startTime = 1f - reverseState.time / reverseState.length;
            }
        }

        // Call the Return function
        Return(startTime, true);
    }


    /// <summary>
    /// Update the teleport, called from LevelData class
    /// </summary>
    public override void UpdateTeleport()
    {
        // Check the prerequisites
        if (Target == null && !ExitData.IsActive())
        {
            return;
        }
        
        CheckDependencies();
    }


    /// <summary>
    /// Leave this elevator
    /// </summary>
    /// <param name="startTime">Start time of leaving animation</param>
    /// <param name="callLinkedElevator">Call linked elevator from this script</param>
    private void Leave(float startTime, bool callLinkedElevator)
    {
        if (IsOpenOrMoved)
        {
            InvokeOpenOrMovedFrame();
            return;
        }

        // Let linked elevator return and return dudes to parents
        if (callLinkedElevator && LinkedElevator)
        {
            // False stops the linked elevator from calling back into this one.
            LinkedElevator.Return(startTime, false);
        }


		// Check dependencies
        CheckDependencies();

        // Gather dudes
        AnimationState leaveAnimationState = Animation == null ? null : Animation["leave"];
        // The state flips even when there is no "leave" clip to play.
        IsOpenOrMoved = true;
        WalkThrough = false;

        if (leaveAnimationState == null)
        {
            return;
        }

        // Attach the players to this script
        List<PlayerCharacter> blockMembers = LevelData.GetBlockMembers(ParentBlock, this);
        AttachPlayers(blockMembers);

        // Set animation data
        if (startTime > 0f)
        {
            // Maps the fraction onto this clip. If exactly one of the two animations is reversed,
            // the position is mirrored. Example: startTime 0.25 and length 4 give time 1, or 3
            // when mirrored.
            leaveAnimationState.time = (LeavingAnimation.ReverseAnimation != ReturningAnimation.ReverseAnimation) ? leaveAnimationState.length - startTime * leaveAnimationState.length : startTime * leaveAnimationState.length;
        }
        else
        {
            // A fresh start begins at whichever end the playback direction starts from.
            leaveAnimationState.time = LeavingAnimation.ReverseAnimation ? leaveAnimationState.length : 0;
        }
        leaveAnimationState.speed = LeavingAnimation.ReverseAnimation ? -1 : 1;

        // Play animation
        Animation.Play("leave");
        if(LeavingAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
			AudioSource.clip = LeavingAnimation.Sound;
			// The sound plays only while startTime is below 1; otherwise it would begin at or past
			// its end.
			if(startTime * LeavingAnimation.Sound.length < LeavingAnimation.Sound.length)
			{
				AudioSource.time = (startTime * LeavingAnimation.Sound.length);
				AudioSource.Play();
			}
        }

        // Let the dudes get teleported afterwards
        StartCoroutine(WaitForTeleport(LeavingAnimation.ReverseAnimation ? leaveAnimationState.time : leaveAnimationState.length - leaveAnimationState.time, blockMembers));
    }



    /// <summary>
    /// Attach all players that are in this elevator to this elevator
    /// </summary>
    public void AttachPresentPlayers()
    {
        if (!LevelData)
        {
            return;
        }

        List<PlayerCharacter> players = new List<PlayerCharacter>();

        // Gather players that are in this elevator
        for (int i = 0; i < LevelData.Players.Count; i++)
        {
            PlayerCharacter player = LevelData.Players[i];

            if (!player)
            {
                continue;
            }


            // Players in the linked elevator are included too.
            if (player.InElevator == this || (LinkedElevator && player.InElevator == LinkedElevator))
            {
				      players.Add(player);
            }
        }

        // Leave elevator, but don't return (so players stay where they are)
        AttachPlayers(players);
    }



    /// <summary>
    /// Attach players to this elevator
    /// </summary>
    /// <param name="players">List of players to attach</param>
    private void AttachPlayers(List<PlayerCharacter> players)
    {
        Transform attachmentParent = RootBone;
        // Players attach to this elevator's bone only when it is on the GroupControls floor.
        // Otherwise they attach to the linked elevator's bone.
        bool attachingToThis = FloorNumber == LevelData.GroupControls.FloorNumber;

        // The horizontal offset between the two elevators, used to carry players across to the
        // linked one.
        Vector3 linkedOffset = LinkedElevator ? new Vector3(transform.position.x - LinkedElevator.transform.position.x, 0f, transform.position.z - LinkedElevator.transform.position.z) : Vector3.zero;

        if (!attachingToThis && LinkedElevator)
        {
            attachmentParent = LinkedElevator.RootBone;
        }

        // All dudes require extra work for synchronization
        bool moveGroupControl = false;

        // Sync player parenting
        for (int i = 0; i < players.Count; i++)
        {
            PlayerCharacter player = players[i];

            // Leave the current group outside
            if (player.PersistentData.GroupNumber == LevelData.GetActiveGroup())
            {
                // Move the elevator to the active floor bone
                moveGroupControl = true;
            }
            else
            {

                // Parent them to the elevator
                player.transform.SetParent(attachmentParent, true);
                player.SyncParents();            

                // Modify position
                if (!attachingToThis)
                {
                    player.transform.position -= linkedOffset;
                }
                // Players are snapped to the bone height, so only x and z keep their offset.
                player.transform.position = new Vector3(player.transform.position.x, attachmentParent.position.y, player.transform.position.z);

                // Reset position
                player.Reset();
            }


            // Set elevator variable
            player.InElevator = this;

            // Render the player at this location
            player.ToggleRenderers(true);
        }

        if (moveGroupControl) {

            LevelData.SetTargetFade(Color.black, 1f);

            //Parent group control
            LevelData.GroupControls.transform.SetParent(attachmentParent, true);
        }
    }
    

    /// <summary>
    /// Return to the other side
    /// </summary>
    /// <param name="startTime">Start time of returning animation</param>
    /// <param name="callLinkedElevator">Call linked elevator from this script</param>
    private void Return(float startTime, bool callLinkedElevator)
    {
        if (!IsOpenOrMoved)
        {
            InvokeClosedOrReturnedFrame();
            return;
        }

        // Let linked elevator leave and return dudes to parents
        if (callLinkedElevator && LinkedElevator)
        {
            // don't bother with the linked elevator animation, just the players
            List<PlayerCharacter> blockMembers = LevelData.GetBlockMembers(LinkedElevator.ParentBlock, this);
            // The linked elevator skips its animation. Its players are attached and teleported
            // with no delay.
            LinkedElevator.AttachPlayers(blockMembers);

            LinkedElevator.WalkThrough = false;
            LinkedElevator.IsOpenOrMoved = true;
            StartCoroutine(LinkedElevator.WaitForTeleport(0, blockMembers));
        }

        // Fix dependencies
        CheckDependencies();

        // Play "return" animation
        AnimationState returnAnimationState = Animation == null ? null : Animation["return"];
        // This is cleared before the delay. WaitForWalkthrough reads it afterwards, so a Leave in
        // between keeps the door closed.
        IsOpenOrMoved = false;

        if (returnAnimationState == null)
        {
            WalkThrough = true;
            return;
        }

        // Set time
        if (startTime > 0f)
        {
            returnAnimationState.time = (LeavingAnimation.ReverseAnimation != ReturningAnimation.ReverseAnimation) ? returnAnimationState.length - startTime * returnAnimationState.length : startTime * returnAnimationState.length;
        }
        else
        {
            returnAnimationState.time = ReturningAnimation.ReverseAnimation ? returnAnimationState.length : 0;
        }
        returnAnimationState.speed = ReturningAnimation.ReverseAnimation ? -1 : 1;

        // Play animation
        Animation.Play("return");        
        if(ReturningAnimation.Sound && AudioSource && AudioSource.isActiveAndEnabled)
        {
			AudioSource.clip = ReturningAnimation.Sound; 
			if(startTime * ReturningAnimation.Sound.length < ReturningAnimation.Sound.length)
			{
				AudioSource.time = (startTime * ReturningAnimation.Sound.length);
				AudioSource.Play();
			}
        }

        // Open the elevator door when it's finished
        StartCoroutine(WaitForWalkthrough(ReturningAnimation.ReverseAnimation ? returnAnimationState.time : returnAnimationState.length - returnAnimationState.time));
    }
    

    /// <summary>
    /// Open door after small delay
    /// </summary>
    /// <param name="waitingTime">Time to wait for</param>
    protected IEnumerator WaitForWalkthrough(float waitingTime)
    {
        yield return new WaitForSeconds(waitingTime);
        WalkThrough = !IsOpenOrMoved;
    }
    

    /// <summary>
    /// Return players to their original parent after a delay
    /// </summary>
    /// <param name="waitingTime">Time to wait before returning</param>
    /// <param name="players">Players to parent back</param>
    protected IEnumerator WaitForTeleport(float waitingTime, List<PlayerCharacter> players)
    {
        yield return new WaitForSeconds(waitingTime);
        // The end-of-frame wait lets this frame's animation update finish before the checks below.
        yield return new WaitForEndOfFrame();

        // Move GroupControl
        bool moveGroupControl = false;

        for (int i = 0; i < players.Count; i++)
        {
            PlayerCharacter player = players[i];
            if (player.PersistentData.GroupNumber == LevelData.GetActiveGroup()) {
                moveGroupControl = true;
            }            
        }
        
        // Cancel attachments            
        if ((!Animation || !Animation.isPlaying) && IsOpenOrMoved)
        {
            // Parent members back to their parents
            TeleportPlayersNow(players, moveGroupControl);
        }
    }


    /// <summary>
    /// Wait for a moment before canceling attachments
    /// </summary>
    /// <param name="players">The players that are parented to this elevator</param>
    /// <param name="waitTime">Time in seconds to wait before canceling attachments</param>
    protected virtual IEnumerator WaitForCancelAttachments(List<PlayerCharacter> players, float waitTime)
    {
        yield return new WaitForSeconds(waitTime);

        if (!Animation.isPlaying && !IsOpenOrMoved)
        {
            CancelAttachments();
        }
    }


    //----------------------------------------------------------
    // Functions

    /// <summary>
    /// Checks if all dependencies are fulfilled and fixes them when neccessary
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        // One-time setup. The base check still runs on every call.
        if(_dependenciesChecked)
        {
            return;
        }

        // Adjust animation clips
        if (Animation)
        {
            if (LeavingAnimation.Clip)
            {
                Animation.AddClip(LeavingAnimation.Clip, "leave");
                // The clip is consumed once it is added, so a later check does not add it again.
                LeavingAnimation.Clip = null;
            }
            if (ReturningAnimation.Clip)
            {
                Animation.AddClip(ReturningAnimation.Clip, "return");
                ReturningAnimation.Clip = null;
            }
        }

        if (RootBone == null)
        {
            // RootBone falls back to a child named "Bone001".
            RootBone = LevelData.FindChildByName(transform, "Bone001");
        }

        // Auto-set linked elevator
        if (Target == null)
        {
            // With no explicit target, teleports lead to the linked elevator.
            Target = LinkedElevator;
        }

        _dependenciesChecked = true;
    }


    /// <summary>
    /// GroupControls and every player in either elevator are moved to the scene root.
    /// </summary>
    public override void CancelAttachments()
    {        
        LevelData.GroupControls.transform.SetParent(null);
        LevelData.GroupControls.SyncParents();

        for (int i = 0; i < LevelData.Players.Count; i++)
        {
            PlayerCharacter player = LevelData.Players[i];
            if (player.InElevator == this || (LinkedElevator && player.InElevator == LinkedElevator))
            {
                player.InElevator = null;
                player.transform.SetParent(null);
            }
        }
    }
}
