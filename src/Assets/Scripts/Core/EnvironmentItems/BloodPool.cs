/*
 * Registers each enabled blood pool in the level data's BloodPools list, removes it on destroy,
 * and reports it filled when its Group's blood channel level is above zero.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using System;

[AddComponentMenu("Seven Mages/Game/Blood Pool")]
public class BloodPool : EnvironmentItem
{
    public int Group;

    public override void OnEnable()
    {
        base.OnEnable();
        if (!LevelDataDependent.LevelData.BloodPools.Contains(this))
        {
            LevelDataDependent.LevelData.BloodPools.Add(this);
        }
    }

    public override void OnDestroy()
    {
        LevelDataDependent.LevelData.BloodPools.Remove(this);
        base.OnDestroy();
    }

    public bool IsFilled()
    {
        return LevelDataDependent.LevelData.GetBloodChannelLevel(Group) > 0;
    }
}
