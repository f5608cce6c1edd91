/*
 * Shows a frame-rate counter in the Text on this object while LevelData.ShowFps is set, and hides
 * it otherwise. Each frame adds timeScale/deltaTime to a sum; once updateInterval seconds of
 * deltaTime have passed, the average is rounded up, shown and colour-coded, and the sums reset.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/FPS", 1)]
public class FPS : MonoBehaviour
{
    public float updateInterval = 0.5f;
             
    private float accum = 0; // FPS accumulated over the interval
    private int frames = 0; // Frames drawn over the interval
    private float timeleft; // Left time for current interval
    private Text _text;
    
    public void OnEnable()
    {
        _text = GetComponent<Text>();
        timeleft = updateInterval;
    }

    void Update()
    {
        if (LevelData.ShowFps)
	    {
	        ShowFps();
	    }
	    else
        {
            _text.enabled = false;
        }
    }

    void ShowFps()
    {
        _text.enabled = true;

        timeleft -= Time.deltaTime;
        accum += Time.timeScale/Time.deltaTime;
        ++frames;

        // Interval ended - update GUI text and start new interval
        if (timeleft <= 0.0)
        {
            var fps = Mathf.CeilToInt(accum/frames);
            _text.text = "" + fps + " FPS";
			
            // Below 10 is red, 10 to 29 yellow, 30 and above green; e.g. frames at 40, 45 and 50
            // average 45, which shows green.
            if (fps < 10)
            {
                _text.color = Color.red;
            }
            else if (fps < 30)
            {
                _text.color = Color.yellow;
            }
            else
            {
			    _text.color = Color.green;
            }

            timeleft = updateInterval;
            accum = 0.0f;
            frames = 0;
        }
    }
}
