/*
 * Chooses the sprite shown by a HUD status icon. Whoever creates the icon sets Type, and each time
 * the object is enabled the component finds the Image on its own object and gives it the sprite
 * field that matches Type. The sprite is chosen only in OnEnable, so Type must be set before
 * enabling, and a later change shows only after the next enable.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/HUD Icon")]
public class HudIcon : MonoBehaviour
{
	/// <summary>
	/// None has no case below, so it falls to the default branch and leaves the icon blank.
	/// </summary>
	public enum IconType
	{
		None,
		Burning,
		Drowning,
		Freezing,
		Hungry,
		Listening,
		Poisoned,
		Chained,
		Stuck,
		Dead,
		Leveled,
		HeldItem,
		TrueVision,
		Armor,
		Invisibility
	}

	//the sprites that the icons will be shown as
	public Sprite BurningIcon;
	/// <summary>
	/// A sprite field left unassigned in the inspector gives its icon type a null sprite, the same
	/// as None.
	/// </summary>
	public Sprite DrowningIcon;
	public Sprite FreezingIcon;
	public Sprite HungryIcon;
	public Sprite ListeningIcon;
	public Sprite PoisonedIcon;
	public Sprite ChainedIcon;
	public Sprite StuckIcon;
	public Sprite DeadIcon;
	public Sprite LeveledIcon;
	public Sprite HeldItemIcon;
	public Sprite TrueVisionIcon;
	public Sprite ArmorIcon;
	public Sprite InvisibilityIcon;

	//set on creation by the hud
	[HideInInspector]
	public IconType Type;
	[HideInInspector]
	public Image Image; //will be set to where this component is

	public void OnEnable()
	{
		Image = GetComponent<Image>();

		switch (Type)
		{
			// The default branch catches None and any value outside the named members, clearing
			// any sprite left from an earlier type.
			default:
				Image.sprite = null;
				break;
			case IconType.Burning:
				Image.sprite = BurningIcon;
				break;
			case IconType.Drowning:
				Image.sprite = DrowningIcon;
				break;
			case IconType.Freezing:
				Image.sprite = FreezingIcon;
				break;
			case IconType.Hungry:
				Image.sprite = HungryIcon;
				break;
			case IconType.Listening:
				Image.sprite = ListeningIcon;
				break;
			case IconType.Poisoned:
				Image.sprite = PoisonedIcon;
				break;
			case IconType.Chained:
				Image.sprite = ChainedIcon;
				break; 
			case IconType.Stuck:
				Image.sprite = StuckIcon;
				break; 
			case IconType.Dead:
				Image.sprite = DeadIcon;
				break;
			case IconType.Leveled:
				Image.sprite = LeveledIcon;
				break;
			case IconType.HeldItem:
				Image.sprite = HeldItemIcon;
				break;
			case IconType.TrueVision:
				Image.sprite = TrueVisionIcon;
				break;
			case IconType.Armor:
				Image.sprite = ArmorIcon;
				break;
			case IconType.Invisibility:
				Image.sprite = InvisibilityIcon;
				break;
		}
	}
}
