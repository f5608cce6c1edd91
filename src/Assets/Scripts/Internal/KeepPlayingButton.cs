/*
 * Turn-button variant: a long press slides the contained buttons left and asks to confirm keep
 * playing for all, while a short press keeps playing for the active player.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Keep Playing Button", 1)]
public class KeepPlayingButton : LongPressButton {
	public override void LongPress() {
		base.LongPress();
		// make space for extra buttons:
		float extraSpace = -ResizeAndAlignButton.RectTransform.sizeDelta.x * 1.4f;
		// Mathf.Min picks the farther-left target; with width 100 and x 0 that is -140 rather than
		// -90.
		float newX = Mathf.Min(extraSpace,
			ResizeAndAlignButton.RectTransform.anchoredPosition3D.x - ResizeAndAlignButton.RectTransform.sizeDelta.x * 0.9f
		);
		LevelData.ContainedButtons.anchoredPosition3D = new Vector3(newX,
			LevelData.ContainedButtons.anchoredPosition3D.y,
			LevelData.ContainedButtons.anchoredPosition3D.z
		);

		LevelData.KeepPlayingAllConfirmation();
	}
		
	public override void ShortPress() {
		LevelData.ActivePlayer.PreviousAction = PlayerCharacter.MemorizedAction.KeepPlaying;
		LevelData.KeepPlaying(true);
	}
}
