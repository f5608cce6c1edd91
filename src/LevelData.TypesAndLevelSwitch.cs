/*
 * Part of LevelData holding its shared enums, a level-switch menu, projector quality handling, the
 * record for paused music and a lookup of buttons by hash. SwitchLevel opens one menu whose
 * entries each transfer the game to a named level through GlobalData, with the last entry closing
 * the menu through CancelSwitchLevel. CheckProjectors applies the mobile and quality rule from
 * ShouldEnableProjectors to every environment item that has a projector.
 */
using UnityEngine;
using UnityEngine.Events;

public partial class LevelData : MonoBehaviour
{
    public enum PathFindingMode
    {
        ShortestRoute,
        BalancedRoute,
        AnyRoute
    }

    public enum AttackMode
    {
        Physical,
        Magic,
        Music
    }

    public enum FlashMessageMode
    {
        FightStart,
        FightEnd,
        NewRound,
        GameOver
    }

    public enum Hand
    {
        Right,
        Left,
        Both,
        None
    }

    /// <summary>
    /// VillageSiege starts at 1, so the default value 0 names no member.
    /// </summary>
    public enum Minigame
    {
        VillageSiege = 1
    }

    public void SwitchLevel()
    {
        // A menu already open is kept instead of opening a second one; of the menu's actions, only
        // Close clears this field.
        if (_switchLevelBox)
        {
            return;
        }

        // MenuBox.Show pairs labels and actions by position, 17 of each, so adding a level means
        // inserting its label and action at the same index, and Close must stay paired with its
        // own action.
        _switchLevelBox = MenuBox.Show(new[]
        {
            "Bones",
            "Crypt",
            "DarkWood",
            "Dragon",
            "Fish",
            "IceWalls",
            "Mountains",
            "Sea",
            "Ship1",
            "Skeldal",
            "Storm",
            "Swamp",
            "Temple",
            "Town",
            "Village",
            "Wood",
            "Close"
        }, new[]
        {
            new UnityAction(() =>
            {
                // Every level entry requests a transfer with RetainScene set and a zero position,
                // differing only in TargetLevelName.
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Bones",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Crypt",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "DarkWood",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Dragon",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Fish",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "IceWalls",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Mountains",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Sea",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Ship1",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Skeldal",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Storm",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Swamp",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Temple",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Town",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Village",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                GlobalData.Instance.TransferBy(new Teleport.LevelExitData
                {
                    TargetLevelName = "Wood",
                    RetainScene = true
                }, Vector3.zero);
            }), new UnityAction(() =>
            {
                CancelSwitchLevel();
            })
        }, string.Empty);
    }

    void CancelSwitchLevel()
    {
        if (!_switchLevelBox)
        {
            return;
        }

        // Close is called on the menu first, then the field is cleared so SwitchLevel can open a
        // new menu.
        _switchLevelBox.Close();
        _switchLevelBox = null;
    }

    public bool ShouldEnableProjectors()
    {
        // Mobile always gets projectors; elsewhere only quality levels 0 and 1 do, so level 2 and
        // above disable them.
        if (IsMobile())
        {
            return true;
        }

        return QualitySettings.GetQualityLevel() <= 1;
    }

    public void CheckProjectors()
    {
        var shouldEnableProjectors = ShouldEnableProjectors();
        for (var index = 0; index < EnvironmentItems.Count; index++)
        {
            var environmentItem = EnvironmentItems[index];
            // Items without a projector are skipped; each remaining projector is set on every
            // call, not only when the setting changes.
            if (!environmentItem.Projector)
            {
                continue;
            }

            environmentItem.Projector.enabled = shouldEnableProjectors;
        }
    }

    /// <summary>
    /// Holds the same three values as MusicPlayer.PersistentMusicPlayerData's AttackName, PlayerId
    /// and Level.
    /// </summary>
    public class PausedMusicEntry
    {
        public string AttackName;
        public string PlayerId;
        public int Level;
    }

    public ResizeAndAlignButton GetButtonByHash(int buttonHash)
    {
        for (var index = 0; index < Buttons.Count; index++)
        {
            var resizeAndAlignButton = Buttons[index];
            // Destroyed or missing buttons are skipped; the first live button whose GetHashCode
            // equals the argument is returned, otherwise null.
            if (!resizeAndAlignButton || resizeAndAlignButton.GetHashCode() != buttonHash)
            {
                continue;
            }
            
            return resizeAndAlignButton;
        }

        return null;
    }
}
