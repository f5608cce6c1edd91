/*
 * A menu button for one attack. A short or long press stores AssignedAttack as
 * LevelData.ChosenAttack and then opens level selection. If the active player cannot use the
 * attack, it returns to action selection instead. A long press also shifts ContainedButtons left
 * before this. VisualizeLevel shows an icon for the highest level the player can use, taken from
 * the list that matches the attack mode and, for magic, the element.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Attack Button", 1)]
public class AttackButton : LongPressButton
{
    [HideInInspector]
    public Image Level;
    [HideInInspector]
    public Attack AssignedAttack;

    /// <summary>
    /// Each list is indexed by attack level; a level without an entry keeps the empty sprite.
    /// </summary>
    public List<Sprite> ManeuverLevelIcons = new List<Sprite>();
    public List<Sprite> MusicLevelIcons = new List<Sprite>();
    public List<Sprite> FireLevelIcons = new List<Sprite>();
    public List<Sprite> WaterLevelIcons = new List<Sprite>();
    public List<Sprite> EarthLevelIcons = new List<Sprite>();
    public List<Sprite> AirLevelIcons = new List<Sprite>();
    public List<Sprite> MindLevelIcons = new List<Sprite>();

    public override void LongPress()
    {
        base.LongPress();

        LevelData.ChosenAttack = AssignedAttack;

        // Example: a button width of 100 gives a target of -140. If the current anchored x is
        // already -200, Min keeps -200, the further-left value.
        float attackLevelPosX = -ResizeAndAlignButton.RectTransform.sizeDelta.x * 1.4f;
        float containedPosX = Mathf.Min(attackLevelPosX, ResizeAndAlignButton.RectTransform.anchoredPosition3D.x);
        LevelData.ContainedButtons.anchoredPosition3D = new Vector3(containedPosX, LevelData.ContainedButtons.anchoredPosition3D.y, LevelData.ContainedButtons.anchoredPosition3D.z);

        // The long and short press differ only in the flag passed to AttackLevelSelection.
        if (!LevelData.ChosenAttack.CanUse(LevelData.ActivePlayer))
            LevelData.ActionSelection();
        else
            LevelData.AttackLevelSelection(false);
    }

    public override void ShortPress()
    {
        LevelData.ChosenAttack = AssignedAttack;

        if (!LevelData.ChosenAttack.CanUse(LevelData.ActivePlayer))
            LevelData.ActionSelection();
        else
            LevelData.AttackLevelSelection(true);
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (Level == null)
        {
            // Expects a child named "Level" that carries an Image.
            Level =ResizeAndAlignButton.RectTransform.FindChild("Level").GetComponent<Image>();
        }
    }

    public void VisualizeLevel()
    {
        Sprite levelSprite = LevelData.EmptySprite;
        int levelToUse = -1;

        // Scans every level and keeps the highest usable index, so if levels 0 and 2 are usable, 2
        // is chosen. If none is usable, the index stays -1 and the empty sprite is shown.
        for (int i = 0; i < AssignedAttack.LevelMultipliers.Length; i++)
        {
            bool usable = AssignedAttack.CanUse(LevelData.ActivePlayer, i);

            if (usable && levelToUse < i)
                levelToUse = i;
        }

        if (levelToUse >= 0)
        {
            switch (LevelData.ActiveAttackMode)
            {
                case LevelData.AttackMode.Physical:
                // Default shares the Physical branch, so any mode not listed uses the maneuver
                // icons.
                default:
                    {
                        if (levelToUse < ManeuverLevelIcons.Count)
                            levelSprite = ManeuverLevelIcons[levelToUse];
                    }
                    break;
                case LevelData.AttackMode.Magic:
                    {
                        // An element without a case leaves the empty sprite.
                        switch (LevelData.ActiveElement)
                        {
                            case Attack.ElementType.Fire:
                                {
                                    if (levelToUse < FireLevelIcons.Count)
                                        levelSprite = FireLevelIcons[levelToUse];
                                }
                                break;
                            case Attack.ElementType.Water:
                                {
                                    if (levelToUse < WaterLevelIcons.Count)
                                        levelSprite = WaterLevelIcons[levelToUse];
                                }
                                break;
                            case Attack.ElementType.Earth:
                                {
                                    if (levelToUse < EarthLevelIcons.Count)
                                        levelSprite = EarthLevelIcons[levelToUse];
                                }
                                break;
                            case Attack.ElementType.Air:
                                {
                                    if (levelToUse < AirLevelIcons.Count)
                                        levelSprite = AirLevelIcons[levelToUse];
                                }
                                break;
                            case Attack.ElementType.Mind:
                                {
                                    if (levelToUse < MindLevelIcons.Count)
                                        levelSprite = MindLevelIcons[levelToUse];
                                }
                                break;
                        }
                    }
                    break;
                case LevelData.AttackMode.Music:
                    {
                        if (levelToUse < MusicLevelIcons.Count)
                            levelSprite = MusicLevelIcons[levelToUse];
                    }
                    break;
            }
        }

        Level.sprite = levelSprite;
    }
}
