/*
 * On click, adds each configured log text to the level's log entries, skipping texts already
 * there; every new entry shows a toast and marks the log unread.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// log additions
[AddComponentMenu("Seven Mages/Game/Log On Click")]
public class LogOnClick : ClickableItem
{
	public List<String> LogTexts = new List<String>();
	
	[NonSerialized]
	private bool _dependenciesChecked;
	
	public override void OnItemClicked()
	{
		for (int i = 0; i < LogTexts.Count; i++)
		{
			string logText = LogTexts[i];
			if (!LevelDataDependent.LevelData.LogEntries.Contains(logText))
			{
				LevelDataDependent.LevelData.LogEntries.Add(logText);
				LevelDataDependent.LevelData.ShowToast(LevelDataDependent.LevelData.GetText("system_new_log_entry"), 2);
				LevelDataDependent.LevelData.UnreadLog = true;
			}
		}
	}
}
