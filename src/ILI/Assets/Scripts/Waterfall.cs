/*
 * A trap door variant for waterfalls. Its target is the block about 0.75 squares to its local
 * left, and its safe block is 1.25 squares to its right. Both are looked up two frames after
 * enable, and Target becomes the floor item of the target block. Falling waits the given time and
 * then calls ActualFallDown. Teleporting sets the subject moving, raised first, to the centre of
 * the target block. For the group's controls it then hands input back after the wait.
 */
using UnityEngine;

using System.Collections;
using System.Collections.Generic;

using System;
using Newtonsoft.Json;






using Random = UnityEngine.Random;

[AddComponentMenu("AlvaNex/Game/Waterfall")]
public class Waterfall : TrapDoor
{
    [HideInInspector]
    public BuildingBlock SafeBlock;

    public bool Inverted;

    public override void OnEnable()
    {
        base.OnEnable();
        StartCoroutine(AssignTargetLater());
    }

    IEnumerator AssignTargetLater()
    {
        yield return new WaitForEndOfFrame();
        // The lookups run only after two frames have ended, so until then TargetBlock, SafeBlock
        // and Target keep their earlier values.
        yield return new WaitForEndOfFrame();

        TargetBlock = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.left * LevelData.SquareSize * 0.75f));
        SafeBlock = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.right * LevelData.SquareSize * 1.25f));

        if (TargetBlock)
            Target = TargetBlock.FindItemWithType(ItemType.Floor);
    }

    public override IEnumerator WaitAndFallDown(SmoothTools subject, float waitTime)
    {
        yield return new WaitForSeconds(waitTime);

        ActualFallDown(subject, 0f, false);
    }

    protected override IEnumerator WaitAndTeleportSubject(SmoothTools subject, float waitTime)
    {
        subject.ElevateFirst = true;
        subject.SetTargetPosition(TargetBlock.GetCenterPosition(true, subject));

        yield return new WaitForSeconds(waitTime);

        // Only the group's controls get user input re-enabled; other subjects just move.
        if (subject is GroupControls)
            LevelData.GroupControls.DisableUserInput = false;
    }
}
