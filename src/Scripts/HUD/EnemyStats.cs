/*
 * Drives an enemy's overhead stats panel, which shows more detail as Level rises: level 0 shows
 * the health bar and lives, level 1 adds attack and defence stats, and level 2 and above add the
 * immunity list. CheckDependencies resolves the RectTransform, then, once Target is set and Level
 * is non-negative, activates one of the Level1, Level2 or Level3 child roots and caches the
 * widgets found under it, one time per instance. UpdateData calls it first and then refreshes
 * whichever widgets were found, while UpdateHeight places the panel above the target's collider.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class EnemyStats : LevelDataDependent
{
    [HideInInspector]
    public RectTransform RectTransform;
    [HideInInspector]
	public Enemy Target;

    [HideInInspector]
	public int Level = -1;

    private Image _health;
    private Text _stats;
    private Text _lifes;
    private Text _resistance;
    
    private RectTransform _levelRoot;
    [NonSerialized]
	private bool _dependenciesChecked;

	public void UpdateHeight()
	{
        // The height is the collider height plus a margin for the level, forced to 0.5 for flyers
        // that are not ground-bound, then capped at 2.2; e.g. level 1 with collider height 2.0
        // gives 2.35, which is capped to 2.2. Target is not null-checked here.
        var height = 2.5f;
        switch (Level)
	    {
	        case 0:
                height = Target.ColliderHeight + 0.1f;
	            break;
	        case 1:
                height = Target.ColliderHeight + 0.35f;
	            break;
	        default:
                height = Target.ColliderHeight + 0.3f;
	            break;
	    }
        if (Target.CanFly && !Target.IsGroundBound)
        {
            height = 0.5f;
        }
        if (height > 2.2f)
        {
            height = 2.2f;
        }
        RectTransform.anchoredPosition3D = new Vector3(0, height, 0.001f);
	}
		
	public void UpdateData()
	{
		CheckDependencies();
		if (Target == null || Level < 0)
		{
			return;
		}

		if (_health)
		{
			// The float cast keeps the ratio fractional, e.g. 30 of 40 fills 0.75.
			_health.fillAmount = ((float) Target.GetHealth())/Target.GetMaxHealth();
		}

		if (_stats)
		{
            var minAttack = Target.GetMinAttack();
            var maxAttack = Target.GetMaxAttack();
            var magicalAttack = Target.MagicalAttack;
            var minPhysical = Target.GetMinPhysicalDefense();
            var maxPhysical = Target.GetMaxPhysicalDefense();
            var magicalDefence = Target.GetMagicalDefense();

		    // Builds attack[-max][(magic)]/defence[-max][(magic%)]; e.g. attack 3 to 5, magical
		    // attack 2, defence 4 to 4 and magical defence 0.25 give "3-5(2)/4(25%)".
		    var sb = new StringBuilder();
            sb.Append(minAttack);
            if (minAttack != maxAttack)
            {
                sb.Append("-");
                sb.Append(maxAttack);
            }
            if (magicalAttack > 0)
            {
                sb.Append("(");
                sb.Append(magicalAttack);
                sb.Append(")");
            }
            sb.Append("/");
            sb.Append(minPhysical);
            if (minPhysical != maxPhysical)
		    {
                sb.Append("-");
                sb.Append(maxPhysical);
		    }
		    if (magicalDefence > 0)
		    {
                sb.Append("(");
                sb.Append(magicalDefence*100f);
                sb.Append("%)");
		    }
			_stats.text = sb.ToString();
		}

	    if (_lifes)
	    {
		    _lifes.text = string.Format(LevelData.GetText("enemy_lifes_template"), Target.GetHealth(), Target.GetMaxHealth());
	    }

		if (_resistance)
		{
			var sb = new StringBuilder();
			// Tracks whether any entry was written, so commas go only between entries and the
			// "none" text appears when both lists add nothing; element values of 0 and null spells
			// are skipped.
			var none = true;
			for (var i = 0; i < Target.ElementImmunity.Count; ++i)
			{
				var elementType = (Attack.ElementType)Target.ElementImmunity[i];
				if ((int)elementType == 0)
				{
					continue;
				}

				if (!none)
				{
					sb.Append(", ");
				}
				sb.Append(LevelData.GetElementName(elementType));
				none = false;
			}

			for (var i = 0; i < Target.SpellImmunity.Count; ++i)
			{
                var attack = (Attack)Target.SpellImmunity[i];
			    if (attack == null)
				{
                    continue;
				}

				if (!none)
				{
					sb.Append(", ");
				}
				sb.Append(LevelData.GetText(attack.DisplayName));
				none = false;
			}

			if (none)
			{
				sb.Append(LevelData.GetText("none"));
			}

            _resistance.text = string.Format(LevelData.GetText("enemy_resistance_template"), sb);
		}
	}

	public override void CheckDependencies()
	{
        if (RectTransform == null)
        {
            RectTransform = GetComponent<RectTransform>();
        }
		// Until Target and a non-negative Level are both set, nothing past the RectTransform is
		// resolved, so the one-time setup below uses the Level present at that moment.
		if (Target == null || Level < 0)
		{
			return;
		}
		base.CheckDependencies();
		
		// After the first full pass, later changes to Level don't switch roots or fetch further
		// widgets.
		if (_dependenciesChecked)
		{
			return;
		}
		_dependenciesChecked = true;
		
		var root1 = transform.FindChild("Level1");
		var root2 = transform.FindChild("Level2");
		var root3 = transform.FindChild("Level3");
		if (!root1 || !root2 || !root3)
		{
			Debug.Log("Some root is missing! root1: " + root1 + ", root2: " + root2 + ", root3: " + root3);
		}

		// Level 0 maps to Level1, level 1 to Level2, and any other value to Level3; only the
		// chosen root stays active.
		switch (Level)
		{
			case 0:
                root1.gameObject.SetActive(true);
                root2.gameObject.SetActive(false);
                root3.gameObject.SetActive(false);
                _levelRoot = root1.GetComponent<RectTransform>();
				break;
			case 1:
                root1.gameObject.SetActive(false);
                root2.gameObject.SetActive(true);
                root3.gameObject.SetActive(false);
                _levelRoot = root2.GetComponent<RectTransform>();
				break;
			default:
                root1.gameObject.SetActive(false);
                root2.gameObject.SetActive(false);
                root3.gameObject.SetActive(true);
                _levelRoot = root3.GetComponent<RectTransform>();
				break;
		}

		if (_health == null)
		{
			var health = LevelData.FindChildByName(_levelRoot, "Health");
			if (health)
			{
                _health = health.GetComponent<Image>();
			}
		}
		if (_lifes == null)
		{
            var lifes = LevelData.FindChildByName(_levelRoot, "Lifes");
			if (lifes)
			{
                _lifes = lifes.GetComponent<Text>();
			}
		}
		// Deeper widgets are gated by level, so at lower levels _stats and _resistance stay null
		// and UpdateData skips them.
		if (Level < 1)
		{
			return;
		}
		
		if (_stats == null)
		{
            var stats = LevelData.FindChildByName(_levelRoot, "Stats");
			if (stats)
			{
                _stats = stats.GetComponent<Text>();
			}
		}
		if (Level < 2)
		{
			return;
		}
		
		if (_resistance == null)
		{
            var resistance = LevelData.FindChildByName(_levelRoot, "Resistance");
			if (resistance)
			{
                _resistance = resistance.GetComponent<Text>();
			}
		}                
	}

    public void HideAndDestroy()
    {
        Destroy(gameObject);
    }
}
