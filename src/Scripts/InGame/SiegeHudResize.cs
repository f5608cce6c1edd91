/*
 * When the level is a village siege, stretches this object's rect on enable to fill its parent;
 * otherwise it is left unchanged.
 */
using UnityEngine;

// ReSharper disable once CheckNamespace
public class SiegeHudResize : LevelDataDependent
{
	public override void OnEnable()
	{
		base.OnEnable();

		if (!LevelData.VillageSiege)
		{
			return;
		}

		RectTransform rectTransform = GetComponent<RectTransform>();
		rectTransform.anchorMin = new Vector2(0, 0);
		rectTransform.anchorMax = new Vector2(1, 1);
		rectTransform.pivot = new Vector2(0.5f, 1);

		// Zero offsets with the 0–1 anchors put each edge exactly on the parent's edge.
		rectTransform.offsetMin = new Vector2(0, 0);
		rectTransform.offsetMax = new Vector2(0, 0);
	}
}
