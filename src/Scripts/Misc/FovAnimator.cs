using UnityEngine;

// Marks the camera whose field of view is animated; GroupControls keeps a reference to it.
[AddComponentMenu("Seven Mages/Internal/Fov Animator", 1)]
public class FovAnimator : MonoBehaviour
{
}
