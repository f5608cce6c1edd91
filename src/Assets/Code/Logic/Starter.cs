/*
 * Startup scene that localizes and lays out its loading screen, then checks whether the game
 * content is present before loading scene 1. Off Android, or when a probe resource already loads,
 * it moves on at once. Otherwise it asks the GooglePlayDownloader plugin for the expansion (OBB)
 * files, starting a fetch and polling when none exist. Errors put a localized message on screen
 * and quit after five seconds.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Google2u;

public class Starter : MonoBehaviour
{
    /// <summary>
    /// Width-to-height ratio of the background image, kept while scaling it to cover the screen.
    /// </summary>
    private const float CoverAspectRatio = 1.5711948f;
    [HideInInspector]
    public Text BottomText;
    [HideInInspector]
    public Tooltip Tooltip;
    [HideInInspector]
    public Canvas StarterCanvas;
    private Image _background;
    private bool _downloadStarted;

    public virtual void OnEnable()
    {
        LevelData.DetectLanguage();
        // Takes the first Canvas and the first Text found, inactive ones included.
        StarterCanvas = GetComponentsInChildren<Canvas>(true)[0];
        BottomText = StarterCanvas.GetComponentsInChildren<Text>(true)[0];
        BottomText.text = GetText("system_checking_obb");
        // Font size and insets are 5% of screen height; on a 1080-pixel screen that is 54 points
        // and 54-pixel margins.
        BottomText.fontSize = Mathf.RoundToInt(Screen.height * 0.05f);
        Outline bottomTextOutline = BottomText.GetComponent<Outline>();
        if (bottomTextOutline)
        {
            bottomTextOutline.enabled = false;
        }
        BottomText.rectTransform.offsetMin = new Vector2(Screen.height * 0.05f, Screen.height * 0.05f);
        BottomText.rectTransform.offsetMax = new Vector2(-Screen.height * 0.05f, -Screen.height * 0.05f);

        _background = StarterCanvas.transform.FindChild("Background").GetComponent<Image>();
        if (_background)
        {
            float aspect = (float)Screen.width / (float)Screen.height;
            // Cover fit. On 1024×768 (aspect 1.33) the image becomes about 1207×768 and overflows
            // sideways; on 1920×1080 (1.78) it becomes 1920 by about 1222 and overflows
            // vertically.
            if (aspect < CoverAspectRatio)
            {
                _background.rectTransform.sizeDelta = new Vector2(Screen.height * CoverAspectRatio, Screen.height);
            }
            else
            {
                _background.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.width / CoverAspectRatio);
            }
        }
        CheckObbAvailability();
    }

    public string GetText(string name)
    {
        // Uses the requested language first, then English when that entry is empty, then the key
        // itself when the first lookup throws.
        var result = name;
        try
        {
            result = Google2u.Texts.Instance.GetRow(name).GetStringData(LevelData.LanguageCode);
            if (String.IsNullOrEmpty(result))
            {
                Debug.LogWarning("String " + name + " is empty in language code " + LevelData.LanguageCode + ". Using fallback language instead.");
                result = Google2u.Texts.Instance.GetRow(name).GetStringData("en");
            }
        }
        catch (Exception)
        {
            Debug.LogWarning("String " + name + " is not available in dictionary.");
        }
        return result;
    }

    private void CheckObbAvailability()
    {
        if (!GooglePlayDownloader.RunningOnAndroid())
        {
            Debug.Log("Not Android, skip Google Play Downloader");
            Application.LoadLevel(1);
            return;
        }
        // Loading this resource serves as the test that game content is already reachable.
        if (Resources.Load("gfx_npc_death"))
        {
            Debug.Log("Already have my resources, skip Google Play Downloader");
            Application.LoadLevel(1);
            return;
        }

        string expPath = GooglePlayDownloader.GetExpansionFilePath();
        Debug.Log("expansionFilePath: *" + expPath + "*");
        // A null expansion path is treated as unusable external storage.
        if (expPath == null)
        {
            BottomText.text = GetText("system_external_storage_unavailable");
            StartCoroutine(QuitInSeconds(5.0f));
            return;
        }
        string mainPath = GooglePlayDownloader.GetMainOBBPath(expPath);
        string patchPath = GooglePlayDownloader.GetPatchOBBPath(expPath);
        // Paths are logged relative to the expansion folder.
        Debug.Log("Main = ..." + (mainPath == null ? " NOT AVAILABLE" : mainPath.Substring(expPath.Length)));
        Debug.Log("Patch = ..." + (patchPath == null ? " NOT AVAILABLE" : patchPath.Substring(expPath.Length)));
        // Neither file is present, so a fetch starts and WaitForObb polls for the result.
        if (mainPath == null && patchPath == null)
        {
            Debug.Log("Fetching OBB" + mainPath);
            GooglePlayDownloader.FetchOBB();
            StartCoroutine(WaitForObb(expPath));
            return;
        }
        else
        {
            // An OBB file exists but the probe still fails to load, which is reported as a storage
            // problem.
            if (!Resources.Load("gfx_npc_death"))
            {
                BottomText.text = GetText("system_external_storage_unavailable");
                StartCoroutine(QuitInSeconds(5.0f));
                return;
            }
            Debug.Log("Main OBB is available; starting");
            Application.LoadLevel(1);
            return;
        }
    }

    private IEnumerator WaitForObb(string expansionFilePath)
    {
        string mainPath;
        do
        {
            yield return new WaitForSeconds(0.5f);
            mainPath = GooglePlayDownloader.GetMainOBBPath(expansionFilePath);
            Debug.Log("Waiting with mainPath " + mainPath);
        }
        while (mainPath == null);

        // This check comes after polling, so if the coroutine is started twice, only the first to
        // find the file proceeds.
        if (_downloadStarted)
        {
            yield break;
        }
        _downloadStarted = true;
        string uri = "file://" + mainPath;
        Debug.Log("Downloading " + uri);
        // Opens the main OBB from local storage through WWW with version 0.
        WWW www = WWW.LoadFromCacheOrDownload(uri, 0);
        yield return www;

        if (www.error != null)
        {
            Debug.Log("WWW error: " + www.error);
            BottomText.text = GetText("system_general_error");
            StartCoroutine(QuitInSeconds(5.0f));
            yield break;
        }

        // Polls once a second, with no time limit, until the probe resource loads.
        while (!Resources.Load("gfx_npc_death"))
        {
            yield return new WaitForSeconds(1.0f);
        }
        Application.LoadLevel(1);
    }

    public IEnumerator QuitInSeconds(float delay)
    {
        // Leaves the message on screen for the delay before quitting. Application.Quit has no
        // effect in the editor.
        yield return new WaitForSeconds(delay);
        Application.Quit();
    }
}
