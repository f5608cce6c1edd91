using UnityEngine;

/// <summary>
/// Environment item that has a glowing sphere spit out after open call.
/// </summary>
[AddComponentMenu("Seven Mages/Game/Glowing Sphere Spear")]
public class GlowingSphereSpear : ClickableEnvironmentItem
{
    /// <summary>
    /// The glowing sphere that is shown once the spear has been opened.
    /// </summary>
    public GameObject InnerSphere;

    /// <summary>
    /// The block that is used to move the local x origin of the EnvironmentItem.
    /// Type is BuildingBlock instead of a similar component name to smoothly work
    /// with nested blocks (e. g. BlockFloor instead of BlockFloorInner).
    /// </summary>
    [HideInInspector]
    public BuildingBlock FeedingBlock;

    /// <summary>
    /// Adds this spear to the list of active spears.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();

        // register this spear in the level data
        if (!LevelData.Spears.Contains(this))
        {
            LevelData.Spears.Add(this);
        }
    }

    // remove yourself
    public override void OnDestroy()
    {
        LevelData.Spears.Remove(this);

        base.OnDestroy();
    }
    
	// show or hide the sphere, depending on the status
	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();
        
        // show the sphere only if the spear is opened
        InnerSphere.SetActive(IsOpenOrMoved);
	}
    
    /// <summary>
    /// Once open, the base update is skipped entirely, so the spear takes no more clicks.
    /// </summary>
    public override void ManualUpdate()
    {
        // the spear instance cannot be touched further if it's done
        if (!IsOpenOrMoved)
        {
            // always call the base method first to get pending mouse down actions
            base.ManualUpdate();
        }
    }
    
	/// <summary>
	/// Fills out missing dependencies.
	/// </summary>
	public override void CheckDependencies()
	{
		base.CheckDependencies();
        
		if (!FeedingBlock)
		{
            // the block that is used if not assigned by hand
			FeedingBlock = LevelData.GetBlockByCoordinates(transform.TransformPoint(Vector3.left * LevelData.SquareSize));
		}
	}

    /// <summary>
    /// Instantiates the glowing sphere.
    /// </summary>
    public override void OnItemClicked()
    {
        // the spear can be opened only once
        if (IsOpenOrMoved)
        {
            // Opening happens only once; the check comes before the base handler.
            return;
        }
        
        base.OnItemClicked();
        
        // remove key and show sphere
        Destroy(RequiredItemCandidate.gameObject);
        // The key is consumed, and nothing here ever sets the status back to closed.
        IsOpenOrMoved = true;
        InnerSphere.SetActive(true);
    }
}
