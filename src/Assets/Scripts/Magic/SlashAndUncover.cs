/*
 * Applies each target's scheduled damage and marks it uncovered for one round, with a strength
 * chosen by spell level. After a second wait of the same delay, it ends the turn or clears the
 * attack in progress.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Slash and Uncover", 1)]
public class SlashAndUncover : BasicPhysicalAttack
{
    public float[] UncoverLevels = new float[] { 0.25f, 0.5f, 0.75f };

    public override IEnumerator DoVisibleActionLater(float actionDelay, List<Attackable> targets)
    {
		yield return new WaitForSeconds(actionDelay);

        for (int i = 0; i < targets.Count; i++)
        {
            Attackable target = targets[i];

            target.HandleScheduledDamage();
            target.UncoveredForRounds = 1;
            // ChosenLevel indexes UncoverLevels, so with the default three values it must be 0 to
            // 2; for example, level 1 gives 0.5.
            target.UncoverValue = UncoverLevels[LevelDataDependent.LevelData.ChosenLevel];
            
            if (target is Enemy)
                ((Enemy)target).UpdateStats();
        }
		
		yield return new WaitForSeconds(actionDelay);
		
		if (LevelDataDependent.LevelData.CastedInFightMode)
			LevelDataDependent.LevelData.FinishTurn();
		else
			LevelDataDependent.LevelData.AttackInProgress = null;
	}
}
