/*
 * Positions an on-screen action button by its Order and Alignment, and slides it in or out as the
 * shared LevelData game state changes. OnEnable sizes the button from LevelData.ButtonSize,
 * computes its resting position, registers it in LevelData.Buttons and snaps it into place with
 * UpdateVisibility(false). UpdateVisibility picks a visibility from the Visibility rule and many
 * LevelData flags, then chooses an on-screen or off-screen target. That target goes to
 * SmoothToolsUi, either directly or through a coroutine that can wait Order frames, or straight to
 * the RectTransform. The same call also sets whether the Selectable is interactable, and equality
 * and hashing depend on Order, Visibility, ExtraId and Alignment.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Resize and Align Button", 1)]
public class ResizeAndAlignButton : LevelDataDependent {
   /// <summary>
   /// Each value selects one rule in the switch of UpdateVisibility, and that switch body, not the
   /// name, decides when the button shows.
   /// </summary>
   public enum ButtonVisibility {
      Always, BaseFightOnly, BasePeaceOnly, ActiveFighterOnly, MovingFighterOnly,
      HandSelection, AttackSelection, AttackLevelSelection, ElementSelection,
      Invisible, ActiveMusicianOnly, ActiveFightingMusicianOnly,
      ActiveRealNonMusicianFighterOnly, ActiveRealFighterOnly, AlwaysExceptFight,
      StandardEnemyTurnOnly, FastEnemyTurnOnly, PassAllTurnsConfirmation, KeepPlayingConfirmation,
      CanPauseMusic, CanResumeMusic, ActiveAndMovingPlayerOnly
   }

   /// <summary>
   /// BottomRight falls into the default branch of both position switches and is the only alignment
   /// raised above the control arrows; Contained buttons hide below LevelData.ContainedButtons.
   /// </summary>
   public enum ButtonAlignment {
      BottomRight, CenterRight, Contained
   }

   /// <summary>
   /// Checked in UpdateVisibility only after the stun rule has left the button interactable; None
   /// leaves that result unchanged.
   /// </summary>
   public enum InteractibilityCondition {
      None, HasInstrument, NotWerewolf, CanAttackPhysically
   }

   /// <summary>
   /// Slot index counted from the anchor: each step shifts the button by 0.9 ButtonSize, and for
   /// rich animation the same number is the count of frames to wait, which staggers the buttons.
   /// </summary>
   public int Order;
   public ButtonVisibility Visibility;
   /// <summary>
   /// When true and the button is visible, a stunned active player makes it non-interactable.
   /// </summary>
   public bool DisableIfStunned;
   public string Text;
   [HideInInspector]
   public RectTransform RectTransform;
   [HideInInspector]
   public SmoothToolsUi SmoothToolsUi;
   [HideInInspector]
   public Selectable Button;
   /// <summary>
   /// Resting on-screen position computed in OnEnable; the hidden positions are derived from it by
   /// mirroring.
   /// </summary>
   private Vector3 _buttonPosition;
   public ButtonAlignment Alignment;
   public InteractibilityCondition AdditionalCondition;
   public bool RichAnimation;
   [HideInInspector]
   public bool Visible;
   /// <summary>
   /// Time.time of the last hide, used to skip the overshoot animation when the button reappears
   /// within 0.25 seconds.
   /// </summary>
   private float _hiddenLastTime;

   [HideInInspector]
   public string ExtraId;

   public override void OnEnable() {
      base.OnEnable();
      Button = GetComponent<Selectable>();
      RectTransform = GetComponent<RectTransform>();
      SmoothToolsUi = GetComponent<SmoothToolsUi>();
      if (SmoothToolsUi) {
         SmoothToolsUi.SmoothingEnabled = true;
         SmoothToolsUi.AnimatePosition = true;
         SmoothToolsUi.OvershootPosition = RichAnimation;
         // Contained buttons move at 40 instead of 20, twice as fast as the others.
         SmoothToolsUi.MovementSpeedCoefficient = Alignment == ButtonAlignment.Contained ? 40 : 20;
         SmoothToolsUi.CheckDependencies();
      }
      // LevelData could have changed since last OnEnable(), so we update our position as well
      switch (Alignment) {
         default:
            // Example with ButtonSize 100 and Order 2: x = -2*90 - 50 = -230 and y = 55, so each
            // higher Order steps the button further left.
            _buttonPosition = new Vector3(-Order * (LevelData.ButtonSize * 0.9f) - LevelData.ButtonSize * 0.5f, LevelData.ButtonSize * 0.55f, 0);
            break;
         case ButtonAlignment.Contained:
            // Same horizontal step as the default, but y is 0, which puts the button on the anchor
            // line of its parent.
            _buttonPosition = new Vector3(-Order * (LevelData.ButtonSize * 0.9f) - LevelData.ButtonSize * 0.5f, 0, 0);
            break;
         case ButtonAlignment.CenterRight:
            if (LevelData.IsMobile()) {
               // Buttons stack downward from near the top: with ButtonSize 100, Order 1 and
               // Screen.height 1000, y = -90 + 1000 - 140 = 770; on non-mobile the extra quarter
               // screen lowers this to 520.
               _buttonPosition = new Vector3(-(LevelData.ButtonSize * 0.5f), -Order * (LevelData.ButtonSize * 0.9f) + Screen.height - LevelData.ButtonSize * 1.4f, 0);
            } else {
               _buttonPosition = new Vector3(-(LevelData.ButtonSize * 0.5f), -Order * (LevelData.ButtonSize * 0.9f) + Screen.height - LevelData.ButtonSize * 1.4f - Screen.height*0.25f, 0);
            }
            break;
      }

      RectTransform.localScale = new Vector3(1, 1, 1);
      RectTransform.sizeDelta = new Vector2(LevelData.ButtonSize, LevelData.ButtonSize);
      RectTransform.anchoredPosition3D = _buttonPosition;
      // Skips registration when an equal button is already listed, so enabling the button again
      // does not add a duplicate.
      if (!LevelData.Buttons.Contains(this)) {
         LevelData.Buttons.Add(this);
      }

      // Non-animated call, so the button snaps straight to its correct shown or hidden place.
      UpdateVisibility(false);
   }

   /// <summary>
   /// Safe to call repeatedly: animate false jumps to the target, true lets SmoothToolsUi move
   /// there. The result stays false when there is no LevelData or while an overlay is shown.
   /// </summary>
   public virtual void UpdateVisibility(bool animate) {

      bool shouldBeVisible = false;
      if (LevelData && !LevelData.OverlayShown) {
         // While sleeping or during an attack, only Always buttons show, through the else branch
         // below.
         if (!LevelData.Sleeping && !LevelData.AttackInProgress) {
            switch (Visibility) {
               // Unlike the Real variants, this rule also accepts ManualFightMode, and it requires
               // the active player to have no music player.
               case ButtonVisibility.ActiveFighterOnly:
                  shouldBeVisible = ((LevelData.FightMode || LevelData.ManualFightMode) &&
                                     LevelData.GroupControls.FightButtonsEnabled &&
                                     LevelData.GetCurrentFighter(true) is PlayerCharacter &&
                                     !LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                     !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel &&
                                     !LevelData.GetMusicPlayerOfCharacter(LevelData.ActivePlayer)) && !LevelData.AllowOtherHand;
                  break;
               // Only in automatic fight (FightMode without ManualFightMode); calls
               // GetCurrentFighter without the true argument the other rules pass.
               case ButtonVisibility.MovingFighterOnly:
                  shouldBeVisible = LevelData.FightMode && !LevelData.ManualFightMode &&
                                    (LevelData.GroupControls.FightButtonsEnabled ||
                                     LevelData.GroupControls.FightMovementEnabled) && (
                                        LevelData.GetCurrentFighter() is PlayerCharacter &&
                                        !LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                        !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel &&
                                        LevelData.GroupControls.FightMovementEnabled) && !LevelData.AllowOtherHand;
                  break;
               case ButtonVisibility.BaseFightOnly:
                  shouldBeVisible = (LevelData.FightMode || LevelData.ManualFightMode) &&
                                    (!LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                     !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel) && !LevelData.AllowOtherHand;
                  break;
               case ButtonVisibility.BasePeaceOnly:
                  shouldBeVisible = !LevelData.FightMode && !LevelData.ManualFightMode &&
                                    (!LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                     !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel) && !LevelData.AllowOtherHand;
                  break;
               // Unlike the base rules, hand choice is shown even when AllowOtherHand is set.
               case ButtonVisibility.HandSelection:
                  shouldBeVisible = (LevelData.FightMode || LevelData.ManualFightMode) &&
                                    (LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                     !LevelData.ChoosingAttack) && !LevelData.ChoosingAttackLevel;
                  break;
               // Stays visible through both attack choice and attack-level choice;
               // AttackLevelSelection below shows only for the latter.
               case ButtonVisibility.AttackSelection:
                  shouldBeVisible = (LevelData.FightMode || LevelData.ManualFightMode) &&
                                      (!LevelData.ChoosingHand && !LevelData.ChoosingElement) &&
                                      (LevelData.ChoosingAttack || LevelData.ChoosingAttackLevel);
                  break;
               case ButtonVisibility.AttackLevelSelection:
                  shouldBeVisible = (LevelData.FightMode || LevelData.ManualFightMode) &&
                                      (!LevelData.ChoosingHand && !LevelData.ChoosingElement) && 
                                      LevelData.ChoosingAttackLevel;
                  break;
               case ButtonVisibility.ElementSelection:
                  shouldBeVisible = (LevelData.FightMode || LevelData.ManualFightMode) &&
                                      (!LevelData.ChoosingHand && LevelData.ChoosingElement &&
                                       !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel) && !LevelData.AllowOtherHand;
                  break;
               case ButtonVisibility.Invisible:
                  shouldBeVisible = false;
                  break;
               case ButtonVisibility.Always:
                  shouldBeVisible = true;
                  break;
               case ButtonVisibility.ActiveMusicianOnly:
                  // Shown in peace, in manual fight, or on a player's turn in automatic fight,
                  // whenever the active player has a music player.
                  shouldBeVisible = LevelData.GetMusicPlayerOfCharacter(LevelData.ActivePlayer) && (!LevelData.FightMode || LevelData.ManualFightMode || LevelData.GetCurrentFighter(true) is PlayerCharacter) && !LevelData.AllowOtherHand;
                  break;
               case ButtonVisibility.ActiveFightingMusicianOnly:
                  shouldBeVisible = ((LevelData.FightMode && !LevelData.ManualFightMode &&
                                     LevelData.GroupControls.FightButtonsEnabled &&
                                     LevelData.GetCurrentFighter(true) is PlayerCharacter &&
                                     !LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                     !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel &&
                                     LevelData.GetMusicPlayerOfCharacter(LevelData.ActivePlayer))) && !LevelData.AllowOtherHand;
                  break;
               case ButtonVisibility.ActiveRealNonMusicianFighterOnly:
                  shouldBeVisible = (LevelData.FightMode && !LevelData.ManualFightMode &&
                                     LevelData.GroupControls.FightButtonsEnabled &&
                                     LevelData.GetCurrentFighter(true) is PlayerCharacter &&
                                     !LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                     !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel &&
                                     !LevelData.GetMusicPlayerOfCharacter(LevelData.ActivePlayer)) && !LevelData.AllowOtherHand;
                  break;
               case ButtonVisibility.ActiveRealFighterOnly:
                  shouldBeVisible = (LevelData.FightMode && !LevelData.ManualFightMode &&
                                     LevelData.GroupControls.FightButtonsEnabled &&
                                     LevelData.GetCurrentFighter(true) is PlayerCharacter &&
                                     !LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                     !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel) && !LevelData.AllowOtherHand;
                  break;
               case ButtonVisibility.AlwaysExceptFight:
                  // Visible everywhere except automatic fight.
                  shouldBeVisible = !LevelData.FightMode || LevelData.ManualFightMode;
                  break;
               // TargetSpeed at or below 1 counts as standard and above 1 as fast, so on an
               // enemy's automatic-fight turn exactly one of these two buttons shows.
               case ButtonVisibility.StandardEnemyTurnOnly:
                  shouldBeVisible = LevelData.FightMode && !LevelData.ManualFightMode &&
                                     LevelData.GetCurrentFighter(true) is Enemy && LevelData.TargetSpeed <= 1;
                  break;
               case ButtonVisibility.FastEnemyTurnOnly:
                  shouldBeVisible = LevelData.FightMode && !LevelData.ManualFightMode &&
                                     LevelData.GetCurrentFighter(true) is Enemy && LevelData.TargetSpeed > 1;
                  break;
               case ButtonVisibility.PassAllTurnsConfirmation:
                  shouldBeVisible = LevelData.FightMode && !LevelData.ManualFightMode &&
                                    LevelData.GroupControls.FightButtonsEnabled &&
                                    LevelData.GetCurrentFighter(true) is PlayerCharacter &&
                                    LevelData.ConfirmingPassAllTurns;
                  break;
               case ButtonVisibility.KeepPlayingConfirmation:
                  shouldBeVisible = LevelData.FightMode && !LevelData.ManualFightMode &&
                                    LevelData.GroupControls.FightButtonsEnabled &&
                                    LevelData.GetCurrentFighter(true) is PlayerCharacter &&
                                    LevelData.ConfirmingKeepPlayingAll;
                  break;
               case ButtonVisibility.CanPauseMusic:
                  // Pause is offered while any music player is active; resume only when none is
                  // active and some are paused, so the two never show together.
                  shouldBeVisible = (!LevelData.FightMode || LevelData.ManualFightMode) && LevelData.MusicPlayers.Count > 0;
                  break;
               case ButtonVisibility.CanResumeMusic:
                  // Resume is also allowed on the first fight turn.
                  shouldBeVisible = (!LevelData.FightMode || LevelData.ManualFightMode || LevelData.IsFirstTurn) && LevelData.MusicPlayers.Count <= 0 && LevelData.PausedMusicPlayers.Count > 0;
                  break;
               case ButtonVisibility.ActiveAndMovingPlayerOnly:
                  shouldBeVisible = LevelData.FightMode && !LevelData.ManualFightMode &&
                                    (LevelData.GroupControls.FightButtonsEnabled ||
                                     LevelData.GroupControls.FightMovementEnabled) && (
                                        LevelData.GetCurrentFighter(true) is PlayerCharacter &&
                                        !LevelData.ChoosingHand && !LevelData.ChoosingElement &&
                                        !LevelData.ChoosingAttack && !LevelData.ChoosingAttackLevel) && !LevelData.AllowOtherHand;
                  break;
            }
         } else {
            shouldBeVisible = Visibility == ButtonVisibility.Always;
         }
      }

      // Boss mode trumps any visibility, including Always
      if (shouldBeVisible && LevelData.BossDefeated) {
         shouldBeVisible = false;
      }


      // This check and the boss check above read LevelData only once shouldBeVisible is true, and
      // the first block sets it only when LevelData exists.
      if (shouldBeVisible) {
         shouldBeVisible = LevelData.GetLivingPlayersCount() > 0;
      }

      Vector3 targetPosition = RectTransform.anchoredPosition3D;
      if (shouldBeVisible) {
         // Example: with control arrows 150 high, a BottomRight button resting at y 55 rises to y
         // 205.
         if (LevelData.UserSettings.ControlArrows &&
             Alignment == ButtonAlignment.BottomRight &&
             LevelData.ControlArrows && LevelData.ControlArrows.gameObject.activeSelf) {
            // Align atop the control arrows
            targetPosition = new Vector3(_buttonPosition.x,
                _buttonPosition.y + LevelData.ControlArrows.sizeDelta.y, 0);
         } else {
            targetPosition = _buttonPosition;
         }
      } else {
         // Hidden targets move the button to the other side of its anchor: BottomRight mirrors y
         // (55 becomes -55), CenterRight mirrors x (-50 becomes 50), and Contained drops by the
         // container's y position plus its height.
         switch (Alignment) {
            default:
               targetPosition = new Vector3(_buttonPosition.x, -_buttonPosition.y, 0);
               break;
            case ButtonAlignment.Contained:
               if (LevelData.ContainedButtons) {
                  targetPosition = new Vector3(_buttonPosition.x, -LevelData.ContainedButtons.anchoredPosition3D.y
                      - LevelData.ContainedButtons.sizeDelta.y, 0);
               } else {
                  targetPosition = new Vector3(_buttonPosition.x, -_buttonPosition.y, 0);
               }
               break;
            case ButtonAlignment.CenterRight:
               targetPosition = new Vector3(-_buttonPosition.x, _buttonPosition.y, 0);
               break;
         }
      }

      if (!shouldBeVisible && Visible) {
         // Became hidden
         _hiddenLastTime = Time.time;
      }
      Visible = shouldBeVisible;

      // Without an active SmoothToolsUi, the position is written directly with no animation.
      if (SmoothToolsUi && SmoothToolsUi.gameObject.activeSelf) {
         if (animate) {
            // Overshoot needs all of these: the button is shown, RichAnimation is set, it is
            // either outside automatic fight or the first overshoot of that fight, and it has been
            // hidden for more than 0.25 seconds, so a quick hide and show does not bounce.
            if (shouldBeVisible && RichAnimation &&
                (!LevelData.FightMode || LevelData.ManualFightMode || !LevelData.RichAnimationPlayedThisFight) &&
                Time.time - _hiddenLastTime > 0.25f) {
               // A little overshoot adds personality
               LevelData.RichAnimationPlayedThisFight = true;
               SmoothToolsUi.OvershootPosition = true;
               if (LevelData) {
                  // Runs on LevelData rather than on this button and waits Order frames, so
                  // buttons arrive one after another; with Order 3 the target is set after three
                  // end-of-frame waits.
                  LevelData.StartCoroutine(StartAnimationLater(targetPosition, Order, shouldBeVisible));
               }
            } else {
               SmoothToolsUi.OvershootPosition = false;
               if (LevelData) {
                  // With a delay of 0 the loop is skipped, and the target is set during the
                  // StartCoroutine call itself.
                  LevelData.StartCoroutine(StartAnimationLater(targetPosition, 0, shouldBeVisible));
               }
            }
         } else {
            // Same set-then-Skip path used for the initial snap from OnEnable.
            SmoothToolsUi.SetTargetPosition(targetPosition);
            SmoothToolsUi.Skip();
         }
      } else {
         RectTransform.anchoredPosition3D = targetPosition;
      }

      // Attack and attack-level buttons are left alone, and nothing changes without an active
      // player.
      if (Button && LevelData && LevelData.ActivePlayer && !Button.GetComponent<AttackButton>() &&
          !Button.GetComponent<AttackLevelButton>()) {
         // Hidden buttons and buttons not flagged DisableIfStunned stay interactable here; for a
         // visible, flagged button with a stunned player the result is false, and the extra
         // condition is then skipped.
         Button.interactable = !shouldBeVisible || !DisableIfStunned || !LevelData.ActivePlayer.IsStunned();
         if (Button.interactable) {
            // The extra condition overwrites the value but only runs when it is still true, so the
            // net result is both checks combined with AND.
            switch (AdditionalCondition) {
               case InteractibilityCondition.HasInstrument:
                  Button.interactable = LevelData.ActivePlayer.HasMusicalInstrument();
                  break;
               case InteractibilityCondition.NotWerewolf:
                  Button.interactable = !LevelData.ActivePlayer.IsWerewolf();
                  break;
               case InteractibilityCondition.CanAttackPhysically:
                  // Werewolves count as able to attack physically even without a weapon.
                  Button.interactable = LevelData.ActivePlayer.HasPhysicalWeapon() ||
                                        LevelData.ActivePlayer.IsWerewolf();
                  break;
            }
         }
      }

   }

   /// <summary>
   /// Yields delay end-of-frame waits, then hands the target to SmoothToolsUi.
   /// </summary>
   private IEnumerator StartAnimationLater(Vector3 targetPosition, int delay, bool shouldBeVisible) {
      for (int i = 0; i < delay; i ++) {
         yield return new WaitForEndOfFrame();
      }
      SmoothToolsUi.SetTargetPosition(targetPosition);
   }

   /// <summary>
   /// Combines base.Equals with Order, Visibility, ExtraId and Alignment; Text, RichAnimation and
   /// the other settings are ignored.
   /// </summary>
   protected bool Equals(ResizeAndAlignButton other) {
      return base.Equals(other) && Order == other.Order && Visibility == other.Visibility &&
             string.Equals(ExtraId, other.ExtraId) && Alignment == other.Alignment;
   }

   public override bool Equals(object obj) {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      // Requires an exact runtime type match, so a subclass instance never equals a plain
      // ResizeAndAlignButton.
      if (obj.GetType() != GetType()) return false;
      return Equals((ResizeAndAlignButton) obj);
   }

   public override int GetHashCode() {
      // unchecked lets the multiply by 397 wrap on overflow instead of throwing; the hash uses the
      // same fields Equals compares, so equal buttons hash alike.
      unchecked {
         int hashCode = base.GetHashCode();
         hashCode = (hashCode*397) ^ Order;
         hashCode = (hashCode*397) ^ (int) Visibility;
         hashCode = (hashCode*397) ^ (ExtraId != null ? ExtraId.GetHashCode() : 0);
         hashCode = (hashCode*397) ^ (int) Alignment;
         return hashCode;
      }
   }
}
