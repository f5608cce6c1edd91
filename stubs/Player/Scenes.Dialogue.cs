// Stand-in for the Unity player: the story part of the level's tools set (the dialogue canvas, the library and its books, the unread-log
// animator, the loading screen's tips) and the quote and book article prefabs they load.
using UnityEngine;
using UnityEngine.UI;

public static partial class Scenes
{
    static readonly string[] BookNames = { "Log", "Maneuvers", "Magic", "Music", "Bestiary", "Rules" };

    static partial void DialogueTools(LevelData levelData, Transform tools)
    {
        var dialogue = Canvas("DialogueCanvas", tools);
        Img("DialogueBackground", dialogue);
        var portraits = Ui("PortraitsContainer", dialogue);
        for (var i = 1; i <= 4; i++)
            Img("Portrait" + i, portraits);
        Img("PortraitsCover", dialogue);
        Txt("Name", dialogue, "");
        foreach (var part in new[] { "History", "Reply" })
        {
            var panel = Ui(part + "Panel", dialogue);
            var scroller = Full(Ui(part + "Scroller", panel));
            scroller.gameObject.AddComponent<ScrollRect>();
            var content = Ui("Content", scroller);
            Stretch(content, 0, 1, 1, 1);
            content.pivot = new Vector2(0, 1);
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Ui(part + "Scrollbar", panel);
        }
        dialogue.gameObject.AddComponent<DialogueCanvas>();

        var libraryObject = Canvas("Library", tools);
        var library = libraryObject.gameObject.AddComponent<Library>();
        var book = Btn("BookBackground", libraryObject, null, library.TurnPage).image.rectTransform;
        Full(Ui("LeftPage", book));
        Full(Ui("RightPage", book));
        for (var i = 0; i < BookNames.Length; i++)
        {
            var image = Img(BookNames[i] + "Book", libraryObject);
            var item = image.gameObject.AddComponent<Book>();
            item.BookName = BookNames[i];
            item.DisplayName = "book_" + BookNames[i].ToLowerInvariant();
            item.Order = i;
            image.gameObject.AddComponent<Button>().onClick.AddListener(item.OnClick);
            Smooth(Full(Img("Highlight", image.rectTransform)).gameObject);
        }

        var libraryButton = Btn("LibraryButton", tools.Find("HudCanvas"), null, levelData.ShowLibrary).gameObject.AddComponent<ImageAnimator>();
        libraryButton.StaticSprite = libraryButton.GetComponent<Image>().sprite = Spr("gui_library");
        libraryButton.AnimationSprites.Add(Spr("gui_library_unread_1"));
        libraryButton.AnimationSprites.Add(Spr("gui_library_unread_2"));

        // The loading screen's tips, on the loading canvas the main menu's GlobalData keeps (when that canvas came without them).
        var global = Object.FindObjectOfType<GlobalData>();
        // Tips are added only when a GlobalData with a loading canvas is in the scene, so a level
        // started without the main menu gets none.
        if (global && global.LoadingCanvas && !global.Tooltip)
        {
            var tip = Full(Ui("Tooltip", global.LoadingCanvas.transform));
            var text = Full(Txt("Text", tip, ""));
            text.gameObject.AddComponent<Outline>();
            global.Tooltip = tip.gameObject.AddComponent<Tooltip>();
            global.Tooltip.Text = text;
        }

        foreach (var side in new[] { "left", "right" })
        {
            var path = "dialogue_quote_" + side;
            Prefab(path, () =>
            {
                var quote = Ui(path, null);
                quote.gameObject.AddComponent<LayoutElement>();
                var panel = Ui("PortraitPanel", quote);
                // A left quote pins its portrait to the top-left corner, a right one to the
                // top-right.
                panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(side == "left" ? 0 : 1, 1);
                Img("PortraitImage", panel);
                Fading(Full(Txt("Text", quote, "")));
                return quote.gameObject.AddComponent<Quote>().gameObject;
            });
        }
        foreach (var kind in new[] { "reply", "system" })
        {
            var path = "dialogue_quote_" + kind;
            Prefab(path, () =>
            {
                var quote = kind == "reply" ? (RectTransform)Img(path, null).transform : Ui(path, null);
                quote.gameObject.AddComponent<LayoutElement>();
                Fading(Full(Txt("Text", quote, "")));
                var script = quote.gameObject.AddComponent<Quote>();
                if (kind == "reply")
                    quote.gameObject.AddComponent<Button>().onClick.AddListener(script.OnClick);
                return quote.gameObject;
            });
        }
        Prefab("dialogue_quote_empty", () => Ui("dialogue_quote_empty", null).gameObject.AddComponent<LayoutElement>().gameObject);

        // Book articles: a canvas of a set width whose title, image and text keep the heights they were laid out with.
        foreach (var type in new[] { BookContentCanvas.ArticleType.Chapter, BookContentCanvas.ArticleType.Spell, BookContentCanvas.ArticleType.Enemy,
            BookContentCanvas.ArticleType.Log, BookContentCanvas.ArticleType.TitledRules, BookContentCanvas.ArticleType.Rules })
        {
            var path = "book_" + (type == BookContentCanvas.ArticleType.TitledRules ? "titled_rule" : type == BookContentCanvas.ArticleType.Rules ? "rule" : type.ToString().ToLowerInvariant());
            Prefab(path, () =>
            {
                var article = Ui(path, null);
                article.gameObject.AddComponent<UnityEngine.Canvas>();
                article.gameObject.AddComponent<VerticalLayoutGroup>();
                article.gameObject.AddComponent<BookContentCanvas>().ContentType = type;
                Stretch(article, 0, 0, 1, 1);
                // Y is the height already laid from the top, so rows stack. At a screen height of
                // 1000, a Spell article gets its title over 0 to 60, its image 60 to 160 and its
                // text 160 to 510, while a Chapter has only its title.
                var y = 0f;
                if (type != BookContentCanvas.ArticleType.Log && type != BookContentCanvas.ArticleType.Rules)
                    Top(Txt("Title", article, "").rectTransform, ref y, Screen.height * 0.06f).gameObject.AddComponent<LayoutElement>();
                if (type == BookContentCanvas.ArticleType.Spell || type == BookContentCanvas.ArticleType.Enemy)
                    Top(Img("Image", article).rectTransform, ref y, Screen.height * 0.1f);
                if (type != BookContentCanvas.ArticleType.Chapter)
                    Top(Txt("Text", article, "").rectTransform, ref y, Screen.height * 0.35f);
                return article.gameObject;
            });
        }
    }

    // A row under the previous ones from the top of its parent, of the given height.
    static RectTransform Top(RectTransform rect, ref float y, float height)
    {
        Stretch(rect, 0, 1, 1, 1);
        rect.pivot = new Vector2(0.5f, 1);
        rect.anchoredPosition = new Vector2(0, -y);
        rect.sizeDelta = new Vector2(0, height);
        y += height;
        return rect;
    }
}
