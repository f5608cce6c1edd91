// Stand-in for the effect packs (UV animators, KriptoFX-style effect scripts): holders of the values set on them.
using UnityEngine;

public class UVTextureAnimator : MonoBehaviour
{
	public Material[] AnimatedMaterialsNotInstance;
	public int Rows = 4;
	public int Columns = 4;
	public float Fps = 20;
	public int OffsetMat;

	private int _index;

	/// <summary>
	/// Only sets the start frame: OffsetMat wrapped to the Rows by Columns grid (18 on 4 by 4 gives
	/// 2); nothing touches a material or advances frames.
	/// </summary>
	public void InitDefaultVariables()
	{
		_index = OffsetMat % Mathf.Max(1, Rows * Columns);
	}
}

public class WaterUvAnimation : MonoBehaviour
{
	public float Speed = 1f;
	public int MaterialNomber;
	public Material Material;
}

public class EffectSettings : MonoBehaviour
{
	public GameObject Target;
	public Vector3 TargetPosition;
	public bool TargetPositionOverridden;

	public void OverrideTargetPosition(Vector3 position)
	{
		TargetPosition = position;
		TargetPositionOverridden = true;
	}
}

public class LocalMovement : MonoBehaviour
{
	public enum Axis { X, Y, Z }

	public Axis RotationAxis = Axis.Y;
	public float CircleRadius = 1f;
	public float CircleSpeed = 1f;
	public float CircleAngleOffset;

	private Vector3 _center;
	private float _angle;

	public void OnEnable()
	{
		_center = transform.localPosition;
		_angle = CircleAngleOffset;
	}

	public void Update()
	{
		_angle += CircleSpeed * Time.deltaTime;
		float a = Mathf.Cos(_angle) * CircleRadius, b = Mathf.Sin(_angle) * CircleRadius;
		transform.localPosition = _center + (RotationAxis == Axis.X ? new Vector3(0, a, b) : RotationAxis == Axis.Y ? new Vector3(a, 0, b) : new Vector3(a, b, 0));
	}
}

public class LookAt : MonoBehaviour
{
	public Transform Target;
	public Vector3 Position;

	public void Update()
	{
		Vector3 direction = (Target ? Target.position : Position) - transform.position;
		if (direction != Vector3.zero)
			transform.rotation = Quaternion.LookRotation(direction);
	}
}
