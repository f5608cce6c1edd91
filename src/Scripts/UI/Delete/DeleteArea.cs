/*
 * A drop zone for configurator handles. Hovering turns it black and sets the map's HoveringDelete
 * flag. Leaving turns it white and clears the flag at the end of the frame, and disabling clears
 * it at once. When enabled, it is parked far off-screen and sized and placed a frame later.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Delete Area", 1)]
public class DeleteArea : Selectable {
    private static LevelData LevelData;
    [HideInInspector]
    public RectTransform rectTransform;
    private float _areaSize;

    public override void OnPointerEnter(PointerEventData eventData) {
        base.OnPointerEnter(eventData);
        GetComponent<Image>().color = Color.black;

        if (LevelData && LevelData.Map) {
            LevelData.Map.HoveringDelete = true;
        }
    }

    public override void OnPointerExit(PointerEventData eventData) {
        base.OnPointerExit(eventData);
        GetComponent<Image>().color = Color.white;
        // Clearing the flag after the frame ends means code that runs later in the same frame
        // still reads it as true.
        StartCoroutine(ReleaseFocusLater());
    }

    protected override void OnDisable() {
        GetComponent<Image>().color = Color.white;
        if (LevelData && LevelData.Map) {
            LevelData.Map.HoveringDelete = false;
        }
        base.OnDisable();
    }

    IEnumerator ReleaseFocusLater() {
        yield return new WaitForEndOfFrame();

        if (LevelData && LevelData.Map) {
            LevelData.Map.HoveringDelete = false;
        }
    }

    protected override void OnEnable() {
        base.OnEnable();
        CheckDependencies();
        // A square one seventh of screen height, about 154 pixels at 1080, raised by a fifth of
        // its size.
        _areaSize = Screen.height / 7.0f;
        ResetSizeAndPosition();
        
        // Parked out of view until ResetLater restores the size and position.
        rectTransform.anchoredPosition3D = new Vector3(int.MinValue, int.MinValue, 0);
        StartCoroutine(ResetLater());
    }

    public IEnumerator ResetLater() {
        yield return new WaitForEndOfFrame();

        ResetSizeAndPosition();
    }

    private void ResetSizeAndPosition() {
        rectTransform.sizeDelta = new Vector2(_areaSize, _areaSize);
        rectTransform.anchoredPosition3D = new Vector3(0, _areaSize / 5, 0);
        GetComponent<Image>().color = Color.white;
    }

    protected void CheckDependencies() {
        if (LevelData == null) {
            LevelData = FindObjectOfType<LevelData>();
        }

        if (rectTransform == null) {
            rectTransform = GetComponent<RectTransform>();
        }
    }
}
