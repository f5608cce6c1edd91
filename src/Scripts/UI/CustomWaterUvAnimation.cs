/*
 * Scrolls a water material every frame. A flow offset moves the bump map texture vertically, and a
 * separate height offset goes to a shader float. Both wrap within 0 to 1 and run backward when
 * IsReverse is set.
 */
using UnityEngine;

/// <summary>
/// Custom animation for specific, our level.
/// </summary>
public class CustomWaterUvAnimation : MonoBehaviour
{
    /// <summary>
    /// Animation speed.
    /// </summary>
    public float FlowSpeed = 1f;

    /// <summary>
    /// Animation speed: height map.
    /// </summary>
    public float HeightSpeed = 1f;

    public bool IsReverse;

    public int MaterialNomber;

    public Material Material;

    private float deltaFps;

    private bool isVisible;

    private bool isCorutineStarted;

    private float flowOffset;

    private float heightOffset;

    private float delta;

    private void Awake()
    {
        // This takes the material at MaterialNomber from the first renderer in children, so the
        // index must be valid for that renderer's materials.
        Material = GetComponentInChildren<Renderer>().materials[MaterialNomber];
    }

    private void Update()
    {
        if( this.Material == null ) return;

        if (this.IsReverse)
        {
            flowOffset -= Time.deltaTime * FlowSpeed;

            // The offset wraps by resetting, not by carrying the remainder. With FlowSpeed 1, an
            // offset of 0.01 and a 0.02 s frame, it reaches -0.01 and becomes 1.
            if (flowOffset < 0f)
            {
                flowOffset = 1f;
            }

            heightOffset -= Time.deltaTime * HeightSpeed;

            if (heightOffset < 0f)
            {
                heightOffset = 1f;
            }
        } else {
            flowOffset += Time.deltaTime * FlowSpeed;

            if (flowOffset > 1f)
            {
                flowOffset = 0f;
            }

            heightOffset += Time.deltaTime * HeightSpeed;

            if (heightOffset > 1f)
            {
                heightOffset = 0f;
            }
        }

        Vector2 v2offset = new Vector2( 0, flowOffset);

        Material.SetTextureOffset( "_BumpMap", v2offset );

        Material.SetFloat( "_OffsetYHeightMap", heightOffset );
    }
}
