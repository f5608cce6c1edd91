using UnityEngine;

// A tree that is hollowed out instead of destroyed when broken: the hollow mesh replaces the whole one.
[AddComponentMenu("Seven Mages/Game/Hollow Tree")]
public class HollowTree : BreakableEnvironmentItem
{
    public GameObject WholeMesh;
    public GameObject HollowMesh;

    protected override void Break()
    {
        PersistentData.DoNotDestroy = true;
        base.Break();
        SwitchMesh();
    }

    public void SwitchMesh()
    {
        bool hollow = GetHealth() <= 0;
        if (WholeMesh)
        {
            WholeMesh.SetActive(!hollow);
        }
        if (HollowMesh)
        {
            HollowMesh.SetActive(hollow);
        }
        if (hollow)
        {
            WalkThrough = true;
            ThrowThrough = true;
            if (ParentBlock)
            {
                ParentBlock.ClearCache();
            }
        }
    }
}
