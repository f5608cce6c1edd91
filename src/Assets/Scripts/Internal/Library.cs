// Inserts articles.
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

[AddComponentMenu("Seven Mages/Internal/Library", 1)]
public class Library : LevelDataDependent {
    /// <summary>
    /// Width-to-height ratio of the whole book artwork. The cropped ratio is the narrowest screen
    /// aspect at which the full artwork height still fits.
    /// </summary>
    private const float ContentAreaAspectRatio = 1.4617414f;
    private const float CroppedContentAspectRatio = 1.3364116f;

    /// <summary>
    /// Screen-pixel rectangle of the book artwork, recomputed by FixPositions and read by the HUD
    /// and offset helpers.
    /// </summary>
    [HideInInspector]
    public Rect ContentBounds = new Rect(0, 0, 0, 0);

    private RectTransform _contentBackground;
    private RectTransform _leftPage;
    private RectTransform _rightPage;

    /// <summary>
    /// False while articles go onto the left page, true once placement has moved to the right page.
    /// </summary>
    private bool _useSecondPage = false;
    /// <summary>
    /// Set after a chapter heading is placed, so the next PutArticleOnPage call places the article
    /// itself instead of detecting the chapter again.
    /// </summary>
    private bool _enteringChapterTitle = false;

    /// <summary>
    /// True while the placement chain is running; TurnPage refuses to act until the chain clears
    /// it.
    /// </summary>
    [HideInInspector]
    public bool LoadingInProgress = false;

    /// <summary>
    /// Height already filled on the current page. An article is placed at this offset and then adds
    /// its measured height to it.
    /// </summary>
    private float _verticalOffset;
    private int _currentPage = 0;
    /// <summary>
    /// Index of the next article to place; after a spread is finished it points to the first
    /// article of the next spread.
    /// </summary>
    private int _currentIndex = 0; // the index of the next article to be put on the page
    /// <summary>
    /// Maps a spread number to the index of its first article, recorded on forward turns so
    /// backward turns can restart there.
    /// </summary>
    private Dictionary<int, int> _pageOffsets = new Dictionary<int, int>();

    [HideInInspector]
    public Image BackgroundImage;
	
	[HideInInspector]
    public bool HighlightEnabled = false;

    /// <summary>
    /// Narrow screen, e.g. 1600x1200 (aspect 1.333): width becomes about 1750 and height about
    /// 1197, so the artwork overflows 75 px on each side. Wide screen, e.g. 1920x1080: width is
    /// about 1579, full height, and x is about 171.
    /// </summary>
    public void FixPositions() {
        var aspect = (float)Screen.width / (float)Screen.height;
        if (aspect < CroppedContentAspectRatio) {
            var width = Screen.width * ContentAreaAspectRatio / CroppedContentAspectRatio;
            var height = width / ContentAreaAspectRatio;
            ContentBounds = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        } else {
            var width = Screen.height * ContentAreaAspectRatio;
            ContentBounds = new Rect((Screen.width - width) / 2f, 0f, width, Screen.height);
        }
		
		_contentBackground.anchoredPosition = new Vector2(ContentBounds.x, -Screen.height + ContentBounds.y);
        _contentBackground.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);
		
		_contentBackground.gameObject.SetActive(false);
		_contentBackground.gameObject.SetActive(true);
        // The top margin is applied as a negative anchored y, which moves the background down.
        _contentBackground.anchoredPosition3D = new Vector3(ContentBounds.x, -ContentBounds.y, 0f);
        _contentBackground.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

        // Page insets are fractions of the content size. The left page is 16% in from the left and
        // 51% in from the right; the right page is 53% and 14%. Both pages are 14.5% up from the
        // bottom and 5.5% down from the top.
        _leftPage.offsetMin = new Vector2(ContentBounds.width * 0.16f, ContentBounds.height * 0.145f);
        _leftPage.offsetMax = new Vector2(-ContentBounds.width * 0.51f, -ContentBounds.height * 0.055f);

