using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using Object = UnityEngine.Object;

/// <summary>
/// This class is used to control the main playable character in the game.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Player Character")]
public class PlayerCharacter : Character
{
    /// <summary>
    /// This class contains values for serializing and deserializing saved games.
    /// </summary>
    [Serializable]
    public class PersistentPlayerData
    {
        /// <summary>
        /// The amount of experience this character has collected.
        /// </summary>
        public int Experience                                                   = 0;

        /// <summary>
        /// The amount of talents this character can spend on strength, speed, etc.
        /// </summary>
        public int Talents                                                      = 0;

        /// <summary>
        /// The character's strength value.
        /// </summary>
        public int Strength                                                     = 10;

        /// <summary>
        /// The character's speed value.
        /// </summary>
        public int Speed                                                        = 10;

        /// <summary>
        /// The character's magic value.
        /// </summary>
        public int Magic                                                        = 10;

        /// <summary>
        /// The character's charisma value.
        /// </summary>
        public int Charisma                                                     = 10;

        /// <summary>
        /// The character's level value.
        /// </summary>
        public int Level                                                        = 1;

        /// <summary>
        /// The character's health value.
        /// </summary>
        public int Health                                                       = 100;

        /// <summary>
        /// The character's energy value.
        /// </summary>
        public int Energy                                                       = 100;
      
        /// <summary>
        /// The character's satiation value.
        /// </summary>
        public int Satiation                                                    = 100;
      
        /// <summary>
        /// The character's group number.
        /// </summary>
        public int GroupNumber                                                  = 0;

        /// <summary>
        /// The character's unique identifier.
        /// </summary>
        [HideInInspector]
        public string PlayerId                                                  = null;

        /// <summary>
        /// The character's prefab path.
        /// </summary>
        public string PrefabPath                                                = null;

        /// <summary>
        /// The character's raw position.
        /// </summary>
        [HideInInspector]
        public GameSave.SimpleVector RawPosition                                = null;

        /// <summary>
        /// The character's raw rotation.
        /// </summary>
        [HideInInspector]
        public GameSave.SimpleVector RawRotation                                = null;

        /// <summary>
        /// If the character is half drowned in a restricted area.
        /// </summary>
        [HideInInspector]
        public bool HalfDrowned                                                 = false;

        /// <summary>
        /// The if of the character's portait in HUD.
        /// </summary>
        [HideInInspector]
        public int PortraitIndex                                                = -1;

        /// <summary>
        /// The backing field of display name.
        /// </summary>
        public string DisplayName                                               = null;

        /// <summary>
        /// This dictionary contains experience for particular weapon types.
        /// </summary>
        /// <seealso cref="Attack.WeaponType" />
        [HideInInspector]
        public Dictionary<Attack.WeaponType, int> GatheredWeaponExperience      = new Dictionary<Attack.WeaponType, int>();

        /// <summary>
        /// This dictionary contains experience for particular element types.
        /// </summary>
        /// <seealso cref="Attack.ElementType"/>
        [HideInInspector]
        public Dictionary<Attack.ElementType, int> GatheredElementExperience    = new Dictionary<Attack.ElementType, int>();

        /// <summary>
        /// This dictionary contains experience for particular instrument types.
        /// </summary>
        /// <seealso cref="Attack.InstrumentType"/>
        [HideInInspector]
        public Dictionary<Attack.InstrumentType, int> GatheredInstrumentExperience = new Dictionary<Attack.InstrumentType, int>();

        /// <summary>
        /// The flag indicating if presets of "PresetEquipment" and "PresetInventoryItems" lists are loaded or not.
        /// </summary>
        [HideInInspector]
        public bool PresetsLoaded                                               = false;

        /// <summary>
        /// The counter for speed penalty per round.
        /// </summary>
        [HideInInspector]
        public int SpeedPenalty                                                 = 0;

        /// <summary>
        /// The availability of a character (i.e., if it's hidden or visible).
        /// </summary>
        [HideInInspector]
        public PlayerAvailability Availability                          = PlayerAvailability.Available;

		/// <summary>
		/// The flag indicating if character is upside-down.
		/// </summary>
	    [HideInInspector]
	    public bool WasUpsideDown                                               = false;

		/// <summary>
		/// The amount of rounds character will remain upside-down.
		/// </summary>
		[HideInInspector]
	    public int UpsideDownRoundsRemained                                     = 0;

		/// <summary>
		/// The flag indicating if character owns shackles.
		/// </summary>
	    [HideInInspector]
	    public bool HasShackles                                                 = false;
    }

    /// <summary>
    /// The max value for a character's statistics, equals to 100.
    /// </summary>
    [HideInInspector]
    public static readonly int MaxStatValue                                     = 100;

	/// <summary>
	/// This value indicates gender of a character.
	/// </summary>
    public enum CharacterGender
    {
        /// <summary>
        /// Male
        /// </summary>
        Male,
        /// <summary>
        /// Female
        /// </summary>
        Female
    }

    /// <summary>
    /// This value indicates if character should be visible from the beginning or later, or visible from the beginning.
    /// </summary>
    public enum PlayerAvailability
    {
        /// <summary>
        /// Character should be visible from the beginning.
        /// </summary>
        Available,
		/// <summary>
		/// Character should become visible later.
		/// </summary>
		JustVisible,
		/// <summary>
		/// Character should be invisible after game has started.
		/// </summary>
		Hidden
    }

    /// <summary>
    /// This value indicates previous action character did before pass all turns, i.e. walked, attacked, played, etc.
    /// </summary>
    public enum MemorizedAction
	{
        /// <summary>
        /// No memorized action was found, requesting the player to select an action again.
        /// </summary>
        None,
        /// <summary>
        /// The player attacked previously
        /// </summary>
        Attack,
        /// <summary>
        /// The player opened inventory previously
        /// </summary>
        Inventory,
        /// <summary>
        /// The player moved previously
        /// </summary>
        Move,
        /// <summary>
        /// The player ended turn previously
        /// </summary>
        EndTurn,
        /// <summary>
        /// The player passed all turns previously
        /// </summary>
        PassAllTurns,
        /// <summary>
        /// The player kept playing the instrument previously
        /// </summary>
        KeepPlaying,
        /// <summary>
        /// The player kept playing all songs previously
        /// </summary>
        KeepPlayingAll
	}

	/// <summary>
	/// The persistent data of a character, including all statistics etc.
	/// </summary>
	/// <see cref="PersistentPlayerData"/>
	public PersistentPlayerData PersistentData;

    /// <summary>
    /// The gender of a character.
    /// </summary>
    /// <see cref="CharacterGender"/>
    public CharacterGender               Gender                             = PlayerCharacter.CharacterGender.Male;

    /// <summary>
    /// The sprite of a character which will be shown in HUD.
    /// </summary>
    public Sprite                         Portrait                          = null;

    /// <summary>
    /// The alternative sprite of a character which will be shown in HUD if character is visible. This property
    /// is filled from HUD.
    /// </summary>
    [HideInInspector]
    public Sprite                         AlternativePortrait               = null;

	/// <summary>
	/// The sound effect which will be played if character is hit in fight.
	/// </summary>
	public AudioClip                         HitSound                       = null;

    /// <summary>
    /// The gameobject which will be instantiated as a hair of character.
    /// </summary>
    public GameObject                        Hair                           = null;

    /// <summary>
    /// The gameobject which will be instantiated as a beard of character.
    /// </summary>
    public GameObject                        Beard                          = null;

    /// <summary>
    /// The gameobject which will be instantiated as an underwear of character.
    /// </summary>
    public GameObject                        Underwear                      = null;

	/// <summary>
	/// The instance of a <see cref="Hair"/>.
	/// </summary>
    [HideInInspector]
    public GameObject                        HairInstance 				    = null;

	/// <summary>
	/// The instance of a <see cref="Beard"/>.
	/// </summary>
    [HideInInspector]
    public GameObject                        BeardInstance 				    = null;

	/// <summary>
	/// The instance of a <see cref="Underwear"/>.
	/// </summary>
    [HideInInspector]
    public GameObject                        UnderwearInstance              = null;

	/// <summary>
	/// The current HUD used to show health, mana, satiation levels etc.
	/// </summary>
    [HideInInspector]
    public HUD                               Hud                            = null;

	/// <summary>
	/// The elevator a character is new in. Can be null.
	/// </summary>
	[HideInInspector]
    public Elevator                          InElevator                     = null;

    /// <summary>
    /// The transform of the bone located in character's right hand.
    /// </summary>
    private Transform                        _rightHandBone                 = null;
    
    /// <summary>
    /// The transform of the bone located in character's left hand.
    /// </summary>
    private Transform                        _leftHandBone                  = null;
    
    
	/// <summary>
	/// The array containing equipped items, including those which are not wearable.
	/// You should not modify this array directly.
	/// </summary>
    [HideInInspector]
	public InventoryItem[]                   EquippedItems                  = new InventoryItem[0];

	/// <summary>
	/// The array of objects which should be removed in near future (i.e., health potions after consumption, wearables after unequipping).
	/// </summary>
    private List<InventoryItem>	             _scheduledForRemoval 		    = new List<InventoryItem>();
    
    /// <summary>
    /// This flag indicates if we have called an "OnEnable / FixHiddenState" method before.
    /// </summary>
    [NonSerialized]
    private bool                             _dependenciesChecked           = false;

	/// <summary>
	/// The list containing preset objects which should be automatically worn on current character when he becomes active.
	/// </summary>
    /// <remarks>
    /// The characters will automatically wear (and remove if needed) these objects during the game.
    /// <see cref="InventoryItem"/>
    /// </remarks>
	public List<InventoryItem>               PresetEquipment                = new List<InventoryItem>();

	/// <summary>
	/// The list containing preset objects which should be automatically placed in current character's inventory when he becomes active.
	/// </summary>
	/// <remarks>
	/// The characters will not automatically wear these objects.
	/// <see cref="InventoryItem"/>
	/// </remarks>
	public List<InventoryItem>               PresetInventoryItems           = new List<InventoryItem>();

    /// <summary>
    /// The experience gathered during the current fight.
    /// </summary>
    [HideInInspector]
    public int                               FightExperience                = 0;
    
    [HideInInspector]
    public bool                              BoostDefense                   = false;
    
    [HideInInspector]
    public Renderer                          AlternativeMeshRenderer        = null;
    
    [HideInInspector]
    public Renderer                          InvisibleMeshRenderer        = null;
    
    /// <summary>
    /// Cached per frame by IsInDrySpot and reset in ManualUpdate.
    /// </summary>
    private bool                             _checkedForDrySpotThisFrame    = false;

    private bool                             _isInDrySpot                   = false;

	[HideInInspector]
	public Vector3		                     CenterDifference               = Vector3.zero;

    /// <summary>
    /// Set by UpdateEquipment and consumed in ManualUpdate.
    /// </summary>
    private bool                             _requirementsCheckOrdered      = false;

    [HideInInspector]
    public bool                              InRepeatMode                  = false;

    [HideInInspector]
    public MemorizedAction                   PreviousAction                 = MemorizedAction.None;

    [HideInInspector]
    public LevelData.AttackMode              PreviousAttackMode             = LevelData.AttackMode.Physical;

    [HideInInspector]
    public bool                              PreviouslyDualWielding         = false;

    [HideInInspector]
    public LevelData.Hand                    PreviousHand                   = LevelData.Hand.Right;

    [HideInInspector]
    public Attack                            PreviousAttack                 = null;

    [HideInInspector]
    public int                               PreviousLevel                  = 1;

    [HideInInspector]
    public LevelData.Hand                    PreviousSecondaryHand          = LevelData.Hand.Right;

    [HideInInspector]
    public Attack                            PreviousSecondaryAttack        = null;

    [HideInInspector]
    public int                               PreviousSecondaryLevel         = 1;

    [HideInInspector]
    public bool                              ToggleRenderersOnSkip          = false;
    
    /// <summary>
    /// Holds at most 32 entries.
    /// </summary>
    [HideInInspector]
    public LimitedStack<int>                 LastSubmittedButtons           = new LimitedStack<int>(32);
    
    /// <summary>
    /// The unity event called when a player character is enabled.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        SmoothingEnabled                    = false;
        AnimatePosition                     = true;
        AnimateRotation                     = true;

        PersistentData.PlayerId             = UniqueObjectId;
        Renderers                           = null;
        
