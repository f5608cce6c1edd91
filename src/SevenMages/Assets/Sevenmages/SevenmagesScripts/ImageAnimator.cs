/*
 * Shows an Image cycling through a sprite list at a fixed delay while Animating is true, and a
 * static sprite otherwise, also switching the parent's background between static and animated
 * versions. It registers once with LevelData's manual update receivers and advances frames in
 * ManualUpdate. CheckDependencies finds the child and parent images it draws on.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Image Animator")]
public class ImageAnimator : LevelDataDependent
{
	public List<Sprite> AnimationSprites = new List<Sprite>();
	public float FrameDelay = 0.5f;
	public Sprite StaticSprite;
	public Sprite ParentStaticBackground;
	public Sprite ParentAnimatedBackground;

	private bool _animating;
	private int _currentIndex = 0;
	private float _lastUpdate;
	private Image _image;
	private Image _parentImage;

	[HideInInspector]
	public bool Animating
	{
		get { return _animating; }
		set
		{
			// Turning animation on with frames present only changes the parent background; the
			// child's sprite changes at the next ManualUpdate frame.
			_animating = value;

			if (!_animating || AnimationSprites.Count <= 0)
			{
				if (_image) _image.sprite = StaticSprite;

				if(_parentImage) _parentImage.sprite = ParentStaticBackground;
			}
            else if (_parentImage)
			{
				_parentImage.sprite = ParentAnimatedBackground;
			}
		}
	}

	public override void OnEnable()
	{
		base.OnEnable();

		// The flag keeps a re-enabled animator from being added to the receiver list twice.
		if (!ManualUpdateReceiverAdded)
		{
			ManualUpdateReceiverAdded = true;
			LevelData.ManualUpdateReceivers.Add(this);
		}
	}

	public override void ManualUpdate()
	{
		base.ManualUpdate();

		if(!Animating || !_image || AnimationSprites.Count <= 0) return;

		// With FrameDelay 0.5 and the last frame at 10.0, a call at 10.3 returns early and one at
		// 10.5 shows the next frame.
		if (Time.time - _lastUpdate < FrameDelay) return;

		// Wraps back to the first frame, also covering a list that shrank since the last frame.
		if (_currentIndex >= AnimationSprites.Count) _currentIndex = 0;

		_image.sprite = AnimationSprites[_currentIndex];

		_currentIndex++;

		_lastUpdate = Time.time;
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (!_image) //okay so you need to set up the animator like this: 1st image child is the actual animating one, if it's a rogue it's got a parent image
		{
			// Returns the first Image found on this object or its children, so the animating image
			// must come first.
			_image = GetComponentInChildren<Image>();

			if (name.Contains("Library"))
			{
				LevelData.LogAnimator = this;
			}
		}

		// The parent image is only looked up when a parent background sprite is assigned.
		if (!_parentImage && (ParentStaticBackground || ParentAnimatedBackground) && transform.parent)
		{
			_parentImage = transform.parent.GetComponent<Image>();
		}
	}
}
