using System;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// A mechanism that goes from a closed case to an empty mechanism to a repaired one with an inserted cogwheel
/// </summary>
[AddComponentMenu("Seven Mages/Game/Mechanism")]
public class Mechanism:ClickableEnvironmentItem
{
	/// <summary>
	/// Saved and restored through CreateExtras and ParseExtras.
	/// </summary>
	[Serializable]
	public class PersistentMechanismExtras
	{
		public State MechanismState;
	}

	/// <summary>
	/// The state only moves forward, CaseClosed to CaseDestroyed to CogwheelInserted. CaseClosed is
	/// the default value, so a mechanism with no saved extras starts closed.
	/// </summary>
	public enum State
	{
		CaseClosed,
		CaseDestroyed,
		CogwheelInserted
	}

	public GameObject Case;
	public GameObject EmptyMechanism;
	public GameObject RepairedMechanism;
	public string SetEvent;
	public AudioClip InsertSound;
	
	[HideInInspector]
	public PersistentMechanismExtras PersistentExtras;
	
	public override void OnEnable()
	{
		base.OnEnable();
		// Refreshed on enable and after FixOpenOrMoved so a loaded state shows the matching model.
		CheckMechanismState();
	}

	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();
		CheckMechanismState();
	}

	/// <summary>
	/// Destroys the mechanism's case, thus enabling its use
	/// </summary>
	public void DestroyMechanismCase()
	{
		// Only a closed case can be destroyed; repeated calls do nothing.
		if (PersistentExtras.MechanismState != State.CaseClosed)
		{
			return;
		}
		PersistentExtras.MechanismState = State.CaseDestroyed;
		CheckMechanismState();
	}

	/// <summary>
	/// Switches the 3D model to its current state
	/// </summary>
	private void CheckMechanismState()
	{
		// Each state shows exactly one of the three models; unassigned models are skipped.
		switch (PersistentExtras.MechanismState)
		{
			case State.CaseClosed:
				if (Case)
				{
					Case.SetActive(true);
				}
				if (EmptyMechanism)
				{
					EmptyMechanism.SetActive(false);
				}
				if (RepairedMechanism)
				{
					RepairedMechanism.SetActive(false);
				}
				break;
			case State.CaseDestroyed:
				if (Case)
				{
					Case.SetActive(false);
				}
				if (EmptyMechanism)
				{
					EmptyMechanism.SetActive(true);
				}
				if (RepairedMechanism)
				{
					RepairedMechanism.SetActive(false);
				}
				break;
			case State.CogwheelInserted:
				if (Case)
				{
					Case.SetActive(false);
				}
				if (EmptyMechanism)
				{
					EmptyMechanism.SetActive(false);
				}
				if (RepairedMechanism)
				{
					RepairedMechanism.SetActive(true);
				}
				break;
		}
	}

	/// <summary>
	/// Performs the basic click action; once the case is destroyed, inserts the cogwheel and thus repairs the mechanism
	/// </summary>
	public override void OnItemClicked()
	{
		base.OnItemClicked();
		// The repair runs only once the case is gone; in other states a click does only the base
		// action.
		if (PersistentExtras.MechanismState == State.CaseDestroyed)
		{
			if (RequiredItemCandidate)
			{
				Destroy(RequiredItemCandidate);
			}
			if (LevelDataDependent.LevelData.HeldItem)
			{
				Destroy(LevelDataDependent.LevelData.HeldItem.gameObject);
			}
			PersistentExtras.MechanismState = State.CogwheelInserted;
			if (AudioSource && InsertSound)
			{
				AudioSource.clip = InsertSound;
				AudioSource.Play();
			}
			CheckMechanismState();
			// The story event is added once, even if this path runs again.
			if (!LevelDataDependent.LevelData.StoryEvents.Contains(SetEvent))
			{
				LevelDataDependent.LevelData.StoryEvents.Add(SetEvent);
			}
		}
	}

	public override string CreateExtras()
	{
		return JsonConvert.SerializeObject(PersistentExtras);
	}

	public override void ParseExtras(string extras)
	{
		PersistentMechanismExtras transferred = JsonConvert.DeserializeObject<PersistentMechanismExtras>(extras);
		// A null result keeps the current state rather than clearing it.
		if (transferred == null) return;
		PersistentExtras = transferred;
	}
}
