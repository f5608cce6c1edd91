using UnityEngine;

// Dolly zoom on the camera: while the camera travels towards the target, the field of view widens
// so that the frame at the target keeps its size.
[AddComponentMenu("Seven Mages/Internal/Dolly Zoom", 1)]
public class DollyZoom : MonoBehaviour
{
    private Camera _camera;
    private Vector3 _target;
    private float _frameHeight;
    private float _originalFieldOfView;
    private bool _active;

    public void DoDollyZoom(Vector3 target)
    {
        if (!_camera)
        {
            _camera = GetComponent<Camera>();
        }
        if (!_active)
        {
            _originalFieldOfView = _camera.fieldOfView;
        }
        _target = target;
        _frameHeight = 2f * Vector3.Distance(transform.position, target) * (float)System.Math.Tan(_camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        _active = true;
    }

    public void CancelDollyZoom()
    {
        if (!_active)
        {
            return;
        }
        _active = false;
        _camera.fieldOfView = _originalFieldOfView;
    }

    public void LateUpdate()
    {
        if (!_active)
        {
            return;
        }
        float distance = Mathf.Max(Vector3.Distance(transform.position, _target), 0.01f);
        _camera.fieldOfView = Mathf.Clamp(2f * (float)System.Math.Atan(_frameHeight * 0.5f / distance) * Mathf.Rad2Deg, 1f, 170f);
    }
}
