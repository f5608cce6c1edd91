/*
 * An enemy that stays cloaked unless a TrueVisionBuff is among the local buffs at its position.
 * While cloaked, its attack values are raised and most incoming damage is dropped. IsInvisible
 * both answers the question and swaps the body and weapon materials when the state flips, so the
 * attack and damage methods that call it keep the look in sync.
 */
using UnityEngine;

[AddComponentMenu ("Seven Mages/Game/Invisible Enemy")]
public class InvisibleEnemy : Enemy
{
	public SkinnedMeshRenderer BodyMesh;
	public Material VisibleBodyMaterial;
	public Material InvisibleBodyMaterial;
	public SkinnedMeshRenderer WeaponMesh;
	public Material VisibleWeaponMaterial;
	public Material InvisibleWeaponMaterial;
	public float AttackNumberBoostWhileInvisible = 0.5f;

	private bool _cloaked;

	public override void OnEnable()
	{
		base.OnEnable();

		// The check keeps the enemy from being listed twice after it is re-enabled.
		if (!LevelData.InvisibleEnemies.Contains(this))
		{
			LevelData.InvisibleEnemies.Add(this);
		}
		MakeInvisible();
	}

	public override void OnDestroy()
	{
		// Skips deregistration when LevelData is already gone.
		if(LevelData)
		{
			LevelData.InvisibleEnemies.Remove(this);
		}
		base.OnDestroy();
	}

	public void MakeInvisible()
	{
		BodyMesh.material = InvisibleBodyMaterial;
		WeaponMesh.material = InvisibleWeaponMaterial;
		_cloaked = true;
	}

	public void MakeVisible()
	{
		BodyMesh.material = VisibleBodyMaterial;
		WeaponMesh.material = VisibleWeaponMaterial;
		_cloaked = false;
	}

	public override int GetMinAttack()
	{
		float boost = 1f;
		if(IsInvisible())
		{
			// With the default 0.5, a base of 10 becomes 15.
			boost += AttackNumberBoostWhileInvisible;
		}
		return Mathf.RoundToInt(base.GetMinAttack() * boost);
	}

	public override int GetMaxAttack()
	{
		float boost = 1f;
		if(IsInvisible())
		{
			boost += AttackNumberBoostWhileInvisible;
		}
		return Mathf.RoundToInt(base.GetMaxAttack() * boost);
	}

	public override void SetScheduledDamage(Character attacker, int damage)
	{
		if (IsInvisible())
		{
			// While cloaked, a hit lands about one time in ten, and otherwise the damage becomes
			// 0.
			bool hits = LevelData.Random.NextDouble() < 0.1f;
			if (!hits)
			{
				damage = 0;
			}
		}
		base.SetScheduledDamage(attacker, damage);
	}

	public override bool IsInvisible()
	{
		// Deactivated if there is a true vision buff nearby
		bool invisible = true;
		for (int i = 0; i < LevelData.GetLocalBuffs(transform.position).Count; i++)
		{
			Buff buff = LevelData.GetLocalBuffs(transform.position)[i];
			if (buff is TrueVisionBuff)
			{
				invisible = false;
				break;
			}
		}
		// Materials are swapped only when the state changes, which _cloaked tracks.
		if (invisible == _cloaked)
		{
			return invisible;
		}

		if (invisible)
		{
			MakeInvisible();
		}
		else
		{
			MakeVisible();
		}
		return invisible;
	}

	public void OnDrawGizmos()
	{
		Gizmos.color = new Color(Color.red.r, Color.red.g, Color.red.b, 0.5f);
		Gizmos.DrawSphere(transform.TransformPoint(Vector3.up), 1f);
	}
}
