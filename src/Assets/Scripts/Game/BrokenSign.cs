/*
 * A clickable sign that, when clicked while the required item is held, consumes that item, breaks
 * every linked breakable at once, plays a sound and shows its inner mesh. Otherwise it shows a
 * toast with the fixed or broken text. Saving stores the unique ids of the linked breakables.
 * Loading or fixing starts an end-of-frame coroutine that rebuilds the list from those ids, or
 * links every level breakable when none resolve.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using Newtonsoft.Json;

[AddComponentMenu( "Seven Mages/Game/BrokenSign" )]
public class BrokenSign : ClickableEnvironmentItem
{
	public GameObject InnerMesh = null;

	public AudioClip SoundEffect = null;

	public string DisplayTextBroken;
	public string DisplayTextFixed;

	public List<BreakableEnvironmentItem> ItemsToBreak = new List<BreakableEnvironmentItem>();

	[HideInInspector]
	public PersistentSignExtras PersistentExtras = null;

	[System.Serializable]
	public class PersistentSignExtras
	{
		public List<string> IdsToBreak = new List<string>();
	}

	public override void OnEnable()
	{
		base.OnEnable();

		// Assigned after base.OnEnable so this value overrides whatever the base sets.
		DisableInteractionsWithoutItem = false;
	}

	public override void OnItemClicked()
	{
		if ( IsOpenOrMoved )
		{
			if ( !string.IsNullOrEmpty( DisplayTextFixed ) )
			{
				LevelData.ShowToast( LevelData.GetText( DisplayTextFixed ), 5f );
			}
		}
		else if ( RequiredItem && RequiredItemCandidate )
		{
			// The required item is used up by the repair.
			Destroy( RequiredItemCandidate.gameObject );

			for ( int i = 0; i < ItemsToBreak.Count; i++ )
			{
				BreakableEnvironmentItem item = ItemsToBreak[i];
				if ( item == null )
				{
					continue;
				}

				item.RequiresScript = false;
				// int.MaxValue damage with no source, handled immediately, gives each linked item
				// the largest possible hit; RequiresScript is cleared first.
				item.SetScheduledDamage( null, int.MaxValue );
				item.HandleScheduledDamage();
			}

			if ( SoundEffect && AudioSource && AudioSource.isActiveAndEnabled )
			{
				AudioSource.clip = SoundEffect;
				AudioSource.time = 0;
				AudioSource.Play();
			}

			// Must be set before SwitchMesh, because the mesh's visibility reads this flag.
			IsOpenOrMoved = true;

			SwitchMesh( true );
		}
		else if ( !string.IsNullOrEmpty( DisplayTextBroken ) )
		{
			LevelData.ShowToast( LevelData.GetText( DisplayTextBroken ), 5f );
		}
	}

	public override void InvokeOpenOrMovedFrame()
	{
		base.InvokeOpenOrMovedFrame();

		SwitchMesh( false );
	}

	public override void InvokeClosedOrReturnedFrame()
	{
		base.InvokeClosedOrReturnedFrame();

		SwitchMesh( false );
	}

	/// <summary>
	/// InnerMesh is active exactly while IsOpenOrMoved is true.
	/// </summary>
	public void SwitchMesh( bool animate )
	{
		CheckDependencies();

		InnerMesh.gameObject.SetActive( IsOpenOrMoved );
	}

	public override string CreateExtras()
	{
		// update persistent extras
		PersistentExtras.IdsToBreak.Clear();

		for ( int i = 0; i < ItemsToBreak.Count; i++ )
		{
			BreakableEnvironmentItem item = ItemsToBreak[i];
			if ( item == null )
			{
				continue;
			}

			PersistentExtras.IdsToBreak.Add( item.UniqueObjectId );
		}

		return JsonConvert.SerializeObject( PersistentExtras );
	}

	public override void ParseExtras( string extras )
	{
		// A null result leaves the current extras and list untouched.
		PersistentSignExtras data = JsonConvert.DeserializeObject<PersistentSignExtras>( extras );
		if ( data == null )
		{
			return;
		}

		PersistentExtras = data;

		LevelData.StartCoroutine( RestoreDataLater() );
	}

	private IEnumerator RestoreDataLater()
	{
		// wait
		yield return new WaitForEndOfFrame();

		// update from persistent data
		if ( PersistentExtras.IdsToBreak.Count > 0 )
		{
			ItemsToBreak.Clear();

			for ( int i = 0; i < PersistentExtras.IdsToBreak.Count; i++ )
			{
				BreakableEnvironmentItem item = LevelData.GetItemById<BreakableEnvironmentItem>( PersistentExtras.IdsToBreak[i] );

				if ( item )
				{
					ItemsToBreak.Add( item );
				}
			}
		}

		int validCount = 0;
		for ( int i = 0; i < ItemsToBreak.Count; i++ )
		{
			BreakableEnvironmentItem breakable = ItemsToBreak[i];
			if ( breakable )
			{
				validCount += 1;
			}
		}

		// Example: three saved ids and none found leaves the list empty, so validCount is 0 and
		// the fallback runs.
		if ( validCount <= 0 )
		{
			PanicRestore();
		}

		// Calls the base directly, because the override would start this coroutine again.
		base.FixOpenOrMoved();
	}

	public override void FixOpenOrMoved()
	{
		base.FixOpenOrMoved();

		LevelData.StartCoroutine( RestoreDataLater() );
	}

	public void PanicRestore()
	{
		// The fallback links every breakable the level lists.
		ItemsToBreak.Clear();

		for ( int i = 0; i < LevelData.BreakableItems.Count; i++ )
		{
			BreakableEnvironmentItem breakable = LevelData.BreakableItems[i];
			ItemsToBreak.Add( breakable );
		}
	}
}
