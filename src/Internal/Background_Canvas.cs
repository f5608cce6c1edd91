/*
 * Sizes the Top and Bottom images to the content offset of whichever panel is shown, or to height
 * 0 when none is. Bottom copies Top's size. OnEnable refreshes the HUD before positioning.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Background Canvas", 1)]
public class BackgroundCanvas : LevelDataDependent
{
    [HideInInspector]
    public RectTransform RectTransform;

    [HideInInspector]
    private Image _leftImage;
    [HideInInspector]
    private Image _rightImage;
    [HideInInspector]
    private Image _topImage;
    [HideInInspector]
    private Image _bottomImage;

    public override void OnEnable()
    {
        base.OnEnable();

        LevelData.UpdateHUD(true);
        FixPositions();
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (RectTransform == null)
        {
            RectTransform = GetComponent<RectTransform>();
        }

        if (_leftImage == null)
        {
            // Each named child must exist, and the image search includes inactive children.
            _leftImage = RectTransform.FindChild("Left").GetComponentInChildren<Image>(true);
        }

        if (_rightImage == null)
        {
            _rightImage = RectTransform.FindChild("Right").GetComponentInChildren<Image>(true);
        }

        if (_topImage == null)
        {
            _topImage = RectTransform.FindChild("Top").GetComponentInChildren<Image>(true);
        }

        if (_bottomImage == null)
        {
            _bottomImage = RectTransform.FindChild("Bottom").GetComponentInChildren<Image>(true);
        }
    }

    public void FixPositions()
    {
        CheckDependencies();

        // The panels are checked in order (inventory, library, settings, dialogue, configurator),
        // and the first one shown sets the height.
        if (LevelData.Inventory && LevelData.InventoryShown)
        {
            // The width is kept from the bottom image's current width, and only the height
            // changes.
            _topImage.rectTransform.sizeDelta = new Vector2(_bottomImage.rectTransform.sizeDelta.x, LevelData.Inventory.GetContentOffsetY());
        }
        else if (LevelData.Library && LevelData.LibraryShown)
        {
            _topImage.rectTransform.sizeDelta = new Vector2(_bottomImage.rectTransform.sizeDelta.x, LevelData.Library.GetContentOffsetY());
        }
        else if (LevelData.SettingsCanvas && LevelData.SettingsShown)
        {
            _topImage.rectTransform.sizeDelta = new Vector2(_bottomImage.rectTransform.sizeDelta.x, LevelData.SettingsCanvas.GetContentOffsetY());
        }
        else if (LevelData.DialogueCanvas && LevelData.DialogueShown)
        {
            _topImage.rectTransform.sizeDelta = new Vector2(_bottomImage.rectTransform.sizeDelta.x, LevelData.DialogueCanvas.GetContentOffsetY());
        }
        else if (LevelData.ConfiguratorCanvas && LevelData.ConfiguratorCanvas.gameObject.activeSelf)
        {
            _topImage.rectTransform.sizeDelta = new Vector2(_bottomImage.rectTransform.sizeDelta.x, LevelData.ConfiguratorCanvas.GetContentOffsetY());
        }
        else
        {
            _topImage.rectTransform.sizeDelta = new Vector2(_bottomImage.rectTransform.sizeDelta.x, 0);
        }

        // Bottom is set to exactly match Top.
        _bottomImage.rectTransform.sizeDelta = _topImage.rectTransform.sizeDelta;
    }
}
