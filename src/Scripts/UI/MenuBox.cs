/*
 * Builds the menu on a MessageBox.CreateBox panel. It places an optional title and then one button
 * per label, stacked from the top. Each button runs the action at its index, if any, and then
 * closes the box.
 */
using UnityEngine;
using UnityEngine.Events;

// A modal box over the HUD listing one button per label; choosing one runs its action and closes the box.
[AddComponentMenu("Seven Mages/UI/Menu Box")]
public class MenuBox : LevelDataDependent
{
    private bool _closed;

    public static MenuBox Show(string[] labels, UnityAction[] actions, string title)
    {
        MenuBox box = MessageBox.CreateBox<MenuBox>("MenuBox");
        float top = 0.98f;
        if (!string.IsNullOrEmpty(title))
        {
            MessageBox.CreateText(box.transform, "Title", title, 0.1f, 0.9f, 0.9f, 0.98f);
            top = 0.88f;
        }
        // Rows share the space between top and 0.02: a title and 4 labels give (0.88 - 0.02) / 4 =
        // 0.215 each. Max keeps an empty label list from dividing by zero.
        float rowHeight = (top - 0.02f) / Mathf.Max(labels.Length, 1);
        for (int i = 0; i < labels.Length; i++)
        {
            UnityAction action = i < actions.Length ? actions[i] : null;
            float maxY = top - i * rowHeight;
            MessageBox.CreateButton(box.transform, labels[i], labels[i], 0.3f, maxY - rowHeight * 0.9f, 0.7f, maxY, () =>
            {
                if (action != null)
                {
                    action();
                }
                box.Close();
            });
        }
        return box;
    }

    public void Close()
    {
        if (_closed)
        {
            return;
        }
        _closed = true;
        Destroy(gameObject);
    }
}
