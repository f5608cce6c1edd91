/*
 * Builds the boxes in code. CreateBox makes a dimmed full-screen panel, and CreateText and
 * CreateButton anchor children by fractions of their parent. MenuBox reuses all three. Show adds
 * an OK button or a Yes/No pair and records the box as LevelData.ActiveMessageBox.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public enum DialogResult
{
    None,
    OK,
    Yes,
    No
}

public enum MessageBoxButtons
{
    OK,
    YesNo
}

// A modal box over the HUD with a text and its buttons; a button or Close sets Result and calls the callback.
[AddComponentMenu("Seven Mages/UI/Message Box")]
public class MessageBox : LevelDataDependent
{
    public MessageBoxButtons Buttons;
    /// <summary>
    /// Result stays None when Close is called directly rather than through a button.
    /// </summary>
    public DialogResult Result;

    private Action<DialogResult> _callback;
    private bool _closed;

    public static MessageBox Show(string text)
    {
        return Show(text, null, MessageBoxButtons.OK);
    }

    public static MessageBox Show(string text, Action<DialogResult> callback, MessageBoxButtons buttons)
    {
        MessageBox box = CreateBox<MessageBox>("MessageBox");
        box.Buttons = buttons;
        box._callback = callback;
        CreateText(box.transform, "Text", text, 0.1f, 0.4f, 0.9f, 0.85f);
        if (buttons == MessageBoxButtons.YesNo)
        {
            box.AddButton("Yes", "yes", DialogResult.Yes, 0.15f, 0.45f);
            box.AddButton("No", "no", DialogResult.No, 0.55f, 0.85f);
        }
        else
        {
            box.AddButton("OK", "close", DialogResult.OK, 0.35f, 0.65f);
        }
        LevelData.ActiveMessageBox = box;
        return box;
    }

    private void AddButton(string buttonName, string textKey, DialogResult result, float minX, float maxX)
    {
        // The label comes from LevelData.GetText with the key yes, no or close. buttonName only
        // names the object.
        CreateButton(transform, buttonName, LevelData.GetText(textKey), minX, 0.15f, maxX, 0.3f, () =>
        {
            Result = result;
            Close();
        });
    }

    public void Close()
    {
        // The guard makes a second Close do nothing, such as a click after the box was closed in
        // code, so the callback runs at most once.
        if (_closed)
        {
            return;
        }
        _closed = true;
        // Show overwrites ActiveMessageBox, so another box may have taken the slot; only this
        // box's own entry is cleared.
        if (LevelData && LevelData.ActiveMessageBox == this)
        {
            LevelData.ActiveMessageBox = null;
        }
        // Unity's Destroy takes effect at the end of the frame, so the callback still runs while
        // the object exists.
        Destroy(gameObject);
        if (_callback != null)
        {
            _callback(Result);
        }
    }

    // The boxes are built in code: a dimmed full-screen panel, last (topmost) under the HUD canvas,
    // or under the top canvas in scenes without a HUD.
    internal static T CreateBox<T>(string boxName) where T : LevelDataDependent
    {
        GameObject boxObject = new GameObject(boxName, typeof(RectTransform));
        T box = boxObject.AddComponent<T>();
        // The HUD canvas is used only when it is set and active in the hierarchy; otherwise the
        // top canvas is used. When both are missing, the box stays unparented.
        GameObject canvas = LevelData.HudCanvas && LevelData.HudCanvas.activeInHierarchy ? LevelData.HudCanvas : LevelData.TopCanvas;
        RectTransform rectTransform = (RectTransform)boxObject.transform;
        if (canvas)
        {
            rectTransform.SetParent(canvas.transform, false);
        }
        SetAnchors(rectTransform, 0f, 0f, 1f, 1f);
        rectTransform.SetAsLastSibling();
        boxObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
        return box;
    }

    internal static Text CreateText(Transform parent, string textName, string content, float minX, float minY, float maxX, float maxY)
    {
        GameObject textObject = new GameObject(textName, typeof(RectTransform));
        RectTransform rectTransform = (RectTransform)textObject.transform;
        rectTransform.SetParent(parent, false);
        SetAnchors(rectTransform, minX, minY, maxX, maxY);
        Text text = textObject.AddComponent<Text>();
        text.text = content;
        text.alignment = TextAnchor.MiddleCenter;
        // The font follows screen height: 3 percent of 1080 pixels is 32.4, rounded to 32.
        text.fontSize = Mathf.RoundToInt(Screen.height * 0.03f);
        text.color = Color.white;
        return text;
    }

    internal static Button CreateButton(Transform parent, string buttonName, string label, float minX, float minY, float maxX, float maxY, UnityAction onClick)
    {
        GameObject buttonObject = new GameObject(buttonName, typeof(RectTransform));
        RectTransform rectTransform = (RectTransform)buttonObject.transform;
        rectTransform.SetParent(parent, false);
        SetAnchors(rectTransform, minX, minY, maxX, maxY);
        buttonObject.AddComponent<Image>().color = new Color(0.3f, 0.3f, 0.3f, 1f);
        Button button = buttonObject.AddComponent<Button>();
        button.onClick.AddListener(onClick);
        CreateText(buttonObject.transform, "Text", label, 0f, 0f, 1f, 1f);
        return button;
    }

    private static void SetAnchors(RectTransform rectTransform, float minX, float minY, float maxX, float maxY)
    {
        rectTransform.anchorMin = new Vector2(minX, minY);
        rectTransform.anchorMax = new Vector2(maxX, maxY);
        // A zero size delta and position make the rect fill exactly its anchored area, so every
        // part is placed by fractions alone.
        rectTransform.sizeDelta = Vector2.zero;
        rectTransform.anchoredPosition = Vector2.zero;
    }
}
