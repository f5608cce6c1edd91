/*
 * Shows one hint at a time, cycling through rows loaded from a JSON text resource. Each
 * ShowMessage shows the row at the saved TooltipIndex, then advances and saves that index, so the
 * next call shows the following hint. CheckDependencies loads the rows and finds the Text child if
 * either is missing.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class Tooltip : LevelDataDependent
{
	// This component displays text for information messages

	public class TooltipRow
	{
		public string RowId;
		public string TextKey;
	}

	public Text Text;

	private List<TooltipRow> _parsedRows = new List<TooltipRow>();

	public void Init()
	{
		string jsonText = ((TextAsset)Resources.Load("Tooltip/Tooltip", typeof(TextAsset))).text;
		if (!jsonText.StartsWith("["))
		{
			// If the asset has text around the array, keep only the span from the first '[' to the
			// last ']' inclusive.
			int startIndex = jsonText.IndexOf("[");
			int endIndex = jsonText.LastIndexOf("]") + 1;
			jsonText = jsonText.Substring(startIndex, endIndex - startIndex);
		}
		_parsedRows = JsonConvert.DeserializeObject<List<TooltipRow>>(jsonText);
	}

	public void ShowMessage()
	{
		CheckDependencies();

		if (_parsedRows.Count <= 0)
		{
			return;
		}

		// Wraps back to the first row once the index runs past the end, e.g. 3 rows with index 3
		// shows row 0.
		if (_parsedRows.Count <= LevelData.UserSettings.TooltipIndex)
		{
			LevelData.UserSettings.TooltipIndex = 0;
		}
		Text.text = LevelData.GetText("system_tooltip") + " " + LevelData.GetText(_parsedRows[LevelData.UserSettings.TooltipIndex].TextKey);
		LevelData.UserSettings.TooltipIndex++;
		LevelData.SaveSettings();
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();

		if (_parsedRows == null || _parsedRows.Count <= 0)
		{
			Init();
		}
		if (Text == null)
		{
			Text = GetComponentInChildren<Text>();
			Text.fontSize = Mathf.RoundToInt(Screen.height * 0.075f);
		}
	}
}
