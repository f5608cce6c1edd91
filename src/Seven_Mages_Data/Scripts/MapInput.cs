/*
 * Sets up the note text box on the map: it is sized to 80% by 32% of the screen and centred, and
 * any text the user submits either replaces the focused note while the map is editing or is added
 * as a new note.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Map Input", 1)]
public class MapInput : LevelDataDependent
{
    [HideInInspector] public RectTransform RectTransform;

    [HideInInspector]
    public InputField InputField;

    private Vector2 _areaSize;
    public override void OnEnable()
    {
        base.OnEnable();

        CheckDependencies();

        // Example: on a 1920×1080 screen this gives 1536×345.6.
        _areaSize = new Vector2(Screen.width * 0.8f, Screen.height * 0.32f);

        InputField.SubmitEvent se = new InputField.SubmitEvent();
        se.AddListener(OnSubmit);
        // This assigns a new event holding only OnSubmit, so any onEndEdit listeners set earlier
        // are dropped.
        InputField.onEndEdit = se;

        ResetSizeAndPosition();
    }

    void ResetSizeAndPosition()
    {
        RectTransform.sizeDelta = _areaSize;
        RectTransform.anchoredPosition3D = Vector3.zero;
    }

    public override void CheckDependencies()
    {
        if (RectTransform == null)
        {
            RectTransform = GetComponent<RectTransform>();
            // The placeholder hint is set only when the RectTransform is first looked up, and it
            // comes from the "Placeholder" child.
            RectTransform.FindChild("Placeholder").GetComponent<Text>().text = LevelData.GetText("map_note_hint");
        }
        if (InputField == null)
        {
            InputField = GetComponent<InputField>();
        }
    }

    private void OnSubmit(string text)
    {
        if (LevelData.Map.Editing)
            LevelData.Map.UpdateFocusedNote(text);
        else
            LevelData.Map.AddNote(text);
    }
}