        if (LevelDataDependent.LevelData)
        {
            LevelDataDependent.LevelData.CheckDependencies();
            
            // The HUD slider and portrait are created only when the character first enters the
            // player list. A later enable skips this block.
            if (!LevelDataDependent.LevelData.Players.Contains(this))
            {
                // A negative portrait index means none is assigned yet. It is assigned only once,
                // the first time the character joins the player list.
                if (PersistentData.PortraitIndex < 0)
                {
                    // Contains is a substring test, so any prefab path with this text anywhere
                    // gets portrait slot 0.
                    if (PersistentData.PrefabPath.Contains("male_player"))
                    {
                        PersistentData.PortraitIndex    = 0;
                    }
                    else
                    {
                        bool foundMale                  = false;
                        
                        for (int i = 0; i < LevelDataDependent.LevelData.Players.Count; i++)
                        {
                            PlayerCharacter player      = LevelDataDependent.LevelData.Players[i];
                            
                            if (player.PersistentData.PrefabPath.Contains("male_player"))
                            {
                                foundMale               = true;
                                break;
                            }
                        }
                        
                        // Slot 0 is left for a character with that prefab path. With 2 registered
                        // players, one of them matching, the new index is 2. With none matching,
                        // it is 3.
                        if (foundMale)
                        {
                            // The count is read before this character is added to the list, so the
                            // order of these steps matters.
                            PersistentData.PortraitIndex = LevelDataDependent.LevelData.Players.Count;
                        }
                        else
                        {
                            PersistentData.PortraitIndex = LevelDataDependent.LevelData.Players.Count + 1;
                        }
                    }
                }
                
                Object sliderResource       = Resources.Load("hud_slider");
                
                if (sliderResource)
                {
                    GameObject sliderClone  = (GameObject) Instantiate(sliderResource);
                    
                    if (sliderClone)
                    {
                        Hud                 = sliderClone.GetComponent<HUD>();

                        if (Hud)
                        {
                            // The HUD must know its player before its enable logic runs, so the
                            // player is assigned before the manual call.
                            Hud.AssignedPlayer                    = this;
                            Hud.OnEnable();
                        }
                    }
                    else
                    {
                        Debug.LogWarning("Slider not initialized!");
                    }
                }
                else
                {
                    Debug.LogWarning("No slider resource found!");
                }
                
                // Added last so the portrait index above counts only the players registered before
                // this one.
                LevelDataDependent.LevelData.Players.Add(this);
            }
            
            WearHair();
            WearBeard();
            WearUnderwear();
            UpdateEquipment();
            Renderers        = null;
            ToggleRenderers();
            SwitchCollider(false);
            // Adding zero raises experience to the minimum of the current level and may trigger a
            // level-up from loaded values.
            AddExperience(0);
        }

