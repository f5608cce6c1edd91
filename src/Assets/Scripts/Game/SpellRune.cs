using UnityEngine;
using System;
using Newtonsoft.Json;

[AddComponentMenu("Seven Mages/Game/Spell Rune")]
public class SpellRune : InventoryItem
{
    public Attack AttachedSpell;

    public override void OnEnable()
    {
        base.OnEnable();
        
        Consumable = true; // needs to be set before the frame went thru so we have the inventory check before it disappears
    }

    public override void OnConsume()
    {
        base.OnConsume();

        // Spells are keyed by DisplayName, so a rune for a known spell adds nothing and shows no
        // toast.
        if (AttachedSpell && !LevelData.LearnedSpells.Contains(AttachedSpell.DisplayName))
        {
            LevelData.LearnedSpells.Add(AttachedSpell.DisplayName);
            
            LevelData.ShowToast(string.Format(LevelData.GetText("spell_learned"), LevelData.GetText(AttachedSpell.DisplayName)), 3.0f);
            
            LevelData.Tutorial.FireEvent("learn_spell_from_rune");
            
            LevelData.OnSpellLearned(AttachedSpell.DisplayName);
        }
    }
}
