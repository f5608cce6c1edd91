/*
 * Runs a purchase screen that shows level art, a localized call-to-action text and three store
 * buttons: buy the target level, buy the full game, and restore purchases. OnEnable picks the art
 * and labels, lays everything out from screen size and starts in-app billing through GlobalData.
 * Each button action sets a busy flag whose setter swaps the label for dots that ManualUpdate
 * animates, and any busy flag blocks the other actions. Clearing a flag less than a second after
 * it was set is deferred by a coroutine, so the busy state lasts at least one second before
 * UpdateButtons restores the labels.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PurchaseCanvas : LevelDataDependent
{
	/// <summary>
	/// 16:9 width-to-height ratio; FixPositions uses the same value as a literal to make the level
	/// art cover the screen.
	/// </summary>
	private const float ArtAspectRatio = 1.7777778f;

	/// <summary>
	/// Width-to-height ratio of each store button; FixPositions multiplies the button height by it.
	/// </summary>
	private const float ButtonAspectRatio = 3.7573528f;

	[HideInInspector]
	public RectTransform RectTransform;

	[HideInInspector]
	public RectTransform DescriptionFrame;

	[HideInInspector]
	public Text Description;

	[HideInInspector]
	public RectTransform BuyLevelButton;

	[HideInInspector]
	public Text BuyLevelText;

	[HideInInspector]
	public RectTransform BuyFullGameButton;

	[HideInInspector]
	public Text BuyFullGameText;

	[HideInInspector]
	public RectTransform RestoreButton;

	[HideInInspector]
	public Text RestoreText;

	[HideInInspector]
	public Image LevelArt;

	/// <summary>
	/// Each action keeps a busy flag, a call counter for the dot animation, and the Time.time at
	/// which it started.
	/// </summary>
	private bool _inRestore;

	private int _indexRestore;

	private float _timeRestore;

	private bool _inBuyLevel;

	private int _indexBuyLevel;

	private float _timeBuyLevel;

	private bool _inBuyFullGame;

	private int _indexBuyFullGame;

	private float _timeBuyFullGame;

	[HideInInspector]
	public Sprite LoadedSprite;

	[HideInInspector]
	public bool InRestore
	{
		get
		{
			return this._inRestore;
		}
		set
		{
			// Setting the current value does nothing.
			if (this._inRestore == value)
			{
				return;
			}
			if (!value)
			{
				// A clear arriving within one second of the start is retried after the elapsed
				// time plus 0.1 seconds: cleared at 0.3 seconds, it retries at 0.7, then at 1.5,
				// and clears then. The coroutine runs on GlobalData.Instance, not on this
				// component.
				float num = Time.time - this._timeRestore;
				if (num < 1f)
				{
					GlobalData.Instance.StartCoroutine(this.CancelRestore(num + 0.1f));
					return;
				}
			}
			this._inRestore = value;
			// Starting resets the dot animation; finishing restores the normal labels.
			if (this._inRestore)
			{
				this._indexRestore = 0;
				this.RestoreText.text = "...";
			}
			else
			{
				this.UpdateButtons();
			}
		}
	}

	[HideInInspector]
	public bool InBuyLevel
	{
		get
		{
			return this._inBuyLevel;
		}
		set
		{
			if (this._inBuyLevel == value)
			{
				return;
			}
			if (!value)
			{
				// Same one-second deferral as InRestore, retried through CancelBuyLevelLater.
				float num = Time.time - this._timeBuyLevel;
				if (num < 1f)
				{
					GlobalData.Instance.StartCoroutine(this.CancelBuyLevelLater(num + 0.1f));
					return;
				}
			}
			this._inBuyLevel = value;
			if (this._inBuyLevel)
			{
				this._indexBuyLevel = 0;
				this.BuyLevelText.text = "...";
			}
			else
			{
				this.UpdateButtons();
			}
		}
	}

	[HideInInspector]
	public bool InBuyFullGame
	{
		get
		{
			return this._inBuyFullGame;
		}
		set
		{
			if (this._inBuyFullGame == value)
			{
				return;
			}
			if (!value)
			{
				// Same one-second deferral, retried through CancelBuyFullGameLater.
				float num = Time.time - this._timeBuyFullGame;
				if (num < 1f)
				{
					GlobalData.Instance.StartCoroutine(this.CancelBuyFullGameLater(num + 0.1f));
					return;
				}
			}
			this._inBuyFullGame = value;
			if (this._inBuyFullGame)
			{
				this._indexBuyFullGame = 0;
				this.BuyFullGameText.text = "...";
			}
			else
			{
				this.UpdateButtons();
			}
		}
	}

	/// <summary>
	/// Retries clearing the flag after the delay; the setter may defer again if a full second still
	/// has not passed.
	/// </summary>
	private IEnumerator CancelRestore(float delay)
	{
		yield return new WaitForSeconds(delay);
		this.InRestore = false;
		yield break;
	}

	private IEnumerator CancelBuyLevelLater(float delay)
	{
		yield return new WaitForSeconds(delay);
		this.InBuyLevel = false;
		yield break;
	}

	private IEnumerator CancelBuyFullGameLater(float delay)
	{
		yield return new WaitForSeconds(delay);
		this.InBuyFullGame = false;
		yield break;
	}

	/// <summary>
	/// On resume (paused false) all three busy flags are cleared, subject to the one-second minimum
	/// in their setters.
	/// </summary>
	private void OnApplicationPause(bool paused)
	{
		if (!paused)
		{
			this.InRestore = false;
			this.InBuyLevel = false;
			this.InBuyFullGame = false;
		}
	}

	public override void OnEnable()
	{
		base.OnEnable();
		this.UpdateButtons();
		// With the configurator canvas or no CtaLevelExitData a random art image is shown;
		// otherwise the image is loaded as "art_" plus the target level name.
		if (PurchaseCanvas.LevelData.ConfiguratorCanvas || GlobalData.Instance.CtaLevelExitData == null)
		{
			this.LoadedSprite = this.GetRandomSprite();
		}
		else
		{
			this.LoadedSprite = this.GetSpriteForLevel(GlobalData.Instance.CtaLevelExitData.TargetLevelName);
		}
		// If no sprite loads, the art area is shown as plain black.
		if (!this.LoadedSprite)
		{
			this.LevelArt.color = Color.black;
			this.LevelArt.sprite = null;
		}
		else
		{
			this.LevelArt.color = Color.white;
			this.LevelArt.sprite = this.LoadedSprite;
		}
		// The flag keeps repeated enables from registering this component twice.
		if (!this.ManualUpdateReceiverAdded)
		{
			this.ManualUpdateReceiverAdded = true;
			PurchaseCanvas.LevelData.ManualUpdateReceivers.Add(this);
		}
		// Layout runs after the labels and art are set, and InitializeIab is called on every
		// enable.
		this.FixPositions();
		GlobalData.Instance.InitializeIab();
	}

	private void UpdateButtons()
	{
		this.RestoreText.text = PurchaseCanvas.LevelData.GetText("system_iab_restore_purchases");
		// A price is appended in parentheses only when the product exists and has a non-empty
		// localized price; otherwise the plain label is shown.
		VoxelBusters.NativePlugins.BillingProduct productById = GlobalData.Instance.GetProductById("fullgame");
		if (productById == null || string.IsNullOrEmpty(productById.LocalizedPrice))
		{
			this.BuyFullGameText.text = PurchaseCanvas.LevelData.GetText("system_iab_buy_full_game");
		}
		else
		{
			this.BuyFullGameText.text = PurchaseCanvas.LevelData.GetText("system_iab_buy_full_game") + " (" + productById.LocalizedPrice + ")";
		}
		// The buy-level button is shown only when there is a target level and no configurator
		// canvas, the same test OnEnable uses to pick the art.
		if (PurchaseCanvas.LevelData.ConfiguratorCanvas || GlobalData.Instance.CtaLevelExitData == null)
		{
			this.Description.text = PurchaseCanvas.LevelData.GetText("system_iab_full_game_cta");
			this.BuyLevelButton.gameObject.SetActive(false);
		}
		else
		{
			VoxelBusters.NativePlugins.BillingProduct productById2 = GlobalData.Instance.GetProductById(GlobalData.Instance.GetProductForLevel(GlobalData.Instance.CtaLevelExitData.TargetLevelName));
			if (productById2 == null || string.IsNullOrEmpty(productById2.LocalizedPrice))
			{
				this.BuyLevelText.text = PurchaseCanvas.LevelData.GetText("system_iab_buy_level");
			}
			else
			{
				this.BuyLevelText.text = PurchaseCanvas.LevelData.GetText("system_iab_buy_level") + " (" + productById2.LocalizedPrice + ")";
			}
			this.Description.text = PurchaseCanvas.LevelData.GetText("system_iab_level_cta");
			this.BuyLevelButton.gameObject.SetActive(true);
		}
	}

	public override void ManualUpdate()
	{
		base.ManualUpdate();
		if (this.InRestore)
		{
			// Each busy counter cycles through 41 calls (0..40), and the label changes at 0, 10,
			// 20 and 30, so each state lasts about 10 calls. Restore steps through empty, one, two
			// and three dots; the buy labels start at three dots, matching the text set when their
			// flag turns on.
			if (this._indexRestore > 40)
			{
				this._indexRestore = 0;
			}
			switch (this._indexRestore)
			{
			case 0:
				this.RestoreText.text = string.Empty;
				break;
			case 10:
				this.RestoreText.text = ".";
				break;
			case 20:
				this.RestoreText.text = "..";
				break;
			case 30:
				this.RestoreText.text = "...";
				break;
			}
			this._indexRestore++;
		}
		if (this.InBuyLevel)
		{
			if (this._indexBuyLevel > 40)
			{
				this._indexBuyLevel = 0;
			}
			switch (this._indexBuyLevel)
			{
			case 0:
				this.BuyLevelText.text = "...";
				break;
			case 10:
				this.BuyLevelText.text = string.Empty;
				break;
			case 20:
				this.BuyLevelText.text = ".";
				break;
			case 30:
				this.BuyLevelText.text = "..";
				break;
			}
			this._indexBuyLevel++;
		}
		if (this.InBuyFullGame)
		{
			if (this._indexBuyFullGame > 40)
			{
				this._indexBuyFullGame = 0;
			}
			switch (this._indexBuyFullGame)
			{
			case 0:
				this.BuyFullGameText.text = "...";
				break;
			case 10:
				this.BuyFullGameText.text = string.Empty;
				break;
			case 20:
				this.BuyFullGameText.text = ".";
				break;
			case 30:
				this.BuyFullGameText.text = "..";
				break;
			}
			this._indexBuyFullGame++;
		}
	}

	private Sprite GetSpriteForLevel(string levelName)
	{
		return Resources.Load<Sprite>("art_" + levelName);
	}

	private Sprite GetRandomSprite()
	{
		// Values 0 to 8 pick a named image; any other value falls to the default.
		int num = PurchaseCanvas.LevelData.Random.Next(0, 10);
		switch (num)
		{
		case 0:
			return Resources.Load<Sprite>("art_bones");
		case 1:
			return Resources.Load<Sprite>("art_darkwood");
		case 2:
			return Resources.Load<Sprite>("art_dragon");
		case 3:
			return Resources.Load<Sprite>("art_mountains");
		case 4:
			return Resources.Load<Sprite>("art_sea");
		case 5:
			return Resources.Load<Sprite>("art_fish");
		case 6:
			return Resources.Load<Sprite>("art_storm");
		case 7:
			return Resources.Load<Sprite>("art_swamp");
		case 8:
			return Resources.Load<Sprite>("art_temple");
		default:
			return Resources.Load<Sprite>("art_skeldal");
		}
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();
		// Fills only fields that are still null, finding children by name under this
		// RectTransform; each label is the first Text inside its button or frame and is looked up
		// only together with its parent.
		if (this.RectTransform == null)
		{
			this.RectTransform = base.GetComponent<RectTransform>();
		}
		if (this.LevelArt == null)
		{
			this.LevelArt = this.RectTransform.FindChild("LevelArt").GetComponent<Image>();
		}
		if (this.DescriptionFrame == null)
		{
			this.DescriptionFrame = this.RectTransform.FindChild("DescriptionFrame").GetComponent<RectTransform>();
			this.Description = this.DescriptionFrame.GetComponentInChildren<Text>();
		}
		if (this.BuyLevelButton == null)
		{
			this.BuyLevelButton = this.RectTransform.FindChild("BuyLevel").GetComponent<RectTransform>();
			this.BuyLevelText = this.BuyLevelButton.GetComponentInChildren<Text>();
		}
		if (this.BuyFullGameButton == null)
		{
			this.BuyFullGameButton = this.RectTransform.FindChild("BuyFullGame").GetComponent<RectTransform>();
			this.BuyFullGameText = this.BuyFullGameButton.GetComponentInChildren<Text>();
		}
		if (this.RestoreButton == null)
		{
			this.RestoreButton = this.RectTransform.FindChild("RestorePurchases").GetComponent<RectTransform>();
			this.RestoreText = this.RestoreButton.GetComponentInChildren<Text>();
		}
	}

	public void FixPositions()
	{
		this.CheckDependencies();
		// Cover fit for 16:9 art: narrower screens match height, so 1024x768 gives 1365.3x768;
		// wider screens match width, so 2560x1080 gives 2560x1440. Either way the art is at least
		// as large as the screen on both axes.
		float num = (float)Screen.width / (float)Screen.height;
		if (num < 1.7777778f)
		{
			this.LevelArt.rectTransform.sizeDelta = new Vector2((float)Screen.height * 1.7777778f, (float)Screen.height);
		}
		else
		{
			this.LevelArt.rectTransform.sizeDelta = new Vector2((float)Screen.width, (float)Screen.width / 1.7777778f);
		}
		// Every other size scales with screen height; at 1080 pixels the description frame is
		// 864x432 and its font is 43, with a resize range of 21 to 86.
		this.DescriptionFrame.sizeDelta = new Vector2((float)Screen.height * 0.8f, (float)Screen.height * 0.4f);
		this.DescriptionFrame.anchoredPosition = new Vector2((float)Screen.height * 0.05f, (float)(-(float)Screen.height) * 0.05f);
		this.Description.rectTransform.offsetMin = new Vector2((float)Screen.height * 0.02f, (float)Screen.height * 0.02f);
		this.Description.rectTransform.offsetMax = new Vector2((float)(-(float)Screen.height) * 0.02f, (float)(-(float)Screen.height) * 0.02f);
		this.Description.fontSize = Mathf.RoundToInt((float)Screen.height * 0.04f);
		this.Description.resizeTextMaxSize = this.Description.fontSize * 2;
		this.Description.resizeTextMinSize = this.Description.fontSize / 2;
		// Button labels use 3% of height, 32 at 1080; each button is 10% of height tall and 3.757
		// times that wide, about 108x405.8 at 1080.
		int num2 = Mathf.RoundToInt((float)Screen.height * 0.03f);
		this.BuyLevelText.fontSize = num2;
		this.BuyLevelButton.sizeDelta = new Vector2((float)Screen.height * 0.1f * ButtonAspectRatio, (float)Screen.height * 0.1f);
		// Buy-level sits one button width plus 5% of height further left than the full-game offset
		// of -2.5% of height; restore is offset +2.5% of height, and all three sit 2.5% of height
		// up from their anchors.
		this.BuyLevelButton.anchoredPosition = new Vector2(-this.BuyLevelButton.sizeDelta.x - (float)Screen.height * 0.05f, (float)Screen.height * 0.025f);
		this.BuyFullGameText.fontSize = num2;
		this.BuyFullGameButton.sizeDelta = this.BuyLevelButton.sizeDelta;
		this.BuyFullGameButton.anchoredPosition = new Vector2((float)(-(float)Screen.height) * 0.025f, (float)Screen.height * 0.025f);
		this.RestoreText.fontSize = num2;
		this.RestoreButton.sizeDelta = this.BuyLevelButton.sizeDelta;
		this.RestoreButton.anchoredPosition = new Vector2((float)Screen.height * 0.025f, (float)Screen.height * 0.025f);
	}

	public void FixHudElementsPosition()
	{
		// Sizes the level's close button to 10% of screen height and places it at the screen width
		// minus its size, one size down.
		RectTransform component = PurchaseCanvas.LevelData.CloseButton.GetComponent<RectTransform>();
		component.sizeDelta = new Vector2((float)Screen.height * 0.1f, (float)Screen.height * 0.1f);
		component.anchoredPosition = Vector2.zero;
		component.anchoredPosition = new Vector2((float)Screen.width - component.sizeDelta.x, -component.sizeDelta.y);
	}

	public void BuyLevel()
	{
		// Ignored while any purchase or restore is busy. The start time is stored before the flag
		// is set, because the setter measures the one-second minimum from it when clearing.
		if (this.InRestore || this.InBuyLevel || this.InBuyFullGame)
		{
			return;
		}
		this._timeBuyLevel = Time.time;
		this.InBuyLevel = true;
		GlobalData.Instance.BuyProduct(GlobalData.Instance.GetProductForLevel(GlobalData.Instance.CtaLevelExitData.TargetLevelName));
	}

	public void BuyFullGame()
	{
		if (this.InRestore || this.InBuyLevel || this.InBuyFullGame)
		{
			return;
		}
		// Same guard and ordering as BuyLevel, buying the "fullgame" product.
		this._timeBuyFullGame = Time.time;
		this.InBuyFullGame = true;
		GlobalData.Instance.BuyProduct("fullgame");
	}

	public void RestorePurchases()
	{
		if (this.InRestore || this.InBuyLevel || this.InBuyFullGame)
		{
			return;
		}
		// Same guard and ordering, then asks the store to restore completed transactions.
		this._timeRestore = Time.time;
		this.InRestore = true;
		GlobalData.Instance.RestoreCompletedTransactions();
	}
}
