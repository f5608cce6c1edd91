/*
 * A level-choice button. When it is interactable, a click sets ChosenLevel from the button's Order
 * and uses the chosen attack through GroupControls. It then records the attack on the active
 * player as a primary or secondary action. When it is not interactable, the click returns to
 * attack selection for the active hand.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[AddComponentMenu("Seven Mages/Internal/Attack Level Button", 1)]
public class AttackLevelButton : Selectable, IPointerClickHandler
{
    /// <summary>
    /// Static, so every instance shares the single FindObjectOfType lookup.
    /// </summary>
    static LevelData LevelData;

    [HideInInspector]
    public ResizeAndAlignButton ResizeAndAlignButton;

    protected override void OnEnable()
    {
        base.OnEnable();

        CheckDependencies();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (interactable)
        {
            // Order maps in reverse: 0 gives level 2, 1 gives level 1, and 2 gives level 0.
            LevelData.ChosenLevel = (2 - ResizeAndAlignButton.Order);
            LevelData.GroupControls.UseAttack(LevelData.ChosenAttack);

            LevelData.ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.Attack;

            if (!LevelData.SecondaryAttack)
            {
                LevelData.ActivePlayer.PreviousHand = LevelData.ActiveHand;
                LevelData.ActivePlayer.PreviousAttack = LevelData.ChosenAttack;
                LevelData.ActivePlayer.PreviousLevel = LevelData.ChosenLevel;
                LevelData.ActivePlayer.PreviouslyDualWielding = false;
            }
            else
            {
                LevelData.ActivePlayer.PreviousSecondaryHand = LevelData.ActiveHand;
                LevelData.ActivePlayer.PreviousSecondaryAttack = LevelData.ChosenAttack;
                LevelData.ActivePlayer.PreviousSecondaryLevel = LevelData.ChosenLevel;
                LevelData.ActivePlayer.PreviouslyDualWielding = true;
            }

            // The music mode overwrites the recorded action with KeepPlaying after the attack
            // details are stored.
            if (LevelData.ActiveAttackMode == LevelData.AttackMode.Music)
                LevelData.ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.KeepPlaying;
        }
        else
        {
            LevelData.AttackSelection((int)LevelData.ActiveHand);
        }
    }

    public void CheckDependencies()
    {
        if (LevelData == null)
            LevelData = FindObjectOfType<LevelData>();

        if (ResizeAndAlignButton == null)
            ResizeAndAlignButton = GetComponent<ResizeAndAlignButton>();
    }
}
