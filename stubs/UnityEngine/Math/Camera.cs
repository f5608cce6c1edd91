// Stand-in for the Unity engine: Camera (perspective and orthographic projection from its transform and the screen size; nothing is drawn).
using System;
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, orthographicSize = 5f;
        public bool orthographic;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);
        public RenderTexture targetTexture;

        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // Ray from the near plane through the screen point (pixels, origin bottom left).
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float nx = 2f * pos.x / pixelWidth - 1f, ny = 2f * pos.y / pixelHeight - 1f;
            Quaternion rot = transform.rotation; Vector3 eye = transform.position;
            if (orthographic)
                return new Ray(eye + rot * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane), rot * Vector3.forward);
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var dir = new Vector3(nx * t * aspect, ny * t, 1f);
            return new Ray(eye + rot * (dir * nearClipPlane), rot * dir);
        }

        // Nothing is drawn: a cleared target holds the background colour.
        public void Render()
        {
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) targetTexture.contents = backgroundColor;
        }
    }
}
