/*
 * Drives a settings screen: it fits a content rectangle to the screen's aspect ratio, sizes every
 * option row, label and slider from that rectangle, and moves values between the on-screen
 * controls and LevelData.UserSettings. OnEnable runs three steps in order: CheckDependencies finds
 * and caches the controls by name, LoadCurrentSettings copies stored settings and mixer levels
 * into them, and FixPositions lays them out. UpdateSettings copies the controls back into
 * UserSettings, pushes the volumes to the audio mixer and saves. ApplyQuality switches the
 * graphics quality that UpdateSettings chose. Both do nothing until LoadCurrentSettings has run
 * once.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Linq;
using System;

public class SettingsCanvas : LevelDataDependent {
	// Constants
	const float ContentAreaAspectRatio = 1.4427084f;
	/// <summary>
	/// FixPositions compares the screen's width/height against this ratio to decide whether the
	/// content is fitted by screen width or by screen height.
	/// </summary>
	const float CroppedContentAspectRatio = 1.3203125f;

	/// <summary>
	/// Plain record of player preferences, reached through LevelData.UserSettings. The field
	/// initialisers are the values used before anything is loaded. Volumes are stored in decibels,
	/// the unit the audio mixer parameters take.
	/// </summary>
	public class UserSettings {
		public enum TutorialLevel {
			None,
			Limited,
			Full
		}
		public enum MovementSpeed {
			Slow,
			Fast,
			Skip
		}
		public enum DifficultyLevel {
			Easy,
			Normal,
			Hard
		}
		/// <summary>
		/// True selects the arrows toggle and false the gestures toggle; LoadCurrentSettings and
		/// UpdateSettings treat each bool here as a pair of opposite toggles.
		/// </summary>
		public bool ControlArrows;
		public bool InvertVertical;
		public bool InvertHorizontal;
		public MovementSpeed Movement;
		public TutorialLevel Tutorial = TutorialLevel.Full;
		public DifficultyLevel Difficulty = DifficultyLevel.Normal;
		public bool AutoSave = true;
		public int LastSaveSlot = 11;
		public int TooltipIndex;
		public float CharacterVolumeDb = -10.0f;
		public float MusicVolumeDb = 0.0f;
		public float AmbientVolumeDb = 0.0f;
		public float FxVolumeDb = 0.0f;
		public bool RecommendedQualitySet = false;
	}

	// PSEUDO-CONSTANTS
	private RectTransform _contentBackground;
	/// <summary>
	/// These control references start empty and are filled by CheckDependencies, which looks them
	/// up by object name under the canvas.
	/// </summary>
	private Canvas _canvas;
	private RectTransform _canvasTransform;
	private VerticalLayoutGroup _options;
	private Toggle _noTutorialToggle;
	private Toggle _limitedTutorialToggle;
	private Toggle _fullTutorialToggle;
	private Toggle _gesturesToggle;
	private Toggle _arrowsToggle;
	private Toggle _standardVerticalToggle;
	private Toggle _invertedVerticalToggle;
	private Toggle _standardHorizontalToggle;
	private Toggle _invertedHorizontalToggle;
	private Toggle _skipToggle;
	private Toggle _fastToggle;
	private Toggle _slowToggle;
	private Toggle _autoSaveOnToggle;
	private Toggle _autoSaveOffToggle;
	private Toggle _easyToggle;
	private Toggle _normalToggle;
	private Toggle _hardToggle;
	private Toggle _qualityLowToggle;
	private Toggle _qualityHighToggle;
	private Slider _qualitySlider;
	private Slider _characterVolumeSlider;
	private Slider _musicVolumeSlider;
	private Slider _ambientVolumeSlider;
	private Slider _fxVolumeSlider;
	/// <summary>
	/// While true, UpdateSettings returns at once. LoadCurrentSettings sets it while it writes
	/// control values, so any update triggered mid-load cannot save a half-loaded state.
	/// </summary>
	private bool _supressSave = false;
	/// <summary>
	/// Set only at the end of LoadCurrentSettings; until then UpdateSettings and ApplyQuality do
	/// nothing, so untouched controls are never read as user choices.
	/// </summary>
	private bool _currentSettingsLoaded = false;
	/// <summary>
	/// Set once CheckDependencies has run every lookup; later calls then skip all the searches.
	/// </summary>
	[System.NonSerialized]
	private bool _dependenciesChecked = false;

	// PARAMETERS
	[HideInInspector]
	public Image BackgroundImage;
	/// <summary>
	/// Filled by FixPositions in screen pixels. X and y are the offsets of the content from the
	/// screen's left and top edges, and they can be negative when the content is wider than the
	/// screen.
	/// </summary>
	[HideInInspector]
	public Rect ContentBounds = new Rect( 0.0f, 0.0f, 0.0f, 0.0f ); 
	// The actually visible screen space where the content of Settings canvas reside

	int _desiredQualityLevel = 3;

	#region Event Handlers

	/// <summary>
	/// Sizes the content to the screen and then lays out the rows inside it. Narrow screens (ratio
	/// below CroppedContentAspectRatio) are fitted by width and centred vertically; wider ones take
	/// the full height. FixHudElementsPosition and GetContentOffsetY read the ContentBounds set
	/// here, so call this first after a resolution change.
	/// </summary>
	public void FixPositions() {
		this.CheckDependencies();

		float screenRatio = (float)Screen.width / (float)Screen.height;

		// Redo the calculation for the new aspect ratio
		if( screenRatio < CroppedContentAspectRatio ) {
			// Example with an 800x800 screen (ratio 1): width = 800 * 1.4427084 / 1.3203125 ≈
			// 874.2, height ≈ 874.2 / 1.4427084 ≈ 605.9, giving x ≈ -37.1 and y ≈ 97. The content
			// is slightly wider than the screen and is centred.
			float contentWidth = Screen.width * ContentAreaAspectRatio / CroppedContentAspectRatio;
			float contentHeight = contentWidth / ContentAreaAspectRatio;
			this.ContentBounds = new Rect( ( Screen.width - contentWidth ) / 2.0f,
				( Screen.height - contentHeight ) / 2.0f,
				contentWidth, contentHeight );
		}
		else {
			// Despite its name, this value becomes the rect's width. Example with 1024x768: 768 *
			// 1.4427084 ≈ 1108, so x = (1024 - 1108) / 2 = -42 and both sides overflow equally.
			float contentHeight = Screen.height * ContentAreaAspectRatio;
			this.ContentBounds = new Rect( ( Screen.width - contentHeight ) / 2.0f, 0.0f,
				contentHeight, Screen.height
				);
		}

		// Calculate for inner content
		this._contentBackground.anchoredPosition = new Vector2(
			this.ContentBounds.x,
			-Screen.height + this.ContentBounds.y );
		// This first placement is replaced after the deactivate/activate cycle below. Only the
		// position set after the toggle is the one that remains.
		this._contentBackground.sizeDelta = new Vector2(
			this.ContentBounds.width,
			this.ContentBounds.height );

		// Force a redraw
		this._contentBackground.gameObject.SetActive( false );
		this._contentBackground.gameObject.SetActive( true );

		// Y is negated so that a positive top offset in ContentBounds moves the background down
		// the screen.
		this._contentBackground.anchoredPosition3D = new Vector3(
			this.ContentBounds.x,
			-this.ContentBounds.y,
			0.0f
		);

		this._contentBackground.sizeDelta = new Vector2(
			this.ContentBounds.width,
			this.ContentBounds.height );


		// Calculate Options position vertically.
		RectTransform inner = this._options.GetComponent<RectTransform>();
		// Insets the options list into the content: 8.5% of the width on the left, 7% on the
		// right, and 4% of the height at top and bottom, all measured from the content's own
		// edges.
		inner.offsetMin = new Vector2( this.ContentBounds.x + this.ContentBounds.width * 0.085f,
									   this.ContentBounds.y + this.ContentBounds.height * 0.04f );
		inner.offsetMax = new Vector2( -this.ContentBounds.x - this.ContentBounds.width * 0.07f,
									   -this.ContentBounds.y - this.ContentBounds.height * 0.04f );
		// Gap between rows is 4% of the content height; with height ≈ 606 that is about 24 pixels.
		this._options.spacing = this.ContentBounds.height * 0.04f;

		// Calculate for settings rows
		for( int childNum = 0; childNum < inner.childCount; childNum++ ) {
			// Each row may hold a "Title", a "Toggles" and a "Container" child. Each of these is
			// optional and is sized only if found.
			Transform row = inner.GetChild( childNum );
			LayoutElement le = row.GetComponent<LayoutElement>();
			// Every row gets 8% of the content height, for example ≈ 48.5 pixels at height 606.
			le.preferredHeight = this.ContentBounds.height * 0.08f;
			Transform cRowTitle = le.transform.FindChild( "Title" );
			if( cRowTitle ) {
				RectTransform rtRowTitle = cRowTitle.GetComponent<RectTransform>();
				rtRowTitle.offsetMin = new Vector2(  0.0f, 
				                                     this.ContentBounds.height * 0.007f );
				// The title's right edge is pulled in by 54% of the width. The toggle and
				// container areas below start at 35.3% from the left.
				rtRowTitle.offsetMax = new Vector2( -this.ContentBounds.width * 0.54f, -0.0f );
				Text tTitleText = cRowTitle.GetComponent<Text>();
				// Font size is 4% of the content height (606 gives 24). Best fit may shrink the
				// text down to 1 but never grow it past this size.
				tTitleText.fontSize = Mathf.RoundToInt( this.ContentBounds.height * 0.04f );
				tTitleText.resizeTextForBestFit = true;
				tTitleText.resizeTextMinSize = 1;
				tTitleText.resizeTextMaxSize = tTitleText.fontSize;
			}

			Transform cToggles = le.transform.FindChild( "Toggles" );
			if( cToggles ) {
				RectTransform rtToggles = cToggles.GetComponent<RectTransform>();
				rtToggles.offsetMin = new Vector2( ContentBounds.width * 0.353f, 0.0f );
				rtToggles.offsetMax = new Vector2( -0.0f, -0.0f );
				for( int toggleChildNum = 0; toggleChildNum < rtToggles.childCount; toggleChildNum++ ) {
					Transform child = rtToggles.GetChild( toggleChildNum );
					if( child ) {
						LayoutElement childLayoutElement = child.GetComponent<LayoutElement>();
						if( childLayoutElement ) {
							// Each toggle is given 16% of the content width by its layout element.
							childLayoutElement.preferredWidth = ContentBounds.width * 0.16f;
						}

						Text tRowText = child.FindChild( "Label" ).GetComponent<Text>();
						if( tRowText ) {
							tRowText.fontSize = Mathf.RoundToInt( this.ContentBounds.height * 0.03f );
							tRowText.resizeTextMinSize = 1;
							tRowText.resizeTextMaxSize = tRowText.fontSize;
							// Mobile builds indent toggle labels by 6% of the content width; other
							// platforms use 4%.
							tRowText.rectTransform.offsetMin = new Vector2( 
								LevelData.IsMobile() ? ContentBounds.width * 0.06f : ContentBounds.width * 0.04f, 0.0f );
							tRowText.rectTransform.offsetMax = new Vector2( -0.0f, -0.0f );
						}
					}
				}
			}
			
			Transform cContainer = le.transform.FindChild( "Container" );
			if( cContainer ) {
				RectTransform rtContainer = cContainer.GetComponent<RectTransform>();
				rtContainer.offsetMin = new Vector2( ContentBounds.width * 0.353f, 0.0f );
				rtContainer.offsetMax = new Vector2( -0.0f, -0.0f );
				for( int containerChildNum = 0; containerChildNum < rtContainer.childCount; containerChildNum++ ) {
					Transform child = rtContainer.GetChild( containerChildNum );
					if( child ) {
						// Marks children that are text labels. Those get a narrow 10% width, and
						// any other child with a layout element is sized as a slider.
						bool layoutChanged = false;
						if( child.name.Contains("LabelLeft" ) ) {
							Text tContainerText = child.GetComponent<Text>();
							if( tContainerText ) {
								tContainerText.fontSize = Mathf.RoundToInt( this.ContentBounds.height * 0.03f );
								tContainerText.resizeTextMinSize = 1;
								tContainerText.resizeTextMaxSize = tContainerText.fontSize;
								tContainerText.rectTransform.offsetMin = new Vector2( ContentBounds.width * 0.06f, 0.0f );
								tContainerText.rectTransform.offsetMax = new Vector2( -0.0f, -0.0f );
								layoutChanged = true;
							}
						}
						if( child.name.Contains( "LabelRight" ) ) {
							Text tContainerText = child.GetComponent<Text>();
							if( tContainerText ) {
								tContainerText.fontSize = Mathf.RoundToInt( this.ContentBounds.height * 0.03f );
								tContainerText.resizeTextMinSize = 1;
								tContainerText.resizeTextMaxSize = tContainerText.fontSize;
								tContainerText.rectTransform.offsetMin = new Vector2( ContentBounds.width * 0.06f, 0.0f );
								tContainerText.rectTransform.offsetMax = new Vector2( -0.0f, -0.0f );
								layoutChanged = true;
							}
						}
						LayoutElement childLayoutElement = child.GetComponent<LayoutElement>();
						if( childLayoutElement ) {
							if( layoutChanged ) {
								childLayoutElement.preferredWidth = ContentBounds.width * 0.1f;
							}
							else {
								Transform sliderBackDrop = childLayoutElement.transform.FindChild( "Background" );
								// With several children (a slider between labels) the slider gets
								// 28% of the width and its backdrop reaches 3% past each end. With
								// a lone child it gets 45%, the container is padded 3.5% on each
								// side, and the backdrop reaches 4% past each end.
								if( rtContainer.childCount > 1 ) {
									childLayoutElement.preferredWidth = ContentBounds.width * 0.28f;
									sliderBackDrop.GetComponent<RectTransform>().offsetMin = new Vector2( -ContentBounds.width * 0.03f, 0.0f );
									sliderBackDrop.GetComponent<RectTransform>().offsetMax = new Vector2( ContentBounds.width * 0.03f, -0.0f );
								} else {
									childLayoutElement.preferredWidth = ContentBounds.width * 0.45f;
									HorizontalLayoutGroup hlg = rtContainer.GetComponent<HorizontalLayoutGroup>();
									if( hlg ) {
										hlg.padding = new RectOffset( Mathf.RoundToInt( ContentBounds.width * 0.035f ), Mathf.RoundToInt(ContentBounds.width * 0.035f), 0, 0 );
									}

									sliderBackDrop.GetComponent<RectTransform>().offsetMin = new Vector2( -ContentBounds.width * 0.04f, 0.0f );
									sliderBackDrop.GetComponent<RectTransform>().offsetMax = new Vector2( ContentBounds.width * 0.04f, -0.0f );
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Order matters: the lookups must finish before LoadCurrentSettings dereferences the cached
	/// toggles, and layout runs last against the current screen size.
	/// </summary>
	public override void OnEnable() {
		base.OnEnable();
		this.CheckDependencies();

		// Load current player settings.
		this.LoadCurrentSettings();
		
		// Calculate content position
		this.FixPositions();
	}

	/// <summary>
	/// The base check runs on every call, but this class's own lookups run only until
	/// _dependenciesChecked is set. Each field is searched only if still empty. The canvas
	/// transform is resolved first because every later name search starts from it.
	/// </summary>
	public override void CheckDependencies() {
		base.CheckDependencies();
		if( this._dependenciesChecked ) {
			return;
		}

		if( !this._canvas ) {
			this._canvas = this.GetComponent<Canvas>();
		}
		
		if( this._canvas && !this._canvasTransform ) {
			// Turned on once, when the canvas transform is first cached.
			this._canvas.pixelPerfect = true;
			this._canvasTransform = this._canvas.GetComponent<RectTransform>();
		}
		
		if( ! this._options ) {
			this._options = this.transform.FindChild( "Options" ).GetComponent<VerticalLayoutGroup>();
		}

		if( ! this._contentBackground ) {
			Transform bg = this.transform.FindChild( "SettingsBackground" );
			this._contentBackground = bg.GetComponent<RectTransform>();
			this.BackgroundImage = bg.GetComponent<Image>();
		}

		if( !this._noTutorialToggle ) {
			this._noTutorialToggle = LevelData.FindChildByName(this._canvasTransform, "NoTutorialToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._limitedTutorialToggle ) {
			this._limitedTutorialToggle = LevelData.FindChildByName(this._canvasTransform, "LimitedTutorialToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._fullTutorialToggle ) {
			this._fullTutorialToggle = LevelData.FindChildByName(this._canvasTransform, "FullTutorialToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._gesturesToggle ) {
			this._gesturesToggle = LevelData.FindChildByName(this._canvasTransform, "GesturesToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._arrowsToggle ) {
			this._arrowsToggle = LevelData.FindChildByName(this._canvasTransform, "ArrowsToggle" ).GetComponent<Toggle>();
		}

		if( !this._standardVerticalToggle ) {
			this._standardVerticalToggle = LevelData.FindChildByName(this._canvasTransform, "StandardVerticalToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._invertedVerticalToggle ) {
			this._invertedVerticalToggle = LevelData.FindChildByName(this._canvasTransform, "InvertedVerticalToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._standardHorizontalToggle ) {
			this._standardHorizontalToggle = LevelData.FindChildByName(this._canvasTransform, "StandardHorizontalToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._invertedHorizontalToggle ) {
			this._invertedHorizontalToggle = LevelData.FindChildByName(this._canvasTransform, "InvertedHorizontalToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._skipToggle ) {
			this._skipToggle = LevelData.FindChildByName(this._canvasTransform, "SkipToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._fastToggle ) {
			this._fastToggle = LevelData.FindChildByName(this._canvasTransform, "FastToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._slowToggle ) {
			this._slowToggle = LevelData.FindChildByName(this._canvasTransform, "SlowToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._autoSaveOnToggle ) {
			this._autoSaveOnToggle = LevelData.FindChildByName(this._canvasTransform, "AutoSaveOnToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._autoSaveOffToggle ) {
			this._autoSaveOffToggle = LevelData.FindChildByName(this._canvasTransform, "AutoSaveOffToggle" ).GetComponent<Toggle>();
		}

		if( !this._qualityLowToggle ) {
			this._qualityLowToggle = LevelData.FindChildByName( this._canvasTransform, "QualityLowToggle" ).GetComponent<Toggle>();
			// The toggle's grandparent (its row) is hidden on non-mobile platforms. The
			// high-quality toggle below does the same.
			if( this._qualityLowToggle && !LevelData.IsMobile() ) {
				this._qualityLowToggle.transform.parent.parent.gameObject.SetActive( false );
			}
		}

		if( !this._qualityHighToggle ) {
			this._qualityHighToggle = LevelData.FindChildByName( this._canvasTransform, "QualityHighToggle" ).GetComponent<Toggle>();
			if( this._qualityHighToggle && !LevelData.IsMobile() ) {
				this._qualityHighToggle.transform.parent.parent.gameObject.SetActive( false );
			}
		}

		if( !this._qualitySlider ) {
			Transform qualitySliderTransform = LevelData.FindChildByName( this._canvasTransform, "QualitySlider" );
			if( qualitySliderTransform ) {
				this._qualitySlider = qualitySliderTransform.GetComponent<Slider>();
			}
			if( this._qualitySlider ) {
				this._qualitySlider.minValue = 0;
				// The slider covers every defined quality level; for example six levels give a
				// range of 0 to 5.
				this._qualitySlider.maxValue = QualitySettings.names.Length - 1;
				if( !LevelData.IsComputer() ) {
					// The quality slider's row, and each volume slider's row below, stays visible
					// only when LevelData.IsComputer() is true.
					this._qualitySlider.transform.parent.parent.gameObject.SetActive( false );
				}
			}
		}

		if( !this._characterVolumeSlider ) {
			Transform characterVolumeSliderTransform = LevelData.FindChildByName( this._canvasTransform, "CharacterVolumeSlider" );
			if( characterVolumeSliderTransform ) {
				this._characterVolumeSlider = characterVolumeSliderTransform.GetComponent<Slider>();
			}
			if( this._characterVolumeSlider ) {
				this._characterVolumeSlider.minValue = 0;
				// Volume sliders hold linear values from 0 to 1, converted to and from decibels
				// when loading and saving.
				this._characterVolumeSlider.maxValue = 1.0f;
				if( !LevelData.IsComputer() ) {
					this._characterVolumeSlider.transform.parent.parent.gameObject.SetActive( false );
				}
			}
		}

		if( !this._musicVolumeSlider ) {
			Transform musicVolumeSliderTransform = LevelData.FindChildByName( this._canvasTransform, "MusicVolumeSlider" );
			if( musicVolumeSliderTransform ) {
				this._musicVolumeSlider = musicVolumeSliderTransform.GetComponent<Slider>();
			}
			if( this._musicVolumeSlider ) {
				this._musicVolumeSlider.minValue = 0;
				this._musicVolumeSlider.maxValue = 1.0f;
				if( !LevelData.IsComputer() ) {
					this._musicVolumeSlider.transform.parent.parent.gameObject.SetActive( false );
				}
			}
		}

		if( !this._ambientVolumeSlider ) {
			Transform ambientVolumeSliderTransform = LevelData.FindChildByName( this._canvasTransform, "AmbientVolumeSlider" );
			if( ambientVolumeSliderTransform ) {
				this._ambientVolumeSlider = ambientVolumeSliderTransform.GetComponent<Slider>();
			}
			if( this._ambientVolumeSlider ) {
				this._ambientVolumeSlider.minValue = 0;
				this._ambientVolumeSlider.maxValue = 1.0f;
				if( !LevelData.IsComputer() ) {
					this._ambientVolumeSlider.transform.parent.parent.gameObject.SetActive( false );
				}
			}
		}

		if( !this._fxVolumeSlider ) {
			Transform fxVolumeSliderTransform = LevelData.FindChildByName( this._canvasTransform, "FxVolumeSlider" );
			if( fxVolumeSliderTransform ) {
				this._fxVolumeSlider = fxVolumeSliderTransform.GetComponent<Slider>();
			}
			if( this._fxVolumeSlider ) {
				this._fxVolumeSlider.minValue = 0;
				this._fxVolumeSlider.maxValue = 1.0f;
				if( !LevelData.IsComputer() ) {
					this._fxVolumeSlider.transform.parent.parent.gameObject.SetActive( false );
				}
			}
		}
		
		if( !this._easyToggle ) {
			this._easyToggle = LevelData.FindChildByName(this._canvasTransform, "EasyToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._normalToggle ) {
			this._normalToggle = LevelData.FindChildByName(this._canvasTransform, "NormalToggle" ).GetComponent<Toggle>();
		}
		
		if( !this._hardToggle ) {
			this._hardToggle = LevelData.FindChildByName(this._canvasTransform, "HardToggle" ).GetComponent<Toggle>();
		}

		this._dependenciesChecked = true;
	}

	public void OnPointerClick( PointerEventData eventData ) {
	}

	/// <summary>
	/// Top offset of the content, clamped so it is never below 0.
	/// </summary>
	public float GetContentOffsetY() {
		return Mathf.Max( this.ContentBounds.yMin, 0.0f );
	}

	/// <summary>
	/// Makes the close button a square of 10% of the content height and places it near the
	/// content's top-right corner: 12.2% of the width in from the right edge, and its own height
	/// plus 1.5% of the content height down from the top. Relies on ContentBounds from the latest
	/// FixPositions.
	/// </summary>
	public void FixHudElementsPosition() {
		RectTransform rtCloseButton = LevelData.CloseButton.GetComponent<RectTransform>();
		rtCloseButton.sizeDelta = new Vector2( ContentBounds.height * 0.1f, ContentBounds.height * 0.1f );
		rtCloseButton.anchoredPosition3D = Vector3.zero;
		rtCloseButton.anchoredPosition = new Vector2( ContentBounds.xMax - ContentBounds.width * 0.122f, 
		                                             -ContentBounds.yMin - rtCloseButton.sizeDelta.y - ContentBounds.height * 0.015f );
	}

	#endregion

	/// <summary>
	/// Reloads stored settings and mirrors them into the controls. Each enum value lights exactly
	/// one toggle of its group, and each bool lights one of a pair. Quality comes from the engine's
	/// current level, and volumes come from the mixer's live values rather than from UserSettings.
	/// </summary>
	private void LoadCurrentSettings() {
		this._supressSave = true;
		LevelData.LoadSettings();

		// Controls
		this._gesturesToggle.isOn = ! LevelData.UserSettings.ControlArrows;
		this._arrowsToggle.isOn = LevelData.UserSettings.ControlArrows;
		this._standardVerticalToggle.isOn = ! LevelData.UserSettings.InvertVertical;
		this._invertedVerticalToggle.isOn = LevelData.UserSettings.InvertVertical;
		this._standardHorizontalToggle.isOn = ! LevelData.UserSettings.InvertHorizontal;
		this._invertedHorizontalToggle.isOn = LevelData.UserSettings.InvertHorizontal;
		this._slowToggle.isOn = ( LevelData.UserSettings.Movement == UserSettings.MovementSpeed.Slow ); 
		this._fastToggle.isOn = ( LevelData.UserSettings.Movement == UserSettings.MovementSpeed.Fast );
		this._skipToggle.isOn = ( LevelData.UserSettings.Movement == UserSettings.MovementSpeed.Skip );
		this._noTutorialToggle.isOn = ( LevelData.UserSettings.Tutorial == UserSettings.TutorialLevel.None );
		this._limitedTutorialToggle.isOn = ( LevelData.UserSettings.Tutorial == UserSettings.TutorialLevel.Limited );
		this._fullTutorialToggle.isOn = ( LevelData.UserSettings.Tutorial == UserSettings.TutorialLevel.Full );

		// Miscellaneous
		this._autoSaveOnToggle.isOn = LevelData.UserSettings.AutoSave;
		this._autoSaveOffToggle.isOn = ! LevelData.UserSettings.AutoSave;
		// Example: level 3 turns on the high toggle, turns off the low one, and puts the slider at
		// 3. Only level 0 counts as low.
		this._desiredQualityLevel = QualitySettings.GetQualityLevel();
		this._qualityLowToggle.isOn = ( this._desiredQualityLevel <= 0 );
		this._qualityHighToggle.isOn = ( this._desiredQualityLevel > 0 );
		if( this._qualitySlider ) {
			this._qualitySlider.value = this._desiredQualityLevel;
		}
		
		// Audio
		if( this._characterVolumeSlider ) {
			float db;
			LevelData.AudioCharacterGroup.audioMixer.GetFloat( "CharacterVolume", out db );
			// The mixer holds decibels, so each value is converted to the slider's linear 0 to 1
			// scale.
			this._characterVolumeSlider.value = LevelData.DecibelToLinear( db );
		}
		if( this._musicVolumeSlider ) {
			float db;
			LevelData.AudioCharacterGroup.audioMixer.GetFloat( "MusicVolume", out db );
			this._musicVolumeSlider.value = LevelData.DecibelToLinear( db );
		}
		if( this._ambientVolumeSlider ) {
			float db;
			LevelData.AudioCharacterGroup.audioMixer.GetFloat( "AmbientVolume", out db );
			this._ambientVolumeSlider.value = LevelData.DecibelToLinear( db );
		}
		if( this._fxVolumeSlider ) {
			float db;
			LevelData.AudioCharacterGroup.audioMixer.GetFloat( "FxVolume", out db );
			this._fxVolumeSlider.value = LevelData.DecibelToLinear( db );
		}

		// Difficulty
		this._easyToggle.isOn = ( LevelData.UserSettings.Difficulty == UserSettings.DifficultyLevel.Easy );
		// Save suppression ends and the loaded flag is set only after every control is filled.
		this._normalToggle.isOn = ( LevelData.UserSettings.Difficulty == UserSettings.DifficultyLevel.Normal );
		this._hardToggle.isOn = ( LevelData.UserSettings.Difficulty == UserSettings.DifficultyLevel.Hard );
		this._supressSave = false;
		this._currentSettingsLoaded = true;
	}

	/// <summary>
	/// Applies the quality level that UpdateSettings recorded. UpdateSettings only stores it, so
	/// this must be called separately. Nothing happens when the level already matches, so repeated
	/// calls don't reapply settings or re-run CheckProjectors.
	/// </summary>
	public void ApplyQuality() {
		if( !this._currentSettingsLoaded ) {
			return;
		}

		// Graphics
		int currentQualityLevel = QualitySettings.GetQualityLevel();
		if( currentQualityLevel != this._desiredQualityLevel ) {
			// The second argument also applies the expensive changes that come with a quality
			// level switch.
			QualitySettings.SetQualityLevel( this._desiredQualityLevel, true );
			LevelData.CheckProjectors();
		}
	}

	/// <summary>
	/// Copies the control states into UserSettings, updates dependent systems, pushes the volumes
	/// to the mixer and saves. It returns early while a load is in progress or before the first
	/// load.
	/// </summary>
	public void UpdateSettings() {
		if( this._supressSave || ! this._currentSettingsLoaded ) {
			return;
		}

		this.CheckDependencies();

		// Controls
		LevelData.UserSettings.ControlArrows = this._arrowsToggle.isOn;
		LevelData.UserSettings.InvertHorizontal = this._invertedHorizontalToggle.isOn;
		LevelData.UserSettings.InvertVertical = this._invertedVerticalToggle.isOn;
		// Slow is the fallback if none of the three speed toggles is on. Tutorial falls back to
		// Full in the same way below.
		LevelData.UserSettings.Movement = UserSettings.MovementSpeed.Slow;
		if( this._slowToggle.isOn ) {
			LevelData.UserSettings.Movement = UserSettings.MovementSpeed.Slow;
		}
		else if( this._fastToggle.isOn ) {
			LevelData.UserSettings.Movement = UserSettings.MovementSpeed.Fast;
		}
		else if( this._skipToggle.isOn ) {
			LevelData.UserSettings.Movement = UserSettings.MovementSpeed.Skip;
		}
		LevelData.UserSettings.Tutorial = UserSettings.TutorialLevel.Full;
		if( this._noTutorialToggle.isOn ) {
			LevelData.UserSettings.Tutorial = UserSettings.TutorialLevel.None;
		}
		else if( this._limitedTutorialToggle.isOn ) {
			LevelData.UserSettings.Tutorial = UserSettings.TutorialLevel.Limited;
		}
		else if( this._fullTutorialToggle.isOn ) {
			LevelData.UserSettings.Tutorial = UserSettings.TutorialLevel.Full;
		}

		// Update controls accordingly.
		if( LevelData.GroupControls ) {
			// Movement speed and the buttons are refreshed only when group controls exist.
			LevelData.GroupControls.UpdateUserMovementSpeed();
			LevelData.UpdateButtons( false );
		}
		
		// Miscellaneous
		LevelData.UserSettings.AutoSave = this._autoSaveOnToggle.isOn;
		if( this._qualitySlider && LevelData.IsComputer() ) {
			// On computers the slider value wins, rounded (2.6 becomes 3). Elsewhere the low
			// toggle gives 0 and the high toggle gives 1. With neither on, the previous desired
			// level stays.
			this._desiredQualityLevel = Mathf.RoundToInt( _qualitySlider.value );
		}
		else if( _qualityLowToggle.isOn ) {
			this._desiredQualityLevel = 0;
		}
		else if( _qualityHighToggle.isOn ) {
			this._desiredQualityLevel = 1;
		}
		
		// Difficulty
		if( this._easyToggle.isOn ) {
			// The explanation toast appears only when the difficulty actually changes, so the
			// comparison must happen before the new value is stored.
			if( LevelData.UserSettings.Difficulty != UserSettings.DifficultyLevel.Easy ) {
				LevelData.ShowToast( LevelData.GetText( "easy_difficulty_meaning" ), 3.0f );
			}
			LevelData.UserSettings.Difficulty = UserSettings.DifficultyLevel.Easy;
		} else if( this._normalToggle.isOn ) {
			if( LevelData.UserSettings.Difficulty != UserSettings.DifficultyLevel.Normal ) {
				LevelData.ShowToast( LevelData.GetText( "normal_difficulty_meaning" ), 3.0f );
			}
			LevelData.UserSettings.Difficulty = UserSettings.DifficultyLevel.Normal;
		} else if( this._hardToggle.isOn ) {
			if( LevelData.UserSettings.Difficulty != UserSettings.DifficultyLevel.Hard ) {
				LevelData.ShowToast( LevelData.GetText( "hard_difficulty_meaning" ), 3.0f );
			}
			LevelData.UserSettings.Difficulty = UserSettings.DifficultyLevel.Hard;
		}

		// Audio
		if( LevelData.IsComputer() ) {
			if( this._characterVolumeSlider ) {
				// Slider positions are converted back to decibels. Only computers, where these
				// sliders' rows stay visible, take volumes from them.
				LevelData.UserSettings.CharacterVolumeDb = LevelData.LinearToDecibel( this._characterVolumeSlider.value );
			}
			if( this._musicVolumeSlider ) {
				LevelData.UserSettings.MusicVolumeDb = LevelData.LinearToDecibel( this._musicVolumeSlider.value );
			}
			if( this._ambientVolumeSlider ) {
				LevelData.UserSettings.AmbientVolumeDb = LevelData.LinearToDecibel( this._ambientVolumeSlider.value );
			}
			if( this._fxVolumeSlider ) {
				LevelData.UserSettings.FxVolumeDb = LevelData.LinearToDecibel( this._fxVolumeSlider.value );
			}
		}
		// The mixer is always set from UserSettings. Where the sliders are not read, the stored
		// decibel values are reapplied unchanged.
		LevelData.AudioCharacterGroup.audioMixer.SetFloat( "CharacterVolume", LevelData.UserSettings.CharacterVolumeDb );
		LevelData.AudioCharacterGroup.audioMixer.SetFloat( "MusicVolume", LevelData.UserSettings.MusicVolumeDb );
		LevelData.AudioCharacterGroup.audioMixer.SetFloat( "AmbientVolume", LevelData.UserSettings.AmbientVolumeDb );
		LevelData.AudioCharacterGroup.audioMixer.SetFloat( "FxVolume", LevelData.UserSettings.FxVolumeDb );

		// Runs after every field is written, so each save holds the full set of current choices.
		LevelData.SaveSettings();
	}
}
