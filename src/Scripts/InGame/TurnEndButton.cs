/*
 * A short press ends the turn; a long press shifts the contained buttons left and asks to confirm
 * passing all turns.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Turn End Button", 1)]
public class TurnEndButton : LongPressButton
{
	public override void LongPress()
	{
		base.LongPress();

		float absChatOffset = -ResizeAndAlignButton.RectTransform.sizeDelta.x * 1.4f;
		// Takes the further-left offset, e.g. width 100 at x -100 gives min(-140, -190) = -190.
		float finalOffset = Mathf.Min(absChatOffset, ResizeAndAlignButton.RectTransform.anchoredPosition3D.x - ResizeAndAlignButton.RectTransform.sizeDelta.x * 0.9f);
		LevelData.ContainedButtons.anchoredPosition3D = new Vector3(finalOffset, LevelData.ContainedButtons.anchoredPosition3D.y, LevelData.ContainedButtons.anchoredPosition3D.z);

		LevelData.PassAllTurnsConfirmation();
	}

	public override void ShortPress()
	{
		LevelData.GroupControls.EndTurn();
	}
}
