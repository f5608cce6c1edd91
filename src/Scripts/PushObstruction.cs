using UnityEngine;

/// <summary>
/// Push Obstruction
/// </summary>
[AddComponentMenu("Seven Mages/Game/Push Obstruction")]
public class PushObstruction : EnvironmentItem
{
}
