/*
 * Moves this object's transform toward a destination pose over several frames. The first SetTarget
 * call, or InitTransforms, creates two hidden helper objects under the same parent: the target
 * holds the destination pose, and the source records the pose at the moment a target was set.
 * InitTransforms also adds the component to LevelData's manual update receivers. Each ManualUpdate
 * first restores any pose saved by SaveUnchangedTransform and applies an active shake. It then
 * steps rotation, position and scale, each only while its flag is not yet ok, and snaps to the
 * target through Skip once all three are within their thresholds.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
[AddComponentMenu("Seven Mages/Internal/Smooth Tools", 1)]
public class SmoothTools : LevelDataDependent
{
    /// <summary>
    /// Hidden destination pose. It is created by InitTransforms when unassigned, and its GameObject
    /// is destroyed in OnDestroy.
    /// </summary>
    [System.NonSerialized, HideInInspector]
    public Transform TargetTransform;
    /// <summary>
    /// Pose captured when a target was last set. InverseLerp, DelayElevation, ElevateFirst and
    /// CalculateBallisticVelocity all measure from it.
    /// </summary>
    [System.NonSerialized, HideInInspector]
    public Transform SourceTransform;
    /// <summary>
    /// Acts as a time in seconds, not a speed. It is the SmoothDamp smooth time, and the linear
    /// modes move deltaTime / MovementSpeed per frame, so 0.15 gives about 6.7 units per second.
    /// </summary>
    [System.NonSerialized, HideInInspector]
    public float MovementSpeed = 0.15f;
    [System.NonSerialized, HideInInspector]
    public bool AnimatePosition = false;
    [System.NonSerialized, HideInInspector]
    public bool AnimateRotation = false;
    [System.NonSerialized, HideInInspector]
    public bool AnimateScale = false;
    /// <summary>
    /// Checked before LinearMode and BallisticMode in the position branch, so it wins over both.
    /// </summary>
    [System.NonSerialized, HideInInspector]
    public bool ThrowingMode = false;
    /// <summary>
    /// Clears itself once the object is falling and has dropped below the target's height.
    /// </summary>
    [System.NonSerialized, HideInInspector]
    public bool BallisticMode = false;
    [System.NonSerialized, HideInInspector]
    public bool LinearMode = false;
    [System.NonSerialized, HideInInspector]
    public bool InverseLerp = false;
    /// <summary>
    /// DelayElevation is checked first, so ElevateFirst only applies when it is off. Each flag
    /// clears itself when its condition is met.
    /// </summary>
    [System.NonSerialized, HideInInspector]
    public bool ElevateFirst = false;
    [System.NonSerialized, HideInInspector]
    public bool DelayElevation = false;
    /// <summary>
    /// OnEnable forces this off for static objects that have no MovableStructure.
    /// </summary>
    [System.NonSerialized, HideInInspector]
    public bool SmoothingEnabled = true;
    /// <summary>
    /// Shared between SmoothDamp, as its ref velocity, and ballistic integration.
    /// CalculateBallisticVelocity overwrites it.
    /// </summary>
    [System.NonSerialized]
    protected Vector3 PositionVelocity = Vector3.zero;
    [System.NonSerialized]
    protected Vector3 RotationVelocity = Vector3.zero;
    /// <summary>
    /// Compared against a distance in world units. The rotation threshold is in degrees, as
    /// returned by Quaternion.Angle, and the scale threshold is tested on the x axis only.
    /// </summary>
    [System.NonSerialized]
    protected float PositionThreshold = 0.001f;
    [System.NonSerialized]
    protected float RotationThreshold = 0.005f;
    [System.NonSerialized]
    protected float ScaleThreshold = 0.005f;
    /// <summary>
    /// Set false by the SetTarget methods, and true again when ManualUpdate finds the value within
    /// its threshold or Reset runs.
    /// </summary>
    [System.NonSerialized]
    protected bool _positionOk = false;
    [System.NonSerialized]
    protected bool _rotationOk = false;
    [System.NonSerialized]
    protected bool _scaleOk = false;
    [System.NonSerialized]
    protected bool _shaking = false;
    [System.NonSerialized]
    private float _remainingShakeTime = 0;
    [System.NonSerialized]
    private float _shakeIntensity = 0.1f;
    [System.NonSerialized, HideInInspector]
    public bool DestroyOnSkip = false;
    /// <summary>
    /// Offset applied by the previous shake frame. It is subtracted before the new one is added, so
    /// the shake does not drift.
    /// </summary>
    [System.NonSerialized]
    protected Vector3 _lastShakeTranslation = Vector3.zero;
    [System.NonSerialized, HideInInspector]
    public float MovementSpeedCoefficient = 1f;
    [System.NonSerialized, HideInInspector]
    public float RotationSpeedCoefficient = 1f;
    [System.NonSerialized, HideInInspector]
    public float ScaleSpeedCoefficient = 1f;
    [System.NonSerialized]
    private bool _transformsInitialized = false;
    /// <summary>
    /// Set by SaveUnchangedTransform and consumed once by LoadSavedTransform.
    /// </summary>
    [System.NonSerialized]
    private bool _transformSaved = false;
    [System.NonSerialized]
    private Vector3 _savedPosition;
    [System.NonSerialized]
    private Quaternion _savedRotation;
    [System.NonSerialized]
    private Vector3 _savedScale;

    public override void OnEnable()
    {
        base.OnEnable();
        // A static object without MovableStructure is never moved; InitTransforms also refuses it.
        if (gameObject.isStatic &&
            (!GetComponent<MovableStructure>()))
            SmoothingEnabled = false;

        if (!AllItemsAdded)
        {
            AllItemsAdded = true;
            LevelData.AllItems.Add(this);
        }
    }

    /// <summary>
    /// Unregisters from LevelData only if OnEnable registered it, then destroys the target helper's
    /// GameObject.
    /// </summary>
    public override void OnDestroy()
    {
        base.OnDestroy();
        if (AllItemsAdded && LevelData && LevelData.AllItems != null)
            LevelData.AllItems.Remove(this);
        if (TargetTransform && TargetTransform.gameObject)
        {
            try
            {
                Destroy(TargetTransform.gameObject);
            }
            catch(System.Exception e)
            {
                Debug.Log(e.ToString());
            }
        }
    }

    /// <summary>
    /// Safe to call repeatedly. The refused static case returns without setting the flag, so it
    /// logs again on every call. SetTargetPosition below calls back into this method; that nested
    /// call creates the source helper and registers for ManualUpdate, and the outer call finds both
    /// already done.
    /// </summary>
    public void InitTransforms()
    {
        if (_transformsInitialized)
            return;

        if (gameObject.isStatic &&
            (!GetComponent<MovableStructure>()))
        {
            Debug.LogError("Static items cannot use Smooth Tools! Should " + name + " be static?");
            return;
        }

        if (!TargetTransform)
        {
            TargetTransform = new GameObject().transform;
            TargetTransform.name = gameObject.name + " Smoothener Target";
            TargetTransform.SetParent(transform.parent);
            TargetTransform.hideFlags = HideFlags.HideInHierarchy;
            // Invalidates position while the target equals the current pose, so the first
            // ManualUpdate measures zero distance and snaps through Skip.
            SetTargetPosition(transform.position);
            SetTargetRotation(transform.rotation);
        }

        if (!SourceTransform)
        {
            SourceTransform = new GameObject().transform;
            SourceTransform.name = gameObject.name + " Smoothener Source";
            SourceTransform.SetParent(transform.parent);
            SourceTransform.hideFlags = HideFlags.HideInHierarchy;
            SourceTransform.position = transform.position;
            SourceTransform.rotation = transform.rotation;
        }

        _transformsInitialized = true;

        if (!ManualUpdateReceiverAdded)
        {
            CheckDependencies();
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    /// <summary>
    /// Order matters. The saved pose is restored before anything else, the shake applies even when
    /// already stable, and the early return keeps stable objects from touching their helpers.
    /// </summary>
    public override void ManualUpdate()
    {
        base.ManualUpdate();
        if (!_transformsInitialized)
            return;

        LoadSavedTransform();

        if (_shaking)
        {
            if (_remainingShakeTime > 0 && AnimatePosition)
            {
                Vector3 _oldTranslation = _lastShakeTranslation;
                _lastShakeTranslation = UnityEngine.Random.insideUnitSphere * _shakeIntensity;
                transform.position = transform.position - _oldTranslation + _lastShakeTranslation;

                _remainingShakeTime -= Time.deltaTime;
            }
            else
            {
                // When the shake time runs out, the position flag is cleared so smoothing pulls
                // the object back onto its target.
                InvalidatePosition();
                _shaking = false;
            }
        }

        if (!SmoothingEnabled || (_positionOk && _rotationOk && _scaleOk))
            return;

        SyncParents();
        
        float _dist = AnimatePosition ? Vector3.Distance(transform.position, TargetTransform.position) : 0;
        float _rotDiff = AnimateRotation ? Quaternion.Angle(transform.rotation, TargetTransform.rotation) : 0;
        // Only the x component of scale is compared, so a change in y or z alone is not detected.
        float _scaleDiff = AnimateScale ? Mathf.Abs(transform.localScale.x - TargetTransform.localScale.x) : 0;

        _rotationOk = !AnimateRotation || _rotDiff <= RotationThreshold;
        _positionOk = !AnimatePosition || _dist <= PositionThreshold;
        _scaleOk = !AnimateScale || _scaleDiff <= ScaleThreshold;

        if (_positionOk && _rotationOk && _scaleOk)
        {
            Skip();
            return;
        }

        if (!_rotationOk)
        {
            // A fraction of the remaining angle per frame, not an angular speed, which gives an
            // ease-out. With MovementSpeed 0.15 and a deltaTime of 0.015 the step is 0.1, so each
            // frame covers 10% of what remains. Lerp and Slerp clamp values above 1.
            float _stepSize = Time.deltaTime / (MovementSpeed / RotationSpeedCoefficient);
            // Scales the step by the square root of the fraction already turned since the source,
            // clamped to 0.01..1, so the rotation starts slowly. At 25% progress the step is
            // halved.
            if (InverseLerp)
            {
                float _totalDiff = Quaternion.Angle(SourceTransform.rotation, TargetTransform.rotation);
                float _progress = Quaternion.Angle(SourceTransform.rotation, transform.rotation);
                float _animationDelta = _progress / _totalDiff;
                _animationDelta = Mathf.Max(0.01f, Mathf.Min(1, _animationDelta));
                _animationDelta = Mathf.Pow(_animationDelta, 0.5f);
                _stepSize *= _animationDelta;
            }
            if(LinearMode)
                transform.rotation = Quaternion.Lerp(transform.rotation, TargetTransform.rotation, _stepSize);
            else transform.rotation = Quaternion.Slerp(transform.rotation, TargetTransform.rotation, _stepSize);
        }

        if (!_positionOk)
        {
            if (ThrowingMode)
            {
                // x and z follow SmoothDamp with a 0.8 times shorter smooth time. The height
                // change is scaled by 1 minus the cube of the larger horizontal component of the
                // normalized velocity. Moving purely horizontally, for example (1,0,0), gives
                // influence 0 and the height is held; moving straight up gives 1.
                Vector3 _directDesiredPosition = Vector3.SmoothDamp(transform.position, TargetTransform.position, ref PositionVelocity, MovementSpeed / MovementSpeedCoefficient * 0.8f);
                float _yAdjustment = _directDesiredPosition.y - transform.position.y;
                float _influence = 1 - Mathf.Pow(Mathf.Max(Mathf.Abs(PositionVelocity.normalized.x), Mathf.Abs(PositionVelocity.normalized.z)), 3);
                transform.position = new Vector3(_directDesiredPosition.x, transform.position.y + (_yAdjustment * _influence), _directDesiredPosition.z);
            }
            else if(LinearMode)
            {
                transform.position = Vector3.MoveTowards(transform.position, TargetTransform.position, Time.deltaTime / (MovementSpeed / MovementSpeedCoefficient));
            }
            else if (BallisticMode)
            {
                // Constant-gravity integration, x += v·dt + ½·g·dt², then v += g·dt. When the
                // object falls past the target height, y is clamped to that height and the mode
                // ends, so later frames use one of the other branches to settle x and z.
                transform.position += PositionVelocity * Time.deltaTime + 0.5f * Physics.gravity * Time.deltaTime * Time.deltaTime;
                PositionVelocity += Physics.gravity * Time.deltaTime;
                if (PositionVelocity.y < 0 && transform.position.y < TargetTransform.position.y)
                {
                    transform.position = new Vector3(transform.position.x, TargetTransform.position.y, transform.position.z);
                    BallisticMode = false;
                }
            }
            else
            {
                transform.position = Vector3.SmoothDamp(transform.position, TargetTransform.position, ref PositionVelocity, MovementSpeed / MovementSpeedCoefficient);
            }

            // While the horizontal gap exceeds 2.5 units, y is held at the source height, so the
            // climb happens near the end. ElevateFirst is the opposite: x and z stay at the source
            // until the vertical gap is 1 unit or less.
            if (DelayElevation)
            {
                float _subDistance = Vector2.Distance(new Vector2(TargetTransform.position.x, TargetTransform.position.z), new Vector2(transform.position.x, transform.position.z));
                if (_subDistance > 2.5f)
                    transform.position = new Vector3(transform.position.x, SourceTransform.position.y, transform.position.z);
                else DelayElevation = false;
            }
            else if (ElevateFirst)
            {
                float _yDistance = Mathf.Abs(TargetTransform.position.y - transform.position.y);
                if (_yDistance > 1.0f)
                    transform.position = new Vector3(SourceTransform.position.x, transform.position.y, SourceTransform.position.z);
                else ElevateFirst = false;
            }
        }

        if (!_scaleOk)
        {
            // Scale moves at a constant rate rather than easing.
            transform.localScale = Vector3.MoveTowards(transform.localScale, TargetTransform.localScale, Time.deltaTime / (MovementSpeed / ScaleSpeedCoefficient));
        }

    }

    /// <summary>
    /// One-shot. It restores only the channels that are animated, in local space.
    /// </summary>
    public void LoadSavedTransform()
    {
        if (!_transformSaved || !_transformsInitialized)
            return;

        _transformSaved = false;

        if(AnimatePosition)
        {
            transform.localPosition = new Vector3(_savedPosition.x, _savedPosition.y, _savedPosition.z);
        }
        if(AnimateRotation)
        {
            transform.localRotation = _savedRotation;
        }
        if (AnimateScale)
        {
            transform.localScale = _savedScale;
        }
    }

    /// <summary>
    /// Lets changes made to the transform before the next ManualUpdate be undone there.
    /// </summary>
    public void SaveUnchangedTransform()
    {
        if (!_transformsInitialized)
            return;

        _transformSaved = true;
        _savedPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, transform.localPosition.z);
        _savedRotation = transform.localRotation;
        _savedScale = transform.localScale;
    }

    /// <summary>
    /// Keeps both helpers as siblings of this object, so their local values are comparable with its
    /// own.
    /// </summary>
    public void SyncParents()
    {
        if (SourceTransform && SourceTransform.parent != transform.parent)
            SourceTransform.SetParent(transform.parent);
        if (TargetTransform && TargetTransform.parent != transform.parent)
            TargetTransform.SetParent(transform.parent);
    }

    /// <summary>
    /// Also copies the target into the source, so the next target is measured from here.
    /// DestroyOnSkip destroys this whole object, which runs OnDestroy.
    /// </summary>
    public virtual void Skip()
    {
        if (TargetTransform)
        {
            if (AnimateRotation)
                transform.rotation = TargetTransform.rotation;
            if (AnimatePosition)
                transform.position = TargetTransform.position;
            if (AnimateScale)
                transform.localScale = TargetTransform.localScale;
            if (SourceTransform)
            {
                if (AnimateRotation)
                    SourceTransform.rotation = TargetTransform.rotation;
                if (AnimatePosition)
                    SourceTransform.position = TargetTransform.position;
                if (AnimateScale)
                    SourceTransform.localScale = TargetTransform.localScale;
            }
        }
        if (DestroyOnSkip)
            Destroy(gameObject);
    }

    /// <summary>
    /// Makes the current local pose the target and marks every channel ok, which stops any motion
    /// in progress.
    /// </summary>
    public virtual void Reset()
    {
        InitTransforms();
        if (!TargetTransform)
            return;
        SyncParents();
        TargetTransform.localPosition = transform.localPosition;
        TargetTransform.localRotation = transform.localRotation;
        TargetTransform.localScale = transform.localScale;
        this._positionOk = true;
        this._rotationOk = true;
        this._scaleOk = true;
    }

    public void InvalidatePosition()
    {
        this._positionOk = false;
    }

    /// <summary>
    /// The !this test catches a destroyed Unity object. Recording the source here gives the
    /// position modes their starting point.
    /// </summary>
    public virtual void SetTargetPosition(Vector3 targetPosition)
    {
        if (!this)
            return;
        InitTransforms();
        SyncParents();
        if (SourceTransform)
            SourceTransform.position = transform.position;
        if (TargetTransform)
            TargetTransform.position = targetPosition;
        InvalidatePosition();
    }

    public virtual void SetTargetRotation(Quaternion targetRotation)
    {
        if (!this)
            return;
        InitTransforms();
        SyncParents();
        if (SourceTransform)
            SourceTransform.rotation = transform.rotation;
        if (TargetTransform)
            TargetTransform.rotation = targetRotation;
        this._rotationOk = false;
    }

    public virtual void SetTargetLocalPosition(Vector3 targetPosition)
    {
        if (!this)
            return;
        InitTransforms();
        SyncParents();
        if (SourceTransform)
            SourceTransform.localPosition = transform.localPosition;
        if (TargetTransform)
            TargetTransform.localPosition = targetPosition;
        InvalidatePosition();
    }

    public virtual void SetTargetLocalRotation(Quaternion targetRotation)
    {
        if (!this)
            return;
        InitTransforms();
        SyncParents();
        if (SourceTransform)
            SourceTransform.localRotation = transform.localRotation;
        if (TargetTransform)
            TargetTransform.localRotation = targetRotation;
        this._rotationOk = false;
    }

    public virtual void SetTargetScale(Vector3 targetScale)
    {
        if (!this)
            return;
        InitTransforms();
        SyncParents();
        if (SourceTransform)
            SourceTransform.localScale = transform.localScale;
        if (TargetTransform)
            TargetTransform.localScale = targetScale;
        this._scaleOk = false;
    }

    /// <summary>
    /// Forces AnimatePosition on, because the shake only runs for animated positions.
    /// </summary>
    public void Shake(float time, float intensity)
    {
        AnimatePosition = true;

        _shaking = true;
        _remainingShakeTime = time;
        _shakeIntensity = intensity;
    }

    /// <summary>
    /// Chooses a launch velocity that reaches the target after timeToTarget seconds: vy = dy/t +
    /// ½·|g|·t, and the horizontal speed is distance/t. With dy 0, t 1 s and g 9.81, vy is 4.905.
    /// It does not set BallisticMode.
    /// </summary>
    public void CalculateBallisticVelocity(float timeToTarget)
    {
        if (!this)
            return;
        
        InitTransforms();
        Vector3 _displacement = TargetTransform.position - SourceTransform.position;
        Vector3 _horDisplacement = _displacement;
        _horDisplacement.y = 0;
        float _verDisplacement = _displacement.y;
        float _horDist = _horDisplacement.magnitude;

        float _time = timeToTarget;
        float _verSpeed = _verDisplacement / _time + 0.5f * Physics.gravity.magnitude * _time;
        float _horSpeed = _horDist / _time;

        Vector3 _finalVelodcity = _horDisplacement.normalized;
        _finalVelodcity *= _horSpeed;
        _finalVelodcity.y = _verSpeed;
        PositionVelocity = _finalVelodcity;
    }

    /// <summary>
    /// True only when all three channels have settled or were never animated.
    /// </summary>
    public bool IsStable()
    {
        return _rotationOk && _positionOk && _scaleOk;
    }
    
    /// <summary>
    /// Returns the visible position in the base class, including any shake offset.
    /// </summary>
    public virtual Vector3 GetRealPosition()
    {
        return transform.position;
    }
}
