using UnityEngine;

// Keeps a platform, trapdoor or door off the automap.
[AddComponentMenu("Seven Mages/Game/Hide On Map")]
public class HideOnMap : MonoBehaviour
{
}
