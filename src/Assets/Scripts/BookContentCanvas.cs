/*
 * Positions and sizes one section of the book's content to match the current screen.
 * CheckDependencies finds the Canvas and the children named Title, Content, Image and Text once
 * and keeps their components. ResetPosition reparents the section and sets fonts, image and text
 * offsets as fractions of Screen.height, with branches chosen by ContentType. GetMeasuredHeight
 * then reads the resulting rects to report how much vertical space the section takes, so it
 * reflects the layout only after ResetPosition has run.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Book Content Canvas", 1)]
public class BookContentCanvas : LevelDataDependent
{
	public enum ArticleType {
		Chapter,
		Spell,
		Enemy,
		Log,
		TitledRules,
		Rules
	}

	/// <summary>
	/// Selects the sizing branches in ResetPosition and the title height factor in
	/// GetMeasuredHeight.
	/// </summary>
	public ArticleType ContentType;
	[HideInInspector] public Canvas Canvas;
	[HideInInspector] public VerticalLayoutGroup VerticalLayoutGroup;
	[HideInInspector] public RectTransform RectTransform;
	[HideInInspector] public Text Title;
	[HideInInspector] public Image Image;
	[HideInInspector] public Text Text;
	[HideInInspector] public LayoutElement TitleLayout;
	[HideInInspector] public LayoutElement ContentLayout;
	
	public void ResetPosition(RectTransform parent, float verticalOffset)
	{
		// Runs the component's enable step before any of the cached references below are used.
		OnEnable();
		RectTransform.SetParent(parent);
		RectTransform.localScale = new Vector3(1.0f, 1.0f, 1.0f);
		RectTransform.anchoredPosition3D = Vector3.zero;
		RectTransform.offsetMin = Vector2.zero;
		// A negative top offset moves the top edge down by verticalOffset, while the bottom stays
		// on the parent's bottom edge.
		RectTransform.offsetMax = new Vector2(0.0f, -verticalOffset);
		
		if (ContentLayout) {
			ContentLayout.preferredWidth = parent.rect.width;
		}
		
		if (TitleLayout) {
			TitleLayout.preferredWidth = parent.rect.width;
		}
		
		if (Title) {
			if (ContentType == ArticleType.Chapter) {
				// At a screen height of 1080, chapter titles get size 60 and other titles round
				// 43.2 to 43.
				Title.fontSize = Mathf.RoundToInt (Screen.height / 18.0f);
			} else {
				Title.fontSize = Mathf.RoundToInt (Screen.height / 25.0f);
			}
		}
		
		if (Image) {
			if (ContentType == ArticleType.Spell) {
				// At height 1080 the spell icon is 108×108, placed 27 left and 86.4 up.
				Image.rectTransform.sizeDelta = new Vector2(Screen.height / 10.0f, Screen.height / 10.0f);
				Image.rectTransform.anchoredPosition3D = new Vector3(-Screen.height / 40.0f, Screen.height / 12.5f);

				if (TitleLayout) {
					// The title gives up 1.4 icon widths, for example 151.2 at height 1080, so it
					// does not run under the icon.
					TitleLayout.preferredWidth = parent.rect.width - Image.rectTransform.sizeDelta.x * 1.4f;
				}
			} else if (ContentType == ArticleType.Enemy) {
				Image.rectTransform.sizeDelta = new Vector2(Screen.height / 2.0f, Screen.height / 2.0f);
				// The enemy image fills a band from 1/60 down to 1/2 of the screen height below
				// the top.
				Image.rectTransform.offsetMin = new Vector2(0.0f, -Screen.height / 2.0f);
				Image.rectTransform.offsetMax = new Vector2(0.0f, -Screen.height / 60.0f);
			}
		}
		
		if (Text) {
			Text.fontSize = Mathf.RoundToInt (Screen.height / 38.0f);
			
			if (ContentType == ArticleType.Spell) {
				Text.rectTransform.offsetMin = Vector2.zero;
				Text.rectTransform.offsetMax = Vector2.zero;
			} else if (ContentType == ArticleType.Enemy) {
				Text.rectTransform.offsetMin = Vector2.zero;
				// The enemy text starts below the image's height plus a gap of Screen.height/25;
				// without an image it starts at the top.
				Text.rectTransform.offsetMax = new Vector2(Text.rectTransform.offsetMin.x, (Image == null) ? (0.0f) : (-Image.rectTransform.sizeDelta.y - Screen.height / 25.0f));
			} else if (ContentType == ArticleType.TitledRules || ContentType == ArticleType.Rules) {
				Text.rectTransform.offsetMin = Vector2.zero;
				Text.rectTransform.offsetMax = Vector2.zero;
			}
		}

		if (VerticalLayoutGroup) {
			VerticalLayoutGroup.spacing = Screen.height * 0.01f;
		}
	}
	
	public void ShrinkText()
	{
		// Each call lowers the text size by exactly one point.
		Text.fontSize = Text.fontSize - 1;
	}
	
	public override void CheckDependencies()
	{
		base.CheckDependencies();
		
		// These null checks make the lookups happen once; later calls keep the cached components.
		if (Canvas == null) {
			Canvas = GetComponent<Canvas>();
			Canvas.pixelPerfect = false;
			
			VerticalLayoutGroup = GetComponent<VerticalLayoutGroup>();
		}
		
		if (RectTransform == null) {
			RectTransform = GetComponent<RectTransform>();
			
			// A missing child leaves its field null, and ResetPosition and GetMeasuredHeight skip
			// null fields.
			var title = LevelData.FindChildByName(RectTransform, "Title");
			if (title) {
				Title = title.GetComponent<Text>();
				TitleLayout = title.GetComponent<LayoutElement>();
			}
			
			var content = LevelData.FindChildByName(RectTransform, "Content");
			if (content) {
				ContentLayout = content.GetComponent<LayoutElement>();
			}
			
			var image = LevelData.FindChildByName(RectTransform, "Image");
			if (image) {
				Image = image.GetComponent<Image>();
			}
			
			var text = LevelData.FindChildByName(RectTransform, "Text");
			if (text) {
				Text = text.GetComponent<Text>();
			}
		}
	}
	
	public float GetMeasuredHeight()
	{
		// The title counts 1.1× for chapters, 1× for titled rules, 0 for plain rules and 2× for
		// every other type.
		float titleHeight;
		if (Title == null) {
			titleHeight = 0.0f;
		} else if (ContentType == ArticleType.Chapter) {
			titleHeight = Title.rectTransform.rect.height * 1.1f;
		} else if (ContentType == ArticleType.TitledRules) {
			titleHeight = Title.rectTransform.rect.height;
		} else if (ContentType == ArticleType.Rules) {
			titleHeight = 0.0f;
		} else {
			titleHeight = Title.rectTransform.rect.height * 2.0f;
		}
		
		// Adds the lower of the image and text bottoms; offsetMax.y is negative when an element is
		// pushed down, so subtracting it adds that gap. Example: text 300 tall at -50 gives 350,
		// image 200 at -10 gives 210, so 350 is added.
		titleHeight += Mathf.Max((Image == null) ? (0.0f) : (Image.rectTransform.rect.height - Image.rectTransform.offsetMax.y), (Text == null) ? (0.0f) : (Text.rectTransform.rect.height - Text.rectTransform.offsetMax.y));
		return titleHeight;
	}
}
