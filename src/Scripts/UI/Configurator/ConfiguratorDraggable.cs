/*
 * Lets the player drag a handle inside the configurator's circle and turns its position into four
 * base stats. While dragging, Update follows the mouse offset from the press point, clamps the
 * handle to a radius of Diameter/2, and recalculates the stats each frame. A release is handled
 * both through OnPointerUp and through a left-button release seen in Update.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Configurator Draggable", 1)]
public class ConfiguratorDraggable : Selectable {
    /// <summary>
    /// Shared by every instance and looked up only while it is still null.
    /// </summary>
    private static LevelData LevelData;

    [HideInInspector]
    public ConfiguratorCanvas ConfiguratorCanvas;
    [HideInInspector]
    public RectTransform rectTransform;

    [HideInInspector]
    public int BaseStrength = 15,
               BaseSpeed    = 15,
               BaseCharisma = 15,
               BaseMagic    = 15;
    [HideInInspector]
    public float DraggableSize;

    private Vector3 _originalPosition;
    private Vector3 _pointerDownPosition;
    private bool _dragging;

    public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData) {
        base.OnPointerDown(eventData);
        _originalPosition = rectTransform.anchoredPosition3D;
        _pointerDownPosition = Input.mousePosition;
        _dragging = true;
        // Turns off raycasting on this object's canvas for the drag, and OnMouseReleased turns it
        // back on.
        GetComponent<GraphicRaycaster>().enabled = false;
    }

    public override void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        OnMouseReleased();
    }

    public void OnMouseReleased() {
        // A release can arrive from both OnPointerUp and Update. Clearing SelectedDraggable lets
        // DoDraggableAction run only once per drag.
        if (LevelData && LevelData.Map && LevelData.Map.SelectedDraggable == this) {
            LevelData.Map.DoDraggableAction();
            LevelData.Map.SelectedDraggable = null;
        }

        _dragging = false;
        GetComponent<GraphicRaycaster>().enabled = true;
    }

    public void Update() {
        if (ConfiguratorCanvas == null) {
            return;
        }

        if (_dragging) {
            float radius = ConfiguratorCanvas.Diameter / 2.0f;

            Vector3 targetPosition = _originalPosition + (Input.mousePosition - _pointerDownPosition);

            float positionMagnitude = (targetPosition.x * targetPosition.x + targetPosition.y * targetPosition.y);
            float radiusCenter = radius * radius; 
            // Compares squared lengths and scales the position back onto the rim. With radius 100
            // and target (120, 160), 40000 > 10000, the ratio is 0.5 and the result is (60, 80).
            if (positionMagnitude > radiusCenter) {
                float ratio = Mathf.Sqrt(radiusCenter / positionMagnitude);
				targetPosition *= ratio;
            }

            rectTransform.anchoredPosition3D = targetPosition;
            CalculateBaseValues(true);
        }

        if (Input.GetMouseButtonUp(0)) {
            OnMouseReleased();
        }
    }

    /// <summary>
    /// Rotates the position by -45 degrees and maps each axis to -5..5, so for positions inside the
    /// circle the four stats stay within 5..15 and always sum to 40. Example: radius 100 at (100,
    /// 0) rotates to about (70.7, -70.7), giving x 4 and y -4, so Strength is 14, Speed 6, Charisma
    /// 14 and Magic 6.
    /// </summary>
    public void CalculateBaseValues(bool manualUpdate) {
        float radius = ConfiguratorCanvas.Diameter/2.0f;
		
        float rotationAngle = -Mathf.PI/4;
        Vector3 rotatedPosition = new Vector3(rectTransform.anchoredPosition3D.x * Mathf.Cos(rotationAngle) - rectTransform.anchoredPosition3D.y * Mathf.Sin(rotationAngle),
											  rectTransform.anchoredPosition3D.y * Mathf.Cos(rotationAngle) + rectTransform.anchoredPosition3D.x * Mathf.Sin(rotationAngle));
		
		int x = Mathf.RoundToInt(rotatedPosition.x / radius * 5);
		int y = Mathf.RoundToInt(rotatedPosition.y / radius * 5);
		
		BaseStrength = 10 + x;
		BaseSpeed    = 10 + y;
		BaseCharisma = 10 - y;
		BaseMagic    = 10 - x;

        ConfiguratorCanvas.UpdateStats(manualUpdate);
    }

    protected override void OnEnable() {
        base.OnEnable();
        CheckDependencies();
        // The handle is 7.5% of screen height, for example 81 pixels at 1080.
        DraggableSize = Screen.height * 0.075f;
        FixPositions();
    }

    public void FixPositions() {
        rectTransform.sizeDelta = new Vector2(DraggableSize, DraggableSize);
    }

    public void CheckDependencies() {
        if (LevelData == null) {
            LevelData = FindObjectOfType<LevelData>();
        }

        if (rectTransform == null) {
            rectTransform = GetComponent<RectTransform>();
        }
    }
}
