// Initially used for better mobile touch support (larger touch area) and for adding reset and keep playing options to turn button
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[AddComponentMenu("Seven Mages/Internal/Long Press Button", 1)]
public class LongPressButton : Selectable {
    protected const float LongPressTime = 0.5f;
    /// <summary>
    /// Shared by all buttons and looked up once.
    /// </summary>
    protected static LevelData LevelData;

    [HideInInspector]
    public ResizeAndAlignButton ResizeAndAlignButton;

    protected bool IsPointerDown = false;
    protected Vector3 PointerDownPosition;
    protected float PointerDownTime = 0f;

    // if the pointer drags too far away from its original position, no action is taken
    protected float DragThreshold = Screen.height / 20f;

    public virtual void LongPress() {
        // subclasses can define certain long press actions
    }
    public virtual void ShortPress() { }

    public void PointerDown() {
        // While the manual is shown, presses are ignored and a release fires the "manual" event
        // instead.
        if(LevelData.Tutorial.ManualShown)
            return;

        IsPointerDown = true;
        PointerDownTime = Time.time;
        PointerDownPosition = Input.mousePosition;
    }
    public void PointerUp() {
        if(LevelData.Tutorial.ManualShown) {
            LevelData.Tutorial.FireEvent("manual");
            return;
        }
        if(!IsPointerDown)
            return;
        IsPointerDown = false;
        // Short press only if released before LongPressTime and within DragThreshold.
        // PointerDownTime > 0 excludes buttons never pressed.
        if(PointerDownTime > 0f && Time.time - PointerDownTime < LongPressTime && Vector3.Distance(Input.mousePosition, PointerDownPosition) < DragThreshold) {
            ShortPress();
        }
    }
    public void Update() {
        if(!IsPointerDown)
            return;
        // Fires while still held. Clearing IsPointerDown keeps the later release from also firing
        // a short press.
        if(PointerDownTime > 0f && Time.time - PointerDownTime >= LongPressTime && Vector3.Distance(Input.mousePosition, PointerDownPosition) < DragThreshold) {
            // long press
            LongPress();
            IsPointerDown = false;
        }
    }
    protected override void OnEnable() {
        base.OnEnable();
        CheckDependencies();
    }
    public virtual void CheckDependencies() {
        if(LevelData == null) {
            LevelData = FindObjectOfType<LevelData>();
        }

        if(ResizeAndAlignButton == null) {
            ResizeAndAlignButton = GetComponent<ResizeAndAlignButton>();
        }
    }
}
