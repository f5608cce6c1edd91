/*
 * Lays out the save/load screen: fits a content area of fixed aspect ratio into the screen, then
 * sizes the background, the grid of save slots and the save and load ribbons from that area.
 * CheckDependencies finds the named children once and caches them, and OnEnable runs it before
 * FixPositions. FixPositions produces ContentBounds, which GetContentOffsetY and
 * FixHudElementsPosition read, so they give stale or zero results before a layout pass. Mode
 * decides which ribbon is shown.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Save & Load Canvas", 1)]
public class SaveLoadCanvas : LevelDataDependent {
   /// <summary>
   /// Full content width over height; on narrow screens the visible slice of the content keeps
   /// CroppedContentAspectRatio instead.
   /// </summary>
   private const float ContentAreaAspectRatio = 1.4427084f;
   private const float CroppedContentAspectRatio = 1.3203125f;

   [HideInInspector]
   public SaveLoadMode Mode;

   [HideInInspector]
   public Image BackgroundImage;

   private RectTransform _contentBackground;
   private GridLayoutGroup _slotsContainer;
   private RectTransform _saveRibbon;
   private RectTransform _loadRibbon;

   private Canvas _canvas;
   private RectTransform _canvasTransform;

   [System.NonSerialized]
   private bool _dependenciesChecked;

   /// <summary>
   /// Content rectangle in screen pixels, with y used as a downward offset from the top; all zero
   /// until FixPositions runs.
   /// </summary>
   [HideInInspector]
   public Rect ContentBounds = new Rect(0, 0, 0, 0);


   public enum SaveLoadMode {
      Save, Load
   }

   public void
      FixPositions() {

      CheckDependencies();

      float screenAspectRatio = (float)Screen.width / Screen.height;
      // Example at 1000x1000: aspect 1 is below 1.32, so z is about 1092.7 and y about 757.4,
      // giving x about -46.4 and a top offset about 121.3; the content is wider than the screen.
      if (screenAspectRatio < CroppedContentAspectRatio) {
         // Screen is taller than content, so fill vertically and crop horziontally
         float z = (Screen.width * ContentAreaAspectRatio) / CroppedContentAspectRatio;
         float y = z / ContentAreaAspectRatio;
         ContentBounds = new Rect((Screen.width - z) / 2f, (Screen.height - y) / 2f, z, y);
      } else {
         // Screen is wider than content, so fill horizontally and crop vertically
         float z = (Screen.height*ContentAreaAspectRatio);
         // Example at 1920x1080: width 1080*1.4427 is about 1558.1, centred at x about 180.9, with
         // the full screen height.
         ContentBounds = new Rect((Screen.width - z) / 2f, 0, z, Screen.height);
      }

      // Set before the active toggle and overwritten right after it, so the final placement is the
      // one at -ContentBounds.y.
      _contentBackground.anchoredPosition = new Vector2(ContentBounds.x, -Screen.height + ContentBounds.y);
      _contentBackground.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

      // Refresh rendering
      _contentBackground.gameObject.SetActive(false);
      _contentBackground.gameObject.SetActive(true);

      _contentBackground.anchoredPosition = new Vector3(ContentBounds.x, -ContentBounds.y);
      _contentBackground.sizeDelta = new Vector2(ContentBounds.width, ContentBounds.height);

      var slotsContainerTransform = _slotsContainer.GetComponent<RectTransform>();
      // Insets the slot grid from the content by 5.5% on the left and right, 1.7% at the bottom
      // and 14% at the top.
      slotsContainerTransform.offsetMin = new Vector2(
         ContentBounds.x + ContentBounds.width*0.055f,
         ContentBounds.y + ContentBounds.height*0.017f);
      slotsContainerTransform.offsetMax = new Vector2(
         -ContentBounds.x - ContentBounds.width * 0.055f,
         -ContentBounds.y - ContentBounds.height * 0.14f);

      // Screen width minus both insets, divided by the column count; the height keeps a 506:443
      // shape, so 1200 pixels over 3 columns gives cells of 400 by about 350.2.
      float cellSizeX = (Screen.width - slotsContainerTransform.offsetMin.x + slotsContainerTransform.offsetMax.x) / _slotsContainer.constraintCount;
      _slotsContainer.cellSize = new Vector2(cellSizeX, (cellSizeX / 506) * 443);

      _saveRibbon.anchoredPosition = new Vector3(0, -ContentBounds.y - ContentBounds.height*0.02f);
      // Ribbon spans 89% of the content width with a 1896:200 shape; content 1000 wide gives 890
      // by about 93.9.
      _saveRibbon.sizeDelta = new Vector3(ContentBounds.width*0.89f, (ContentBounds.width*0.89f)/1896f*200);
      var saveTextTransform = _saveRibbon.Find("Text").GetComponent<RectTransform>();
      // Text runs from half the ribbon height up to 10% below its top.
      saveTextTransform.offsetMin = new Vector2(0, _saveRibbon.sizeDelta.y*0.5f);
      saveTextTransform.offsetMax = new Vector2(-0, -_saveRibbon.sizeDelta.y * 0.1f);

      // The load ribbon copies the save ribbon's layout, so only the save ribbon's numbers need
      // changing.
      _loadRibbon.anchoredPosition = _saveRibbon.anchoredPosition;
      _loadRibbon.sizeDelta = _saveRibbon.sizeDelta;
      var loadTextTransform = _loadRibbon.Find("Text").GetComponent<RectTransform>();
      loadTextTransform.offsetMin = saveTextTransform.offsetMin;
      loadTextTransform.offsetMax = saveTextTransform.offsetMax;

      _loadRibbon.gameObject.SetActive(Mode == SaveLoadMode.Load);
      _saveRibbon.gameObject.SetActive(Mode == SaveLoadMode.Save);
   }

   public override void OnEnable() {
      base.OnEnable();
      CheckDependencies();
      FixPositions();
   }

   /// <summary>
   /// base runs on every call, but the lookups run once. If a named child is missing, FindChild
   /// returns null and the GetComponent call after it throws.
   /// </summary>
   public override void CheckDependencies() {
      base.CheckDependencies();
      if (_dependenciesChecked) return;
      if (!_canvas) {
         _canvas = GetComponent<Canvas>();
      }
      if (_canvas && !_canvasTransform) {
         _canvas.pixelPerfect = true;
         _canvasTransform = _canvas.GetComponent<RectTransform>();
      }

      if (!_contentBackground) {
         var backgroundTransform = transform.FindChild("SaveLoadBackground");
         BackgroundImage = backgroundTransform.GetComponent<Image>();
         _contentBackground = backgroundTransform.GetComponent<RectTransform>();
      }
      if (!_slotsContainer) {
         _slotsContainer = transform.FindChild("SlotsContainer").GetComponent<GridLayoutGroup>();
      }
      if (!_saveRibbon) {
         _saveRibbon = transform.FindChild("SaveRibbon").GetComponent<RectTransform>();
      }
      if (!_loadRibbon) {
         _loadRibbon = transform.FindChild("LoadRibbon").GetComponent<RectTransform>();
      }
      _dependenciesChecked = true;
   }

   public float GetContentOffsetY() {
      // Zero in the wide-screen branch, and the centred top offset in the narrow one.
      return Mathf.Max(ContentBounds.yMin, 0);
   }

   /// <summary>
   /// Reads ContentBounds, so FixPositions must run first.
   /// </summary>
   public void FixHudElementsPosition() {
      var buttonTransform = LevelData.CloseButton.GetComponent<RectTransform>();
      // Square close button 10% of the content height, placed 12.2% of the width in from the right
      // edge and 1.5% of the height below the top.
      buttonTransform.sizeDelta = new Vector2(ContentBounds.height * 0.1f, ContentBounds.height * 0.1f);
      buttonTransform.anchoredPosition3D = Vector3.zero;
      buttonTransform.anchoredPosition = new Vector2(ContentBounds.xMax - ContentBounds.width*0.122f,
         - ContentBounds.yMin - buttonTransform.sizeDelta.y - ContentBounds.height*0.015f);
   }
}
