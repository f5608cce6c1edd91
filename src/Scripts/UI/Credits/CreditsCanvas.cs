/*
 * Shows scrolling credits. CheckDependencies finds the Dim/Scroller children, the text prefab and
 * the FadeVolume, and when Rows is empty it deserializes the entries from the Credits/Credits JSON
 * resource. FillData rebuilds the content as a screen-high spacer, then a title and text block per
 * entry, then a second spacer. ManualUpdate, registered with LevelData in OnEnable, moves the
 * content up and near the end fades the music outside the main menu and hides the credits.
 * InterruptScrolling stops this and hands scrolling to the user.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

public class CreditsCanvas : LevelDataDependent {
    public Color TitleColor = Color.yellow;
    public Color TextColor = Color.white;

    public List<BookArticle> Rows = new List<BookArticle>();

    [HideInInspector]
    public FadeVolume FadeVolume;

    private Canvas _canvas;
    private RectTransform _canvasTransform;

    private RectTransform _dimTransform;

    private ScrollRect _scroller;
    private VerticalLayoutGroup _content;
    [System.NonSerialized]
    private bool _dependenciesChecked;

    private Quote _textResource;

    public AudioClip Music;
    public float ScrollingSpeed = 25;

    private RectTransform _contentRectTransform;

    /// <summary>
    /// Set by InterruptScrolling to stop automatic scrolling, and cleared by FixPositions.
    /// </summary>
    private bool _scrollInterupted;

    public void FixPositions() {
        CheckDependencies();

        // FIX INNER SCROLLER
        float margin = Screen.height * 0.012f;
        _contentRectTransform.offsetMin = new Vector2(margin, margin);
        _contentRectTransform.offsetMax = new Vector2(-margin, -margin);
        _content.spacing = 0;

        // FIX SCROLLER
        _scroller.GetComponent<RectTransform>().offsetMin = new Vector2(margin, margin * 0.8f);
        _scroller.GetComponent<RectTransform>().offsetMax = new Vector2(-margin, -margin);
        _scrollInterupted = false;
        _scroller.movementType = ScrollRect.MovementType.Clamped;

        FillData();
    }

    public override void OnEnable() {
        base.OnEnable();
        CheckDependencies();
        FixPositions();

        // The flag keeps repeated enables from adding this receiver twice.
        if (!ManualUpdateReceiverAdded) {
            ManualUpdateReceiverAdded = true;
            LevelDataDependent.LevelData.ManualUpdateReceivers.Add(this);
        }
    }

    public override void ManualUpdate() {
        base.ManualUpdate();
        CheckDependencies();

        if (_scrollInterupted || Rows == null || Rows.Count <= 0) {
            return;
        }

        // Speed scales with screen height, so at 1080 pixels and ScrollingSpeed 25 the content
        // rises 27 pixels per second. The x position stays pinned to the left offset.
        _contentRectTransform.anchoredPosition3D = new Vector3(_contentRectTransform.offsetMin.x, _contentRectTransform.anchoredPosition3D.y + Time.deltaTime * (Screen.height / 1000.0f) * ScrollingSpeed, 0);

        // The end checks apply only when the content is taller than the screen. Example: content
        // 5000 high on a 1000-pixel screen starts the fade past y 4000 and hides the credits past
        // y 4100.
        if (_contentRectTransform.sizeDelta.y > Screen.height) {
            if (!LevelDataDependent.LevelData.MainMenuCanvas) {
                if (_contentRectTransform.anchoredPosition3D.y > (_contentRectTransform.sizeDelta.y - Screen.height)) {
                    this.FadeVolume.StopOnZeroSkip = true;
                    this.FadeVolume.SetTargetVolume(0);
                }
            }

            if (_contentRectTransform.anchoredPosition3D.y > (_contentRectTransform.sizeDelta.y - Screen.height * 0.9f)) {
                LevelDataDependent.LevelData.HideCredits();
            }
        }
    }

    public override void CheckDependencies() {
        base.CheckDependencies();

        // The lookups below run only once, so anything missing on the first pass is not looked up
        // again.
        if (_dependenciesChecked) {
            return;
        }

        if (_canvas == null) {
            _canvas = GetComponent<Canvas>();
        }

        if (_canvas && _canvasTransform == null) {
            _canvasTransform = _canvas.GetComponent<RectTransform>();
        }

        if (_dimTransform == null) {
            // Expects a child named Dim that holds a child named Scroller.
            _dimTransform = transform.FindChild("Dim").GetComponent<RectTransform>();
        }

        if (_scroller == null) {
            _scroller = _dimTransform.FindChild("Scroller").GetComponent<ScrollRect>();
        }

        if (_content == null) {
            _content = _scroller.GetComponentInChildren<VerticalLayoutGroup>();
            _contentRectTransform = _content.GetComponent<RectTransform>();
        }

        if (_textResource == null) {
            _textResource = Resources.Load<Quote>("credits_text");
        }

        // FIND DEPENDENCIES
        if (!this.FadeVolume) {
            this.FadeVolume = GetComponent<FadeVolume>();

            if (this.FadeVolume && !LevelDataDependent.LevelData.MainMenuCanvas) {
                this.FadeVolume.ManualUpdateWhenDisabled = true;
            }
        }

        // DESERIALIZE DATA
        if (Rows == null || Rows.Count <= 0) {
            try {
                string jsonString = ((TextAsset)Resources.Load("Credits/Credits", typeof(TextAsset))).text;
                if(!jsonString.StartsWith("[")) {
                    int start = jsonString.IndexOf("[");
                    int end   = jsonString.LastIndexOf("]") + 1;
                    jsonString = jsonString.Substring(start, end - start);
                }

                Rows = JsonConvert.DeserializeObject<List<BookArticle>>(jsonString);
            } catch (System.Exception e) {
                Debug.Log(e);
            }
        }

        _dependenciesChecked = true;
    }

    public void FixHudElementsPosition() {
        // scale and move close button
        RectTransform closeTransform = LevelDataDependent.LevelData.CloseButton.GetComponent<RectTransform>();
        closeTransform.sizeDelta = new Vector2(Screen.height * 0.1f, Screen.height * 0.1f);
        closeTransform.anchoredPosition = Vector2.zero;
        // A square 10% of screen height, offset by (Screen.width - size, -size) from its anchor.
        closeTransform.anchoredPosition = new Vector2(Screen.width - closeTransform.sizeDelta.x, -closeTransform.sizeDelta.y);
    }

    public void FillData() {
        CheckDependencies();

        // CLEAR OLD STUFF
        for (int i = _content.transform.childCount - 1; i >= 0; i--) {
			Transform child = _content.transform.GetChild(i);
			Destroy(child.gameObject);
		}

        // FILL
        LayoutElement emptyElement = Instantiate<LayoutElement>(Resources.Load<LayoutElement>("dialogue_quote_empty"));
        emptyElement.minWidth = 0;
        emptyElement.minHeight = Screen.height;
        RectTransform emptyContainerRect = emptyElement.GetComponent<RectTransform>();
        emptyContainerRect.SetParent(_content.transform);
        emptyContainerRect.localScale = new Vector3(1, 1, 1);
        emptyContainerRect.anchoredPosition3D = new Vector3(0, 0, 0);

        for (int i = 0; i < Rows.Count; i++) {
            BookArticle row = Rows[i];

            string title = row.GetTitle(LevelData);
            if(!string.IsNullOrEmpty(title)) {
                Quote titleField = Instantiate<Quote>(_textResource);
                titleField.transform.SetParent(_content.transform);
                titleField.OnEnable();

                titleField.Text.text = row.GetTitle(LevelDataDependent.LevelData);
                titleField.Text.color = TitleColor;

                titleField.Text.fontSize = Mathf.RoundToInt(Screen.height * 0.05f);
                // Titles get 1.5 times the prefab's minimum height and a font of 5% of screen
                // height, compared with 4% for body text.
                titleField.LayoutElement.minHeight *= 1.5f;
            }

            Quote textField = Instantiate<Quote>(_textResource);
            textField.transform.SetParent(_content.transform);
            textField.OnEnable();

            textField.Text.text = row.GetText(LevelDataDependent.LevelData);
            textField.Text.color = TextColor;

            textField.Text.fontSize = Mathf.RoundToInt(Screen.height * 0.04f);
        }

        LayoutElement emptyElement2 = Instantiate<LayoutElement>(Resources.Load<LayoutElement>("dialogue_quote_empty"));
        emptyElement2.minWidth = 0;
        emptyElement2.minHeight = Screen.height;
        RectTransform emptyContainerRect2 = emptyElement2.GetComponent<RectTransform>();
        emptyContainerRect2.SetParent(_content.transform);
        emptyContainerRect2.localScale = new Vector3(1, 1, 1);
        emptyContainerRect2.anchoredPosition3D = new Vector3(0, 0, 0);

        // Resets y to 0, the starting point that the ManualUpdate thresholds are measured from.
        _contentRectTransform.anchoredPosition3D = new Vector3(_contentRectTransform.offsetMin.x, 0, 0);
    }

    public void InterruptScrolling() {
        _scrollInterupted = true;
        // Elastic movement lets the user drag the list while automatic scrolling is off.
        _scroller.movementType = ScrollRect.MovementType.Elastic;
        LevelDataDependent.LevelData.ShowGui();
    }
}
