/*
 * Assembles one entry of the in-game book from its spell, enemy and localisation keys, showing
 * only what the player knows according to the learned, discovered and located spell sets and the
 * enemy discovery level in LevelData. LoadSpell fills Spell, which GetText, GetImage, GetTitle,
 * GetElement and GetSupportedWeapon all read, so it has to run before them for spell articles.
 * GetText loads the enemy prefab for a single call and drops it again afterwards.
 */
using System;
using UnityEngine;
using System.Text;

public class BookArticle
{
	/// <summary>
	/// Name handed to the spells controller in LoadSpell; if empty, Spell stays null and the
	/// article is treated as a non-spell entry.
	/// </summary>
	public string SpellDisplayName;
	public string PlaceholderName;
	public string Location;
	public string Description;
	/// <summary>
	/// Serves three purposes: Resources path for LoadEnemy, the key for the enemy's discovery
	/// level, and the localisation key for the enemy's title in GetTitle.
	/// </summary>
	public string EnemyPrefabPath;
	public string ImagePath;

	public string PlaceholderKey;
	public string LocationKey;
	public string DescriptionKey;
	public string TitleKey;
	public string TextKey;

	public Attack Spell;
	public Enemy Enemy;
	/// <summary>
	/// When set, GetText returns this text plus a newline and skips every key, the spell and the
	/// enemy.
	/// </summary>
	public string StaticText;
	
	public void LoadSpell(LevelData levelData)
	{
		if (!string.IsNullOrEmpty(SpellDisplayName)) {
			Spell = levelData.SpellsController.GetAttackByName(SpellDisplayName);
		}
	}
	
	public void LoadEnemy()
	{
		if (!string.IsNullOrEmpty(EnemyPrefabPath)) {
			Enemy = Resources.Load<Enemy>(EnemyPrefabPath);
		}
	}
	
