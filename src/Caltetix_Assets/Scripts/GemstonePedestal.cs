using UnityEngine;

/// <summary>
/// Holds a gemstone that is handed to the player when clicked.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Gemstone Pedestal")]
public class GemstonePedestal : ClickableEnvironmentItem
{
    /// <summary>
    /// The game object that will disappear once the gemstone is taken out.
    /// </summary>
    public GameObject InnerGemstone;

    /// <summary>
    /// When this is set, taking the gemstone requires an equipped item with the same prefab path.
    /// Without one, the player takes full damage.
    /// </summary>
    public InventoryItem ProtectiveItem;
    
    /// <summary>
    /// Sets <c>DisableInteractionsWithoutItem</c> to <c>false</c>.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // to enable case placement in the converter level, we need to disable this field manually
        DisableInteractionsWithoutItem = false;
    }

    // make the inner gemstone visible or invisible
    public override void FixOpenOrMoved()
    {
        base.FixOpenOrMoved();

        if (InnerGemstone)
        {
            InnerGemstone.SetActive(!IsOpenOrMoved);
        }
    }

    /// <summary>
    /// Instantiates an interactable gemstone if applicable and starts the coroutine.
    /// </summary>
    public override void OnItemClicked()
    {
        base.OnItemClicked();

        // A second click while a candidate is present destroys that candidate and closes the
        // pedestal again.
        if (IsOpenOrMoved && RequiredItemCandidate)
        {
            // remove gemstone again
            IsOpenOrMoved = false;
            Destroy(RequiredItemCandidate.gameObject);
        }
        else if (!IsOpenOrMoved)
        {
            // check for the protective item if there is one
            if (ProtectiveItem)
            {
                bool hasProtectiveItem = false;
                
                // check every equipped item of the player
                PlayerCharacter player = LevelData.ActivePlayer;
                foreach (InventoryItem item in player.EquippedItems)
                {
                    // compare by prefab path
                    if (item.PersistentData.PrefabPath == ProtectiveItem.PersistentData.PrefabPath)
                    {
                        hasProtectiveItem = true;
                        break;
                    }
                }

                // don't complete the level
                if (!hasProtectiveItem)
                {
                    // Damage equal to the player's maximum health is applied at once. The early
                    // return keeps the pedestal closed and spawns no gemstone.
                    player.SetScheduledDamage(null, player.GetMaxHealth());
                    player.HandleScheduledDamage();

                    return;
                }
            }
            
            IsOpenOrMoved = true;

            // get the real spawn position and use it
            Vector3 position = InnerGemstone ? InnerGemstone.transform.position : transform.position;
            // The gemstone spawns 1.25 units above the inner gemstone, or above the pedestal when
            // there is none.
            position = new Vector3(position.x, position.y + 1.25f, position.z);
            InventoryItem gemstone = Instantiate(RequiredItem, position,
                InnerGemstone ? InnerGemstone.transform.rotation : transform.rotation) as InventoryItem;
            gemstone.transform.localScale = Vector3.one;

            gemstone.GiveItemToPlayerEventually(LevelData.ActivePlayer);
        }

        // Every path that gets here syncs the inner gemstone's visibility with the new status.
        FixOpenOrMoved();
    }
}
