/*
 * Drives the on-screen dialogue. It lays out a content area of fixed aspect ratio holding
 * portraits, a speaker name, a scrolling history panel and a reply panel, then plays the
 * DialogueRows in ScheduledRows one by one. After OnEnable registers the canvas with LevelData,
 * ManualUpdate counts down #delay pauses, passes the row at CurrentIndex to ProcessRow, advances
 * the index and starts a smooth scroll to the end of the history. ProcessRow either runs a command
 * that changes game state and queues a #system notice right after the current row through
 * InsertSystemRow, or it instantiates a Quote prefab and parents it to the history or reply panel.
 * NPC lines are typed out over a delay that a mouse click can cut short, while #exitlevel and
 * #destroy rows wait in ScheduledOnClose until HandleScheduledOnClose runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI; 
using UnityEngine.EventSystems;

/// <summary>
/// Extends LevelDataDependent, which supplies the LevelData member, the ManualUpdateReceiverAdded
/// flag and the virtual OnEnable, ManualUpdate and CheckDependencies that are overridden here.
/// </summary>
public class DialogueCanvas : LevelDataDependent {

    /// <summary>
    /// Width-to-height ratios used by FixPositions. The content area always keeps
    /// ContentAreaAspectRatio, and a screen narrower than CroppedContentAspectRatio switches to the
    /// layout with bars above and below.
    /// </summary>
    private const float ContentAreaAspectRatio  = 1.4427084f;
    private const float CroppedContentAspectRatio  = 1.328125f;

    private RectTransform _contentBackground;
    private RectTransform _portraitsContainer;
    private RectTransform _portraitsCover;
    private Image _portrait1;
    private Image _portrait2;
    private Image _portrait3;
    private Image _portrait4;
    private Text _name;

    private Canvas _canvas;
    private RectTransform _canvasTransform;

    private RectTransform _historyTransform;
    private RectTransform _replyTransform;
    [HideInInspector]
    public Rect ContentBounds = new Rect(0, 0 ,0, 0);

    private ScrollRect _historyScroller;
    private ScrollRect _replyScroller;
    private RectTransform _historyScrollbar;
    private RectTransform _replyScrollbar;
    private VerticalLayoutGroup _historyContent;
    private VerticalLayoutGroup _replyContent;

    /// <summary>
    /// Set once CheckDependencies has resolved everything, so later calls only run the base check;
    /// NonSerialized keeps Unity from saving the flag, so each new instance resolves its own
    /// references.
    /// </summary>
    [NonSerialized] private bool _dependenciesChecked = false;

    [HideInInspector]
    public int CurrentIndex;

    [HideInInspector]
    public int RemainingDelay;

    /// <summary>
    /// Quote prefabs loaded from Resources in CheckDependencies; ProcessRow instantiates one of
    /// them for each displayed row.
    /// </summary>
    private Quote _leftQuoteResource;
    private Quote _rightQuoteResource;
    private Quote _replyQuoteResource;
    private Quote _systemQuoteResource;
    /// <summary>
    /// Cached RectTransforms of the history content (the VerticalLayoutGroup) and of its ScrollRect
    /// viewport, used for padding, scrolling and the placeholder height.
    /// </summary>
    private RectTransform _historyContentRectTransform;
    private RectTransform _historyScrollerRectTransform;

    [HideInInspector]
    public List<DialogueRow> ScheduledRows = new List<DialogueRow>();
    public Color TextColor = Color.black;
    public Color PlayerQuoteTextColor = Color.black;
    public Color InvalidReplyTextColor = Color.red;

    /// <summary>
    /// Rows whose effect waits until the dialogue is closed. #exitlevel and #destroy fill it in
    /// ProcessRow, and HandleScheduledOnClose drains it.
    /// </summary>
    private List<DialogueRow> ScheduledOnClose = new List<DialogueRow>();

    /// <summary>
    /// Recomputes ContentBounds from the screen size and sizes every panel as fractions of it, so
    /// the layout follows the screen only when this runs again. It also assigns the active
    /// dialogue's portraits and the first speaker's name.
    /// </summary>
    public void FixPositions()
    {
        // Every layout reference used below comes from CheckDependencies, so it has to run first.
        CheckDependencies();

        // FIXING SIZES

        float screenRatio = (float) Screen.width/(float) Screen.height;

        // Example for 1280x1024 (ratio 1.25): contentWidth = 1280*1.4427084/1.328125 ≈ 1390.4 and
        // contentHeight = 1280/1.328125 ≈ 963.8. That gives x ≈ -55.2 and y ≈ 30.1, so the sides
        // are cropped and bars remain above and below.
        if (screenRatio < CroppedContentAspectRatio)
        {
            // 2 empty bars on top and bottom;

            float contentWidth = Screen.width*ContentAreaAspectRatio/CroppedContentAspectRatio;
            // Dividing by the area ratio keeps width/height equal to ContentAreaAspectRatio in
            // this branch too.
            float contentHeight = contentWidth/ContentAreaAspectRatio;

            ContentBounds = new Rect(
                (Screen.width - contentWidth)/2,
                (Screen.height - contentHeight)/2,
                contentWidth,
                contentHeight
            );
        }
        else
        {
            // content vertically fits, side bars might be needed...
            float contentWidth = Screen.height*ContentAreaAspectRatio;

            // Example for 1920x1080: width = 1080*1.4427084 ≈ 1558.1 and x ≈ 180.9, so the content
            // fills the height with bars left and right. A screen ratio between the two constants
            // gives a negative x, which crops the sides instead.
            ContentBounds = new Rect(
                (Screen.width - contentWidth)/2,
                0,
                contentWidth,
                Screen.height
            );
        }

        // Set bg size and position.
        _contentBackground.anchoredPosition = new Vector2(ContentBounds.x, -Screen.height + ContentBounds.y);
        _contentBackground.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

        _contentBackground.gameObject.SetActive(false); _contentBackground.gameObject.SetActive(true); // Workaround for the layout resizing not working immediately.


        // Dirty fix.
        _contentBackground.anchoredPosition3D = new Vector3(ContentBounds.x, -ContentBounds.y, 0);
        _contentBackground.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

        // The cover behind the portraits gets exactly the background's rectangle.
        _portraitsCover.anchoredPosition3D = _contentBackground.anchoredPosition3D;
        _portraitsCover.sizeDelta = _contentBackground.sizeDelta;

        // Set portraits size and position.
        _portrait1.rectTransform.anchoredPosition3D = new Vector3(
            ContentBounds.xMin + ContentBounds.width*0.847f, 
            -ContentBounds.yMin - ContentBounds.height*0.079f
        );
        // Each portrait is 10% of the content width by 19.2% of its height, and the other three
        // copy this size.
        _portrait1.rectTransform.sizeDelta = new Vector3(
            ContentBounds.width*0.100f,
            ContentBounds.height*0.192f
        );

        // The four portraits share one column 84.7% across, with tops at 7.9%, 28.7%, 49.5% and
        // 70.4% of the content height, about 20.8% apart.
        _portrait2.rectTransform.anchoredPosition3D = new Vector3(
            _portrait1.rectTransform.anchoredPosition3D.x,
            -ContentBounds.yMin - ContentBounds.height*0.287f
        );
        _portrait2.rectTransform.sizeDelta = _portrait1.rectTransform.sizeDelta;

        _portrait3.rectTransform.anchoredPosition3D = new Vector3(
            _portrait1.rectTransform.anchoredPosition3D.x,
            -ContentBounds.yMin - ContentBounds.height*0.495f
        );
        _portrait3.rectTransform.sizeDelta = _portrait1.rectTransform.sizeDelta;


        _portrait4.rectTransform.anchoredPosition3D = new Vector3(
            _portrait1.rectTransform.anchoredPosition3D.x,
            -ContentBounds.yMin - ContentBounds.height*0.704f
        );
        _portrait4.rectTransform.sizeDelta = _portrait1.rectTransform.sizeDelta;

        // The name label keeps its width and is pinned to the content top. It is 5.5% of the
        // content height tall, and its font is 4% of that height (40 px for a 1000 px tall area).
        _name.rectTransform.anchoredPosition3D = new Vector3(
            0,
            -ContentBounds.yMin
        );
        _name.rectTransform.sizeDelta = new Vector2(
            _name.rectTransform.sizeDelta.x,
            ContentBounds.height*0.055f
        );

        _name.fontSize = Mathf.RoundToInt(ContentBounds.height*0.040f);


        // Assign portraits.

        if (LevelData.ActiveDialogue)
        {
            _portrait1.sprite = LevelData.ActiveDialogue.Portrait1;
            // SetActive receives the Sprite through Unity's object-to-bool conversion, so a
            // portrait slot without a sprite is hidden.
            _portrait1.gameObject.SetActive(LevelData.ActiveDialogue.Portrait1);
            _portrait2.sprite = LevelData.ActiveDialogue.Portrait2;
            _portrait2.gameObject.SetActive(LevelData.ActiveDialogue.Portrait2);
            _portrait3.sprite = LevelData.ActiveDialogue.Portrait3;
            _portrait3.gameObject.SetActive(LevelData.ActiveDialogue.Portrait3);
            _portrait4.sprite = LevelData.ActiveDialogue.Portrait4;
            _portrait4.gameObject.SetActive(LevelData.ActiveDialogue.Portrait4);

            // The header starts with speaker 1; #npc rows naming another speaker replace it in
            // ProcessRow.
            _name.text = LevelData.GetText(LevelData.ActiveDialogue.Speaker1Name);
        }


        // Set history panel size & position.
        float textPaddingInPixels = Screen.height * 0.012f;

        // The history panel's left edge sits 15.7% across and its top 7.1% down; it is 65.9% wide
        // and 55% tall. The reply panel below shares its x and width and spans 64.6% to 95.6% of
        // the height.
        _historyTransform.anchoredPosition = new Vector2(
            ContentBounds.xMin + ContentBounds.width*0.157f,
            -ContentBounds.yMin - ContentBounds.height*0.071f 
        );
        _historyTransform.sizeDelta = new Vector2(
            ContentBounds.width*0.659f,
            ContentBounds.height*0.55f
        );

        // Set reply panel size & position.
        _replyTransform.anchoredPosition = new Vector2(
            _historyTransform.anchoredPosition.x,
            -ContentBounds.yMin - ContentBounds.height*0.646f
        );
        _replyTransform.sizeDelta = new Vector2(
            _historyTransform.sizeDelta.x,
            ContentBounds.height*0.31f
        );


        // Fix padding
        _historyContentRectTransform.offsetMin = new Vector2(textPaddingInPixels, textPaddingInPixels);
        // textPaddingInPixels is 1.2% of the screen height rather than of ContentBounds, about 13
        // px on a 1080 px screen, and it insets the content by that much on each side.
        _historyContentRectTransform.offsetMax = new Vector2(-textPaddingInPixels, -textPaddingInPixels);
        // History quotes are stacked with no gap, while the reply list gets half the padding
        // between options.
        _historyContent.spacing = 0;

        // Both scrollers leave a bottom inset of 80% of the padding, slightly smaller than on the
        // other sides.
        _historyScroller.GetComponent<RectTransform>().offsetMin = new Vector2(textPaddingInPixels, textPaddingInPixels*0.8f);
        _historyScroller.GetComponent<RectTransform>().offsetMax = new Vector2(-textPaddingInPixels, -textPaddingInPixels);

        _replyContent.spacing = textPaddingInPixels*0.5f;
        _replyScroller.GetComponent<RectTransform>().offsetMin = new Vector2(textPaddingInPixels, textPaddingInPixels*0.8f);
        _replyScroller.GetComponent<RectTransform>().offsetMax = new Vector2(-textPaddingInPixels, -textPaddingInPixels);

        // Fix scroll bars size & position.
        _historyScrollbar.sizeDelta = new Vector2(ContentBounds.width*0.025f, _historyScrollerRectTransform.rect.height * 1.045f);
        // Scrollbars are 2.5% of the content width and a little taller than their viewport (4.5%
        // for history, 8.5% for replies). They sit 1.75% of the content width right of the
        // viewport and align with its top, reading the viewport rects after the offsets above have
        // been set.
        _historyScrollbar.anchoredPosition = new Vector2(
            _historyScrollerRectTransform.rect.xMax + ContentBounds.width*0.0175f,
            -_historyScrollerRectTransform.rect.yMax
        );

        _replyScrollbar.sizeDelta = new Vector2(ContentBounds.width*0.025f, _replyScroller.GetComponent<RectTransform>().rect.height * 1.085f);
        _replyScrollbar.anchoredPosition = new Vector2(
            _replyScroller.GetComponent<RectTransform>().rect.xMax + ContentBounds.width*0.0175f,
            -_replyScroller.GetComponent<RectTransform>().rect.yMax
        );


    }

    /// <summary>
    /// Lays out the canvas each time it is enabled and registers it with
    /// LevelData.ManualUpdateReceivers; the flag stops repeated enables from adding it twice.
    /// </summary>
    public override void OnEnable()
    {
        base.OnEnable();
        CheckDependencies();
        FixPositions();

        if (!ManualUpdateReceiverAdded)
        {
            ManualUpdateReceiverAdded = true;
            LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    /// <summary>
    /// Returns playback to the first row and empties both panels. It drops any pending typed line
    /// and scroll target but leaves ScheduledRows itself unchanged.
    /// </summary>
    public void ResetViews()
    {
        _waitingForLine = false;
        _currentScroll = 0;
        _targetScroll = 0;
        CurrentIndex = 0;

        ClearHistory();
        ClearReplies();
    }

    /// <summary>
    /// Removes every history quote and adds an empty placeholder as tall as the history viewport.
    /// The content is therefore at least one viewport tall, and ScrollToEnd's target becomes
    /// roughly the height of the quotes added since.
    /// </summary>
    public void ClearHistory()
    {
        CheckDependencies();

        for (int i = _historyContent.transform.childCount - 1; i >= 0 ; --i)
        {
            Transform child = _historyContent.transform.GetChild(i);
            // Destroy takes effect at the end of the frame, so the old children still exist
            // alongside the new placeholder until then.
            Destroy(child.gameObject);
        }

        // A new placeholder is instantiated from Resources on every clear; _emptyPlaceholder holds
        // the latest one.
        _emptyPlaceholder = Instantiate(Resources.Load<LayoutElement>("dialogue_quote_empty"));
        _emptyPlaceholder.minWidth = 0;
        _emptyPlaceholder.minHeight = _historyScrollerRectTransform.rect.height;

        RectTransform emptyTransform = _emptyPlaceholder.GetComponent<RectTransform>();
        // Scale and position are reset after reparenting so the placeholder sits at the layout
        // origin at unit scale.
        emptyTransform.SetParent(_historyContentRectTransform);
        emptyTransform.localScale = new Vector3(1,1,1);
        emptyTransform.anchoredPosition3D = new Vector3(0,0,0);
    }

    /// <summary>
    /// Destroys all reply options. The reply panel gets no placeholder, so it stays empty until new
    /// #player rows are processed.
    /// </summary>
    public void ClearReplies()
    {
        for (int i = _replyContent.transform.childCount - 1; i >= 0 ; --i)
        {
            Transform child = _replyContent.transform.GetChild(i);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Asks each reply Quote to re-evaluate its colour and availability; children without a Quote
    /// component are skipped.
    /// </summary>
    public void CheckRepliesAvailability()
    {
        for (int i = _replyContent.transform.childCount - 1; i >= 0 ; --i)
        {
            Transform child = _replyContent.transform.GetChild(i);
            Quote replyQuote = child.GetComponent<Quote>();

            if (replyQuote)
            {
                replyQuote.CheckColorAndAvailability();
            }
        }
    }


    /// <summary>
    /// Image components of the background and portrait cover, filled in by CheckDependencies and
    /// exposed publicly.
    /// </summary>
    [HideInInspector] public Image BackgroundImage;
    [HideInInspector] public Image CoverImage;

    /// <summary>
    /// Per-frame step run through LevelData's ManualUpdateReceivers. It advances row playback,
    /// animates the history scroll and turns mouse clicks into skip requests.
    /// </summary>
    public override void ManualUpdate()
    {
        base.ManualUpdate();
        CheckDependencies();

        if (!LevelData || !LevelData.ActiveDialogue)
        {
            return;
        }

        // A row is processed only when no NPC line is still typing out and rows remain; otherwise
        // playback waits.
        if (!_waitingForLine && CurrentIndex < ScheduledRows.Count)
        {
            if (RemainingDelay > 0)
            {
                // The delay is in milliseconds. At 60 fps each frame subtracts about 17, so a
                // #delay of 500 holds the next row for about 30 frames.
                RemainingDelay -= Mathf.RoundToInt(Time.deltaTime*1000);
            }
            else
            {
                DialogueRow row = ScheduledRows[CurrentIndex];

                // At most one row is processed per frame, and only once RemainingDelay has reached
                // zero or below.
                ProcessRow(row, true);

                // A row can mark the dialogue destroyed. The dialogue is then torn down at once
                // and CurrentIndex is not advanced.
                if (LevelData.ActiveDialogue.PersistentData.Destroyed)
                {
                    LevelData.ActiveDialogue.DestroyDialogue();
                }
                else
                {
                    // System rows that ProcessRow inserted at the old CurrentIndex+1 now sit at
                    // the new CurrentIndex and play next.
                    CurrentIndex++;
                    StartCoroutine(ScrollToEnd(true));
                }
            }
        }

        // The history content is moved by hand here. Each frame closes 10*deltaTime of the
        // remaining gap (about 17% at 60 fps) and snaps once within one unit, then hands scrolling
        // back to the ScrollRect with Elastic movement.
        if (!_scrollOk)
        {
            _currentScroll = Mathf.Lerp(_currentScroll, _targetScroll, Time.deltaTime*10);

            if (Mathf.Abs(_targetScroll - _currentScroll) < 1)
            {
                _currentScroll = _targetScroll;
                _scrollOk = true;
                _historyScroller.movementType = ScrollRect.MovementType.Elastic;
            }

            _historyContentRectTransform.anchoredPosition3D = new Vector3(
                _historyContentRectTransform.offsetMin.x,
                _currentScroll,
                0
            );
        }


        // Skip-on-click quotes functionality.
        if (Input.GetMouseButtonDown(0))
        {
            // Any left click in the frame counts, not only clicks on the dialogue; SkipQuote
            // ignores it unless a line is typing.
            SkipQuote();
        }
    }

    /// <summary>
    /// Takes effect only while ShowQuoteLater is waiting; that coroutine ends its wait on the flag
    /// and then clears it.
    /// </summary>
    public void SkipQuote()
    {
        if (_waitingForLine)
        {
            _skipScheduled = true;
        }
    }

    /// <summary>
    /// Handles one row. Command rows change game state and return without a quote, while #npc,
    /// #player, #system and other rows become Quote objects. isNew is true for rows played live and
    /// false for replayed ones, and replayed command rows skip their side effects.
    /// </summary>
    public void ProcessRow(DialogueRow row, bool isNew)
    {
        // System notices leave the close button as it is; every other row sets it through
        // ShouldActivateClose.
        if (row.Command != "#system")
        {
            LevelData.CloseButton.interactable =
                ShouldActivateClose(row);
        }

        // Rows already marked Executed are dropped entirely, so a row that set the flag never acts
        // or displays twice.
        if (!row.Executed)
        {
            if (row.Command == "#delay")
            {
                if (isNew)
                {
                    // int.Parse throws on a non-numeric Variable1, so #delay needs a whole number
                    // of milliseconds.
                    RemainingDelay = int.Parse(row.Variable1);
                }
                return;
            }
            else if (row.Command == "#killenemies")
            {
                if (isNew)
                {
                    // Every enemy in LevelData.Enemies has its GameObject destroyed.
                    for (int i = 0; i < LevelData.Enemies.Count; i++)
                    {
                        Enemy enemy = LevelData.Enemies[i];
                        Destroy(enemy.gameObject);
                    }
                }
                return;
            }
            else if (row.Command == "#startminigame")
            {
                if (isNew)
                {
                    // VillageSiege is the fallback: any parse failure, including a null or empty
                    // Variable1, is swallowed and keeps it.
                    LevelData.Minigame miniGame = LevelData.Minigame.VillageSiege;

                    try
                    {
                        miniGame = (LevelData.Minigame) Int32.Parse(row.Variable1);
                    }
                    catch
                    {
                    }

                    LevelData.StartMinigame(miniGame);
                }
                return;
            }
            else if (row.Command.StartsWith("#exitdialog"))
            {
                if (isNew)
                {
                    LevelData.ActiveDialogue.PersistentData.LastEntryPoint = 0;
                    // The close runs as a coroutine on LevelData after Variable3 seconds, so its
                    // timing does not depend on this canvas staying active.
                    LevelData.StartCoroutine(ExitDialogLater(row));
                }
                return;
            }
            else if (row.Command.StartsWith("#exitlevel"))
            {
                if (isNew)
                {
                    LevelData.ActiveDialogue.PersistentData.LastEntryPoint = 0;

                    // #exitlevel only queues the row here. The level transfer starts from
                    // HandleScheduledOnClose, and a system notice built from the
                    // system_close_to_continue text is shown meanwhile.
                    ScheduledOnClose.Add(row);

                    DialogueRow systemRow = new DialogueRow();
                    systemRow.Command = "#system";
                    systemRow.Variable1 = LevelData.GetText("system_close_to_continue");

                    InsertSystemRow(systemRow);
                }
                return;
            }
            else if (row.Command == "#learn")
            {
                if (isNew)
                {
                    // A #learn row's stat changes are applied for a specific player in
                    // ProcessWaitingRow.
                    LevelData.WaitForCharacterSelection(null, row);
                }
                return;
            }
            else if (row.Command == "#getmoney")
            {
                if (isNew)
                {
                    // Example: Variable1 "250" adds 250 to LevelData.Money and queues a notice
                    // formatted with 250; a non-numeric value makes long.Parse throw.
                    long amount = long.Parse(row.Variable1);
                    LevelData.Money += amount;

                    DialogueRow systemRow = new DialogueRow();
                    systemRow.Command = "#system";
                    systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_received_money"), amount);

                    InsertSystemRow(systemRow);
                }
                return;
            }
            else if (row.Command == "#putmoney")
            {
                if (isNew)
                {
                    long amount = long.Parse(row.Variable1);
                    // Mirrors #getmoney, with subtraction and the dialogue_lost_money text.
                    LevelData.Money -= amount;

                    DialogueRow systemRow = new DialogueRow();
                    systemRow.Command = "#system";
                    systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_lost_money"), amount);

                    InsertSystemRow(systemRow);
                }
                return;
            }
            else if (row.Command == "#getitem")
            {
                if (isNew)
                {
                    // Variable1 is a Resources path to an InventoryItem prefab, and a missing
                    // prefab skips both the grant and the notice. Each copy gets a fresh GUID as
                    // UniqueObjectId and goes to the active player.
                    InventoryItem itemResource = Resources.Load<InventoryItem>(row.Variable1);
                    if (itemResource)
                    {
                        InventoryItem item = Instantiate(itemResource);
                        if (item)
                        {
                            item.UniqueObjectId = Guid.NewGuid().ToString();
                            LevelData.Inventory.GiveItemToPlayer(item, LevelData.ActivePlayer);

                            DialogueRow systemRow = new DialogueRow();
                            systemRow.Command = "#system";
                            systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_received_item"), LevelData.GetText(item.DisplayName));

                            InsertSystemRow(systemRow);
                        }
                    }
                }
                return;
            }
            else if (row.Command == "#putitem")
            {
                if (isNew)
                {
                    // Variable3 gives the count, defaulting to 1. Items are removed only when at
                    // least that many are found; otherwise nothing happens.
                    int number = row.ParseVariableNumber(row.Variable3, 1);

                    List<InventoryItem> foundItems = LevelData.GetItemsFromPartyIfAvailable(row.Variable1, number);

                    if (foundItems.Count >= number)
                    {
                        // Walking backward while inserting each notice at the same CurrentIndex+1
                        // leaves the notices in list order. For found items A, B, C, C is inserted
                        // first, then B and A ahead of it, giving A, B, C.
                        for (int i = foundItems.Count - 1; i >= 0; --i)
                        {
                            InventoryItem item = foundItems[i];
                            DialogueRow systemRow = new DialogueRow();
                            systemRow.Command = "#system";
                            systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_lost_item"), LevelData.GetText(item.DisplayName));

                            InsertSystemRow(systemRow);

                            // DestroyImmediate removes each item at once rather than at the end of
                            // the frame.
                            DestroyImmediate(item.gameObject);
                        }
                    }
                }
                return;
            }
            else if (row.Command == "#showenemy")
            {
                if (isNew)
                {
                    LevelData.TriggerEnemyPoints(row.Variable1);
                }
                return;
            }
            else if (row.Command == "#interaction")
            {
                if (isNew)
                {
                    // Variable1 to Variable3 are turned into events, and the whole list goes to
                    // the first event's Target; an empty list does nothing.
                    List<InteractionEvent> eventList = InteractionEvent.StringsToEventList(LevelData, row.Variable1, row.Variable2, row.Variable3);

                    if (eventList.Count > 0)
                    {
                        eventList[0].Target.HandleEvents(eventList);
                    }
                }
                return;
            }
            else if (row.Command == "#showchar")
            {
                if (isNew)
                {
                    PlayerCharacter player = LevelData.GetPlayerByPath(row.Variable1);
                    if (player)
                    {
                        // The character is made available in the active group and moved to the
                        // active player's position and rotation. It is reset and re-enabled with
                        // its Renderers cleared, its renderers are toggled off, and
                        // ActivatePrimaryPlayer runs afterward.
                        player.PersistentData.Availability = PlayerCharacter.PlayerAvailability.Available;
                        player.PersistentData.GroupNumber = LevelData.GetActiveGroup();
                        player.CurrentVisibility = true;

                        LevelData.StopMusicOfCharacter(player);

                        player.transform.position = LevelData.ActivePlayer.GetRealPosition();
                        player.transform.rotation = LevelData.ActivePlayer.GetRealRotation();

                        player.Reset();

                        player.Renderers = null;
                        player.OnEnable();
                        player.ToggleRenderers(false);


                        LevelData.ActivatePrimaryPlayer();

                        DialogueRow systemRow = new DialogueRow();
                        systemRow.Command = "#system";
                        systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_shown_member"), player.GetName());

                        InsertSystemRow(systemRow);
                    }
                }
                return;
            }
            else if (row.Command == "#hidechar")
            {
                if (isNew)
                {
                    PlayerCharacter player = LevelData.GetPlayerByPath(row.Variable1);
                    if (player)
                    {
                        LevelData.StopMusicOfCharacter(player);

                        // A hidden character's music is stopped first, then it leaves every group
                        // through GroupNumber -1.
                        player.PersistentData.Availability = PlayerCharacter.PlayerAvailability.Hidden;
                        player.PersistentData.GroupNumber = -1;

                        player.FixHiddenState();

                        LevelData.ActivatePrimaryPlayer();

                        DialogueRow systemRow = new DialogueRow();
                        systemRow.Command = "#system";
                        systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_hidden_member"), player.GetName());

                        InsertSystemRow(systemRow);
                    }
                }
                return;
            }
            else if (row.Command == "#destroy")
            {
                // From here on commands mark the row Executed and act without checking isNew; the
                // Executed check above keeps them from running again.
                row.Executed = true;
                // Destruction is deferred to HandleScheduledOnClose, and only the notice appears
                // until then.
                ScheduledOnClose.Add(row);

                DialogueRow systemRow = new DialogueRow();
                systemRow.Command = "#system";
                systemRow.Variable1 = LevelData.GetText("system_close_to_continue");

                InsertSystemRow(systemRow);
                return;
            }
            else if (row.Command == "#setevent")
            {
                row.Executed = true;
                // Story events, spells and log entries are kept as lists without duplicates. A
                // repeated value adds nothing and, for spells and log entries, shows no notice.
                if (!LevelData.StoryEvents.Contains(row.Variable1))
                {
                    LevelData.StoryEvents.Add(row.Variable1);
                }
                return;
            }
            else if (row.Command == "#getmap")
            {
                row.Executed = true;
                LevelData.WorldMapUnlocked = true;

                DialogueRow systemRow = new DialogueRow();
                systemRow.Command = "#system";
                systemRow.Variable1 = LevelData.GetText("dialogue_world_map_unlocked");

                InsertSystemRow(systemRow);
                return;
            }
            else if (row.Command == "#addchar")
            {
                row.Executed = true;
                // Variable1 is a Resources path to a PlayerCharacter prefab. The recruit copies
                // the active player's position, rotation, scale and group before OnEnable runs.
                PlayerCharacter playerTemplate = Resources.Load<PlayerCharacter>(row.Variable1);
                if (playerTemplate)
                {
                    PlayerCharacter recruit = Instantiate(playerTemplate);
                    if (recruit)
                    {
                        recruit.transform.position = LevelData.ActivePlayer.GetRealPosition();
                        recruit.transform.rotation = LevelData.ActivePlayer.GetRealRotation();
                        recruit.transform.localScale = LevelData.ActivePlayer.transform.localScale;

                        recruit.PersistentData.GroupNumber = LevelData.ActivePlayer.PersistentData.GroupNumber;

                        recruit.OnEnable();

                        DialogueRow systemRow = new DialogueRow();
                        systemRow.Command = "#system";
                        systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_new_member"), LevelData.GetText(recruit.PersistentData.DisplayName));

                        InsertSystemRow(systemRow);

                        // Once the party has seven or more players, the SevenMagesGatheredLogKey
                        // entry is added a single time, with a toast and the unread-log flag.
                        if (LevelData.Players.Count >= 7 && !LevelData.LogEntries.Contains(LevelData.SevenMagesGatheredLogKey))
                        {
                            LevelData.LogEntries.Add(LevelData.SevenMagesGatheredLogKey);
                            LevelData.ShowToast(LevelData.GetText("system_new_log_entry"), 2);
                            LevelData.UnreadLog = true;
                        }

                        LevelData.Tutorial.FireEvent("add_character");
                        return;
                    }
                }
            }
            else if (row.Command == "#discoverspell")
            {
                row.Executed = true;
                if (!LevelData.DiscoveredSpells.Contains(row.Variable1))
                {
                    LevelData.DiscoveredSpells.Add(row.Variable1);
                    DialogueRow systemRow = new DialogueRow();
                    systemRow.Command = "#system";
                    systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_spell_discovered"), 
                        LevelData.GetText(row.Variable1));

                    InsertSystemRow(systemRow);
                }
                return;
            }
            else if (row.Command == "#locatespell")
            {
                row.Executed = true;

                if (!LevelData.LocatedSpells.Contains(row.Variable1))
                {
                    LevelData.LocatedSpells.Add(row.Variable1);
                    DialogueRow systemRow = new DialogueRow();
                    systemRow.Command = "#system";
                    systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_spell_located"), LevelData.GetText(row.Variable1));

                    InsertSystemRow(systemRow);
                }
                return;
            }
            else if (row.Command == "#learnspell")
            {
                row.Executed = true;

                if (!LevelData.LearnedSpells.Contains(row.Variable1))
                {
                    LevelData.LearnedSpells.Add(row.Variable1);
                    DialogueRow systemRow = new DialogueRow();
                    systemRow.Command = "#system";
                    systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_spell_learned"), 
                        LevelData.GetText(row.Variable1));

                    InsertSystemRow(systemRow);

                    // OnSpellLearned runs only for a spell learned for the first time.
                    LevelData.OnSpellLearned(row.Variable1);
                }
                return;
            }
            else if (row.Command == "#log")
            {
                row.Executed = true;
                if (!LevelData.LogEntries.Contains(row.Variable1))
                {
                    LevelData.LogEntries.Add(row.Variable1);
                    LevelData.UnreadLog = true;

                    DialogueRow systemRow = new DialogueRow();
                    systemRow.Command = "#system";
                    systemRow.Variable1 = LevelData.GetText("system_new_log_entry");

                    InsertSystemRow(systemRow);
                }
                return;
            }
        }
        else
        {
            return;
        }

        // #player rows use the left prefab when shown in history and the reply prefab when offered
        // as an option. #system uses the system prefab, and every other row uses the right prefab.
        Quote quote = null;
        if (row.Command.StartsWith("#player"))
        {
            quote = Instantiate(row.ShouldDisplay ? _leftQuoteResource : _replyQuoteResource);
        }
        else
        {
            quote = Instantiate(row.Command == "#system" ? _systemQuoteResource : _rightQuoteResource);
        }

        quote.AssignedRow = row;

        if (!LevelData || !LevelData.ActiveDialogue)
        {
            return;
        }

        if (row.Command == "#npc")
        {
            // Variable2 picks speaker 1 to 4. Empty, out-of-range or non-numeric values fall to
            // the default case, speaker 1, because a failed TryParse sets customSpeakerId to 0.
            int customSpeakerId = 1;

            if (!string.IsNullOrEmpty(row.Variable2))
            {
                int.TryParse(row.Variable2, out customSpeakerId);
            }

            switch (customSpeakerId)
            {
                default:
                    quote.PortraitImage.sprite = LevelData.ActiveDialogue.Portrait1;
                    _name.text = LevelData.GetText(LevelData.ActiveDialogue.Speaker1Name);
                    break;
                case 2:
                    quote.PortraitImage.sprite = LevelData.ActiveDialogue.Portrait2;
                    _name.text = LevelData.GetText(LevelData.ActiveDialogue.Speaker2Name);
                    break;
                case 3:
                    quote.PortraitImage.sprite = LevelData.ActiveDialogue.Portrait3;
                    _name.text = LevelData.GetText(LevelData.ActiveDialogue.Speaker3Name);
                    break;
                case 4:
                    quote.PortraitImage.sprite = LevelData.ActiveDialogue.Portrait4;
                    _name.text = LevelData.GetText(LevelData.ActiveDialogue.Speaker4Name);
                    break;
            }

            quote.transform.SetParent(_historyContent.transform);

            // New NPC lines enter LoadingMode and block playback through _waitingForLine until
            // ShowQuoteLater shows the text; replayed lines are shown at once.
            quote.LoadingMode = isNew;
            _waitingForLine = isNew;
            if (isNew)
            {
                StartCoroutine(ShowQuoteLater(quote));
            }
            else
            {
                ShowQuote(quote);
            }
        }
        else if (row.Command.StartsWith("#player"))
        {
            // The speaker is found by the stored PlayerId, then by a Variable3 value starting with
            // player, then falls back to the active player. The id is written back so later
            // replays find the same character.
            PlayerCharacter player = LevelData.GetPlayerById(row.PlayerId);

            if (!player && !string.IsNullOrEmpty(row.Variable3))
            {
                if (row.Variable3.StartsWith("player"))
                {
                    player = LevelData.GetPlayerByPath(row.GetVariableString(row.Variable3));
                }
            }

            if (!player)
            {
                player = LevelData.ActivePlayer;
            }

            row.PlayerId = player.UniqueObjectId;

            if (quote.PortraitImage)
            {
                quote.PortraitImage.sprite = player.Portrait;
            }

            string quoteText = row.GetText(LevelData);

            // Reply options (ShouldDisplay false) get their requirement appended. For example, a
            // charisma requirement whose number is 5 reads "<text> (<stat_charisma text> 5)", zero
            // or negative numbers add nothing, and a player requirement appends that character's
            // name.
            if (!string.IsNullOrEmpty(row.Variable3) && !row.ShouldDisplay)
            {
                if (row.Variable3.StartsWith("charisma"))
                {
                    long num = row.GetVariableNumber(row.Variable3);

                    if (num > 0)
                    {
                        quoteText += " (" + LevelData.GetText("stat_charisma") + " " + num + ")";
                    }
                }
                else if (row.Variable3.StartsWith("money"))
                {
                    long num = row.GetVariableNumber(row.Variable3);

                    if (num > 0)
                    {
                        quoteText += " (" + LevelData.GetText("money") + " " + num + ")";
                    }
                }
                else if (row.Variable3.StartsWith("mages"))
                {
                    long num = row.GetVariableNumber(row.Variable3);

                    if (num > 0)
                    {
                        quoteText += " (" + LevelData.GetText("mages") + " " + num + ")";
                    }
                }
                else if (row.Variable3.StartsWith("player"))
                {
                    quoteText += " (" + LevelData.GetPlayerNameByPrefabPath(row.GetVariableString(row.Variable3)) + ")";
                }
            }

            quote.Text.text = quoteText;

            // Displayed player lines join the history, and options go to the reply panel.
            quote.transform.SetParent((row.ShouldDisplay) ? _historyContent.transform : _replyContent.transform);
        }
        else
        {
            // System and other rows show the active player's portrait when the prefab has a
            // portrait image.
            if (quote.PortraitImage)
            {
                quote.PortraitImage.sprite = LevelData.ActivePlayer.Portrait;
            }

            quote.Text.text = row.GetText(LevelData);
            quote.transform.SetParent(_historyContent.transform);
        }

        // Each quote resolves its own references and lays itself out only after it has been
        // parented and filled.
        quote.CheckDependencies();
        quote.FixPositions();
    }

    /// <summary>
    /// _waitingForLine stops ManualUpdate from processing rows while an NPC line types out;
    /// _skipScheduled is the click request that ShowQuoteLater consumes.
    /// </summary>
    bool _waitingForLine;
    bool _skipScheduled;

    private IEnumerator DestroyDialogueLater(DialogueRow row)
    {
        yield return new WaitForSeconds(row.GetVariableNumber(row.Variable3));
        LevelData.ActiveDialogue.DestroyDialogue();
    }

    /// <summary>
    /// Waits Variable3 seconds and closes every open view through LevelData. It then transfers to
    /// level Variable1 at point Variable2 via GlobalData, passing this canvas's position.
    /// </summary>
    private IEnumerator ExitLevelLater(DialogueRow row)
    {
        yield return new WaitForSeconds(row.GetVariableNumber(row.Variable3));
        LevelData.CloseAll();
        GlobalData.Instance.TransferBy(new Teleport.LevelExitData()
        {
            TargetLevelName = row.Variable1,
            TargetPointName = row.Variable2
        }, transform.position);
    }

    /// <summary>
    /// Waits Variable3 seconds and then closes everything through LevelData, ending the dialogue
    /// without a level change.
    /// </summary>
    private IEnumerator ExitDialogLater(DialogueRow row)
    {
        yield return new WaitForSeconds(row.GetVariableNumber(row.Variable3));
        LevelData.CloseAll();
    }

    /// <summary>
    /// Holds a new NPC line for 0.035 s per character, clamped to 1-3 s: 20 characters wait 1 s, 50
    /// wait 1.75 s and 100 wait 3 s. A click that sets _skipScheduled ends the wait early, and the
    /// flag is cleared so it cannot cut short the next line.
    /// </summary>
    IEnumerator ShowQuoteLater(Quote quote)
    {
        float delay = quote.AssignedRow.GetText(LevelData).Length*0.035f;
        delay = Mathf.Max(Mathf.Min(delay, 3.0f), 1f);

        float startTime = Time.time;
        while ((Time.time - startTime) < delay && !_skipScheduled)
        {
            yield return new WaitForEndOfFrame();
        }
        _skipScheduled = false;

        ShowQuote(quote);
    }

    /// <summary>
    /// Final step for every NPC quote: it leaves LoadingMode, fills the text and releases row
    /// playback.
    /// </summary>
    void ShowQuote(Quote quote)
    {
        quote.LoadingMode = false;
        quote.Text.text = quote.AssignedRow.GetText(LevelData);
        _waitingForLine = false;
    }

    /// <summary>
    /// Scrolls the history to its bottom after one end-of-frame wait, so the layout includes the
    /// newest quote. Movement stays Clamped until ManualUpdate finishes the animation and restores
    /// Elastic; with smoothly false, the content is hidden for that frame and the scroll jumps
    /// straight to the target.
    /// </summary>
    public IEnumerator ScrollToEnd(bool smoothly)
    {
        _historyScroller.movementType = ScrollRect.MovementType.Clamped;

        if (!smoothly)
        {
            _historyContent.gameObject.SetActive(false);
        }

        yield return new WaitForEndOfFrame();

        if (!smoothly)
        {
            _historyContent.gameObject.SetActive(true);
        }
        _historyScroller.enabled = true;

        // The target is content height minus viewport height, so 900 px of content in a 400 px
        // view scrolls to 500.
        SmoothScrollTo(_historyContentRectTransform.sizeDelta.y - _historyScrollerRectTransform.rect.height);

        if (!smoothly)
        {
            SkipScroll();
        }
    }

    private float _currentScroll = 0;
    private float _targetScroll = 0;
    private bool _scrollOk = false;

    /// <summary>
    /// Starts the animation from the content's present y, so an interrupted scroll continues from
    /// where it is.
    /// </summary>
    private void SmoothScrollTo(float targetScroll)
    {
        _currentScroll = _historyContentRectTransform.anchoredPosition3D.y;
        _targetScroll = targetScroll;
        _scrollOk = false;
    }

    /// <summary>
    /// Jumps to the target but leaves _scrollOk false. The next ManualUpdate then sees a gap under
    /// one unit, snaps and restores Elastic movement.
    /// </summary>
    private void SkipScroll()
    {
        _currentScroll = _targetScroll;
        _historyContentRectTransform.anchoredPosition3D = new Vector3(_historyContentRectTransform.offsetMin.x, _currentScroll, 0);
        _scrollOk = false;
    }

    /// <summary>
    /// Resolves child objects by fixed names (DialogueBackground, PortraitsContainer with Portrait1
    /// to Portrait4, PortraitsCover, Name, HistoryPanel and ReplyPanel with their scrollers and
    /// scrollbars) and loads the four quote prefabs; a missing child makes the chained GetComponent
    /// throw. The base check runs on every call, the lookups only until they have all succeeded
    /// once.
    /// </summary>
    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (_dependenciesChecked)
        {
            return;
        }

        if (!_canvas)
        {
            _canvas = GetComponent<Canvas>();
        }

        if (_canvas && !_canvasTransform)
        {
            _canvasTransform = _canvas.GetComponent<RectTransform>();
        }

        // Rectangles
        if (!_contentBackground)
        {
            Transform contentBackgroundTransform = transform.FindChild("DialogueBackground");
            _contentBackground = contentBackgroundTransform.GetComponent<RectTransform>();
            BackgroundImage = contentBackgroundTransform.GetComponent<Image>();
        }

        // Portraits
        if (!_portraitsContainer)
        {
            _portraitsContainer = transform.FindChild("PortraitsContainer").GetComponent<RectTransform>();
            _portrait1 = _portraitsContainer.FindChild("Portrait1").GetComponent<Image>();
            _portrait2 = _portraitsContainer.FindChild("Portrait2").GetComponent<Image>();
            _portrait3 = _portraitsContainer.FindChild("Portrait3").GetComponent<Image>();
            _portrait4 = _portraitsContainer.FindChild("Portrait4").GetComponent<Image>();
        }

        if (!_portraitsCover)
        {
            _portraitsCover = transform.FindChild("PortraitsCover").GetComponent<RectTransform>();
            CoverImage = _portraitsCover.GetComponent<Image>();
        }

        if (!_name)
        {
            _name = transform.FindChild("Name").GetComponent<Text>();
        }

        // Containers
        if (!_historyTransform)
        {
            _historyTransform = transform.FindChild("HistoryPanel").GetComponent<RectTransform>();
        }

        if (!_historyScroller)
        {
            _historyScroller = _historyTransform.FindChild("HistoryScroller").GetComponent<ScrollRect>();
            _historyScrollerRectTransform = _historyScroller.GetComponent<RectTransform>();
        }

        if (!_historyScrollbar)
        {
            _historyScrollbar = _historyTransform.FindChild("HistoryScrollbar").GetComponent<RectTransform>();
        }

        if (!_historyContent)
        {
            // History and reply content are the first VerticalLayoutGroup found under each
            // ScrollRect.
            _historyContent = _historyScroller.GetComponentInChildren<VerticalLayoutGroup>();
            _historyContentRectTransform = _historyContent.GetComponent<RectTransform>();
        }

        if (!_replyTransform)
        {
            _replyTransform = transform.FindChild("ReplyPanel").GetComponent<RectTransform>();
        }

        if (!_replyScroller)
        {
            _replyScroller = _replyTransform.FindChild("ReplyScroller").GetComponent<ScrollRect>();
        }

        if (!_replyScrollbar)
        {
            _replyScrollbar = _replyTransform.FindChild("ReplyScrollbar").GetComponent<RectTransform>();
        }

        if (!_replyContent)
        {
            _replyContent = _replyScroller.GetComponentInChildren<VerticalLayoutGroup>();
        }

        if (!_leftQuoteResource)
        {
            _leftQuoteResource = Resources.Load<Quote>("dialogue_quote_left");
        }

        if (!_rightQuoteResource)
        {
            _rightQuoteResource = Resources.Load<Quote>("dialogue_quote_right");
        }

        if (!_replyQuoteResource)
        {
            _replyQuoteResource = Resources.Load<Quote>("dialogue_quote_reply");
        }

        if (!_systemQuoteResource)
        {
            _systemQuoteResource = Resources.Load<Quote>("dialogue_quote_system");
        }

        // Set only after every lookup above has run without throwing, so a failed attempt is
        // retried on the next call.
        _dependenciesChecked = true;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
    }

    /// <summary>
    /// Ratio of content height to screen height: 1.0 when the content fills the height, about 0.94
    /// on 1280x1024.
    /// </summary>
    public float GetHudScale()
    {
        return ContentBounds.height/Screen.height;
    }

    /// <summary>
    /// Left HUD offset, 3.7% of the content width inside its left edge and clamped to 0. That is
    /// about 238.5 on 1920x1080, and 0 on 1280x1024, where the sum is about -3.8.
    /// </summary>
    public float GetHudOffsetX()
    {
        return Mathf.Max(ContentBounds.xMin + ContentBounds.width*0.037f, 0);
    }

    public float GetContentOffsetY()
    {
        // Top offset of the content, clamped to 0: about 30.1 on 1280x1024, and 0 when the content
        // fills the height.
        return Mathf.Max(ContentBounds.yMin, 0);
    }

    /// <summary>
    /// Sizes the close button as a square 10% of the content height. It is placed 10.9% of the
    /// content width in from the right edge and one button height below the content top.
    /// </summary>
    public void FixHudElementsPosition()
    {
        RectTransform closeTransform = LevelData.CloseButton.GetComponent<RectTransform>();
        closeTransform.sizeDelta = new Vector2(ContentBounds.height*0.100f, ContentBounds.height*0.100f);
        closeTransform.anchoredPosition = Vector2.zero;
        closeTransform.anchoredPosition = new Vector2(ContentBounds.xMax - ContentBounds.width*0.109f, -ContentBounds.yMin-closeTransform.sizeDelta.y);
    }

    /// <summary>
    /// Applies a #learn row to the given player; other commands are ignored. Strength, speed, magic
    /// and charisma are each raised to the row's value but never lowered, so strength 3 with a
    /// learned 5 becomes 5, while a learned 2 leaves it at 3. If nothing rose, the dialogue jumps
    /// to the anchor in Variable2, and in both cases it then requests more rows.
    /// </summary>
    public void ProcessWaitingRow(DialogueRow row, PlayerCharacter player)
    {
        if (row.Command == "#learn")
        {
            bool learnt = false;

            long learnedStrength = row.GetVariableNumberByKey(row.Variable1, "strength");

            if (player.PersistentData.Strength < learnedStrength)
            {
                learnt = true;
                player.PersistentData.Strength = (int) learnedStrength;
            }

            long learnedSpeed = row.GetVariableNumberByKey(row.Variable1, "speed");

            if (player.PersistentData.Speed < learnedSpeed)
            {
                learnt = true;
                player.PersistentData.Speed = (int) learnedSpeed;
            }

            long learnedMagic = row.GetVariableNumberByKey(row.Variable1, "magic");

            if (player.PersistentData.Magic < learnedMagic)
            {
                learnt = true;
                player.PersistentData.Magic = (int) learnedMagic;
            }

            long learnedCharisma = row.GetVariableNumberByKey(row.Variable1, "charisma");

            if (player.PersistentData.Charisma < learnedCharisma)
            {
                learnt = true;
                player.PersistentData.Charisma = (int) learnedCharisma;
            }

            if (learnt)
            {
                DialogueRow systemRow = new DialogueRow();
                systemRow.Command = "#system";
                systemRow.Variable1 = String.Format(LevelData.GetText("dialogue_stats_upgraded"), player.GetName());

                InsertSystemRow(systemRow);
            }
            else
            {
                LevelData.ActiveDialogue.JumpToAnchor(row.Variable2);
            }

            LevelData.ActiveDialogue.RequestRows();
        }
    }

    /// <summary>
    /// Puts a notice directly after the row at CurrentIndex on LevelData.DialogueCanvas. With 5
    /// rows and CurrentIndex 2 it goes to index 3; when CurrentIndex+1 would be past the end, it is
    /// appended instead.
    /// </summary>
    private void InsertSystemRow(DialogueRow systemRow)
    {
        if (LevelData.DialogueCanvas.ScheduledRows.Count >= CurrentIndex+1)
        {
            LevelData.DialogueCanvas.ScheduledRows.Insert(CurrentIndex+1, systemRow);
        }
        else
        {
            LevelData.DialogueCanvas.ScheduledRows.Add(systemRow);
        }
    }

    /// <summary>
    /// Runs the deferred close actions: each #exitlevel row starts its delayed level transfer, and
    /// it or a #destroy row can flag the dialogue destroyed. A flagged dialogue is then torn down
    /// and the list cleared; with no active dialogue, the list is kept.
    /// </summary>
    public void HandleScheduledOnClose()
    {
        if (LevelData.ActiveDialogue)
        {
            for (int i = 0; i < ScheduledOnClose.Count; ++i)
            {
                DialogueRow row = ScheduledOnClose[i];
                if (row.Command.StartsWith("#exitlevel"))
                {
                    LevelData.StartCoroutine(ExitLevelLater(row));
                    // An #exitlevel command whose text also contains destroy marks the dialogue
                    // destroyed as well as leaving.
                    if (row.Command.Contains("destroy"))
                    {
                        LevelData.ActiveDialogue.PersistentData.Destroyed = true;
                    }
                }
                else if (row.Command == "#destroy")
                {
                    LevelData.ActiveDialogue.PersistentData.Destroyed = true;
                }
            }

            if (LevelData.ActiveDialogue.PersistentData.Destroyed)
            {
                LevelData.ActiveDialogue.DestroyDialogue();
            }

            ScheduledOnClose.Clear();
        }
    }

    public void DisableCloseIfNeeded(DialogueRow row)
    {
    }

    /// <summary>
    /// Decides whether the close button is usable during a row, and the order of checks matters.
    /// Exit and destroy rows always allow closing, even in SystemExitOnly dialogues; otherwise
    /// SystemExitOnly forbids it, player and system rows allow it, and NPC lines or unknown
    /// commands block it. A null row allows closing.
    /// </summary>
    public bool ShouldActivateClose(DialogueRow row)
    {
        if (row == null)
        {
            return true;
        }

        if (row.Command.StartsWith("#exit") || row.Command == "#destroy")
        {
            return true;
        }
        else if (LevelData.ActiveDialogue.SystemExitOnly)
        {
            return false;
        }
        else if (row.Command.StartsWith("#player"))
        {
            return true;
        }
        else if (row.Command == "#npc")
        {
            return false;
        }
        else if (row.Command == "#system")
        {
            return true;
        }

        return false;
    }

    #region PreserveData

    /// <summary>
    /// Latest placeholder created by ClearHistory; a new one is made on each clear rather than
    /// reused.
    /// </summary>
    private LayoutElement _emptyPlaceholder;

    #endregion

}
