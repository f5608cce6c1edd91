/*
 * Runs the basic physical attack, and on success overlays a claw animation on the perspective
 * camera with an optional sound, removed after two seconds.
 */
using UnityEngine;

/// <summary>
/// Special attack for werewolves, that can normally not be tiggered (unless...).
/// </summary>
[AddComponentMenu("Seven Mages/Internal/Werewolf Claws", 1)]
public class WerewolfClaws : BasicPhysicalAttack	
{
	public override bool UseBy(PlayerCharacter player)
	{
		var result = base.UseBy(player);
		WerewolfSpell.InitPrefabs();
		// The popup needs both a successful base attack and a prefab, but the base result is
		// returned either way.
		if (result && WerewolfSpell.ClawsPrefab)
		{
			// Instantiate animation popup.
			var createdItem = Instantiate(WerewolfSpell.ClawsPrefab, LevelData.GroupControls.PerspectiveCamera.transform.position, LevelData.GroupControls.PerspectiveCamera.transform.rotation) as Animation;
			if (createdItem)
			{
				// Parenting to the camera keeps the popup fixed in view; local values then place
				// it.
				createdItem.transform.SetParent(LevelData.GroupControls.PerspectiveCamera.transform);
				createdItem.transform.localPosition = new Vector3(0, -1.55f, -0.1f);
				createdItem.transform.localRotation = Quaternion.Euler(0, 90, 0);
				createdItem.Play("Attack");
				// Every link of the audio chain must exist and be enabled.
				if (Sound && LevelData.ManeuverAnimator && LevelData.ManeuverAnimator.AudioSource && LevelData.ManeuverAnimator.AudioSource.isActiveAndEnabled)
				{
					LevelData.ManeuverAnimator.AudioSource.clip = Sound;
					LevelData.ManeuverAnimator.AudioSource.time = 0;
					LevelData.ManeuverAnimator.AudioSource.Play();
				}
				LevelData.StartCoroutine(LevelData.DestroyObjectLater(createdItem.gameObject, 2.0f)); // Just in case;
			}
		}
		return result;
	}
}
