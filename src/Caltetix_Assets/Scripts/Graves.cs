using UnityEngine;

/// <summary>
/// Moves a grave into the ground and swaps it back on the second click.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Graves")]
public class Graves : ClickableEnvironmentItem
{
	/// <summary>
	/// The animation components from up down.
	/// </summary>
	public System.Collections.Generic.List<AnimationEntry> OpenAnimations = new System.Collections.Generic.List<AnimationEntry>();
	
	/// <summary>
	/// The animation components from down up.
	/// </summary>
	public System.Collections.Generic.List<AnimationEntry> CloseAnimations = new System.Collections.Generic.List<AnimationEntry>();

    /// <summary>
    /// The grave that influences this grave (does the same thing).
    /// </summary>
    public Graves LinkedGraves;

    /// The index of animations to play.
    private int _currentIndex = 0;
    
    [System.NonSerialized]
    private bool _dependenciesChecked = false;

    /// <summary>
    /// This guard ends the recursion when two graves link to each other. The grave called back
    /// returns at once.
    /// </summary>
    [System.NonSerialized]
    private bool _forwardingClick = false;

    /// <summary>
    /// Don't translate nor rotate this item.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        
        // Motion comes from the Animation clips, not from translating or rotating this item.
        AnimatePosition = false;
        AnimateRotation = false;

        Renderers = null;
    }

    /// <summary>
    /// Jump to last animation frame.
    /// </summary>
    public override void InvokeOpenOrMovedFrame()
    {
        base.InvokeOpenOrMovedFrame();

        // make sure all dependencies are fine
        CheckDependencies();

        if (OpenAnimations.Count > 0)
        {
            // _currentIndex is shared by both lists and must be within range for the open list.
            AnimationEntry entry = OpenAnimations[_currentIndex];
            AnimationState clip = !Animation ? null : Animation[entry.ClipName];
            if (clip)
            {
                clip.time = entry.ReverseAnimation ? 0.0f : clip.length;
                clip.speed = 0.0f;
                Animation.Play(entry.ClipName);
                
                LevelData.StartCoroutine(StopAnimationLater());
            }
        }
    }

    /// <summary>
    /// Jump to first animation frame.
    /// </summary>
    public override void InvokeClosedOrReturnedFrame()
    {
        base.InvokeClosedOrReturnedFrame();

        // make sure all dependencies are fine
        CheckDependencies();

        if (CloseAnimations.Count > 0)
        {
            AnimationEntry entry = CloseAnimations[_currentIndex];
            AnimationState clip = !Animation ? null : Animation[entry.ClipName];
            if (clip)
            {
                clip.time = entry.ReverseAnimation ? 0.0f : clip.length;
                clip.speed = 0.0f;
                Animation.Play(entry.ClipName);
                
                LevelData.StartCoroutine(StopAnimationLater());
            }
        }
    }

    /// <summary>
    /// Click handling.
    /// </summary>
    public override void OnItemClicked()
    {
        // make sure all dependencies are fine
        CheckDependencies();
        
        // if all animated items are done, play current animation entry
        if (_forwardingClick || (Animation && Animation.isPlaying))
        {
            // Clicks are ignored while any clip is playing, including those from a forwarded
            // click.
            return;
        }

        // forward the click action to the linked object, too
        if (LinkedGraves)
        {
            _forwardingClick = true;
            // The linked grave handles the click before this one does.
            LinkedGraves.OnItemClicked();
            _forwardingClick = false;
        }
        
        // look for currently selected index
        AnimationEntry currentEntry = null;
        if (IsOpenOrMoved)
        {
            if (CloseAnimations.Count > 0)
            {
                currentEntry = CloseAnimations[_currentIndex];
            }
            
            // increment index
            _currentIndex++;
            // The index advances only after a close and wraps to 0 past the end of either list.
            // Example: with 3 open and 2 close entries, the sequence is 0, 1, 0.
            if (_currentIndex > OpenAnimations.Count - 1)
            {
                _currentIndex = 0;
            }

            if (_currentIndex > CloseAnimations.Count - 1)
            {
                _currentIndex = 0;
            }
        }
        else
        {
            if (OpenAnimations.Count > 0)
            {
                currentEntry = OpenAnimations[_currentIndex];
            }
        }
        
        // play animation
        if (currentEntry != null)
        {
            // play animation
            if (Animation)
            {
                AnimationState clip = Animation[currentEntry.ClipName];
                // The clip is found by the name assigned in CheckDependencies.
                clip.time = currentEntry.ReverseAnimation ? clip.length : 0.0f;
                clip.speed = currentEntry.ReverseAnimation ? -1 : 1;
                Animation.Play(currentEntry.ClipName);
            }

            // play sound
            if (AudioSource && AudioSource.isActiveAndEnabled)
            {
                AudioSource.clip = currentEntry.Sound;
                AudioSource.time = 0.0f;
                AudioSource.Play();
            }
        }

        // update general status
        IsOpenOrMoved = !IsOpenOrMoved;
    }

    /// <summary>
    /// Determines whether the current status is static and it's blocking the way.
    /// </summary>
    public bool IsBlocking()
    {
        // Only the last open entry, while open, counts as blocking.
        return _currentIndex == OpenAnimations.Count - 1 && IsOpenOrMoved;
    }

	/// <summary>
	/// Unlike the basic implementation, this item does not translate
	/// one individual mesh but many smaller objects.
	/// So we use the animation component.
	/// </summary>
	public override void CheckDependencies()
    {
        base.CheckDependencies();

        // if everything was checked before, skip
        if (_dependenciesChecked)
        {
            return;
        }

        if (Animation)
        {
			for (int i = 0; i < OpenAnimations.Count; i++)
			{
				AnimationEntry entry = OpenAnimations[i];
				if (entry.Clip)
				{
                    // add clip with name
                    entry.ClipName = "open_" + i;
	                // Clips are named by list position, for example "open_0" and "close_1".
	                Animation.AddClip(entry.Clip, entry.ClipName);
	                entry.Clip = null;
				}
			}

			for (int i = 0; i < CloseAnimations.Count; i++)
			{
				AnimationEntry entry = CloseAnimations[i];
				if (entry.Clip)
				{
                    // add clip with name
                    entry.ClipName = "close_" + i;
					Animation.AddClip(entry.Clip, entry.ClipName);
                    entry.Clip = null;
				}
			}
        }

        // stop checking again
        _dependenciesChecked = true;
    }

    public override string CreateExtras()
    {
        // Only the animation index is written to the extras string.
        return _currentIndex.ToString();
    }

    public override void ParseExtras(string extras)
    {
        // When parsing fails, TryParse sets the index to 0.
        int.TryParse(extras, out _currentIndex);
    }
}
