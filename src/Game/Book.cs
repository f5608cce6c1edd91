/*
 * A menu button for one book of the library. While enabled, it is listed in LevelData.Books, and
 * it places itself in the library's content area according to Order. Clicking it loads its
 * articles, makes it the active book and reloads the library. The Log book builds its articles
 * from LevelData.LogEntries, and every other book deserializes a JSON TextAsset. Bestiary articles
 * are reordered by discovery, and the optional Highlight child shows only on the active book.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Game/Book")]
public class Book : LevelDataDependent
{
    /// <summary>
    /// Width-to-height ratio of the button, so a height h gives a width of h * 1.7412587.
    /// </summary>
    const float AspectRatio = 1.7412587f;

    [HideInInspector]
    public RectTransform RectTransform;

    public string DisplayName;
    public string BookName;
    public int Order;

    [HideInInspector]
    public List<BookArticle> Articles;

    /// <summary>
    /// Child object named "Highlight", if one exists; while it is null, CheckHighlight does
    /// nothing.
    /// </summary>
    GameObject _highlight;

    public override void OnEnable()
    {
        base.OnEnable();

        // Removal happens only in OnDestroy, so without this check a book that is disabled and
        // enabled again would be listed twice.
        if (!LevelData.Books.Contains(this))
            LevelData.Books.Add(this);

        FixPositions();
    }

    public override void OnDestroy()
    {
        // LevelData may already be destroyed during teardown, and the Unity object check skips the
        // removal then.
        if (LevelData)
            LevelData.Books.Remove(this);

        base.OnDestroy();
    }

    public void FixPositions()
    {
        if (!LevelData.Library)
            return;

        // Example: a content height of 1000 gives a button height of 81 and a base offset of 81 *
        // 1.15 * Order. Order 2 adds one extra gap of 22.68, giving 208.98. Order 5 adds three
        // gaps, giving 465.75 + 68.04 = 533.79. The extra gaps fall after the first, fourth and
        // fifth books.
        float buttonHeight = LevelData.Library.ContentBounds.height * 0.081f;
        float spacingY = buttonHeight * 1.15f * Order;

        if (Order > 0)
            spacingY += buttonHeight * 0.28f;

        if (Order > 3)
            spacingY += buttonHeight * 0.28f;

        if (Order > 4)
            spacingY += buttonHeight * 0.28f;

        RectTransform.sizeDelta = new Vector2(buttonHeight * AspectRatio, buttonHeight);
        // X sits 5.5% of the content width in from its right edge. Y starts 22% of the content
        // height below the negated yMin and then moves down by spacingY.
        RectTransform.anchoredPosition3D = new Vector3(
            LevelData.Library.ContentBounds.xMax - LevelData.Library.ContentBounds.width * 0.055f,
            -LevelData.Library.ContentBounds.yMin - LevelData.Library.ContentBounds.height * 0.22f - spacingY, 0);
        CheckHighlight();
    }

    public void OnClick()
    {
        // Clicks are ignored while the library is loading, and clicking the book that is already
        // active does nothing.
        if (LevelData.Library.LoadingInProgress)
            return;

        if (LevelData.ActiveBook == this)
            return;

        if (BookName == "Log")
        {
            // Dropping the Log's articles makes CheckDependencies rebuild them from the current
            // LogEntries; opening the Log also clears the unread flag.
            Articles = null;
            LevelData.UnreadLog = false;
        }

        if (BookName == "Bestiary")
        {
            // Reorders the list that is already loaded, in place.
            SortEnemiesByDiscovery();
        }

        CheckDependencies();
        // ActiveBook is set before the library reloads. Afterwards every book rechecks its
        // highlight, so the previously active one turns off.
        LevelData.ActiveBook = this;
        LevelData.Library.Reload();

        for (int i = 0; i < LevelData.Books.Count; i++)
        {
            Book book = LevelData.Books[i];

            book.CheckHighlight();
        }
    }

    public override void CheckDependencies()
    {
        base.CheckDependencies();

        if (!RectTransform)
        {
            RectTransform = GetComponent<RectTransform>();
        }

        if (!_highlight)
        {
            Transform highlightObj = transform.FindChild("Highlight");

            if (highlightObj)
                _highlight = highlightObj.gameObject;
        }

        if (Articles == null)
        {
            if (BookName == "Log")
            {
                Articles = new List<BookArticle>();

                for (int i = 0; i < LevelData.LogEntries.Count; i++)
                {
                    string journalObjectName = LevelData.LogEntries[i];

                    // Empty entry names are skipped. If nothing remains, a single placeholder
                    // article with the "log_is_empty" text is added.
                    if (!string.IsNullOrEmpty(journalObjectName))
                    {
                        Articles.Add(new BookArticle()
                        {
                            StaticText = LevelData.GetText(journalObjectName)
                        });
                    }
                }

                if (Articles.Count <= 0)
                {
                    Articles.Add(new BookArticle()
                    {
                        StaticText = LevelData.GetText("log_is_empty")
                    });
                }

                LevelData.LogBook = this;
            }
            else
            {
                try
                {
                    // The Resources path repeats the name; for example, "Rules" loads
                    // "Rules/Rules".
                    string json = ((TextAsset)Resources.Load(BookName + "/" + BookName, typeof(TextAsset))).text;

                    // Text that does not start with an array is trimmed from the first "[" to the
                    // last "]" inclusive, so {"a":[1]} becomes [1].
                    if (!json.StartsWith("["))
                    {
                        int beginning = json.IndexOf("[");
                        int end = json.LastIndexOf("]") + 1;
                        json = json.Substring(beginning, end - beginning);
                    }

                    Articles = JsonConvert.DeserializeObject<List<BookArticle>>(json);

                    for (int i = 0; i < Articles.Count; i++)
                    {
                        BookArticle article = Articles[i];

                        // Only articles that name a spell load it through LevelData.
                        if (!string.IsNullOrEmpty(article.SpellDisplayName))
                        {
                            article.LoadSpell(LevelData);
                        }
                    }

                    if (BookName == "Rules")
                    {
                        LevelData.RulesBook = this;
                    }
                }
                catch (Exception e)
                {
                    // Any failure is only logged. If it happens before Articles is assigned,
                    // Articles stays null, so the next CheckDependencies call tries again.
                    Debug.Log(e);
                }
            }
        }
    }

    /// <summary>
    /// Ranks enemies by their enumeration order in DiscoveredEnemies, starting at 0. Articles whose
    /// EnemyPrefabPath was not discovered get int.MaxValue and sort last. For example, with A and B
    /// discovered, B's article (rank 1) comes before an undiscovered C's.
    /// </summary>
    void SortEnemiesByDiscovery() {
        Dictionary<string, int> indexes = new Dictionary<string, int>();
        int index = 0;
        foreach (KeyValuePair<string, int> kvp in LevelData.DiscoveredEnemies)
        {
            indexes.Add(kvp.Key, index);
            index++;
        }

        Articles.Sort(delegate (BookArticle p1, BookArticle p2) 
        { 
            int pos1 = int.MaxValue;
            int pos2 = int.MaxValue;
            if (!indexes.TryGetValue(p1.EnemyPrefabPath, out pos1))
                pos1 = int.MaxValue;
            if (!indexes.TryGetValue(p2.EnemyPrefabPath, out pos2))
                pos2 = int.MaxValue;
            return pos1.CompareTo(pos2);
        });
    }

    public void CheckHighlight()
    {
        // Shown only when library highlighting is on, this is the active book, and neither the
        // main menu nor the configurator canvas exists.
        if(_highlight)
            _highlight.SetActive(LevelData.Library.HighlightEnabled && LevelData.ActiveBook == this && !LevelData.MainMenuCanvas && !LevelData.ConfiguratorCanvas);
    }
}
