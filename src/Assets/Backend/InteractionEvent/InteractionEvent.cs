/*
 * Turns text names, such as ones read from level data, into serializable events that pair a scene
 * item with an action and an optional flag. StringsToEventList looks up the items matching a name,
 * parses the action and flag strings once, and gives each matched item its own event carrying that
 * same action and flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Associates an EnvironmentItem with an action that will be invoked by some series of triggers. Think of it as a more
/// limited version of an UnityEvent, ideally data driven.
/// </summary>
[System.Serializable]
public class InteractionEvent {

	public enum EventAction {
		None,
		OpenOrMove,
		CloseOrReturn,
		Toggle,
		SetFlag,
		RemoveFlag,
		ToggleFlag,
		ClearFlags,
	}

	/// <summary>
	/// Each named value is a distinct single bit from 1 to 128, and None is zero.
	/// </summary>
	public enum NamedFlag {
		None = 0,

		Flag1 = 1 << 0,
		Flag2 = 1 << 1,
		Flag3 = 1 << 2,
		Flag4 = 1 << 3,
		Flag5 = 1 << 4,
		Flag6 = 1 << 5,
		Flag7 = 1 << 6,
		Flag8 = 1 << 7,
	}

	public EnvironmentItem Target;

	public EventAction Action;

	public NamedFlag Flag;

	/// <summary>
	/// Parsing ignores case, and null, empty or unknown names fall back to None instead of failing.
	/// A target name matching three items yields three events.
	/// </summary>
	public static List<InteractionEvent> StringsToEventList(LevelData levelData, string targetName, string actionName, string flagName) {

		List<InteractionEvent> events = new List<InteractionEvent>();
		List<EnvironmentItem> items = levelData.FindEnvironmentItemsWithName(targetName);

		EventAction action = EventAction.None;
		NamedFlag flag = NamedFlag.None;

		if(!String.IsNullOrEmpty(actionName)) {
			// Several aliases share one action: for example "Open", "MOVE" and "openormove" all
			// become OpenOrMove.
			switch (actionName.ToLower()) {
			case "openormove":
			case "open":
			case "move":
				action = EventAction.OpenOrMove;
				break;

			case "closeorreturn":
			case "close":
			case "return":
				action = EventAction.CloseOrReturn;
				break;

			case "toggle":
				action = EventAction.Toggle;
				break;

			case "setflag":
				action = EventAction.SetFlag;
				break;
			case "removeflag":
				action = EventAction.RemoveFlag;
				break;
			case "toggleflag":
				action = EventAction.ToggleFlag;
				break;

			case "clearflags":
				action = EventAction.ClearFlags;
				break;

			default:
				action = EventAction.None;
				break;
			}
		}

		if(!String.IsNullOrEmpty(flagName)) {
			// Both spellings, with or without the space, map to the same flag: "Flag 3" and
			// "flag3" both give Flag3, value 4.
			switch (flagName.ToLower()) {
			case "flag1":
			case "flag 1":
				flag = NamedFlag.Flag1;
				break;
			case "flag2":
			case "flag 2":
				flag = NamedFlag.Flag2;
				break;
			case "flag3":
			case "flag 3":
				flag = NamedFlag.Flag3;
				break;
			case "flag4":
			case "flag 4":
				flag = NamedFlag.Flag4;
				break;
			case "flag5":
			case "flag 5":
				flag = NamedFlag.Flag5;
				break;
			case "flag6":
			case "flag 6":
				flag = NamedFlag.Flag6;
				break;
			case "flag7":
			case "flag 7":
				flag = NamedFlag.Flag7;
				break;
			case "flag8":
			case "flag 8":
				flag = NamedFlag.Flag8;
				break;

			default:
				flag = NamedFlag.None;
				break;
			}
		}

		for (int i = 0; i < items.Count; ++i) {
			EnvironmentItem item = items [i];
			events.Add (new InteractionEvent() { Target = item, Action = action, Flag = flag });
		}

		return events;
	}
}
