using UnityEngine;

// A square where the minions called at a CallPoint appear.
[AddComponentMenu("Seven Mages/Game/Spawn Point")]
public class SpawnPoint : MonoBehaviour
{
}
