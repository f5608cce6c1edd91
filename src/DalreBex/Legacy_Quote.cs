/*
 * Shows one dialogue line as a Unity UI element. FixPositions sizes the portrait, text insets,
 * font sizes and layout height from the dialogue canvas content height, and mostly falls back to
 * screen height when no canvas exists. CheckColorAndAvailability colors the text and enables the
 * button depending on whether the assigned row's requirement is met, and OnClick passes the row to
 * the active dialogue. OnEnable finds child components once, lays the line out and registers it
 * with LevelData's manual update receivers, whose ManualUpdate animates loading dots. The fade
 * helpers use the SmoothToolsUi children collected in FixPositions, so FixPositions must run
 * before them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class Quote : LevelDataDependent
{
    private RectTransform _portraitPanelTransform;

    [HideInInspector]
    public LayoutElement LayoutElement;

    [HideInInspector]
    public Text Text;

    [HideInInspector]
    public Image PortraitImage;

    [NonSerialized]
    private bool _dependenciesChecked;

    public DialogueRow AssignedRow;

    public List<DialogueRow> ScheduledRows = new List<DialogueRow>();

    private bool _loadingMode;

    private int _loadingIndex;

    private Vector2 _portraitSize = new Vector2(0, 0);

    private SmoothToolsUi[] _allSmoothTools;

    [HideInInspector]
    public RectTransform RectTransform;

    /// <summary>
    /// Setting true restarts the dot cycle at index 0. Setting false only stops ManualUpdate from
    /// changing the text, so the last dots shown stay on screen.
    /// </summary>
    public bool LoadingMode {
        get { return _loadingMode; }
        set {
            _loadingMode = value;
            if (!_loadingMode) return;
            _loadingIndex = 0;
        }
    }

    public void FixPositions()
    {
        CheckDependencies();
        RectTransform = GetComponent<RectTransform>();
        if (RectTransform == null || RectTransform.parent == null) return;
        RectTransform.localScale = new Vector3(1, 1, 1);
        RectTransform.anchoredPosition3D = new Vector3(0, 0, 0);
        LayoutElement.minWidth = 0;
        // Portrait height is one ninth of the content height, and width is that times 0.75 times
        // 1.21. For height 900, this gives 100 and 90.75. Without a canvas both are 0.
        var portraitHeight = LevelData.DialogueCanvas ? LevelData.DialogueCanvas.ContentBounds.height/9.0f : 0;
        var portraitWidth = portraitHeight*0.75f*1.21f;
        _portraitSize = new Vector2(portraitWidth, portraitHeight);
        var paddingSize = LevelData.DialogueCanvas ? LevelData.DialogueCanvas.ContentBounds.height / 60.0f : Screen.height / 60.0f;
        if (_portraitPanelTransform != null)
        {
            _portraitPanelTransform.anchoredPosition = new Vector2(0, 0);
            // The panel height comes from the width, not from portraitHeight. In the example it is
            // 90.75/0.75 = 121, so the panel is 90.75 by 121.
            _portraitPanelTransform.sizeDelta = new Vector2(_portraitSize.x, _portraitSize.x/0.75f);
            PortraitImage.rectTransform.anchoredPosition = _portraitPanelTransform.anchoredPosition;
            PortraitImage.rectTransform.sizeDelta = _portraitPanelTransform.sizeDelta;
        }
        if (_portraitPanelTransform != null)
        {
            // A pivot past 0.5 means the portrait sits on the right. The text then gets a wide
            // left inset of padding*10 and a right inset of the portrait width plus padding.
            // Otherwise the insets are mirrored.
            Text.rectTransform.offsetMin = new Vector2(_portraitPanelTransform.pivot.x > 0.5 ? paddingSize*10 : _portraitPanelTransform.sizeDelta.x + paddingSize, _portraitPanelTransform.anchoredPosition.y);
            Text.rectTransform.offsetMax = new Vector2(_portraitPanelTransform.pivot.x > 0.5 ? -_portraitPanelTransform.sizeDelta.x - paddingSize : - paddingSize * 10, _portraitPanelTransform.anchoredPosition.y); 
            // In the example, 121*1.125 = 136.125.
            LayoutElement.minHeight = _portraitPanelTransform.sizeDelta.y*1.125f;
        }
        else
        {
            Text.rectTransform.offsetMin = new Vector2(paddingSize, 0);
            Text.rectTransform.offsetMax = new Vector2(-paddingSize, 0);
            // Player rows that are not displayed as quotes get a taller line, content height/11
            // instead of /15.
            if (LevelData.DialogueCanvas && AssignedRow != null && AssignedRow.Command.StartsWith("#player") && !AssignedRow.ShouldDisplay)
                LayoutElement.minHeight = LevelData.DialogueCanvas ? LevelData.DialogueCanvas.ContentBounds.height/11.0f : Screen.height/11.0f; 
            else
                LayoutElement.minHeight = LevelData.DialogueCanvas ? LevelData.DialogueCanvas.ContentBounds.height/15.0f : Screen.height/15.0f;         
        }
        // Font sizes scale with content height. For 900 the font and minimum size are round(16.07)
        // = 16 and the maximum is round(28.125) = 28.
        Text.fontSize = Mathf.RoundToInt(LevelData.DialogueCanvas ? LevelData.DialogueCanvas.ContentBounds.height / 56.0f : Screen.height / 56.0f);
        Text.resizeTextMinSize = Mathf.RoundToInt(LevelData.DialogueCanvas ? LevelData.DialogueCanvas.ContentBounds.height / 56.0f : Screen.height / 56.0f);
        Text.resizeTextMaxSize = Mathf.RoundToInt(LevelData.DialogueCanvas ? LevelData.DialogueCanvas.ContentBounds.height / 32.0f : Screen.height / 32.0f);
        _allSmoothTools = GetComponentsInChildren<SmoothToolsUi>();
        CheckColorAndAvailability();
    }

    /// <summary>
    /// Only the prefix of Variable3 on hidden player rows sets a requirement, and only one of the
    /// four kinds per row. Every other row keeps minimums of 0 and no player name.
    /// </summary>
    public void CheckColorAndAvailability()
    {
        if (AssignedRow == null)
            return;
        long minimumCharisma = 0;
        long minimumMoney = 0;
        long minimumMages = 0;
        String playerName = null;
        PlayerCharacter playerNode = null;
        if (AssignedRow.Command.StartsWith("#player") && !AssignedRow.ShouldDisplay)
        {
            if (AssignedRow.Variable3.StartsWith("charisma"))
                minimumCharisma = AssignedRow.GetVariableNumber(AssignedRow.Variable3);
            else if (AssignedRow.Variable3.StartsWith("money"))
                minimumMoney = AssignedRow.GetVariableNumber(AssignedRow.Variable3);
            else if (AssignedRow.Variable3.StartsWith("mages"))
                minimumMages = AssignedRow.GetVariableNumber(AssignedRow.Variable3);
            else if (AssignedRow.Variable3.StartsWith("player"))
            {
                playerName = AssignedRow.GetVariableString(AssignedRow.Variable3);
                playerNode = LevelData.GetPlayerByPath(playerName);
            }
        }
        // A player requirement holds only if the named player is found and has health above 0. The
        // charisma, money and living-player checks still run for every row against their minimums.
        var reply = minimumCharisma <= LevelData.ActivePlayer.PersistentData.Charisma && minimumMoney <= LevelData.Money &&
                    minimumMages <= LevelData.GetLivingPlayersCount() && (playerName == null || playerNode && playerNode.GetHealth() > 0);
        // Displayed player quotes always use the player color, but the button below still follows
        // reply. Each color keeps the current alpha, so fades are not overwritten.
        if (AssignedRow.Command.StartsWith("#player") && AssignedRow.ShouldDisplay)
        {
            Text.color = new Color(LevelData.DialogueCanvas.PlayerQuoteTextColor.r, LevelData.DialogueCanvas.PlayerQuoteTextColor.g,
                    LevelData.DialogueCanvas.PlayerQuoteTextColor.b, Text.color.a);
        }
        else
        {
            Text.color = reply
                ? new Color(LevelData.DialogueCanvas.TextColor.r, LevelData.DialogueCanvas.TextColor.g,
                    LevelData.DialogueCanvas.TextColor.b, Text.color.a)
                : new Color(LevelData.DialogueCanvas.InvalidReplyTextColor.r, LevelData.DialogueCanvas.InvalidReplyTextColor.g,
                    LevelData.DialogueCanvas.InvalidReplyTextColor.b, Text.color.a);
        }

        var button = GetComponent<Button>();
        if (button != null)
        {
            button.interactable = reply;
        }
    }

    public override void OnEnable()
    {
        base.OnEnable();
        CheckDependencies();
        FixPositions();
        // This flag stops repeated enables from adding the same receiver more than once.
        if (ManualUpdateReceiverAdded) return;
        ManualUpdateReceiverAdded = true;
        LevelData.ManualUpdateReceivers.Add(this);
    }

    public override void ManualUpdate()
    {
        base.ManualUpdate();
        if (!LoadingMode) return;
        // The cycle runs over indices 0 to 40, which is 41 ticks. The text changes only at 0, 10,
        // 20 and 30, and ticks in between keep the previous dots.
        if (_loadingIndex > 40)
            _loadingIndex = 0;
        switch (_loadingIndex)
        {
            case 0:
                Text.text = string.Empty;
                break;
            case 10:
                Text.text = ".";
                break;
            case 20:
                Text.text = "..";
                break;
            case 30:
                Text.text = "...";
                break;
        }
        _loadingIndex++;
    }

    /// <summary>
    /// The flag makes the lookups run once per instance. Because it is NonSerialized, it does not
    /// survive serialization.
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();
        if (_dependenciesChecked) return;
        if (_portraitPanelTransform == null)
        {
            var tempRect = transform.FindChild("PortraitPanel");
            if (tempRect)
                _portraitPanelTransform = tempRect.GetComponent<RectTransform>();
        }
        if (PortraitImage == null && _portraitPanelTransform != null)
            PortraitImage = _portraitPanelTransform.FindChild("PortraitImage").GetComponent<Image>();
        if (Text == null)
        {
            Text = transform.GetComponentInChildren<Text>();
            // A newly found Text starts fully transparent. Later color updates copy this alpha, so
            // the text stays invisible until something else raises it.
            Text.color = new Color(0, 0, 0, 0);
        }
        if (LayoutElement == null)
        {
            LayoutElement = transform.GetComponent<LayoutElement>();
        }
        _dependenciesChecked = true;
    }

	/// <summary>
	/// Clicks without an assigned row do nothing.
	/// </summary>
	public void OnClick () 
    {
        if (AssignedRow != null)
            LevelData.ActiveDialogue.HandleReplyClick(AssignedRow);
	}

    public void ResetFade()
    {
        foreach (var tool in _allSmoothTools)
        {
            tool.UpdateFade();
        }
    }

    public void SkipFade()
    {
        foreach (var tool in _allSmoothTools)
        {
            // The target fade is set to fully visible before Skip.
            tool.SetTargetFade(1);
            tool.Skip();
        }
    }

    public float GetHeight()
    {
        // This is the minimum height that FixPositions last wrote.
        return LayoutElement.minHeight;
    }
}
