/*
 * Declares the fields of the LevelData component: grid and layout constants, references to UI
 * canvases and widgets, turn and attack-selection state, flags for which overlay is shown,
 * sprites, audio clips and mixer groups, and private timers and caches. The other partial file
 * reads many of them, for example the grid sizes in its range check, the flash message fields when
 * a message is shown, and the canvas references when HUD buttons and positions are updated.
 */
using System;
using System.Collections.Generic;
using SubtitlesParser.Classes;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Level Data", 1)]
public partial class LevelData : MonoBehaviour
{
    public const int MaxProjectileDistance = 10;
    /// <summary>
    /// 7 is also the literal GetAvailableGroups uses as the bound for a new group number.
    /// </summary>
    public const int MaxPlayers = 7;
    public const int MaxFloors = 10;
    /// <summary>
    /// GetSquareRangeFrom bounds its scan with these, while the neighbour lookups test the literals
    /// 99, 98, 199 and 198 instead, so a size change must be made in both places.
    /// </summary>
    public const int GridSizeX = 200;
    public const int GridSizeZ = 100;
    public const float SquareSize = 2.5f;
    public const float PortraitAspectRatio = 0.75f;
    public const float HudHandleAspectRatio = 1.0375587f;
    /// <summary>
    /// Public without HideInInspector, so it is edited in the Inspector, like the XP bases,
    /// multipliers and the sprite and audio fields below.
    /// </summary>
    public float FloorDistance;
    /// <summary>
    /// HideInInspector only hides a field in the Inspector; public fields marked with it are still
    /// serialized by Unity, unlike those also marked NonSerialized.
    /// </summary>
    [HideInInspector]
    public Vector2 PortraitSize;
    [HideInInspector]
    public Vector2 HudHandleSize;
    [HideInInspector]
    public PlayerCharacter ActivePlayer;
    [HideInInspector]
    public Merchant ActiveMerchant;
    private Transform _helperTransform;
    [HideInInspector]
    public Morighael Morighael;
    [HideInInspector]
    public Image RightHandButtonImage;
    [HideInInspector]
    public Image LeftHandButtonImage;
    [HideInInspector]
    public InventoryItem HeldItem;
    [HideInInspector]
    public int FightOrderIndex;
    [HideInInspector]
    public Hand ActiveHand;
    [HideInInspector]
    public bool AllowOtherHand;
    [HideInInspector]
    public bool FinishOnCancel;
    [HideInInspector]
    public bool SecondaryAttack;
    [HideInInspector]
    public AttackMode ActiveAttackMode;
    [HideInInspector]
    public global::Attack.ElementType ActiveElement;
    [HideInInspector]
    public global::Attack.InstrumentType ActiveInstrumentType;
    [HideInInspector]
    public InventoryItem ActiveWeapon;
    private Attack _attackInProgress;
    [HideInInspector]
    public bool CastedInFightMode;
    [HideInInspector]
    public string PlayerName;
    [HideInInspector]
    public bool BossDefeated;
    private bool _visibilityUpdateScheduled;
    [HideInInspector]
    public bool WorldMapUnlocked;
    private bool _unreadLog;
    [HideInInspector]
    public bool ChoosingHand;
    [HideInInspector]
    public bool ChoosingElement;
    [HideInInspector]
    public bool ChoosingAttack;
    [HideInInspector]
    public bool ChoosingAttackLevel;
    [HideInInspector]
    public bool ConfirmingPassAllTurns;
    [HideInInspector]
    public bool ConfirmingKeepPlayingAll;
    [HideInInspector]
    public bool HandChosenAutomatically;
    [HideInInspector]
    public Attack ChosenAttack;
    [HideInInspector]
    public int ChosenLevel;
    [HideInInspector]
    public bool WaitingForCharacterSelection;
    [HideInInspector]
    public bool WaitingForBlockSelection;
    [HideInInspector]
    public Attack AttackWaiting;
    [HideInInspector]
    public DialogueRow DialogueRowWaiting;
    /// <summary>
    /// NonSerialized stops Unity from saving the value, so it holds its default (null, false or 0)
    /// after loading until code assigns it.
    /// </summary>
    [NonSerialized]
    [HideInInspector]
    public GameObject ToolsEssentials;
    [HideInInspector]
    public SpellsController SpellsController;
    [HideInInspector]
    public GroupControls GroupControls;
    [HideInInspector]
    public Minimap Minimap;
    /// <summary>
    /// UpdateButtons hides the compass behind overlays and during fights, unless the current
    /// fighter is not the active player.
    /// </summary>
    [HideInInspector]
    public Compass Compass;
    [HideInInspector]
    public BackgroundCanvas BackgroundCanvas;
    [HideInInspector]
    public GameObject HudCanvas;
    [HideInInspector]
    public RectTransform HudContainer;
    [HideInInspector]
    public RectTransform ContainedButtons;
    [HideInInspector]
    public GameObject TopCanvas;
    [HideInInspector]
    public Image Fade;
    [HideInInspector]
    public ManeuverAnimator ManeuverAnimator;
    [HideInInspector]
    public ManeuverAnimator StaticManeuverAnimator;
    /// <summary>
    /// UpdateButtons manages MoneyBox, MenuButton and CloseButton only when all three are set.
    /// </summary>
    [HideInInspector]
    public RectTransform MoneyBox;
    [HideInInspector]
    public Image MoneyImage;
    [HideInInspector]
    public Text MoneyText;
    [HideInInspector]
    public Button MenuButton;
    [HideInInspector]
    public Button CloseButton;
    [HideInInspector]
    public Image ToastFrame;
    [HideInInspector]
    public Text ToastText;
    /// <summary>
    /// ShowFlashMessage sets its fade target to 1 and HideFlashMessage to 0.
    /// </summary>
    [HideInInspector]
    public SmoothToolsUi FlashMessageSmoothTools;
    [HideInInspector]
    public Image FlashMessageImage;
    [HideInInspector]
    public Text FlashMessageText;
    [HideInInspector]
    public Image AutoSaveIndicatorFrame;
    [HideInInspector]
    public Text AutoSaveIndicatorText;
    /// <summary>
    /// UpdateButtons deactivates the highlight whenever no fight is running.
    /// </summary>
    [HideInInspector]
    public ButtonHighlight ButtonHighlight;
    [HideInInspector]
    public Button ResumeMusicButton;
    private bool _fadeOk;
    private bool _ambientOk;
    private float _targetAmbient;
    private bool _toastAlphaOk;
    private bool _toastShown;
    private float _targetToastAlpha;
    private float _toastRemainingTime;
    /// <summary>
    /// ShowFlashMessage sets all three of these; HideFlashMessage clears the first two and leaves
    /// the remaining time.
    /// </summary>
    private bool _flashMessageShown;
    private bool _flashMessageIndeterminate;
    private float _flashMessageRemainingTime;
    [HideInInspector]
    public Inventory Inventory;
    [HideInInspector]
    public bool InventoryShown;
    [HideInInspector]
    public bool InventoryShownBySystem;
    [HideInInspector]
    public DialogueCanvas DialogueCanvas;
    [HideInInspector]
    public bool DialogueShown;
    [HideInInspector]
    public Library Library;
    [HideInInspector]
    public bool LibraryShown;
    [HideInInspector]
    public Map Map;
    [HideInInspector]
    public bool MapShown;
    [HideInInspector]
    public SettingsCanvas SettingsCanvas;
    [HideInInspector]
    public bool SettingsShown;
    [HideInInspector]
    public SaveLoadCanvas SaveLoadCanvas;
    [HideInInspector]
    public bool SaveLoadShown;
    [HideInInspector]
    public CreditsCanvas CreditsCanvas;
    [HideInInspector]
    public bool CreditsShown;
    [HideInInspector]
    public PurchaseCanvas PurchaseCanvas;
    [HideInInspector]
    public bool PurchaseShown;
    [HideInInspector]
    public Tutorial Tutorial;
    [HideInInspector]
    public IngameMenu IngameMenu;
    [HideInInspector]
    public bool MenuShown;
    [HideInInspector]
    public bool SuppressGroupControlsPosition;
    [HideInInspector]
    public bool BuildMode;
    [NonSerialized]
    [HideInInspector]
    public BuildingBlock[,,] BlockMap;
    [NonSerialized]
    [HideInInspector]
    public bool[,,] BlockCacheMap;
    [HideInInspector]
    public Camera UiCamera;
    [HideInInspector]
    public Camera UiCameraOverlay;
    [HideInInspector]
    public EventSystem EventSystem;
    [NonSerialized]
    private bool _dependenciesChecked;
    [HideInInspector]
    public bool Paused;
    [HideInInspector]
    public bool Sleeping;
    [HideInInspector]
    public long RoundCounter;
    [HideInInspector]
    public Dialogue ActiveDialogue;
    [HideInInspector]
    public Book ActiveBook;
    /// <summary>
    /// These sets and the dictionary have no initializer and Unity does not serialize HashSet or
    /// Dictionary, so they stay null until assigned.
    /// </summary>
    [HideInInspector]
    public HashSet<string> DiscoveredSpells;
    [HideInInspector]
    public HashSet<string> LocatedSpells;
    [HideInInspector]
    public HashSet<string> LearnedSpells;
    [HideInInspector]
    public Dictionary<string, int> DiscoveredEnemies;
    [HideInInspector]
    public List<string> LogEntries;
    /// <summary>
    /// UpdateButtons shows these arrows only when the user setting is on, no overlay is up, and the
    /// fight condition allows it.
    /// </summary>
    [HideInInspector]
    public RectTransform ControlArrows;
    /// <summary>
    /// Despite its underscore prefix, this field is public and serialized like the other public
    /// fields.
    /// </summary>
    [HideInInspector]
    public Keel _tiltedBy;
    [HideInInspector]
    public EnvironmentDamage ActiveEnvironmentDamage;
    public int ManeuverXpBase;
    public int MagicXpBase;
    public int MusicXpBase;
    public float ManeuverXpMultiplier;
    public float MagicXpMultiplier;
    public float MusicXpMultiplier;
    public string SevenMagesGatheredLogKey;
    [HideInInspector]
    public Text FightOrderText;
    [HideInInspector]
    public SheetValuesInterpreter SheetValuesInterpreter;
    [HideInInspector]
    public Book LogBook;
    [HideInInspector]
    public Book RulesBook;
    [HideInInspector]
    public MainMenuCanvas MainMenuCanvas;
    /// <summary>
    /// A non-null ConfiguratorCanvas blocks flash messages and hides the menu button and money box
    /// in UpdateButtons.
    /// </summary>
    [HideInInspector]
    public ConfiguratorCanvas ConfiguratorCanvas;
    [HideInInspector]
    public bool PreventHudInteractions;
    private bool _switchingFloor;
    public Sprite BloodIcon1;
    public Sprite BloodIcon2;
    public Sprite BloodIcon3;
    public Sprite EmptySprite;
    public Sprite UnknownAttackIcon;
    public Sprite PauseMusicSprite;
    /// <summary>
    /// ShowFlashMessage picks one of these four backgrounds according to FlashMessageMode.
    /// </summary>
    public Sprite FightStartBackground;
    public Sprite FightEndBackground;
    public Sprite NewRoundBackground;
    public Sprite GameOverBackground;
    public Sprite PlaceholderSprite;
    public Sprite LeftHandSprite;
    public Sprite RightHandSprite;
    public Sprite Level1Sprite;
    public Sprite Level2Sprite;
    public Sprite Level3Sprite;
    public AudioClip InventoryInsertSound;
    public AudioClip EquipSound;
    public AudioClip UnequipSound;
    public AudioClip ButtonSound;
    public AudioClip FoodSound;
    public AudioClip DrinkSound;
    public AudioClip BuyFromMerchantSound;
    public AudioClip SellToMerchantSound;
    public AudioMixerGroup AudioAmbientGroup;
    public AudioMixerGroup AudioFxGroup;
    public AudioMixerGroup AudioMusicGroup;
    public AudioMixerGroup AudioCharacterGroup;
    [HideInInspector]
    public DragonTransport DragonTransport;
    [HideInInspector]
    public Siege VillageSiege;
    [HideInInspector]
    public Watermill Watermill;
    private bool _finishingTurn;
    private bool _guiHidden;
    private bool _shouldUpdateSteps;
    [NonSerialized]
    [HideInInspector]
    public int LastEffectOrder;
    private bool _fightCheckInProgress;
    [HideInInspector]
    public bool RichAnimationPlayedThisFight;
    [HideInInspector]
    public bool VisualEffectInProgress;
    [NonSerialized]
    [HideInInspector]
    public bool OriginalAmbientIntensitySet;
    [HideInInspector]
    public Keel Keel;
    [HideInInspector]
    public ImageAnimator LogAnimator;
    private bool _speedOk;
    private bool _speedLocked;
    private RenderTexture _renderTexture;
    private Texture2D _fullScreenshot;
    private int _targetVisibleFloor;
    [HideInInspector]
    public GameObject VideoContainer;
    [HideInInspector]
    public MediaPlayerCtrl MediaPlayer;
    [HideInInspector]
    public RectTransform VideoSkipButton;
    [HideInInspector]
    public Text VideoSubtitles;
    private bool _isVideoLoaded;
    private bool _isTransferScheduled;
    private bool _showCreditsBeforeScheduledTransfer;
    private Teleport.LevelExitData _scheduledTransfer;
    private AudioClip _currentVoiceover;
    private List<SubtitleItem> _currentSubtitles;
    private int _subtitleIndex;
    private int _lastTime;
    [HideInInspector]
    public bool IsFirstTurn;
    [HideInInspector]
    public bool PurchaseBlocked;
    /// <summary>
    /// Initialized inline to an empty list.
    /// </summary>
    [HideInInspector]
    public List<PausedMusicEntry> PausedMusicPlayers = new List<PausedMusicEntry>();
    /// <summary>
    /// Being private without SerializeField, this list is not serialized by Unity, so
    /// HideInInspector has no effect on it.
    /// </summary>
    [HideInInspector]
    private List<MusicAttack> CachedMusicAttacks = new List<MusicAttack>();
    [HideInInspector]
    public int LastEnemyExpensiveBatch;
    [HideInInspector]
    public int CurrentFrameBatch;
    [HideInInspector]
    public float ButtonSize;
    private bool _willHighlightFirst;
    [HideInInspector]
    public MessageBox ActiveMessageBox;
    private Character _cachedCurrentFighter;
    private int _fighterCachedAtIndex;
    private bool _fighterCachedThisFrame;
    /// <summary>
    /// A static field is neither serialized nor shown by Unity, and its one value is shared by
    /// every LevelData instance.
    /// </summary>
    [HideInInspector]
    public static bool ShowFps;
    private MenuBox _switchLevelBox;
}
