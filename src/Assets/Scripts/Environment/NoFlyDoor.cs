/*
 * A door that, on each round, closes while the dragon transport or any flying, non-ground-bound
 * enemy is within NoFlyRadius of it, and opens otherwise.
 */
using UnityEngine;
using UnityEngine.Rendering;

[AddComponentMenu ("Seven Mages/Game/No-Fly Door")]
public class NoFlyDoor : Door
{
    public int NoFlyRadius = 12;

    public override void OnEnable ()
    {
        base.OnEnable ();

        if (!LevelData.RoundActionReceivers.Contains (this))
            LevelData.RoundActionReceivers.Add (this);
    }

    public override void DoRoundAction ()
    {
        base.DoRoundAction ();

        // The dragon transport is checked first; the first enemy found in range ends the scan.
        if (LevelData.DragonTransport && IsInRange (LevelData.DragonTransport)) {
            CloseOrReturn ();
            return;
        }

        for (var i = 0; i < LevelData.Enemies.Count; i++) {
            var enemy = LevelData.Enemies [i];
            if (enemy.CanFly && !enemy.IsGroundBound && IsInRange (enemy)) {
                CloseOrReturn ();
                return;
            }
        }

        OpenOrMove ();
    }

    /// <summary>
    /// Measures to where the subject is heading: the parent's SmoothTools TargetTransform if it has
    /// one, else the parent itself; without a parent, the subject's TargetTransform, or failing
    /// that its transform. A distance of exactly 12 with radius 12 counts as in range.
    /// </summary>
    private bool IsInRange (AnchoredItem subject)
    {
        var transform = subject.transform.parent
            ? subject.transform.parent.GetComponent<SmoothTools>() && subject.transform.parent.GetComponent<SmoothTools>().TargetTransform ? subject.transform.parent.GetComponent<SmoothTools>().TargetTransform : subject.transform.parent
            : subject.TargetTransform ? subject.TargetTransform : subject.transform;

        return Vector3.Distance (this.transform.position, transform.position) <= NoFlyRadius;
    }

    protected void OnDrawGizmosSelected ()
    {
        // Draws the no-fly radius in the editor when the door is selected.
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere (transform.position, NoFlyRadius);
    }
}
