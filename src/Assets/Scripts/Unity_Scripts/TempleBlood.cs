/*
 * A blood surface that registers in LevelData.TempleBloods and slides its local Y between 0 when
 * filled and -0.75 when drained. OnEnable snaps it to drained: _isFilled starts true so that
 * Switch(false) takes effect, and Skip jumps straight to the target.
 */
using UnityEngine;

[AddComponentMenu("Seven Mages/Game/Temple Blood")]
public class TempleBlood : EnvironmentItem
{
	public int Group;
	
	private bool _isFilled = true;
	
	public override void OnEnable() {
		base.OnEnable();
		
		SmoothingEnabled = true;
		AnimatePosition = true;
		InitTransforms();
		
		MovementSpeedCoefficient = 0.5f;

		if (!LevelData.TempleBloods.Contains(this)) {
			LevelData.TempleBloods.Add(this);
		}
		
		Switch(false);
		Skip();
	}
	
	public override void OnDestroy()
	{
		if (LevelData.TempleBloods.Contains(this)) {
			LevelData.TempleBloods.Remove(this);
		}
		
		base.OnDestroy();
	}
	
	public void Switch(bool isFilled)
	{
		// Calls that repeat the current state do nothing.
		if (isFilled == _isFilled) {
			return;
		}
		
		if (isFilled) {
			SetTargetLocalPosition(new Vector3(0, 0, 0));
		} else {
			SetTargetLocalPosition(new Vector3(0, -0.75f, 0));
		}
		
		_isFilled = isFilled;
	}
	
}
