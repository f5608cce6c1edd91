/*
 * Invisible grid-cell trigger that asks for a quick save when a living character enters its cell
 * during a round, but only with autosave on and after the group has moved in this level. OnEnable
 * hides it and registers it for round actions. Each DoRoundAction then compares this round's
 * occupation with the last one.
 */
using UnityEngine;

/// <summary>
/// Forces an autosave when player gets in.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Autosave Trigger")]
public class AutosaveTrigger : EnvironmentItem
{
    /// <summary>
    /// Local cache for round-to-round occupation.
    /// </summary>
    private bool _occupiedLastTime;

    public AutosaveTrigger()
    {
    }

    public override void OnEnable()
    {
        base.OnEnable();

        // Nothing is drawn and the item is not animated, because it only watches its own cell.
        ToggleRenderers(false);

        AnimatePosition = false;
        AnimateRotation = false;
        Renderers = null;

        if (LevelData)
        {
            LevelData.CheckDependencies();
            // The Contains check keeps repeated enables from adding it twice, which would run
            // DoRoundAction more than once per round.
            if (!LevelData.RoundActionReceivers.Contains(this))
                LevelData.RoundActionReceivers.Add(this);
        }
    }

    public override void DoRoundAction()
    {
        base.DoRoundAction();

        CheckDependencies();

        if (LevelData && LevelData.UserSettings.AutoSave && LevelData.GroupControls && LevelData.GroupControls.MovedInThisLevel)
        {
            bool occupied = false;
            for (int i = 0; i < LevelData.Characters.Count; i++)
            {
                Character character = LevelData.Characters[i];
                if (!character)
                {
                    continue;
                }
                // The character's grid coordinates are refreshed before its floor and cell are
                // compared below.
                character.UpdateFutureCoordinates();

                // note that for some reason, character may not get hurt, still in this position
                if (character.GetHealth() > 0 && character.FloorNumber == FloorNumber && character.GridX == GridX && character.GridZ == GridZ)
                {
                    occupied = true;
                    break;
                }
            }

            // A save happens only when the cell goes from empty to occupied. Standing on it for
            // several rounds saves once, and leaving resets the flag so that coming back saves
            // again.
            if (occupied != _occupiedLastTime)
            {
                _occupiedLastTime = occupied;

                if (occupied)
                {
                    GlobalData.Instance.QuickSave(true);
                }
            }
        }
    }

    public void OnDrawGizmos()
    {
        Gizmos.color = new Color(Color.blue.r, Color.blue.g, Color.blue.b, 0.5f);
        Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1);
    }
}