        _rightPage.offsetMin = new Vector2(ContentBounds.width * 0.53f, ContentBounds.height * 0.145f);
        _rightPage.offsetMax = new Vector2(-ContentBounds.width * 0.14f, -ContentBounds.height * 0.055f);
    }
	
	/// <summary>
	/// Only clears and lays out the pages; articles are loaded by Reload.
	/// </summary>
	public override void OnEnable() {
		base.OnEnable();
		ClearArticles();
        FixPositions();
	}

    /// <summary>
    /// Resets the cursor to the first spread and starts the asynchronous placement chain. It
    /// returns while LoadingInProgress is still true.
    /// </summary>
    public void Reload() {
		CheckDependencies();
		
        _currentPage = 0;
        _currentIndex = 0;
        _verticalOffset = 0;
        _useSecondPage = false;
        _enteringChapterTitle = false;

        ClearArticles();
        FixPositions();
		
        LoadingInProgress = true;
        PutArticleOnPage();
    }
	
	private void ClearArticles() {
		// delete all articles added to the pages
        for (int i = _leftPage.childCount - 1; i >= 0; i--) {
            DestroyImmediate(_leftPage.GetChild(i).gameObject);
        }
        for (int i = _rightPage.childCount - 1; i >= 0; i--) {
            DestroyImmediate(_rightPage.GetChild(i).gameObject);
        }
	}
	
    /// <summary>
    /// Places one chapter heading or article per call. MeasureLater calls back here once the item
    /// has been measured, so a spread fills one item per frame until the book ends or a page
    /// overflows.
    /// </summary>
    private void PutArticleOnPage() {
        if (_currentIndex >= LevelData.ActiveBook.Articles.Count) {
            LoadingInProgress = false;
            return;
        }

        var article = LevelData.ActiveBook.Articles[_currentIndex];
        var page = _useSecondPage ? _rightPage : _leftPage;
		
		// add title if this is a new chapter
		var previousArticleElement = LevelData.ActiveBook.Articles[0].GetElement();
		var previousArticleWeaponType = LevelData.ActiveBook.Articles[0].GetSupportedWeapon();
		BookArticle previousArticle = null;
		if (_currentIndex > 0)
			previousArticle = LevelData.ActiveBook.Articles[_currentIndex - 1];
		if (previousArticle != null) {
			previousArticleElement = previousArticle.GetElement();
			previousArticleWeaponType = previousArticle.GetSupportedWeapon();
		}
		
		// A new chapter starts when the element or the supported weapon differs from the previous
		// article's.
		var chapterChangingElement = article.GetElement() != previousArticleElement 
			&& (article.GetElement() != Attack.ElementType.None || previousArticleElement != Attack.ElementType.None);
		var chapterChangingWeaponType = article.GetSupportedWeapon() != previousArticleWeaponType 
			&& (article.GetSupportedWeapon() != Attack.WeaponType.None || previousArticleWeaponType != Attack.WeaponType.None);
		
		// The first article gets a heading whenever it has any element or weapon at all.
		if (_currentIndex <= 0 && !_enteringChapterTitle) {
			chapterChangingElement = article.GetElement() != Attack.ElementType.None;
			chapterChangingWeaponType = article.GetSupportedWeapon() != Attack.WeaponType.None;
		}
		
		if (!_enteringChapterTitle && (chapterChangingElement || chapterChangingWeaponType)) {
			// A heading is placed only on an empty page or while still on the left page. Otherwise
			// loading stops, so the chapter opens the next spread.
			if (page.childCount <= 0 || !_useSecondPage) {
				// If the left page already holds content, the heading moves to the top of the
				// right page.
				if (this._leftPage.childCount > 0) {
					this._useSecondPage = true;
					_verticalOffset = 0;
				}
				
				page = _useSecondPage ? _rightPage : _leftPage;

				var chapter = ((GameObject)Instantiate(Resources.Load("book_chapter"))).GetComponent<BookContentCanvas>();
				chapter.ResetPosition(page, _verticalOffset);
				
				// Element takes precedence over weapon type for the heading text.
				if (chapterChangingElement) {
					chapter.Title.text = LevelData.GetElementName(article.GetElement());
				}
				else if(chapterChangingWeaponType) {
					chapter.Title.text = LevelData.GetWeaponTypeName(article.GetSupportedWeapon());
				}
				
				// MeasureLater does not advance _currentIndex for chapter canvases, so the same
				// article is handled next with this flag set.
				_enteringChapterTitle = true;
				chapter.Canvas.enabled = false;
				StartCoroutine(MeasureLater(chapter, page));
			}
			else {
				LoadingInProgress = false;
			}
            return;
        }
		
		_enteringChapterTitle = false;

        BookContentCanvas canvasPrefab = null;
        if (article.Spell) {
            // spell
            canvasPrefab = ((GameObject)Instantiate(Resources.Load("book_spell"))).GetComponent<BookContentCanvas>();
        }
        else if(!string.IsNullOrEmpty(article.EnemyPrefabPath)) {
			// enemy
			if(LevelData.GetEnemyDiscovery(article.EnemyPrefabPath) < 0) {
				// enemy not yet discovered
				_currentIndex++;
				PutArticleOnPage();
				return;
			}
			
			canvasPrefab = ((GameObject)Instantiate(Resources.Load("book_enemy"))).GetComponent<BookContentCanvas>();
		}
        else if (!string.IsNullOrEmpty(article.StaticText)) {
            // log
            canvasPrefab = ((GameObject)Instantiate(Resources.Load("book_log"))).GetComponent<BookContentCanvas>();
        }
        else if (!string.IsNullOrEmpty(article.TextKey)) {
            // rule with (optionally) title and text
            canvasPrefab = ((GameObject)Instantiate(Resources.Load(string.IsNullOrEmpty(article.TitleKey)
                ? "book_rule" : "book_titled_rule"))).GetComponent<BookContentCanvas>();
        }

        if (canvasPrefab) {
            canvasPrefab.ResetPosition(page, _verticalOffset);
			
			if(canvasPrefab.Title) {
				canvasPrefab.Title.text = article.GetTitle(LevelData);
			}
			if(canvasPrefab.Image) {
				canvasPrefab.Image.sprite = article.GetImage(LevelData);
			}
			if(canvasPrefab.Text) {
				canvasPrefab.Text.text = article.GetText(LevelData);
			}

            canvasPrefab.Canvas.enabled = false; // hide while measuring height
            // Measuring continues in the coroutine, which also schedules the next article.
            StartCoroutine(MeasureLater(canvasPrefab, page));
        }
    }

    private IEnumerator MeasureLater(BookContentCanvas contentCanvas, RectTransform page) {
        // Waiting until the end of the frame lets the UI layout compute the canvas size before it
        // is read.
        yield return new WaitForEndOfFrame();
		
		var interrupt = false;
		var height = contentCanvas.GetMeasuredHeight();

		// For spells the image is pinned next to the title, and the height is title plus text plus
		// 5% of the screen height (54 px at 1080).
		if(contentCanvas.ContentType == BookContentCanvas.ArticleType.Spell) {
			// ignore image for measuring the spell since it has a set position relative to the title's text
			if (contentCanvas.Image.sprite != LevelData.EmptySprite) {
                contentCanvas.Image.rectTransform.anchoredPosition3D =
                    new Vector3(-Screen.height / 40f,
                    contentCanvas.Title.rectTransform.sizeDelta.y * 0.5f
                    + contentCanvas.Image.rectTransform.sizeDelta.y * 0.5f
                    + contentCanvas.VerticalLayoutGroup.spacing);
            }
			else if(contentCanvas.TitleLayout) {
				contentCanvas.TitleLayout.preferredWidth = page.rect.width;
			}
			
			// A second frame wait lets the image or width change take effect before the title and
			// text sizes are read.
			yield return new WaitForEndOfFrame();
			height = contentCanvas.Title.rectTransform.sizeDelta.y + contentCanvas.Text.rectTransform.sizeDelta.y
				+ Screen.height * 0.05f;
		}
		
		// On overflow, the canvas is shrunk, moved or dropped. In every case this pass does not
		// advance the chain.
		if(_verticalOffset + height > page.rect.height) {
			// exceeding page height
			interrupt = true;

			// An offset below 1 means the article already starts at the top of a page, so moving
			// it would not help; the text is shrunk and measured again.
			if(_verticalOffset < 1) {
				contentCanvas.ShrinkText();
				StartCoroutine(MeasureLater(contentCanvas, page));
			}
			else if(_useSecondPage) {
				// article is too high to fit onto either page
                Destroy(contentCanvas.gameObject);
				LoadingInProgress = false;
			}
			else {
				// swap to second page
				_verticalOffset = 0;
				_useSecondPage = true;
				contentCanvas.ResetPosition(_rightPage, _verticalOffset);
				StartCoroutine(MeasureLater(contentCanvas, page));
			}
		}

		// The item fits: the offset grows, the index advances unless this was a chapter heading,
		// the next item is started, and then this canvas is revealed.
		if(!interrupt) {
			_verticalOffset += height;
			if(contentCanvas.ContentType != BookContentCanvas.ArticleType.Chapter)
				_currentIndex++;
			PutArticleOnPage();
			if(contentCanvas.Canvas)
				contentCanvas.Canvas.enabled = true;
		}
    }
	
	/// <summary>
	/// Looks up the book background and both pages by child name once and caches them for later
	/// calls.
	/// </summary>
	public override void CheckDependencies() {
		base.CheckDependencies();
		
		if(_contentBackground == null) {
			_contentBackground = LevelData.FindChildByName(transform, "BookBackground").GetComponent<RectTransform>();
			BackgroundImage = _contentBackground.GetComponent<Image>();
		}
		if(_leftPage == null) {
			_leftPage = LevelData.FindChildByName(transform, "LeftPage").GetComponent<RectTransform>();
		}
		if(_rightPage == null) {
			_rightPage = LevelData.FindChildByName(transform, "RightPage").GetComponent<RectTransform>();
		}
	}
	
	public void TurnPage() {
		// Clicks on the right half of the screen turn forward; at a width of 1920, x = 960 counts
		// as forward.
		bool forward = Input.mousePosition.x >= Screen.width / 2;
		TurnPage(forward);
	}
	public void TurnPage(bool forward) {
		// don't turn page while a book is loading or if there is no book
		if (LoadingInProgress || LevelData.ActiveBook == null || LevelData.ActiveBook.Articles == null) {
			return;
		}
		
		// arrow on backside of last page
		if (forward && _currentIndex >= LevelData.ActiveBook.Articles.Count) {
			return;
		}
		
		if(!forward && _currentPage <= 0) {
			return;
		}
		
		if(forward) {
			_currentPage++;
			// Records where the new spread starts so a later backward turn can return to it.
			SetPageOffset(_currentPage, _currentIndex);
		}
		else {
			_currentPage--;
		}
		
		// Spread 0 is never stored, so turning back to it reads the default of 0.
		_currentIndex = GetPageOffset(_currentPage);
        _verticalOffset = 0;
        _useSecondPage = false;

        ClearArticles();
        LoadingInProgress = true;
        PutArticleOnPage();
	}
	
	/// <summary>
	/// Replaces any earlier entry for the same spread.
	/// </summary>
	public void SetPageOffset(int page, int offset) {
		if (_pageOffsets.ContainsKey(page)) {
			_pageOffsets.Remove(page);
		}
		_pageOffsets.Add(page, offset);
	}
	
	/// <summary>
	/// Returns 0 for spreads that were never recorded.
	/// </summary>
	public int GetPageOffset(int page) {
		int result = 0;
		_pageOffsets.TryGetValue(page, out result);
		return result;
	}
	
	/// <summary>
	/// Top margin of the content area, never below zero.
	/// </summary>
	public float GetContentOffsetY() {
		return Mathf.Max(ContentBounds.yMin, 0f);
	}
	
	/// <summary>
	/// The close button is a square 10% of the content height (108 px at 1080). It sits 11.2% of
	/// the width in from the right edge and one button height below the content top.
	/// </summary>
	public void FixHudElementsPosition() {
        var rect = LevelData.CloseButton.GetComponent<RectTransform>();
        rect.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
        rect.anchoredPosition = Vector2.zero;
        rect.anchoredPosition = new Vector2(ContentBounds.xMax - ContentBounds.width * 0.112f, -ContentBounds.yMin - rect.sizeDelta.y);
	}
	
	/// <summary>
	/// Books cycle in the order Log, Maneuvers, Magic, Music, Bestiary, Rules and wrap around.
	/// Nothing happens while the configurator or main menu is open, or for an unknown book name.
	/// </summary>
	public void PreviousBook() {
		if(LevelData.ConfiguratorCanvas || LevelData.MainMenuCanvas)
			return;
		string targetName = null;
		switch(LevelData.ActiveBook.BookName) {
			case "Log":
				targetName = "Rules";
				break;
			case "Maneuvers":
				targetName = "Log";
				break;
			case "Magic":
				targetName = "Maneuvers";
				break;
			case "Music":
				targetName = "Magic";
				break;
			case "Bestiary":
				targetName = "Music";
				break;
			case "Rules":
				targetName = "Bestiary";
				break;
		}
		if(string.IsNullOrEmpty(targetName))
			return;
		var targetBook = GetBookByName(targetName);
		
		if(targetBook)
			targetBook.OnClick();
	}
	/// <summary>
	/// This is the forward direction of the same cycle used by PreviousBook.
	/// </summary>
	public void NextBook() {
		if(LevelData.ConfiguratorCanvas || LevelData.MainMenuCanvas)
			return;
		string targetName = null;
		switch(LevelData.ActiveBook.BookName) {
			case "Log":
				targetName = "Maneuvers";
				break;
			case "Maneuvers":
				targetName = "Magic";
				break;
			case "Magic":
				targetName = "Music";
				break;
			case "Music":
				targetName = "Bestiary";
				break;
			case "Bestiary":
				targetName = "Rules";
				break;
			case "Rules":
				targetName = "Log";
				break;
		}
		if(string.IsNullOrEmpty(targetName))
			return;
		var targetBook = GetBookByName(targetName);

		if(targetBook)
			targetBook.OnClick();
	}
	
	/// <summary>
	/// Returns the first book with a matching name, or null if none matches.
	/// </summary>
	public Book GetBookByName(string query) {
		for (int i = 0; i < LevelData.Books.Count; i++) {
			var book = LevelData.Books[i];
			if (book.BookName == query) {
				return book;
			}
		}
		return null;
	}
}