        FixHiddenState();
    }

    /// <summary>
    /// This method fixes player's hidden state when "PersistentData.Availability" value is changed.
    /// </summary>
    public void FixHiddenState()
    {
        // Blocks are released first. A hidden character holds none, and a shown one claims its
        // block again once its coordinates settle.
        UnclaimAllBlocks();

        if (PersistentData.Availability == PlayerAvailability.Hidden)
        {
            CurrentVisibility     = true;
            ToggleRenderers(false);
            gameObject.SetActive(!(PersistentData.Availability == PlayerAvailability.Hidden));
        }
        else
        {
            CurrentVisibility     = false;
            ToggleRenderers(true);
            gameObject.SetActive(true);

            // Started on the level object rather than on this character. A coroutine on this
            // object would stop if it is deactivated.
            LevelDataDependent.LevelData.StartCoroutine(UpdateCoordinatesLater());

            if (!PersistentData.PresetsLoaded)
            {
                LevelDataDependent.LevelData.StartCoroutine(LoadPresetsLater());
            }
        }
	    if (Hud) Hud.FixHiddenState();
    }

	/// <summary>
	/// Loads "PresetEquipment" and "PresetInventoryItems" contents on character later, i.e. when everything becomes available.
	/// </summary>
	/// <returns>IEnumerator</returns>
    private IEnumerator LoadPresetsLater()
    {
        // Waits past the current frame and then until loading ends, so the inventory and level
        // state exist before items are created.
        yield return new WaitForEndOfFrame();
        
        while (GlobalData.Instance.IsLoading)
        {
            yield return new WaitForEndOfFrame();
        }
        
        // Unity's overloaded bool test detects that this character was destroyed while waiting.
        if (!this)
        {
            yield break;
        }

        UpdateEquipment();
        
        // The flag is read again after waiting. Loading or an earlier run of this coroutine,
        // started by another enable, may have set it in the meantime.
        if (PersistentData.PresetsLoaded)
        {
            yield break;
        }
        
        for (int i = 0; i < PresetEquipment.Count; i++)
        {
            InventoryItem prefab    = PresetEquipment[i];
            
            // Empty entries in the preset list are skipped.
            if (!prefab)
            {
                continue;
            }
            
            InventoryItem item      = Instantiate(prefab);
            item.OnEnable();
            // Each clone gets a fresh identifier rather than the one it carried from the prefab.
            item.UniqueObjectId     = Guid.NewGuid().ToString();
            
            // Two-handed items take both hands and one-handed items a hand picked by the
            // inventory. Everything else goes to a body slot.
            if (item.Wearable       == InventoryItem.Wearability.InBothHands)
            {
                LevelDataDependent.LevelData.Inventory.EquipHandItem(item, this, LevelData.Hand.Both);
            }
            else if (item.Wearable  == InventoryItem.Wearability.InOneHand)
            {
                LevelDataDependent.LevelData.Inventory.EquipHandItem(item, this);
            }
            else
            {
                LevelDataDependent.LevelData.Inventory.EquipWearableItem(item, this);
            }
            
            UpdateEquipment();
        }
        
        for (int i = 0; i < PresetInventoryItems.Count; i++)
        {
            InventoryItem prefab    = PresetInventoryItems[i];
            
            if (!prefab)
            {
                continue;
            }
            
            InventoryItem item      = Instantiate(prefab);
            item.OnEnable();
            item.UniqueObjectId     = Guid.NewGuid().ToString();
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(item, this);
        }
        
        // Set only after both lists are handed out, so a later enable does not hand the presets
        // out twice.
        PersistentData.PresetsLoaded      = true;
        
        UpdateEquipment();
        ToggleRenderers();
        
        if (LevelDataDependent.LevelData.Inventory)
        {
            LevelDataDependent.LevelData.Inventory.UpdateInventory();
        }
    }
    
	/// <summary>
	/// Updates current character's coordinates on until the end of next frame.
	/// </summary>
	/// <returns>IEnumerator</returns>
    public IEnumerator UpdateCoordinatesLater()
    {
        // Waits to the end of the frame so the position used for the grid has settled.
        yield return new WaitForEndOfFrame();
        
        UpdateCoordinates();
        
        // Hidden characters never hold a block.
        if (PersistentData.Availability != PlayerAvailability.Hidden)
        {
            UnclaimAllBlocks();
            ClaimCurrentBlock();
            UpdateEquipment();
        }

        LevelDataDependent.LevelData.DistributePlayers();
    }

    /// <summary>
    /// The unity event called when a player character is about to be destroyed.
    /// </summary>
    public override void OnDestroy()
    {
        // The HUD and the list entry are removed only while the level still exists.
        if (LevelDataDependent.LevelData)
        {
            if (Hud)
            {
                Destroy(Hud.gameObject);
            }

            LevelDataDependent.LevelData.Players.Remove(this);
            LevelDataDependent.LevelData.DetachMusicPlayers();
        }

        if (HairInstance != null)
        {
            Destroy(HairInstance.gameObject);
        }

        if (BeardInstance != null)
        {
            Destroy(BeardInstance.gameObject);
        }

        if (UnderwearInstance != null)
        {
            Destroy(UnderwearInstance.gameObject);
        }
		
		// The base cleanup runs after the child objects have been scheduled for destruction.
		base.OnDestroy();
    }

	/// <summary>
	/// Updates the components of <see cref="EquippedItems"/> and act accordingly.
	/// </summary>
	public void UpdateEquipment()
    {
        // Guards against calls on a destroyed character, for example from delayed coroutines.
        if (!this)
        {
            return;
        }
        
        // Equipment is whatever InventoryItem sits under this character, inactive ones included.
        // The hierarchy is the only source of truth.
        EquippedItems = GetComponentsInChildren<InventoryItem>(true);
        
        bool wearingHelmet         = false;
        bool wearingArmor          = false;
        
        for (int i = EquippedItems.Length - 1; i >= 0; i--)
        {
            InventoryItem item     = EquippedItems[i];
            
            item.SwitchCollider(false);
            
            // A worn item's own object is parked at the origin and reset, because its skinned copy
            // is what shows on the body.
            if (item.WearableInstance)
            {
                item.transform.position = Vector3.zero;
                item.Reset();
            }
            
            // A worn helmet hides the hair. Full, lower or exclusive armor hides the underwear,
            // but upper armor does not count.
            if (!wearingArmor || !wearingHelmet)
            {
                if (item.Wearable == InventoryItem.Wearability.Helmet && item.PersistentData.Equipped)
                {
                    wearingHelmet      = true;
                }
                else if (item.Wearable == InventoryItem.Wearability.ArmorFull || item.Wearable == InventoryItem.Wearability.ArmorLower || item.Wearable == InventoryItem.Wearability.ExclusiveArmor)
                {
                    if (item.PersistentData.Equipped)
                    {
                        wearingArmor   = true;
                    }
                }
            }
        }
	    
	    if (HairInstance)
	    {
		    HairInstance.SetActive(!wearingHelmet);
	    }

        if (UnderwearInstance)
        {
	        UnderwearInstance.SetActive(!wearingArmor);
        }

        Renderers = null;
        ToggleRenderers();
        
        // The requirements check is deferred to the next ManualUpdate. CheckRequirements itself
        // calls this method, and running it here would recurse.
        _requirementsCheckOrdered                = true;
    }

	/// <summary>
	/// Checks rquirements of current objects and take required action if they are not satisfied.
	/// </summary>
    public void CheckRequirements()
    {
        bool stateChanged = false;

        // Walks backwards over the list of equipped items.
        for (int i = EquippedItems.Length - 1; i >= 0; i--)
        {            
            InventoryItem item = EquippedItems[i];
            
            // An item whose requirements this character no longer meets, such as after a stat
            // drop, is taken off and handed back to the inventory.
            if (!item.FitsRequirements(this))
            {
                InventoryItem whereToPutIt = null;
                RemoveEquipment(item, ref whereToPutIt);
                LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);

                stateChanged = true;
            }
        }

        // The equipment is refreshed only when something changed. The refresh orders another
        // check, which finds nothing and stops the cycle.
        if (stateChanged)
        {
            UpdateEquipment();
        }
    }

    /// <summary>
    /// Checks if current character has a musical instrument.
    /// </summary>
    public bool HasMusicalInstrument()
    {
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            if (item && item.InstrumentType != Attack.InstrumentType.None)
            {
                return true;
            }
        }
        
        return false;
    }
    
	/// <summary>
	/// Calculates the min attack value.
	/// </summary>
	/// <returns>
	/// The attack value.
	/// </returns>
	/// <remarks>
	/// Based on strength, speed and equipment values.
	/// </remarks>
    public override int GetMinAttack()
    {
        // Strength 37 gives a base of 3. The werewolf multiplier scales only this base, item
        // values are added after it, and a local song scales the total.
        float val         = Mathf.Floor(GetStrength() / 10.0f);
        
        WerewolfBuff werewolfBuff = FindWerewolfBuff();
        
        if (werewolfBuff)
        {
            WerewolfSpell spell = werewolfBuff.CastingSpell as WerewolfSpell;
            
            if (spell)
            {
                val *= spell.AttackNumberMultiplier;
            }
        }
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            // In physical mode, a one-handed item in the hand that is not active adds nothing.
            // Two-handed and worn items always count.
            if (LevelDataDependent.LevelData.ActiveAttackMode == LevelData.AttackMode.Physical && item.Wearable == InventoryItem.Wearability.InOneHand && item.PersistentData.InHand != LevelDataDependent.LevelData.ActiveHand)
            {
                continue;
            }

            val += item.GetMinAttack();
        }
        
        MusicAttack localSong            = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            val *= localSong.GetAttackNumberMultiplier(this);
        }
        
        return Mathf.RoundToInt(val);
    }
    
    /// <summary>
    /// Calculates the max attack value.
    /// </summary>
    /// <returns>
    /// The attack value.
    /// </returns>
    /// <remarks>
    /// Based on strength, speed and equipment values.
    /// </remarks>
    public override int GetMaxAttack()
    {
        // Strength 37 and speed 25 give 3 + 2 = 5 before any multipliers.
        float val         = Mathf.Floor(GetStrength() / 10.0f) + Mathf.Floor(GetSpeed() / 10.0f);
        WerewolfBuff werewolfBuff = FindWerewolfBuff();
        
        if (werewolfBuff)
        {
            WerewolfSpell spell = werewolfBuff.CastingSpell as WerewolfSpell;
            
            if (spell)
            {
                val *= spell.AttackNumberMultiplier;
            }
        }
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];

            if (LevelDataDependent.LevelData.ActiveAttackMode == LevelData.AttackMode.Physical && item.Wearable == InventoryItem.Wearability.InOneHand && item.PersistentData.InHand != LevelDataDependent.LevelData.ActiveHand)
            {
                continue;
            }

            val += item.GetMaxAttack();
        }
        
        MusicAttack localSong            = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            val *= localSong.GetAttackNumberMultiplier(this);
        }
        
        return Mathf.RoundToInt(val);
    }

	/// <summary>
	/// Gets the character's strength attribute.
	/// </summary>
	/// <returns>
	/// The strength value.
	/// </returns>
	/// <seealso cref="PersistentData.Strength"/>
    public int GetStrength()
    {
        int val         = PersistentData.Strength;
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            val += item.GetStrength();
        }
        
        // Only an upper cap of 100 applies. The sum is not clamped from below.
        return Mathf.Min(MaxStatValue, val);
    }
    
	/// <summary>
	/// Gets the character's speed attribute.
	/// </summary>
	/// <returns>
	/// The speed value.
	/// </returns>
	/// <seealso cref="PersistentData.Speed"/>
    public override int GetSpeed()
    {
        // The per-round speed penalty is taken off before item and song bonuses are added.
        int val         = PersistentData.Speed - PersistentData.SpeedPenalty;
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            val += item.GetSpeed();
        }
        
        MusicAttack localSong            = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            val += localSong.GetSpeedIncrement(this);
        }
        
        return Mathf.Min(MaxStatValue, val);
    }
    
	/// <summary>
	/// Gets the character's magic attribute.
	/// </summary>
	/// <returns>
	/// The magic value.
	/// </returns>
	/// <seealso cref="PersistentData.Magic"/>
    public int GetMagic()
    {
        int val         = PersistentData.Magic;
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            val += item.GetMagic();
        }
        
        MusicAttack localSong            = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            val += localSong.GetMagicIncrement(this);
        }
        
        return Mathf.Min(MaxStatValue, val);
    }

	/// <summary>
	/// Gets the character's change attribute.
	/// </summary>
	/// <returns>
	/// The change value.
	/// </returns>
	/// <seealso cref="PersistentData.Charisma"/>
    public int GetCharisma()
    {
        int val         = PersistentData.Charisma;
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            val += item.GetCharisma();
        }
        
        return Mathf.Min(MaxStatValue, val);
    }
    
	/// <summary>
	/// Gets the amount of turns. Depends on speed.
	/// </summary>
	/// <returns>
	/// The amount of turns.
	/// </returns>
	/// <seealso cref="GetSpeed"/>
    public override int GetTurns()
    {
        // At least one turn, whatever the speed: speed 10 gives 1, speed 45 gives 3, and speed 0
        // or less still gives 1.
        int val         = (int) Math.Floor(Math.Max(1.0f, GetSpeed() / 15.0f));
        
        return val;
    }

	/// <summary>
	/// Gets the min physical defense.
	/// </summary>
	/// <returns>
	/// The physical defense value.
	/// </returns>
    public override int GetMinPhysicalDefense()
    {
        // Strength 40 gives a base of 2. The werewolf multiplier and the defense boost act on this
        // base only, before items.
        float val     = Mathf.Floor(GetStrength() / 15.0f);
        
        WerewolfBuff werewolfBuff = FindWerewolfBuff();
        
        if (werewolfBuff)
        {
            WerewolfSpell spell = werewolfBuff.CastingSpell as WerewolfSpell;
            
            if (spell)
            {
                val *= spell.PhysicalDefenseMultiplier;
            }
        }
        
        if (BoostDefense)
        {
            // The boost doubles the stat-based part, not item or buff values.
            val *= 2.0f;
        }
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            val                   += item.GetMinPhysicalDefense();
        }
        
        List<Buff> localBuffs              = LevelDataDependent.LevelData.GetLocalBuffs(GetRealPosition());
        
        for (int i = 0; i < localBuffs.Count; i++)
        {
            Buff localBuff = localBuffs[i];
            val           += localBuff.GetMinPhysicalDefense(this);

            // A buff tied to an equipped item replaces that item's value instead of adding to it,
            // so the item's value is taken back out.
            if (localBuff.AssignedItem && EquippedItems.Contains(localBuff.AssignedItem))
            {
                val       -= localBuff.AssignedItem.GetMinPhysicalDefense();
            }
        }
        
        MusicAttack localSong              = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            // The song applies its overall and physical multipliers to the whole sum, one after
            // the other.
            val        *= localSong.GetOverallDefenseMultiplier(this);
            val        *= localSong.GetPhysicalDefenseMultiplier(this);
        }
        
        return Mathf.RoundToInt(val);
    }

	/// <summary>
	/// Gets the max physical defense.
	/// </summary>
	/// <returns>
	/// The physical defense value.
	/// </returns>
    public override int GetMaxPhysicalDefense()
    {
        // Strength 40 and speed 31 give 2 + 2 = 4.
        float val     = Mathf.Floor(GetStrength() / 15.0f) + Mathf.Floor(GetSpeed() / 15.0f);
        
        WerewolfBuff werewolfBuff = FindWerewolfBuff();
        
        if (werewolfBuff)
        {
            WerewolfSpell spell = werewolfBuff.CastingSpell as WerewolfSpell;
            
            if (spell)
            {
                // The werewolf product is rounded here, before the doubling and the item values.
                val = Mathf.RoundToInt(val * spell.PhysicalDefenseMultiplier);
            }
        }
        
        if (BoostDefense)
        {
            val *= 2.0f;
        }
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            val                   += item.GetMaxPhysicalDefense();
        }
        
        List<Buff> localBuffs              = LevelDataDependent.LevelData.GetLocalBuffs(GetRealPosition());
        
        for (int i = 0; i < localBuffs.Count; i++)
        {
            Buff localBuff = localBuffs[i];
            val           += localBuff.GetMaxPhysicalDefense(this);

            if (localBuff.AssignedItem && EquippedItems.Contains(localBuff.AssignedItem))
            {
                val       -= localBuff.AssignedItem.GetMaxPhysicalDefense();
            }
        }
        
        MusicAttack localSong              = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            val        *= localSong.GetOverallDefenseMultiplier(this);
            val        *= localSong.GetPhysicalDefenseMultiplier(this);
        }
        
        return Mathf.RoundToInt(val);
    }

	/// <summary>
	/// Gets the general defense.
	/// </summary>
	/// <returns>
	/// The psychical defense value.
	/// </returns>
	/// <remarks>
	/// Character's defense decreases while the character is uncovered.
	/// </remarks>
	public override int GetPsychicalDefense()
    {
        // Charisma 65 gives 2 before items.
        float val     = Mathf.Floor(GetCharisma() / 30.0f);
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            val                   += item.GetPsychicalDefense();
        }
        
        MusicAttack localSong              = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            // Rounded after the song multiplier, and again at the end after the uncover reduction.
            val         = Mathf.RoundToInt(val * localSong.GetOverallDefenseMultiplier(this));
        }
        
        if (UncoveredForRounds > 0)
        {
            // With an uncover value of 0.25, defense drops to 75 percent, so 8 becomes 6.
            val                     *= 1.0f - UncoverValue;
        }
        
        return Mathf.RoundToInt(val);
    }
    
	/// <summary>
	/// Gets the magical defense.
	/// </summary>
	/// <returns>
	/// The magical defense value.
	/// </returns>
    public override float GetMagicalDefense()
    {
        // A fraction rather than points: magic 40 gives 8 / 100 = 0.08. Items and songs add to it
        // or multiply it.
        float val     = Mathf.Floor(GetMagic() / 5.0f) / 100.0f;
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            val                   += item.GetMagicalDefense();
        }
        
        MusicAttack localSong              = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            val        += localSong.GetMagicalDefenseIncrement(this);
            val        *= localSong.GetOverallDefenseMultiplier(this);
            val        *= localSong.GetMagicalDefenseMultiplier(this);
        }
        
        // Capped at 0.95, so magic damage can never be blocked entirely.
        return Mathf.Min(val, 0.95f);
    }

	/// <summary>
	/// Update method which is called every frame.
	/// </summary>
	/// <seealso cref="Character.ManualUpdate"/>
    public override void ManualUpdate()
    {
        base.ManualUpdate();

        // Hidden or not-yet-shown characters skip the death handling and the requirements check as
        // well.
        if (PersistentData.Availability != PlayerAvailability.Available)
        {
            return;
        }

        // This reset is reached only for available characters. For others, a cached positive
        // dry-spot result is kept.
        _checkedForDrySpotThisFrame             = false;
        
        CheckDependencies();
        
        if (LevelDataDependent.LevelData && LevelDataDependent.LevelData.GroupControls != null && LevelDataDependent.LevelData.Players != null)
        {
            // A character that lost its block claim claims the block it stands on again.
            if (ClaimedBlocks.Count <= 0)
            {
                BuildingBlock block               = LevelDataDependent.LevelData.GetBlockByCoordinates(GetRealPosition());
                
                if (block)
                {
                    block.ClaimBy(this);
                }
            }
            
            // Death handling runs on the first update that sees health at or below zero. The
            // character is deactivated at the end, so it runs only once.
            if (PersistentData.Health <= 0)
            {
                if (LevelDataDependent.LevelData.FightMode && !LevelDataDependent.LevelData.ManualFightMode)
                {
                    // Turns are removed only in automatic fight mode. The flag says whether the
                    // dying character is the one acting now.
                    LevelDataDependent.LevelData.RemovePlayerTurns(this, this == LevelDataDependent.LevelData.GetCurrentFighter());
                }
                    
                    PersistentData.Health                               = 0;
                    // Inventory warnings are muted while the items are stripped away, then
                    // restored below.
                    LevelDataDependent.LevelData.Inventory.SupressInventoryWarning      = true;
                    List<InventoryItem> items                           = LevelDataDependent.LevelData.Inventory.GetItemsForOwner(UniqueObjectId);
                    // Both carried and equipped items are dropped.
                    items.AddRange(EquippedItems); // Deplete items.
                    BuildingBlock currentBlock                          = LevelDataDependent.LevelData.GetBlockByCoordinates(GetRealPosition());
                    
                    for (int i = 0; i < items.Count; i++)
                    {
                        InventoryItem item                              = items[i];
                        item.PersistentData.OwnerId                     = null;
                        
                        if (item.InventoryIconInstance)
                        {
                            // The icon is destroyed at once so it is not drawn again this frame.
                            DestroyImmediate(item.InventoryIconInstance.gameObject);
                            item.InventoryIconInstance                  = null;
                        }
                        
                        item.PersistentData.Equipped                    = false;
                        item.PersistentData.OwnerId                     = null;
                        item.CurrentVisibility                          = false;
                        item.ToggleRenderers(true);
                        // Parenting to the camera lets the drop start at the item's icon spot on
                        // screen. The item is then detached to world space and glides to a random
                        // floor point of the block.
                        item.transform.SetParent(LevelDataDependent.LevelData.GroupControls.PerspectiveCamera.transform);
                        Vector3 startingPosition                        = item.GetInventoryIconPosition(this);
                        item.CurrentVisibility                          = false;
                        item.ToggleRenderers(true);
                        item.transform.SetParent(LevelDataDependent.LevelData.GroupControls.PerspectiveCamera.transform);
                        item.SyncParents();
                        item.transform.localScale                       = Vector3.one;
                        item.TargetTransform.localScale                 = Vector3.one;
                        item.SetInventoryStartingPosition();
                        item.SmoothingEnabled                           = true;
                        item.transform.SetParent(null);
                        item.SyncParents();
                        Vector3 nextPosition                            = LevelDataDependent.LevelData.ChooseRandomFloorSegmentAndElevate(currentBlock);
                        item.SetTargetPosition(nextPosition);
                        item.SetTargetRotation(Quaternion.identity);
                    }
                    
                    // The block cache is cleared after every item has been placed on it.
                    currentBlock.ClearCache();

	                UnclaimAllBlocks();
                    UpdateEquipment();
                    LevelDataDependent.LevelData.Inventory.SupressInventoryWarning      = false;
                    
                    // The dead character is moved to the last available group number before the
                    // groups are compacted.
                    List<int> availableNumbers                          = LevelDataDependent.LevelData.GetAvailableGroups(this, true);
                    PersistentData.GroupNumber                          = availableNumbers[availableNumbers.Count - 1];
                    LevelDataDependent.LevelData.ShakeGroupsDown();
                    LevelDataDependent.LevelData.UpdateHUD();
                    LevelDataDependent.LevelData.StopMusicOfCharacter(this);
                    // Deactivated before the death check so the check sees this character as gone.
                    gameObject.SetActive(false);
                    LevelDataDependent.LevelData.GroupControls.CheckDeath();
                    LevelDataDependent.LevelData.PausedMusicPlayers.Clear();
            }
        }

        // The flag is cleared before the check, because the check can set it again.
        if (_requirementsCheckOrdered)
        {
            _requirementsCheckOrdered = false;
            CheckRequirements();
        }
    }

	/// <summary>
	/// Consume the specified item and manage changes required by consuming (i.e. increment energy & health value, etc.)
	/// </summary>
	/// <param name="item">
	/// The object to consume.
	/// </param>
	/// <remarks>
	/// If an item is not consumable, no actions are taken.
	/// </remarks>
	public void Consume(InventoryItem item)
	{
		if (!item.Consumable)
		{
			return;
		}
		
		// Each value is clamped to the range 0 to its maximum. With satiation 40 of 45 and an item
		// worth 20, the result is 45. A negative item value can lower it, but not below 0.
		PersistentData.Satiation  = Math.Max(0, Math.Min(PersistentData.Satiation + item.GetSatiation(), GetMaxSatiation()));
		PersistentData.Health     = Math.Max(0, Math.Min(PersistentData.Health + item.GetHealth(), GetMaxHealth()));
		PersistentData.Energy     = Math.Max(0, Math.Min(PersistentData.Energy + item.GetEnergy(), GetMaxEnergy()));

		// Food sound if the item feeds, otherwise drink sound if it heals or restores. An item
		// that does neither plays nothing.
		if (item.GetSatiation() > 0)
		{
			LevelDataDependent.LevelData.PlayGuiSound(LevelDataDependent.LevelData.FoodSound);
		}
		else if (item.GetHealth() > 0 || item.GetEnergy() > 0 || item.Healing != InventoryItem.HealingAbility.Nothing)
		{
			LevelDataDependent.LevelData.PlayGuiSound(LevelDataDependent.LevelData.DrinkSound);
		}

		item.OnConsume();
		// The HUD refresh waits for the frame's end so it shows values after the consume effects.
		LevelDataDependent.LevelData.StartCoroutine(UpdateHudLater());
	}

	/// <summary>
	/// Updates the HUD with <see cref="LevelData.UpdateHUD"/> on the end of frame.
	/// </summary>
	/// <returns>IEnumerator</returns>
	private IEnumerator UpdateHudLater()
	{
		yield return new WaitForEndOfFrame();
		LevelDataDependent.LevelData.UpdateHUD();
	}

	/// <summary>
	/// Returns the player character's real value of rendering angles.
	/// </summary>
	/// <returns>
	/// The real rotation.
	/// </returns>
	/// <remarks>
	/// Ignores inventory view modifiers.
	/// </remarks>
    public override Quaternion GetRealRotation()
    {
        if (LevelDataDependent.LevelData.Inventory && LevelDataDependent.LevelData.Inventory.MovedCharacter == this)
        {
            return LevelDataDependent.LevelData.Inventory.OriginalRotation;
        }
        else
        {
            return transform.rotation;
        }
    }
    
    /// <summary>
    /// Returns the player character's real value of position.
    /// </summary>
    /// <returns>
    /// The real position.
    /// </returns>
    /// <remarks>
    /// Ignores inventory view modifiers, interpolation while animating, etc
    /// </remarks>
    public override Vector3 GetRealPosition()
    {
        // While the inventory screen moves this character, its position before the move is used.
        if (LevelDataDependent.LevelData.Inventory && LevelDataDependent.LevelData.Inventory.MovedCharacter == this)
        {
            return LevelDataDependent.LevelData.Inventory.OriginalPosition - CenterDifference;
        }
        else if (LevelDataDependent.LevelData.GetActiveGroup() == PersistentData.GroupNumber  && !LevelDataDependent.LevelData.SuppressGroupControlsPosition)
        {
            return LevelDataDependent.LevelData.GroupControls.GetRealPosition();
        }
        else
        {
            // The center offset maps the mesh pivot back to the grid position.
            return transform.position - CenterDifference;
        }
    }
    
    /// <summary>
    /// Returns the player character's target value of position.
    /// </summary>
    /// <returns>
    /// The real position.
    /// </returns>
    /// <remarks>
    /// Ignores inventory view modifiers.
    /// </remarks>
    public virtual Vector3 GetRealTargetPosition()
    {
        if (LevelDataDependent.LevelData.Inventory && LevelDataDependent.LevelData.Inventory.MovedCharacter == this)
        {
            return LevelDataDependent.LevelData.Inventory.OriginalPosition - CenterDifference;
        }
        else if (LevelDataDependent.LevelData.GetActiveGroup() == PersistentData.GroupNumber)
        {
            return LevelDataDependent.LevelData.GroupControls.TargetTransform.position;
        }
        else
        {
            return TargetTransform.position - CenterDifference;
        }
    }

	/// <summary>
	/// Fixes currently visible state of character's renderers.
	/// </summary>
	/// <remarks>
	/// This method is an overloaded version which takes "GetRealPosition" into account, so it's more secure in that sense,
	/// but less secure about dependencies.
	/// </remarks>
    public void ToggleRenderers()
    {
        // Dependencies are resolved once. If they are still missing, nothing is toggled.
        if (LevelDataDependent.LevelData == null || LevelDataDependent.LevelData.ActivePlayer == null || LevelDataDependent.LevelData.Inventory == null)
        {
            CheckDependencies();
            
            if (LevelDataDependent.LevelData)
            {
                LevelDataDependent.LevelData.CheckDependencies();
            }
        }
        
        if (LevelDataDependent.LevelData == null || LevelDataDependent.LevelData.ActivePlayer == null || LevelDataDependent.LevelData.Inventory == null)
        {
            return;
        }
        
        // Without the group target, block comparisons are not made.
        if (LevelDataDependent.LevelData.GroupControls.TargetTransform == null)
        {
            return;
        }
        
        // Renderers are shown in two cases. One is a character of another group standing on a
        // different block from the active player, unless both ride the dragon. The other is the
        // active player while the inventory screen is open. Characters of the active group on the
        // same block stay hidden.
        bool desiredState      = ((PersistentData.GroupNumber != LevelDataDependent.LevelData.GetActiveGroup() &&
		                        (LevelDataDependent.LevelData.GetBlockByCoordinates(GetRealPosition()) != LevelDataDependent.LevelData.GetBlockByCoordinates(LevelDataDependent.LevelData.ActivePlayer.GetRealPosition())
									&& (!LevelDataDependent.LevelData.DragonTransport || !LevelDataDependent.LevelData.DragonTransport.IsOnDragon(LevelDataDependent.LevelData.ActivePlayer) || !LevelDataDependent.LevelData.DragonTransport.IsOnDragon(this)))) ||
                                 (LevelDataDependent.LevelData.InventoryShown && LevelDataDependent.LevelData.ActivePlayer == this && LevelDataDependent.LevelData.Inventory.Mode == Inventory.InventoryMode.Inventory));
        ToggleRenderers(desiredState);

        if (desiredState)
        {
            // With an invisible mesh renderer present, the equipped items stay hidden even when
            // the body is shown.
            desiredState = !InvisibleMeshRenderer;
        }

        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            if (!item)
            {
                continue;
            }
            
            // For a worn item, the item object's own renderers stay off. Only the skinned copy
            // bound to the body skeleton is switched.
            if (item.WearableInstance)
            {
                item.ToggleRenderers(false);
                
                Renderer meshRenderer   = item.WearableInstance.GetComponent<Renderer>();
                
                if (meshRenderer)
                {
                    if (meshRenderer.enabled != desiredState)
                    {
                        meshRenderer.enabled = desiredState;
                    }
                }
            }
            else
            {
                item.ToggleRenderers(desiredState);
            }
        }
    }
    
    /// <summary>
    /// Fixes currently visible state of character's renderers.
    /// </summary>
    /// <param name="targetToggle">
    /// A <see cref="System.Boolean"/>
    /// </param>
    /// <remarks>
    /// This method ignores "GetRealPosition" and is faster.
    /// If an alternative or invisible mesh renderer is present, the regular renderers are disabled and only the
    /// alternative or invisible one is switched.
    /// </remarks>
    public override void ToggleRenderers(bool targetToggle)
    {
        // The requested state is kept here because the value passed to the base is forced to false
        // below.
        bool targetState = targetToggle;
        
        if (targetToggle)
        {
            // When an alternative or invisible mesh exists, the regular renderers are never
            // enabled. One of those meshes stands in for them.
            if (AlternativeMeshRenderer || InvisibleMeshRenderer)
            {
                targetToggle    = false;
            }
        }
        
        base.ToggleRenderers(targetToggle);

        if (InvisibleMeshRenderer)
        {
            InvisibleMeshRenderer.enabled      = targetState;
        }
        
        if (AlternativeMeshRenderer)
        {
            // The invisible mesh takes precedence. The alternative mesh shows only when no
            // invisible mesh is assigned.
            AlternativeMeshRenderer.enabled = targetState && !InvisibleMeshRenderer;
        }
    }

	/// <summary>
	/// Attaches hair to character.
	/// </summary>
	/// <remarks>
	/// If character doesn't have a <see cref="Hair"/>, no actions are taken.
	/// </remarks>
    public void WearHair()
    {
        // Repeat calls do nothing once an instance exists.
        if (HairInstance || Hair == null)
        {
            return;
        }
        
        HairInstance = (GameObject) Instantiate(Hair);
        HairInstance.name = Hair.gameObject.name;
        HairInstance.transform.SetParent(transform);

        // A fresh skinned renderer on the instance root is rebound to the character's skeleton.
        // The child renderers only supply bones, mesh and materials and are then switched off.
        var HairRenderer = HairInstance.AddComponent<SkinnedMeshRenderer>();

        var renderers = HairInstance.GetComponentsInChildren<SkinnedMeshRenderer>();

        // Offscreen updating and AlwaysAnimate keep the overlay in step with the body, even when
        // the engine would otherwise skip it.
        HairRenderer.updateWhenOffscreen  = true;
        var hairAnimation = HairRenderer.GetComponent<Animator>();
        if (hairAnimation)
            hairAnimation.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        for (int i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            
            if (renderer != HairRenderer)
            {
                renderer.updateWhenOffscreen              = true;
                var animation = renderer.GetComponent<Animator>();
                if (animation)
                    animation.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                // With several child renderers, each one overwrites the root's mesh data, so the
                // last one wins.
                ProcessBonedObject(renderer, HairRenderer);
                
                renderer.gameObject.SetActive(false);
            }
        }
    }

	/// <summary>
	/// Attaches character beard.
	/// </summary>
	/// <remarks>
	/// If character doesn't have a <see cref="Beard"/>, no actions are taken.
	/// </remarks>
    public void WearBeard()
    {
        if (BeardInstance || Beard == null)
        {
            return;
        }

        BeardInstance = (GameObject)Instantiate(Beard);
        BeardInstance.name = Beard.gameObject.name;
        BeardInstance.transform.SetParent(transform);

        var BeardRenderer = BeardInstance.AddComponent<SkinnedMeshRenderer>();

        var renderers = BeardInstance.GetComponentsInChildren<SkinnedMeshRenderer>();

        BeardRenderer.updateWhenOffscreen = true;
        var beardAnimation = BeardRenderer.GetComponent<Animator>();
        if (beardAnimation)
            beardAnimation.cullingMode = AnimatorCullingMode.AlwaysAnimate;

        for (int i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];

            if (renderer != BeardRenderer)
            {
                renderer.updateWhenOffscreen = true;
                var animation = renderer.GetComponent<Animator>();
                if (animation)
                    animation.cullingMode = AnimatorCullingMode.AlwaysAnimate;

                ProcessBonedObject(renderer, BeardRenderer);
                renderer.gameObject.SetActive(false);
            }
        }
    }

	/// <summary>
	/// Attaches character underwear.
	/// </summary>
	/// <remarks>
	/// If character doesn't have an <see cref="Underwear"/>, no actions are taken.
	/// </remarks>
    public void WearUnderwear()
	{
		if (UnderwearInstance || Underwear == null)
		{
			return;
		}

		UnderwearInstance = (GameObject)Instantiate(Underwear);
		UnderwearInstance.name = Underwear.gameObject.name;
		UnderwearInstance.transform.SetParent(transform);

		var UnderwearRenderer = UnderwearInstance.AddComponent<SkinnedMeshRenderer>();

		var renderers = UnderwearInstance.GetComponentsInChildren<SkinnedMeshRenderer>();

		UnderwearRenderer.updateWhenOffscreen = true;
		var underwearAnimation = UnderwearRenderer.GetComponent<Animator>();
		if (underwearAnimation)
            underwearAnimation.cullingMode = AnimatorCullingMode.AlwaysAnimate;

		for (int i = 0; i < renderers.Length; i++)
		{
			var renderer = renderers[i];

			if (renderer != UnderwearRenderer)
			{
				renderer.updateWhenOffscreen = true;
				var animation = renderer.GetComponent<Animator>();
				if (animation)
                    animation.cullingMode = AnimatorCullingMode.AlwaysAnimate;

				ProcessBonedObject(renderer, UnderwearRenderer);
				renderer.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Equips the specified item. Character will wear this item instantly.
	/// </summary>
	/// <param name="inventoryItem">
	/// The item to wear.
	/// </param>
    public void WearEquipment(InventoryItem inventoryItem)
    {
        inventoryItem.PersistentData.OwnerId            = UniqueObjectId;
        
        // Any gender other than Male uses the female mesh.
        GameObject prefab  = Gender != CharacterGender.Male ? inventoryItem.FemaleWearableMesh : inventoryItem.MaleWearableMesh;
        
        if (prefab)
        {
            inventoryItem.WearableInstance                          = Instantiate(prefab);
        }
        
        // Checked separately so an instance made earlier is still attached when the current gender
        // has no prefab.
        if (inventoryItem.WearableInstance)
        {
            inventoryItem.WearableInstance.transform.SetParent(transform);
            var WearableRenderer    = inventoryItem.WearableInstance.AddComponent<SkinnedMeshRenderer>();
            var renderers = inventoryItem.WearableInstance.GetComponentsInChildren<SkinnedMeshRenderer>();

            WearableRenderer.updateWhenOffscreen                  = true;
            var wearableAnimation = WearableRenderer.GetComponent<Animator>();
            if (wearableAnimation)
                wearableAnimation.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                
                if (renderer != WearableRenderer)
                {
                    renderer.updateWhenOffscreen              = true;
                    var animation = renderer.GetComponent<Animator>();
                    if (animation)
                        animation.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    
                    ProcessBonedObject(renderer, WearableRenderer);

                    renderer.gameObject.SetActive(false);
                }
            }
        }
        
        // The item's own renderers stay off, because the mesh on the body shows it.
        inventoryItem.ToggleRenderers(false);
        UpdateEquipment();
        
        // The equip sound plays only when the player opened the inventory, not when the system
        // did.
        if (LevelDataDependent.LevelData.InventoryShown && !LevelDataDependent.LevelData.InventoryShownBySystem)
        {
            LevelDataDependent.LevelData.PlayGuiSound(LevelDataDependent.LevelData.EquipSound);
        }

        if (inventoryItem is ShacklesOfLight)
        {
            PersistentData.HasShackles          = true;
        }
    }

	/// <summary>
	/// Removes all equipped items.
	/// </summary>
	/// <remarks>
	/// If an inventory is already opened, no toast reports will be shown to player unnecessarily.
	/// </remarks>
    public void RemoveAllEquipment()
    {
	    bool wasOpened = LevelDataDependent.LevelData.InventoryShown;
	    
	    // When closed, the inventory is opened silently so items can be handed back, then closed
	    // again at the end.
	    if (!wasOpened)
	    {
		    LevelDataDependent.LevelData.InventoryShownBySystem  = true;
		    LevelDataDependent.LevelData.ShowInventory(LevelDataDependent.LevelData.Inventory.Mode, false);   
	    }

        // RemoveEquipment resets this to null on every call, so an item is never handed back
        // twice.
        InventoryItem whereToPutIt = null;
        
        RemoveEquipment(InventoryItem.Wearability.ArmorFull, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);
        }

        RemoveEquipment(InventoryItem.Wearability.ArmorLower, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);
        }

        RemoveEquipment(InventoryItem.Wearability.ArmorUpper, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);
        }

        RemoveEquipment(InventoryItem.Wearability.Boots, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);
        }

        RemoveEquipment(InventoryItem.Wearability.Gloves, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);
        }

        RemoveEquipment(InventoryItem.Wearability.Helmet, ref whereToPutIt);
        
        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);        
        }

        RemoveEquipment(InventoryItem.Wearability.Baggage, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);        
        }

        RemoveEquipment(InventoryItem.Wearability.InBothHands, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);        
        }

        // Right hand before left, each slot handled on its own.
        RemoveEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Right, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);        
        }

        RemoveEquipment(InventoryItem.Wearability.InOneHand, LevelData.Hand.Left, ref whereToPutIt);

        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);        
        }
        
        RemoveEquipment(InventoryItem.Wearability.ExclusiveArmor, ref whereToPutIt);
        
        if (whereToPutIt)
        {
            LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(whereToPutIt, this);        
        }

        // Nothing is destroyed or detached until this call.
        CommitRemovals();
        
        if (!wasOpened)
        {
            LevelDataDependent.LevelData.HideInventory();
        }
    }

	/// <summary>
	/// Selects equipment of specified <paramref name="type"/>.
	/// </summary>
	/// <param name="type">
	/// The equipment type.
	/// </param>
	/// <returns>
	/// The equipment matching the requested type.
	/// </returns>
	/// <seealso cref="InventoryItem.Wearability"/>
    public InventoryItem SelectEquipment(InventoryItem.Wearability type)
    {
        // The equipment is refreshed first. The first match in hierarchy order wins, and null is
        // returned when none matches.
        UpdateEquipment();
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            if (item.Wearable == type)
            {
                return item;
            }
        }
        
        return null;
    }

	/// <summary>
	/// Selects equipment of specified <paramref name="type"/> on specified <paramref name="hand"/>.
	/// </summary>
	/// <param name="type">
	/// The equipment type.
	/// </param>
	/// <param name="hand">
	/// The hand to wield. Character may wield two items of the same type if it's not the same hand.
	/// </param>
	/// <returns>
	/// The equipment matching the requested type.
	/// </returns>
	/// <seealso cref="InventoryItem.Wearability"/>
    public InventoryItem SelectEquipment(InventoryItem.Wearability type, LevelData.Hand hand)
    {
        UpdateEquipment();
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            if (item.Wearable == type && item.PersistentData.InHand == hand)
            {
                return item;
            }
        }
        
        return null;
    }

	/// <summary>
	/// Removes equipment of specified <paramref name="type"/>.
	/// </summary>
	/// <param name="type">
	/// The equipment type.
	/// </param>
	/// <param name="whereToPutIt">
	/// The out parameter of removed object.
	/// </param>
	/// <seealso cref="InventoryItem.Wearability"/>
    public void RemoveEquipment(InventoryItem.Wearability type, ref InventoryItem whereToPutIt)
    {
        RemoveEquipment(SelectEquipment(type), ref whereToPutIt);
    }

	/// <summary>
	/// Removes equipment of specified <paramref name="type"/> on specified <paramref name="hand"/>.
	/// </summary>
	/// <param name="type">
	/// The equipment type.
	/// </param>
	/// <param name="hand">
	/// The hand to wield. Character may wield two items of the same type if it's not the same hand.
	/// </param>
	/// <param name="whereToPutIt">
	/// The out parameter of removed object.
	/// </param>
	/// <seealso cref="InventoryItem.Wearability"/>
    public void RemoveEquipment(InventoryItem.Wearability type, LevelData.Hand hand, ref InventoryItem whereToPutIt)
    {
        RemoveEquipment(SelectEquipment(type, hand), ref whereToPutIt);
        MusicPlayer musicPlayerOfCharacter          = LevelDataDependent.LevelData.GetMusicPlayerOfCharacter(this);
        
        // Taking an instrument out of a hand stops the character's music at once.
        if (musicPlayerOfCharacter && whereToPutIt && whereToPutIt.InstrumentType != Attack.InstrumentType.None)
        {
            musicPlayerOfCharacter.PersistentData.WillStop              = true;
            LevelDataDependent.LevelData.HandleMusicRound();
        }
    }

	/// <summary>
	/// Removes equipment on specified <paramref name="specificItem"/>.
	/// </summary>
	/// <param name="specificItem">
	/// The object to remoce.
	/// </param>
	/// <param name="whereToPutIt">
	/// The out parameter of removed object.
	/// </param>
	/// <remarks>
	/// Removals are not immediate. You should call <see cref="CommitRemovals"/> to remove object
	/// physically. If <paramref name="specificItem"/> is not specified, no actions are taken.
	/// </remarks>
    public void RemoveEquipment(InventoryItem specificItem, ref InventoryItem whereToPutIt)
    {
        // Cleared first, so the caller sees null when the item is absent or not equipped.
        whereToPutIt = null;
        
        if (!specificItem)
        {
            return;
        }
        
        UpdateEquipment();
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            if (item == specificItem)
            {
                // Only marked here. The item stays a child until the removals are committed.
                _scheduledForRemoval.Add(item);
                whereToPutIt = item;
                
                item.ScheduledForRemoval        = true;
                item.PersistentData.Equipped            = false;

                break;
            }
        }
        
        UpdateEquipment();
    }

	/// <summary>
	/// Commits removals of all items from <see cref="_scheduledForRemoval"/>.
	/// </summary>
	/// <remarks>
	/// This method handles everything that has to be done when removing an object.
	/// </remarks>
    public void CommitRemovals()
    {
        // Walks backwards so RemoveAt does not shift entries still to be visited.
        for (int i = _scheduledForRemoval.Count - 1; i >= 0; i--)
        {
            InventoryItem item     = _scheduledForRemoval[i];
            
            if (item.InstrumentType != Attack.InstrumentType.None)
            {
                MusicPlayer musicPlayerOfCharacter          = LevelDataDependent.LevelData.GetMusicPlayerOfCharacter(this);
                
                if (musicPlayerOfCharacter)
                {
                    musicPlayerOfCharacter.PersistentData.WillStop              = true;
                    LevelDataDependent.LevelData.HandleMusicRound();
                }

                LevelDataDependent.LevelData.PausedMusicPlayers.Clear();

                // A memorized song action cannot be repeated without an instrument, so it is
                // forgotten.
                if (PreviousAction == MemorizedAction.KeepPlaying || PreviousAction == MemorizedAction.KeepPlayingAll || (PreviousAction == MemorizedAction.Attack && PreviousAttack is MusicAttack))
                {
                    PreviousAction  = MemorizedAction.None;
                }
            }
            else if (item.WeaponType != Attack.WeaponType.None && PreviousAction == MemorizedAction.Attack && PreviousAttack && PreviousAttack.SupportedWeapon != Attack.WeaponType.None)
            {
                PreviousAction = MemorizedAction.None;
            }

            if (item.WearableInstance)
            {
                // Destroyed immediately rather than at the frame's end, so the renderer refresh
                // below no longer sees the mesh.
                DestroyImmediate(item.WearableInstance);
                item.WearableInstance                   = null;
            }

            item.ScheduledForRemoval            = false;
            item.PersistentData.InHand               = LevelData.Hand.None;
            _scheduledForRemoval.RemoveAt(i);

            if (item is ShacklesOfLight)
            {
                PersistentData.HasShackles  = false;
            }
        }
        
        Renderers = null;
	    UpdateEquipment();
    }

	/// <summary>
	/// Cancells removal of all items from <see cref="_scheduledForRemoval"/>.
	/// </summary>
    public void CancelRemovals()
    {
        for (int i = 0; i < _scheduledForRemoval.Count; i++)
        {
            InventoryItem item     = _scheduledForRemoval[i];
            // Only the scheduled flag is reverted, then the list is emptied.
            item.ScheduledForRemoval            = false;
        }
        
        _scheduledForRemoval.Clear();
    }

	/// <summary>
	/// Gets the primary weapon character holds in his hand.
	/// </summary>
	/// <returns>
	/// The primary weapon.
	/// </returns>
    public InventoryItem GetPrimaryWeapon()
    {
        return GetPrimaryWeapon(true);
    }

	/// <summary>
	/// Gets the primary weapon character holds in his hand.
	/// </summary>
	/// <returns>
	/// The primary weapon.
	/// </returns>
	/// <param name="allowInstruments">
	/// If set to <c>true</c>, method will treat instruments as weapons.
	/// </param>
	/// <seealso cref="InventoryItem.Wearability"/>
    public InventoryItem GetPrimaryWeapon(bool allowInstruments)
    {
        // The first pass prefers a real weapon or instrument in hand over a shield.
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            if (item.WeaponType == Attack.WeaponType.None && item.InstrumentType == Attack.InstrumentType.None)
            {
                continue;
            }
            else if (item.WeaponType == Attack.WeaponType.Shields)
            {
                continue;
            }
            
            if (item.Wearable == InventoryItem.Wearability.InOneHand || item.Wearable == InventoryItem.Wearability.InBothHands)
            {
                if (item.InstrumentType == Attack.InstrumentType.None || allowInstruments)
                {
                    return item;
                }
            }
        }
        
        // The second pass accepts shields when nothing else qualifies.
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            if (item.WeaponType == Attack.WeaponType.None && item.InstrumentType == Attack.InstrumentType.None)
            {
                continue;
            }

            if (item.Wearable == InventoryItem.Wearability.InOneHand || item.Wearable == InventoryItem.Wearability.InBothHands)
            {
                if (item.InstrumentType == Attack.InstrumentType.None || allowInstruments)
                {
                    return item;
                }
            }
        }
        
        return null;
    }

	/// <summary>
	/// Gets the free hand character can potentially hold something. If no hands are free, returns LevelData.Hand.None.
	/// </summary>
	/// <returns>
	/// The free hand.
	/// </returns>
	/// <param name="isWeapon">
	/// If set to <c>true</c>, character will not be able to wield a secondary weapon in main hand. <c>false</c> means that the object is <see cref="InventoryItem.Wearability.InOneHand"/>. No restrictions for main hand will be applied in the latter case.
	///
	/// </param>
    public LevelData.Hand GetFreeHand(bool isWeapon)
    {
        InventoryItem primaryHand   = null;
        InventoryItem secondaryHand = null;
        
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            // A two-handed item leaves no hand free.
            if (item.Wearable == InventoryItem.Wearability.InBothHands)
            {
                return LevelData.Hand.None;
            }
            else if (item.Wearable == InventoryItem.Wearability.InOneHand)
            {
                if (item.PersistentData.InHand == LevelData.Hand.Right)
                {
                    primaryHand     = item;
                }
                else if (item.PersistentData.InHand == LevelData.Hand.Left)
                {
                    secondaryHand   = item;	
                }
            }
        }
        
        // Results: nothing held gives Right for a weapon and Left otherwise. Only the left hand
        // held gives Right, only the right gives Left, and both held gives None.
        if (!primaryHand)
        {
            if (isWeapon || secondaryHand)
            {
                return LevelData.Hand.Right;
            }
        }
        
        if (!secondaryHand)
        {
            return LevelData.Hand.Left;
        }
        
        return LevelData.Hand.None;
    }

	/// <summary>
	/// Processes a skinned mesh renderer so it can be overlayed on current database.
	/// </summary>
	/// <param name="thisRenderer">
	/// The renderer to process.
	/// </param>
	/// <param name="newRenderer">
	/// The renderer to which data should be copied.
	/// </param>
	/// <remarks>
	/// Copies bones, mesh data and materials.
	/// </remarks>
    public void ProcessBonedObject(SkinnedMeshRenderer thisRenderer, SkinnedMeshRenderer newRenderer)
    {
        if (!thisRenderer || !newRenderer)
        {
            return;
        }
        
        // Bones are matched by name in this character's hierarchy. A name that is not found leaves
        // an empty slot.
        Transform[] newBones    = new Transform[thisRenderer.bones.Length];
        
        for (int i = 0; i < thisRenderer.bones.Length; i++)
        {
            newBones[i]         = LevelDataDependent.LevelData.FindChildByName(transform, thisRenderer.bones[i].name);
        }
        
        newRenderer.bones                  = newBones;
        newRenderer.sharedMesh             = thisRenderer.sharedMesh;
        // Reading the materials property yields per-renderer copies, so the overlay does not share
        // material instances.
        newRenderer.materials              = thisRenderer.materials;
    }
    
    /// <summary>
    /// Checks currently required dependencies.
    /// </summary>
    public override void CheckDependencies()
    {
        // The base check runs on every call. The hand bones are looked up only once.
        base.CheckDependencies();
        
        if (_dependenciesChecked)
        {
            return;
        }

        if (this._rightHandBone == null)
        {
		    this._rightHandBone = LevelDataDependent.LevelData.FindChildByName(transform, "Bip001 R Hand");
        }

        if (this._leftHandBone == null)
        {
		    this._leftHandBone  = LevelDataDependent.LevelData.FindChildByName(transform, "Bip001 L Hand");
        }
        
        _dependenciesChecked    = true;
    }

	/// <summary>
	/// Holds the item in one of character's hands.
	/// </summary>
	/// <param name="item">
	/// The item which should be held in character's hand.
	/// </param>
	/// <param name="hand">
	/// The hand to hold the object.
	/// </param>
	/// <remarks>
	/// This method will automatically determine object position and rotation depending on character gender and object sex.
	/// </remarks>
    public void HoldItemInHand(InventoryItem item, LevelData.Hand hand)
    {
        CheckDependencies();
        
        // Any hand other than Left, including Both, uses the right-hand bone.
        if (hand == LevelData.Hand.Left)
        {
            item.transform.SetParent(this._leftHandBone);
            
            if (item.WeaponType == Attack.WeaponType.Shields)
            {
                if (Gender == CharacterGender.Male)
                {
                    item.transform.localPosition  = new Vector3(0.01f, -0.028f, -0.005f);
                    item.transform.localRotation  = Quaternion.Euler(0.9000014f, 178.42f, 181.13f);
                }
                else
                {
                    item.transform.localPosition  = new Vector3(0.0097f, -0.0269f, -0.0056f);
                    item.transform.localRotation  = Quaternion.Euler(0.9000015f, 178.42f, 180.0019f);                    
                }
            }
            else
            {
                if (Gender == CharacterGender.Male)
                {
                    item.transform.localPosition  = new Vector3(-0.0927f, 0.0221f, -0.0011f);
                    item.transform.localRotation  = Quaternion.Euler(0.0f, 280.9f, 180.0f);
                }
                else
                {
                    item.transform.localPosition  = new Vector3(-0.0927f, 0.0221f, -0.0011f);
                    item.transform.localRotation  = Quaternion.Euler(0.0f, 280.9f, 180.0f);
                }
            }
        }
        else
        {
            item.transform.SetParent(this._rightHandBone);
            
            if (item.WeaponType == Attack.WeaponType.Shields)
            {
                if (Gender == CharacterGender.Male)
                {
                    item.transform.localPosition  = new Vector3(0.007f, -0.036f, 0.011f);
                    item.transform.localRotation  = Quaternion.Euler(0.0f, 175.5f, 182.8f);
                }
                else
                {
                    item.transform.localPosition  = new Vector3(0.019f, -0.029f, 0.018f);
                    item.transform.localRotation  = Quaternion.Euler(0.0f, 175.5f, 178.39f);
                }
            }
            else
            {
                if (Gender == CharacterGender.Male)
                {
                    item.transform.localPosition  = new Vector3(-0.0985f, 0.0153f, 0.0061f);
                    item.transform.localRotation  = Quaternion.Euler(356.62f, 262.74f, 0.0f);
                }
                else
                {
                    item.transform.localPosition  = new Vector3(-0.0985f, 0.0153f, 0.0061f);
                    item.transform.localRotation  = Quaternion.Euler(356.62f, 262.74f, 0.0f);
                }
            }
        }
        
        // Scale is set and the item reset only after its local offsets, so the offsets are not
        // rescaled.
        item.transform.localScale        = Vector3.one;
        item.Reset();
        
        item.PersistentData.InHand              = hand;
        item.ToggleRenderers(true);
        UpdateEquipment();
        
        LevelDataDependent.LevelData.UpdateHandIcons();
        
        if (LevelDataDependent.LevelData.InventoryShown && !LevelDataDependent.LevelData.InventoryShownBySystem)
        {
            LevelDataDependent.LevelData.PlayGuiSound(LevelDataDependent.LevelData.EquipSound);
        }
    }

	/// <summary>
	/// Gets the type of instruments of character.
	/// </summary>
	/// <returns>
	/// The instrument type.
	/// </returns>
    public Attack.InstrumentType GetInstrumentType()
    {
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item     = EquippedItems[i];
            
            // The first hand-held instrument in hierarchy order decides.
            if (item.Wearable == InventoryItem.Wearability.InOneHand || item.Wearable == InventoryItem.Wearability.InBothHands)
            {
                if (item.InstrumentType != Attack.InstrumentType.None)
	            {
                    return item.InstrumentType;
	            }
            }
        }
        
        return Attack.InstrumentType.None;
    }

	/// <summary>
	/// Returns hit position of character, i.e. where battle scenes starts and ends.
	/// </summary>
	/// <param name="elevate">
	/// If set to <c>true</c>, method will take character's elevation into consideration.
	/// </param>
	/// <returns>
	/// The hit position in world coordinates.
	/// </returns>
    public override Vector3 GetHitPosition(bool elevate)
    {
        // The active player, its group and anyone on its block are hit at the camera's position,
        // since they share its view.
        if (this == LevelDataDependent.LevelData.ActivePlayer || PersistentData.GroupNumber == LevelDataDependent.LevelData.ActivePlayer.PersistentData.GroupNumber ||
            SharesBlockWith(LevelDataDependent.LevelData.ActivePlayer))
        {
            if (LevelDataDependent.LevelData.GroupControls.CameraEffectTransform)
            {
                return LevelDataDependent.LevelData.GroupControls.CameraEffectTransform.position;
            }
            else
            {
                return LevelDataDependent.LevelData.GroupControls.CameraSmoothTools.transform.position;
            }
        }
        else
        {
            return base.GetHitPosition(elevate);
        }
    }
    
    /// <summary>
    /// Plans damage character will take next round.
    /// </summary>
	/// <param name="attacker">
	/// The damage owner.
	/// </param>
    /// <param name="damage">
    /// The damage amount.
    /// </param>
    public override void SetScheduledDamage(Character attacker, int damage)
    {
        // Dead or unavailable characters never receive scheduled damage.
        if (GetHealth() <= 0 || PersistentData.Availability != PlayerAvailability.Available)
        {
            return;
        }
		// Difficulty scaling applies only to positive damage coming from an Enemy. Damage from
		// players or other sources is passed through unchanged.
		if (damage > 0 && attacker is Enemy && LevelDataDependent.LevelData.UserSettings.Difficulty != SettingsCanvas.UserSettings.DifficultyLevel.Normal)
		{
			switch (LevelDataDependent.LevelData.UserSettings.Difficulty)
			{
				case SettingsCanvas.UserSettings.DifficultyLevel.Easy:
					// Integer halving truncates, so 7 becomes 3 and 1 becomes 0.
					damage /= 2;
					break;
				case SettingsCanvas.UserSettings.DifficultyLevel.Hard:
					damage *= 2;
					break;
			}

			// Scaled damage is never below 1, so a hit of 1 on Easy still deals 1.
			if (damage <= 0)
			{
				damage = 1;
			}
		}

        base.SetScheduledDamage(attacker, damage);
    }
    
    /// <summary>
    /// Handles damage and removes HP.
    /// </summary>
    /// <returns>
    /// True if damage has been taken.
    /// </returns>
    public override bool HandleScheduledDamage()
    {
        // Pending damage is dropped, not kept, for characters that are dead or not available.
        if (GetHealth() <= 0 || PersistentData.Availability != PlayerAvailability.Available)
        {
            ScheduledDamage = 0;
            return false;
        }

        // Damage is capped at current health. With 12 health, a hit of 30 is reduced to 12.
        if (ScheduledDamage > GetHealth())
        {
            ScheduledDamage = GetHealth();
        }

        if (ScheduledDamage > 0)
        {
            for (int i = 0; i < LevelDataDependent.LevelData.Buffs.Count; i++)
            {
                Buff curBuff = LevelDataDependent.LevelData.Buffs[i];
                
                if (curBuff is FrozenBloodBuff && ((FrozenBloodBuff)curBuff).AssignedTarget == this)
                {
                    // Each FrozenBloodBuff aimed at this character multiplies the capped damage in
                    // turn, rounding after each one.
                    ScheduledDamage = Mathf.RoundToInt(ScheduledDamage * curBuff.GetDamageMultiplier(this));
                }
            }

            // If the character that last hit this one has rounds of the reflecting effect left, it
            // receives multiplier × damage right away. This happens before this character loses
            // health. With a multiplier of 0.5 and 9 damage, it takes 5.
            if (LastAttacker && LastAttacker.EyeForEyeRounds > 0)
            {
                LastAttacker.SetScheduledDamage(this, Mathf.RoundToInt(LastAttacker.EyeForEyeMultiplier * ScheduledDamage));
                LastAttacker.HandleScheduledDamage();
            }
            
            // The ratio uses health before subtraction. Health is known to be above zero here, so
            // the division cannot be by zero. 6 damage on 24 health gives 0.25.
            Hud.ShowDamage(ScheduledDamage, (float)ScheduledDamage / (float)PersistentData.Health);
            
            PersistentData.Health          -= ScheduledDamage;
            ScheduledDamage                = 0;
            Hud.UpdateSlider(false);
            
            Character fighter           = LevelDataDependent.LevelData.GetCurrentFighter();

            // When the character whose turn it is dies from this hit, the turn ends at once.
            if (fighter == this && PersistentData.Health <= 0)
            {
                LevelDataDependent.LevelData.FinishTurn(0f);
            }

            return true;
        }
        
        return false;
    }

	/// <summary>
	/// Gets the character's experience.
	/// </summary>
	/// <returns>
	/// The experience.
	/// </returns>
	/// <seealso cref="PersistentData.Experience"/>
    public int GetExperience()
    {
        return PersistentData.Experience;
    }

    /// <summary>
    /// Returns max player's health
    /// </summary>
    /// <returns>
    /// The max value of player's health
    /// </returns>
    public override int GetMaxHealth()
    {
        // Strength 10 without items gives 30. Saved health above that is lowered on the next read
        // outside loading.
        int val = 10 + 2 * GetStrength();
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item = EquippedItems[i];
            val += item.Health;
        }

        return val;
    }

	/// <summary>
	/// Gets the character's health.
	/// </summary>
	/// <returns>
	/// The health.
	/// </returns>
	/// <seealso cref="PersistentData.Health"/>
    public override int GetHealth()
    {
        // The clamp is skipped while loading, so a saved value above the computed maximum survives
        // until loading ends.
        if (PersistentData.Health > GetMaxHealth() && !GlobalData.Instance.IsLoading)
        {
	        PersistentData.Health = GetMaxHealth();
        }

        return PersistentData.Health;
    }

    /// <summary>
    /// Returns the max value of player's energy
    /// </summary>
    /// <returns>The max value of player's energy</returns>
    public int GetMaxEnergy()
    {
        // Magic 10 and charisma 10 give 20 + 30 + 10 = 60.
        int val = 20 + 3 * GetMagic() + GetCharisma();
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item = EquippedItems[i];
            val += item.Energy;
        }

        return val;
    }

	/// <summary>
	/// Gets the character's physical energy.
	/// </summary>
	/// <returns>
	/// The physical energy.
	/// </returns>
	/// <seealso cref="PersistentData.Health"/>
    public int GetEnergy()
    {
        if (PersistentData.Energy > GetMaxEnergy() && !GlobalData.Instance.IsLoading)
        {
	        PersistentData.Energy = GetMaxEnergy();
        }

        return PersistentData.Energy;
    }

    /// <summary>
    /// Returns the max value of player's satiation
    /// </summary>
    /// <returns>The max value of player's satiation</returns>
    public int GetMaxSatiation()
    {
        // Never below 25 before items. Strength 10 gives 45.
        int val = Mathf.Max(25, 25 + 2 * GetStrength());
        for (int i = 0; i < EquippedItems.Length; i++)
        {
            InventoryItem item = EquippedItems[i];
            val += item.Satiation;
        }

        return val;
    }

	/// <summary>
	/// Gets the character's satiation.
	/// </summary>
	/// <returns>
	/// The satiation.
	/// </returns>
	/// <seealso cref="PersistentData.Health"/>
    public int GetSatiation()
    {
        if (PersistentData.Satiation > GetMaxSatiation() && !GlobalData.Instance.IsLoading)
        {
	        PersistentData.Satiation = GetMaxSatiation();
        }

        return PersistentData.Satiation;
    }
    
	/// <summary>
	/// Updates the game coordinates.
	/// </summary>
	/// <remarks>
	/// This method uses character's virtual position to determine floor number and position in grid.
	/// </remarks>
    public override void UpdateCoordinates()
    {
        base.UpdateCoordinates();

        Vector3 realPos   = GetRealPosition();
        
        // The floor is rounded to the nearest level. Grid cells truncate toward zero: x = 7.9 with
        // a size of 2 gives 3, and x = -0.5 gives 0.
        FloorNumber       = Mathf.RoundToInt(realPos.y / LevelDataDependent.LevelData.FloorDistance);
        GridX             = (int) (realPos.x / LevelData.SquareSize);
        GridZ             = (int) (realPos.z / LevelData.SquareSize);
    }
    
    /// <summary>
    /// Skips to its target transform location.
    /// </summary>
    public override void Skip()
    {
        base.Skip();
        
        // A one-shot request, cleared before use.
        if (ToggleRenderersOnSkip)
        {
            ToggleRenderersOnSkip   = false;
            ToggleRenderers();
        }
        
        SmoothingEnabled         = false;
        AnimatePosition          = true;
        AnimateRotation          = true;
    }

	/// <summary>
	/// Determines whether this instance is friendly to the specified requester.
	/// </summary>
	/// <returns>
	/// <c>true</c> if this instance is friendly to the specified requester; otherwise, <c>false</c>.
	/// </returns>
	/// <param name='requester'>
	/// The requester. Anything that extends <see cref="EnvironmentItem"/>.
	/// </param>
	/// <seealso cref="EnvironmentItem.IsFriendly"/>
    public override bool IsFriendly(EnvironmentItem requester)
    {
        return true;
    }

	/// <summary>
	/// Determines if a player is currently traveling on a dragon itself or on a dragon which transports him.
	/// </summary>
	/// <returns>
	/// <c>true</c> if this instance is flying; otherwise, <c>false</c>.
	/// </returns>
	/// <remarks>
	/// Unless you want to affect this method, avoid using it any other places than intended.
	/// </remarks>
    public bool IsFlying()
    {
        if (LevelDataDependent.LevelData.DragonTransport)
        {
            // While the dragon travels, every player counts as flying, not only those on it.
            if (LevelDataDependent.LevelData.DragonTransport.IsOnDragon(this) || LevelDataDependent.LevelData.DragonTransport.IsTravelling)
            {
                return true;
            }
        }
        
        MusicAttack localSong              = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            return localSong.IsFlying(this);
        }
        
        return false;
    }


	/// <summary>
	/// Determines whether this character is in restricted area for swimmers.
	/// </summary>
	/// <returns>
	/// <c>true</c> if instance is in restricted area for swimmers; otherwise, <c>false</c>.
	/// </returns>
	/// <remarks>
	/// A positive result is cached until the next frame.
	/// </remarks>
    public bool IsInDrySpot()
    {
        if (!_checkedForDrySpotThisFrame)
        {
            _isInDrySpot = LevelDataDependent.LevelData.IsInDrySpot(TargetTransform.position);
            // Only a positive result is remembered until the next reset. A negative result queries
            // the level again on every call.
            _checkedForDrySpotThisFrame = _isInDrySpot;
        }

        return _isInDrySpot;
    }

	/// <summary>
	/// Determines whether this character is feared by specified <paramref name="character"/>.
	/// </summary>
	/// <returns>
	/// <c>true</c> if this character is feared by specified otherCharacter; otherwise, <c>false</c>.
	/// </returns>
	/// <remarks>
	/// Based on musical notes. 
	/// </remarks>
	/// <param name='character'>
	/// The other character. This doesn't necessarily need to be an enemy.
	/// </param>
    public override bool IsFearedBy(Character character)
    {
        MusicAttack localSong           = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
        if (localSong)
        {
            // A character that is not an Enemy reaches the song as null.
            return localSong.IsFearedBy(this, character as Enemy);
        }
        
        return false;
    }

	/// <summary>
	/// Adds experience to a character.
	/// </summary>
	/// <param name="amount">
	/// The experience amount to add. Can be negative.
	/// </param>
    public void AddExperience(int amount)
    {
        // Experience below the level's minimum is raised to it first, so a level never starts
        // short.
        int minExps               = LevelDataDependent.LevelData.SheetValuesInterpreter.GetMinExpsForLevel(PersistentData.Level);

        if (GetExperience() < minExps)
        {
            PersistentData.Experience      = minExps;
        }
        
        PersistentData.Experience     += amount;
        
        // Fight experience counts only in automatic fight mode.
        if (LevelDataDependent.LevelData.FightMode && !LevelDataDependent.LevelData.ManualFightMode)
        {
            FightExperience   += amount;
        }

        int level                 = LevelDataDependent.LevelData.SheetValuesInterpreter.GetLevelForExps(PersistentData.Experience);

        // The level only rises here. Negative amounts never lower it.
        if (level > PersistentData.Level)
        {
            // Five talents per level gained, so going from 2 to 4 adds 10.
            for (int i = 0, diff = level - PersistentData.Level; i < diff; i++)
            {
                PersistentData.Talents                += 5;
            }

            PersistentData.Level                       = level;
            LevelDataDependent.LevelData.ShowToast(LevelDataDependent.LevelData.GetText("level_up"), 2.0f);

            // The maximum values are read after the new level is stored.
            PersistentData.Health                      = GetMaxHealth();
            PersistentData.Energy                      = GetMaxEnergy();
            PersistentData.Satiation                   = GetMaxSatiation();
            
            LevelDataDependent.LevelData.UpdateHUD();
        }
    }

    /// <summary>
    /// Brings character experience to its minimal value.
    /// </summary>
    public void ResetExperience()
    {
        PersistentData.Experience   = LevelDataDependent.LevelData.SheetValuesInterpreter.GetMinExpsForLevel(PersistentData.Level);
    }

	/// <summary>
	/// Fixes empty fields of some serializable values.
	/// </summary>
	/// <remarks>
	/// Required for migration to never versions.
	/// </remarks>
    public void FixEmptyFields()
    {
        if (string.IsNullOrEmpty(PersistentData.PrefabPath))
        {
            // A name of "hero (Clone)" is cut at the bracket to "hero ", then at the space to
            // "hero". Each cut works on the object name.
            PersistentData.PrefabPath       = name;
            
            if (PersistentData.PrefabPath.Contains("("))
            {
                PersistentData.PrefabPath   = name.Substring(0, name.IndexOf("(", StringComparison.Ordinal));
            }
            
            if (PersistentData.PrefabPath.Contains(" "))
            {
                PersistentData.PrefabPath   = name.Substring(0, name.IndexOf(" ", StringComparison.Ordinal));
            }

			PersistentData.PrefabPath		= PersistentData.PrefabPath.Trim();
        }
        
    }

	/// <summary>
	/// Adds weapon-specific experience to character.
	/// </summary>
	/// <param name="type">
	/// The weapon type.
	/// </param>
	/// <param name="experienceIncrement">
	/// The experience amount to add.
	/// </param>
    public void GatherWeaponExperience(Attack.WeaponType type, int experienceIncrement)
    {
        int experience             = 0;
        
        // The entry is replaced by the old value plus the increment. A missing key starts from 0.
        if (PersistentData.GatheredWeaponExperience.TryGetValue(type, out experience))
        {
            PersistentData.GatheredWeaponExperience.Remove(type);
        }
        
        PersistentData.GatheredWeaponExperience.Add(type, (experience + experienceIncrement));
    }

	/// <summary>
	/// Adds element-specific experience to character.
	/// </summary>
	/// <param name="type">
	/// The element type.
	/// </param>
	/// <param name="experienceIncrement">
	/// The experience amount to add.
	/// </param>
    public void GatherElementExperience(Attack.ElementType type, int experienceIncrement)
    {
        int experience             = 0;
        
        if (PersistentData.GatheredElementExperience.TryGetValue(type, out experience))
        {
            PersistentData.GatheredElementExperience.Remove(type);
        }
        
        PersistentData.GatheredElementExperience.Add(type, (experience + experienceIncrement));
    }

	/// <summary>
	/// Adds instrument-specific experience to character.
	/// </summary>
	/// <param name="type">
	/// The instrument type.
	/// </param>
	/// <param name="experienceIncrement">
	/// The experience amount to add.
	/// </param>
    public void GatherInstrumentExperience(Attack.InstrumentType type, int experienceIncrement)
    {
        int experience             = 0;
        
        if (PersistentData.GatheredInstrumentExperience.TryGetValue(type, out experience))
        {
            PersistentData.GatheredInstrumentExperience.Remove(type);
        }
        
        PersistentData.GatheredInstrumentExperience.Add(type, (experience + experienceIncrement));
    }

	/// <summary>
	/// Returns weapon-specific experience bonus.
	/// </summary>
	/// <param name="type">
	/// The weapon type.
	/// </param>
	/// <returns>
	/// The weapon experience bonus.
	/// </returns>
    public override int GetWeaponBonus(Attack.WeaponType type)
    {
        int experience             = 0;
        PersistentData.GatheredWeaponExperience.TryGetValue(type, out experience);
        
        return LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonus(experience);
    }

	/// <summary>
	/// Returns element-specific experience bonus.
	/// </summary>
	/// <param name="type">
	/// The element type.
	/// </param>
	/// <returns>
	/// The element experience bonus.
	/// </returns>
    public override int GetElementBonus(Attack.ElementType type, bool includeBoost)
    {
        int experience             = 0;
        PersistentData.GatheredElementExperience.TryGetValue(type, out experience);
        
        int bonus                  = LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonus(experience);

        if (includeBoost)
        {
	        MusicAttack localSong                   = LevelDataDependent.LevelData.GetLocalMusicAttack(GetRealPosition());
        
	        if (localSong)
	        {
		        bonus                              += localSong.GetElementalBonusIncrement(this);
	        }
        }
        
        return bonus;
    }

	/// <summary>
	/// Returns instrument-specific experience bonus.
	/// </summary>
	/// <param name="type">
	/// The instrument type.
	/// </param>
	/// <returns>
	/// The instrument experience bonus.
	/// </returns>
    public override int GetInstrumentBonus(Attack.InstrumentType type)
    {
        int experience             = 0;
        PersistentData.GatheredInstrumentExperience.TryGetValue(type, out experience);
        
        return LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonus(experience);
    }

	/// <summary>
	/// Gets a value indicating how much experience is remained for next weapon-specific bonus level.
	/// </summary>
	/// <param name="type">
	/// The weapon type.
	/// </param>
	/// <returns>
	/// The weapon experience.
	/// </returns>
    public override string GetWeaponBonusRequirements(Attack.WeaponType type)
    {
        int experience             = 0;
        PersistentData.GatheredWeaponExperience.TryGetValue(type, out experience);
        
        int bonus                  = LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonus(experience);
        // The text shows current experience against the next bonus threshold, for example
        // "120/200".
        int whatNecessary          = LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonusRequirements(bonus + 1);
        
        return experience + "/" + whatNecessary;
    }

	/// <summary>
	/// Gets a value indicating how much experience is remained for next element-specific bonus level.
	/// </summary>
	/// <param name="type">
	/// The element type.
	/// </param>
	/// <returns>
	/// The element experience.
	/// </returns>
    public override string GetElementBonusRequirements(Attack.ElementType type)
    {
        int experience             = 0;
        PersistentData.GatheredElementExperience.TryGetValue(type, out experience);
        
        int bonus                  = LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonus(experience);
        int whatNecessary          = LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonusRequirements(bonus + 1);

        return experience + "/" + whatNecessary;
    }

	/// <summary>
	/// Gets a value indicating how much experience is remained for next instrument-specific bonus level.
	/// </summary>
	/// <param name="type">
	/// The instrument type.
	/// </param>
	/// <returns>
	/// The instrument experience.
	/// </returns>
    public override string GetInstrumentBonusRequirements(Attack.InstrumentType type)
    {
        int experience             = 0;
        PersistentData.GatheredInstrumentExperience.TryGetValue(type, out experience);
        
        int bonus                  = LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonus(experience);
        int whatNecessary          = LevelDataDependent.LevelData.SheetValuesInterpreter.GetBonusRequirements(bonus + 1);
        
        return experience + "/" + whatNecessary;
    }

	/// <summary>
	/// Returns player name from <see cref="LevelData.PlayerName"/> if <see cref="PersistentData.DisplayName"/> is empty, or
	/// returns a localization string if <see cref="PersistentData.DisplayName"/> is not empty.
	/// </summary>
    public string GetName()
    {
        if (String.IsNullOrEmpty(PersistentData.DisplayName))
        {
            if (String.IsNullOrEmpty(LevelDataDependent.LevelData.PlayerName))
            {
                return LevelDataDependent.LevelData.GetText("player_name_default");
            }
            else
            {
                return LevelDataDependent.LevelData.PlayerName;
            }
        }
        else
        {
            // A display name is a text key to localize, not literal text.
            return LevelDataDependent.LevelData.GetText(PersistentData.DisplayName);
        }
    }

	/// <summary>
	/// Toggles the visibility of character until the end of next frame.
	/// </summary>
	/// <returns>IEnumerator</returns>
    public IEnumerator ToggleRenderersLater()
    {
        yield return new WaitForEndOfFrame();
        
        ToggleRenderers();
        
        if (LevelDataDependent.LevelData.InventoryShown)
        {
            LevelDataDependent.LevelData.StartCoroutine(LevelDataDependent.LevelData.Inventory.FixScaleLater());
        }
    }

	/// <summary>
	/// Determines whether character holds any weapon in his hands.
	/// </summary>
	/// <returns>
	/// <c>true</c> if has a physical weapon; otherwise, <c>false</c>.
	/// </returns>
    public bool HasPhysicalWeapon()
    {
        foreach (InventoryItem item in EquippedItems)
        {
            if (item.WeaponType != Attack.WeaponType.None)
            {
                return true;
            }
        }

        return false;
    }
    
	/// <summary>
	/// Checks the amount of enemies standing on character's block.
	/// </summary>
	/// <remarks>
	/// Sends any enemies standing on character's block to a random available neighbouring block.
	/// </remarks>
    public void CheckEnemiesOnMyBlock()
    {
        BuildingBlock currentBlock              = LevelDataDependent.LevelData.GetBlockByAnchor(this);
        
        // Only enemies on this block are moved away.
        List<Character> enemiesOnMyBlock        = LevelDataDependent.LevelData.GetBlockCharacters(currentBlock, this, true);
        
        foreach (Character curCharacter in enemiesOnMyBlock)
        {
            Enemy curEnemy                          = curCharacter as Enemy;
            
            if (!curEnemy)
            {
                continue;
            }
            
            List<BuildingBlock> available           = currentBlock.GetWalkableNeighbours(new HashSet<BuildingBlock>(), new BuildingBlock.ObstructionRequest { Requester = this, WalkingObstructions = true, UseClaims = true, IncludeEnemies = true, IncludePlayers = true, IncludeCivillians = true, IncludeOpenTrapdoors = !curEnemy.CanFly && !curEnemy.CanSwim });

            // Walks backwards so removing entries keeps the indices valid.
            for (int i = available.Count - 1; i >= 0; i--)
            {
                BuildingBlock block                 = available[i];

                if (!block)
                {
                    available.RemoveAt(i);
                    continue;
                }

                if (block.GetChildOfType<Teleport>())
                {
                    available.RemoveAt(i);
                    continue;
                }
                
                if (block.GetChildOfType<RocketJump>())
                {
                    available.RemoveAt(i);
                    continue;
                }
                
                // Open abysses are excluded only for enemies that neither fly nor swim.
                if (block.IsOpenAbbys() && !curEnemy.CanFly && !curEnemy.CanSwim)
                {
                    available.RemoveAt(i);
                    continue;
                }

                // If a trapdoor is open but can be closed, we still prefer available blocks instead of a trapdoor.
                if (block.TrapDoor && block.TrapDoor.IsOpenOrMoved)
                {
                    available.RemoveAt(i);
                    continue;
                }
            }
            
            if (available.Count > 0)
            {
                // Shuffling picks a random free neighbour. An enemy with none stays where it is.
                Shuffler.Shuffle(available);
                BuildingBlock targetBlock               = available[0];
                
                curEnemy.SmoothingEnabled       = true;
                curEnemy.AnimatePosition        = true;
                curEnemy.SetTargetPosition(targetBlock.GetCenterPosition(true, curEnemy), true);
                // Skip jumps the enemy to the target at once instead of animating there.
                curEnemy.Skip();
            }
        }
    }

	/// <summary>
	/// Repeats the action player has previously done.
	/// </summary>
	/// <remarks>
	/// This method checks <see cref="PreviousAction"/> and takes required actions.
	/// </remarks>
    public void RepeatPreviousTurn()
    {
        InRepeatMode = false;

        // Repeating applies only in automatic fight mode.
        if (!LevelDataDependent.LevelData.FightMode || LevelDataDependent.LevelData.ManualFightMode)
        {
            return;
        }

        switch (PreviousAction)
        {
            case MemorizedAction.Attack:
                LevelDataDependent.LevelData.ActiveAttackMode    = PreviousAttackMode;
                LevelDataDependent.LevelData.ActiveHand          = PreviousHand;
                LevelDataDependent.LevelData.FindActiveWeapon(LevelDataDependent.LevelData.ActiveAttackMode);
                LevelDataDependent.LevelData.ChosenAttack        = PreviousAttack;
                LevelDataDependent.LevelData.ChosenLevel         = PreviousLevel;
                LevelDataDependent.LevelData.AllowOtherHand      = PreviouslyDualWielding;

                LevelDataDependent.LevelData.GroupControls.UseAttack(LevelDataDependent.LevelData.ChosenAttack);
                
                // The repeat flag stays set only for dual wielding, so the secondary attack
                // follows.
                InRepeatMode                                     = PreviouslyDualWielding;
                
                break;
            case MemorizedAction.Inventory:
                LevelDataDependent.LevelData.GroupControls.OpenInventory();
                break;
            case MemorizedAction.Move:
                LevelDataDependent.LevelData.GroupControls.Move();
                break;
            case MemorizedAction.EndTurn:
                LevelDataDependent.LevelData.GroupControls.EndTurn();
                break;
            case MemorizedAction.PassAllTurns:
                LevelDataDependent.LevelData.PassAllTurns();
                break;
            case MemorizedAction.KeepPlaying:
                LevelDataDependent.LevelData.KeepPlaying(true);
                break;
            case MemorizedAction.KeepPlayingAll:
                LevelDataDependent.LevelData.KeepPlayingAll();
                break;
            default:
                return;
        }
    }
    
    /// <summary>
    /// Repeats secondary attack player has previously done.
    /// </summary>
    /// <remarks>
    /// This method checks <see cref="PreviousSecondaryAttack"/> and takes required actions.
    /// </remarks>
    public void RepeatSecondaryAttack()
    {
        if (!InRepeatMode)
        {
            return;
        }

        // Cleared before the attack check, so a missing attack ends repeat mode too.
        InRepeatMode = false;
        
        if (!PreviousSecondaryAttack)
        {
            return;
        }

        StartCoroutine(ActuallyRepeatSecondaryAttack());
    }

	/// <summary>
	/// Repeats the secondary attack after a short delay.
	/// </summary>
	/// <returns>IEnumerator</returns>
	/// <seealso cref="RepeatSecondaryAttack"/>
    private IEnumerator ActuallyRepeatSecondaryAttack()
    {
        // The half-second delay separates the secondary attack from the first.
        yield return new WaitForSeconds(.5f);

        LevelDataDependent.LevelData.ActiveAttackMode    = PreviousAttackMode;
        LevelDataDependent.LevelData.ActiveHand          = PreviousSecondaryHand;
        LevelDataDependent.LevelData.FindActiveWeapon(LevelDataDependent.LevelData.ActiveAttackMode);
        LevelDataDependent.LevelData.ChosenAttack        = PreviousSecondaryAttack;
        LevelDataDependent.LevelData.ChosenLevel         = PreviousSecondaryLevel;
        
        LevelDataDependent.LevelData.GroupControls.UseAttack(LevelDataDependent.LevelData.ChosenAttack);
    }
}
