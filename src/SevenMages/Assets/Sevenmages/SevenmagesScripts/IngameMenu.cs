/*
 * Sizes and labels the in-game menu each time it is enabled. Panel height is half the screen
 * height on computers and 70% otherwise, and width follows a fixed ratio. Title size, button
 * margins and font sizes all scale from that height. Button labels come from LevelData.GetText by
 * the button's object name, and the Save button is kept so UpdateSaveButton can change whether it
 * is interactable.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/In-Game Menu")]
public class IngameMenu : LevelDataDependent
{
	private Button _saveButton;

	[HideInInspector]
	public Image BackgroundImage;

	public override void OnEnable()
	{
		base.OnEnable();

		var panel = transform.FindChild("Panel");

		var panelRect = panel.GetComponent<RectTransform>();

		BackgroundImage = panel.GetComponent<Image>();

		var screenHeight = LevelData.IsComputer() ? Screen.height*0.5f : Screen.height*0.7f;

		// For a 1000-pixel screen on a computer, height is 500 and width is 500/999*768, about
		// 384.4.
		var screenWidth = screenHeight/999*768;

		panelRect.sizeDelta = new Vector2(screenWidth, screenHeight);

		var title = transform.FindChild("Title").GetComponent<Text>();

		// At a height of 500 this gives 35.75, which rounds to 36.
		title.fontSize = Mathf.RoundToInt(screenHeight * 0.0715f);

		title.text = LevelData.GetText("menu");

		var titleRect = title.GetComponent<RectTransform>();

		titleRect.sizeDelta = new Vector2(screenWidth, screenHeight * 0.15f);

		titleRect.anchoredPosition = new Vector2(0, screenHeight * .37f);

		var group = panelRect.GetComponentInChildren<VerticalLayoutGroup>();

		group.spacing = 0;

		var groupRect = group.GetComponent<RectTransform>();

		// offsetMin sets the left and bottom insets and offsetMax the negated right and top
		// insets. The larger top inset leaves room for the title.
		groupRect.offsetMin = new Vector2(screenHeight * 0.064f, screenHeight * 0.0715f);

		groupRect.offsetMax = new Vector2(-screenHeight * 0.064f, -screenHeight * 0.22f);

		foreach (var t in group.GetComponentsInChildren<Text>())
		{
			t.fontSize = Mathf.RoundToInt(screenHeight * 0.057f);

			// The label is chosen by the name of the button the text sits under; texts under other
			// names keep their text.
			switch (t.transform.parent.name)
			{
				case "Save":
					t.text = LevelData.GetText("save");
					_saveButton = t.transform.parent.GetComponent<Button>();
					break;
				case "Load":
					t.text = LevelData.GetText("load");
					break;
				case "Settings":
					t.text = LevelData.GetText("settings");
					break;
				case "MainMenu":
					t.text = LevelData.GetText("main_menu");
					break;
			}
		}

		// Relies on the loop above having found a child named Save.
		UpdateSaveButton();
	}

	public void UpdateSaveButton()
	{
		// The button is interactable only when LevelData exists and it is not blocking saves.
		_saveButton.interactable = LevelData && !LevelData.ShouldBlockSave();
	} 
}
