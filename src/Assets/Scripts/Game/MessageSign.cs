/*
 * After the base click action, shows the text looked up by the DisplayText key as a toast; an
 * empty key shows nothing.
 */
using UnityEngine;

// displays toast on click
[AddComponentMenu("Seven Mages/Game/Message Sign")]
public class MessageSign:ClickableEnvironmentItem
{
	public string DisplayText;

	public override void OnItemClicked()
	{
		base.OnItemClicked();
		if (!string.IsNullOrEmpty(DisplayText))
		{
			LevelDataDependent.LevelData.ShowToast(LevelDataDependent.LevelData.GetText(DisplayText), 5);
		}
	}
}
