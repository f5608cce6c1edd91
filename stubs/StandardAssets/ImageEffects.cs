// Stand-in for Unity Standard Assets image effects: post-process components that draw nothing here.
using UnityEngine;

public class PostEffectsBase : MonoBehaviour
{
}

public class SSAOEffect : MonoBehaviour
{
}
