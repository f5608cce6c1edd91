/*
 * Applies this camera's own fog and ambient light to the global render settings just before the
 * camera renders, then restores the previous fog on/off state afterwards. Only that flag is
 * restored; fog color, density, distances, mode and ambient light keep the values set here.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Internal/Rendering Options"), RequireComponent(typeof(Camera))]
public class RenderingOptions : MonoBehaviour
{
    public Color FogColor = Color.black;
    public float FogDensity = 0.125f;
    public float FogStartDistance = 10f;
    public float FogEndDistance = 20f;
    public FogMode FogMode = FogMode.Exponential;
    public Color AmbientLight = Color.white;
    bool _previousFogState;

    void OnPreRender()
    {
        _previousFogState = RenderSettings.fog;
        
        RenderSettings.fogColor = FogColor;
        RenderSettings.fogDensity = FogDensity;
        RenderSettings.fogStartDistance = FogStartDistance;
        RenderSettings.fogEndDistance = FogEndDistance;
        RenderSettings.ambientLight = AmbientLight;
        RenderSettings.fogMode = FogMode;
        RenderSettings.fog = enabled;
    }

    void OnPostRender()
    {
        RenderSettings.fog = _previousFogState;
    }
}
