// Stand-in for Easy Movie Texture: nothing is shown; a loaded video plays on the clock and ends after its length.
using UnityEngine;

public class MediaPlayerCtrl : MonoBehaviour
{
	public delegate void VideoEnd();

	public VideoEnd OnEnd;
	public string m_strFileName;
	public float m_fLength = 5f;

	private bool _playing;
	private float _position;

	public void Load(string strFileName)
	{
		m_strFileName = strFileName;
		_position = 0f;
		_playing = true;
	}

	public void Stop()
	{
		_playing = false;
	}

	public void UnLoad()
	{
		_playing = false;
		_position = 0f;
		m_strFileName = null;
	}

	public int GetSeekPosition() => Mathf.RoundToInt(_position * 1000);

	private void Update()
	{
		if (!_playing)
			return;
		_position = Mathf.Min(_position + Time.deltaTime, m_fLength);
		if (_position >= m_fLength)
		{
			_playing = false;
			if (OnEnd != null)
				OnEnd();
		}
	}
}

public class MediaPlayerFullScreenCtrl : MonoBehaviour
{
	public GameObject m_objVideo;
}