	/// <summary>
	/// Builds the body in a fixed order: spell description with energy, requirements and
	/// instruments, then the location line, then enemy stats, then free text from TextKey.
	/// </summary>
	public string GetText(LevelData levelData)
	{
		if (!string.IsNullOrEmpty(StaticText)) {
			return StaticText + "\n";
		}

		StringBuilder textBuilder = new StringBuilder();
		if (!string.IsNullOrEmpty(DescriptionKey)) {
			// The description block is written only for learned or discovered spells; otherwise
			// this section stays empty.
			if (levelData.LearnedSpells.Contains(Spell.DisplayName) || levelData.DiscoveredSpells.Contains(Spell.DisplayName)) {
				textBuilder.Append(levelData.GetText(DescriptionKey).Replace ("\\n", "\n"));
				textBuilder.Append("\n\n<color=#00005CFF>");
				// The energy template takes three placeholders, filled from EnergyConsumption
				// entries 0 to 2.
				textBuilder.Append(string.Format (levelData.GetText ("spell_requirements_energy"), new object[] { Spell.EnergyConsumption[0], Spell.EnergyConsumption[1], Spell.EnergyConsumption[2] }));
				textBuilder.Append("</color>");

				string spellRequirementsString = Spell.GetRequirementsString();
				if (!string.IsNullOrEmpty(spellRequirementsString)) {
					textBuilder.Append("\n\n<color=#5C0000FF>");
					textBuilder.Append(spellRequirementsString);
					textBuilder.Append("</color>");
				}

				MusicAttack musicAttack = Spell as MusicAttack;
				if (musicAttack) {
					textBuilder.Append("\n\n");
					textBuilder.Append(levelData.GetText("instruments"));
					textBuilder.Append(": ");
					textBuilder.Append(musicAttack.GetInstrumentsString());
				}
			}
		}

		if (!string.IsNullOrEmpty(LocationKey)) {
			// The separator is added only when the description block above was written, so a
			// location shown alone has no leading blank lines.
			if (levelData.LearnedSpells.Contains(Spell.DisplayName) || levelData.DiscoveredSpells.Contains(Spell.DisplayName)) {
				textBuilder.Append("\n\n");
			}
			
			// Location uses the located set instead of the discovered one, so a spell can show its
			// description with an unknown location, or the reverse.
			if (levelData.LearnedSpells.Contains(Spell.DisplayName) || levelData.LocatedSpells.Contains(Spell.DisplayName)) {
				textBuilder.Append(string.Format(levelData.GetText("spell_location"), levelData.GetText(LocationKey)));
			} else {
				textBuilder.Append(levelData.GetText("unknown_location"));
			}
		}
		
		if (!string.IsNullOrEmpty(EnemyPrefabPath)) {
			// The level unlocks stats step by step: 1 adds health, 2 adds attack and defense, 3
			// adds immunities; at 0 the enemy is not loaded and nothing is appended.
			int discovery = levelData.GetEnemyDiscovery(EnemyPrefabPath);
			if (discovery >= 1) {
				LoadEnemy();
			}
			
			if (Enemy) {
				if (discovery >= 1) {
					textBuilder.Append(string.Format(levelData.GetText("enemy_health_template"), Enemy.GetMaxHealth()));
				}
				
				if (discovery >= 2) {
					int minAttack = Enemy.GetMinAttack();
					int maxAttack = Enemy.GetMaxAttack();
					int magicalAttack = Enemy.MagicalAttack;
					int minPhyDef = Enemy.GetMinPhysicalDefense();
					int maxPhyDef = Enemy.GetMaxPhysicalDefense();
					float magicalDefense = Enemy.GetMagicalDefense();

					// For a Morighael the generic attack values are replaced by its own min, max
					// and area magical attack.
					Morighael morighael = Enemy as Morighael;
					if (morighael) {
						minAttack = morighael.MinAttack;
						maxAttack = morighael.MaxAttack;
						magicalAttack = morighael.AreaMagicalAttack;
					}
					
					textBuilder.Append("\n");
					textBuilder.Append(levelData.GetText("stat_attack"));
					textBuilder.Append(": ");
					// With min 3, max 5 and magical 2, this produces "3-5 (2)"; when min equals
					// max, only one number is printed.
					textBuilder.Append(minAttack);
					if (minAttack != maxAttack) {
						textBuilder.Append("-");
						textBuilder.Append(maxAttack);
					}
					
					if (magicalAttack > 0) {
						textBuilder.Append(" (");
						textBuilder.Append(magicalAttack);
						textBuilder.Append(")");
					}
					
					textBuilder.Append("\n");
					textBuilder.Append(levelData.GetText("stat_defense"));
					textBuilder.Append(": ");
					textBuilder.Append(minPhyDef);
					if (minPhyDef != maxPhyDef) {
						textBuilder.Append("-");
						textBuilder.Append(maxPhyDef);
					}
					
					if (magicalDefense > 0.0f) {
						textBuilder.Append(" (");
						// Magical defense is a fraction, so 0.25 is printed as " (25%)".
						textBuilder.Append(magicalDefense * 100.0f);
						textBuilder.Append("%)");
					}
				}
				
				if (discovery >= 3) {
					StringBuilder immunities = new StringBuilder();
					bool hasImmunity = false;
					
					for (int i = 0; i < Enemy.ElementImmunity.Count; i++) {
						Attack.ElementType element = Enemy.ElementImmunity [i];
						// None elements and null attacks are skipped; the remaining names are
						// joined with ", ", and the "none" text is used when nothing is left.
						if (element == Attack.ElementType.None) {
							continue;
						}
						
						if (hasImmunity) {
							immunities.Append(", ");
						}
						
						immunities.Append(levelData.GetElementName(element));
						hasImmunity = true;
					}
					
					for (int i = 0; i < Enemy.SpellImmunity.Count; i++) {
						Attack attack = Enemy.SpellImmunity [i];
						if (!attack) {
							continue;
						}
						
						if (hasImmunity) {
							immunities.Append(", ");
						}
						
						immunities.Append(levelData.GetText(attack.DisplayName));
						hasImmunity = true;
					}
					
					if (!hasImmunity) {
						immunities.Append(levelData.GetText("none"));
					}
					
					textBuilder.Append("\n");
					textBuilder.Append(string.Format(levelData.GetText("enemy_resistance_template"), immunities));
				}
				
				// The reference is cleared after every call, so later calls load the prefab again
				// only while discovery is at least 1.
				Enemy = null;
				System.GC.Collect();
			}
		}
		
		if (!string.IsNullOrEmpty(TextKey)) {
			textBuilder.Append(levelData.GetText(TextKey).Replace ("\\n", "\n"));
			textBuilder.Append("\n");
		}
		
		return textBuilder.ToString();
	}
	
	public Sprite GetImage(LevelData levelData)
	{
		if (Spell) {
			if (levelData.LearnedSpells.Contains(Spell.DisplayName) || levelData.DiscoveredSpells.Contains(Spell.DisplayName)) {
				// Prefers BookIcon and falls back to Icon.
				return Spell.BookIcon ?? Spell.Icon;
			} else {
				// An unknown spell shows the empty sprite rather than its icon.
				return levelData.EmptySprite;
			}
		}

		if (!string.IsNullOrEmpty(ImagePath)) {
			return Resources.Load<Sprite>(ImagePath);
		}

		return null;
	}
	
	public string GetTitle(LevelData levelData)
	{
		// The title comes from the first source present: spell (its name, or the placeholder while
		// unknown), then enemy, then TitleKey; if none is set, it is null.
		if (Spell) {
			if (levelData.LearnedSpells.Contains(Spell.DisplayName) || levelData.DiscoveredSpells.Contains(Spell.DisplayName)) {
				return levelData.GetText(Spell.DisplayName);
			} else {
				return levelData.GetText(PlaceholderKey);
			}
		} else if (!string.IsNullOrEmpty(EnemyPrefabPath)) {
			return levelData.GetText(EnemyPrefabPath);
		} else {
			// custom title
			if (!string.IsNullOrEmpty(TitleKey)) {
				return levelData.GetText(TitleKey);
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// Non-spell articles report no element.
	/// </summary>
	public Attack.ElementType GetElement()
	{
		if (Spell) {
			return Spell.Element;
		}
		
		return Attack.ElementType.None;
	}
	
	public Attack.WeaponType GetSupportedWeapon()
	{
		if (Spell) {
			return Spell.SupportedWeapon;
		}
		
		return Attack.WeaponType.None;
	}
}
