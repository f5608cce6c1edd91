/*
 * Teleport whose destination is picked from ConditionalTargets using the current environment
 * flags. The first entry whose required flags are all set and whose forbidden flags are not fully
 * set wins. Its Target, the BuildingBlock on the target's parent and its TargetAngle replace the
 * teleport's own. The choice is made at the end of the frame after enabling and again after every
 * flag change; if no entry matches, the previous target stays.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Conditional Teleport")]
public class ConditionalTeleport : Teleport
{
    [System.Serializable]
    public class ConditionalTarget
    {
        public EnvironmentItem Target;
        public List<InteractionEvent.NamedFlag> RequiredFlags;
        public List<InteractionEvent.NamedFlag> ForbiddenFlags;
        public int TargetAngle = -1;
    }
    
    public List<ConditionalTarget> ConditionalTargets;
    
    public override void OnEnable()
    {
        base.OnEnable();

        StartCoroutine(EvaluateConditionsLater());
    }

    private IEnumerator EvaluateConditionsLater()
    {
        // Deferred to the end of the frame, so it runs after that frame's updates.
        yield return new WaitForEndOfFrame();

        EvaluateConditions();
    }

    public void EvaluateConditions()
    {
        for (int i = 0; i < ConditionalTargets.Count; i++)
        {
            ConditionalTarget target = ConditionalTargets[i];
            if (target == null || !target.Target)
            {
                continue;
            }
            
            // Despite its name, satisfied is set when the entry fails and must be skipped.
            bool satisfied = false;
        
            for (int j = 0; j < target.RequiredFlags.Count; j++)
            {
                InteractionEvent.NamedFlag requiredFlag = target.RequiredFlags[j];
                int requiredValue = (int)requiredFlag;
                
                // A flag value may cover several bits and all must be set; value 6 with flags 4
                // gives 4 != 6, so the entry fails.
                if ((PersistentEnvironmentData.CurrentFlags & requiredValue) != requiredValue)
                {
                    satisfied = true;
                    break;
                }
            }

            if (satisfied)
            {
                continue;
            }
        
            for (int j = 0; j < target.ForbiddenFlags.Count; j++)
            {
                InteractionEvent.NamedFlag forbiddenFlag = target.ForbiddenFlags[j];
                int forbiddenValue = (int)forbiddenFlag;
                
                // A forbidden value fails the entry only when all its bits are set; with value 6
                // and flags 4 the entry is still allowed.
                if ((PersistentEnvironmentData.CurrentFlags & forbiddenValue) == forbiddenValue)
                {
                    satisfied = true;
                    break;
                }
            }

            if (satisfied)
            {
                continue;
            }

            Target = target.Target;
            TargetBlock = Target ? Target.transform.parent.GetComponent<BuildingBlock>() : null;
            TargetAngle = target.TargetAngle;
            // Earlier entries take priority because the search stops at the first match.
            break;
        }
    }

    /// <summary>
    /// Each flag change re-evaluates the targets, so the destination follows the flags.
    /// </summary>
    public override void SetFlag(InteractionEvent.NamedFlag namedFlag)
    {
        base.SetFlag(namedFlag);

        EvaluateConditions();
    }
    
    public override void RemoveFlag(InteractionEvent.NamedFlag namedFlag)
    {
        base.RemoveFlag(namedFlag);

        EvaluateConditions();
    }
    
    public override void ToggleFlag(InteractionEvent.NamedFlag namedFlag)
    {
        base.ToggleFlag(namedFlag);

        EvaluateConditions();
    }
    
    public override void ClearFlags()
    {
        base.ClearFlags();

        EvaluateConditions();
    }
}
