/*
 * Draws a square minimap of the blocks around the party's current block on a 9-by-9 grid of
 * clickable UI images, and lets a square be clicked to select its block. OnEnable builds the grid
 * from the "minimap_square" resource, sizes the panel from screen height and registers for manual
 * updates. ManualUpdate then redraws through UpdateMap at most about three times a second.
 * UpdateMap and OnSquareClicked both centre the grid on the block under GroupControls, so index
 * (x, y) maps to grid coordinates (GridX - Distance + x, GridZ - Distance + y). Squares accept
 * clicks only while LevelData.WaitingForBlockSelection is set, and UpdateInteractibility
 * re-applies that state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[AddComponentMenu("Seven Mages/Internal/Minimap", 1)]
public class Minimap : LevelDataDependent
{
	/// <summary>
	/// Number of blocks shown on each side of the party; the grid is Distance * 2 + 1 squares wide,
	/// 9 for 4. The array below is sized from it when the instance is created, so a later change
	/// does not resize an existing grid.
	/// </summary>
	[HideInInspector]
	public static int Distance = 4;

	/// <summary>
	/// Square images indexed [column, row]; entries stay null until OnEnable fills them.
	/// </summary>
	private Image[,] _mapSquares = new Image[Distance * 2 + 1, Distance * 2 + 1];

	public Sprite EmptySquare;

	public Sprite GroupArrow;

	public Sprite FriendlyCharacter;

	public Sprite EnemyCharacter;

	public Sprite GroupArrowNoBackground;

	public Sprite FriendlyCharacterNoBackground;

	public Sprite EnemyCharacterNoBackground;

	/// <summary>
	/// Time.time of the last redraw, used by ManualUpdate to throttle UpdateMap.
	/// </summary>
	private float _lastUpdate;

	[HideInInspector]
	public RectTransform RectTransform;

	/// <summary>
	/// Obstruction query reused for every square in UpdateMap: walking obstructions, enemies and
	/// players, without claims.
	/// </summary>
	private BuildingBlock.ObstructionRequest _request;

	[HideInInspector]
	public SmoothToolsUi SmoothTools;

	public override void OnEnable()
	{
		base.OnEnable();
        // The request is rebuilt on every enable. On the first enable UpdateMap runs before any
        // square exists, and its null check skips the empty slots.
        this._request = new BuildingBlock.ObstructionRequest()
        {
		    Requester = this,
		    WalkingObstructions = true,
		    IncludeEnemies = true,
		    IncludePlayers = true,
		    UseClaims = false
        };
		this.UpdateMap();
		UnityEngine.Object original = Resources.Load("minimap_square");
		this.RectTransform = base.GetComponent<RectTransform>();
		// The panel is a square whose side is 20% of screen height; a 1080-pixel-high screen gives
		// 216 pixels, so each of the 9 squares is 24 pixels.
		float mapSize = Screen.height * 0.2f;
		// On mobile the panel is anchored at top centre, elsewhere at the top-right corner, with
		// its pivot on its bottom edge in both cases. Off mobile the target position is shifted
		// left and down by 5% of the map size, about 10.8 pixels for 216.
		if (Minimap.LevelData.IsMobile())
		{
			this.RectTransform.anchorMin = new Vector2(0.5f, 1f);
			this.RectTransform.anchorMax = new Vector2(0.5f, 1f);
			this.RectTransform.pivot = new Vector2(0.5f, 0f);
			this.SmoothTools.SetTargetPosition(new Vector2(0f, 0f));
		}
		else
		{
			this.RectTransform.anchorMin = new Vector2(1f, 1f);
			this.RectTransform.anchorMax = new Vector2(1f, 1f);
			this.RectTransform.pivot = new Vector2(1f, 0f);
			this.SmoothTools.SetTargetPosition(new Vector2(-mapSize * 0.05f, -mapSize * 0.05f));
		}
		this.RectTransform.sizeDelta = new Vector2(mapSize, mapSize);
		this.SmoothTools.Skip();
		Vector2 size = new Vector2(mapSize / (Minimap.Distance * 2 + 1), mapSize / (Minimap.Distance * 2 + 1));
		// Existing children are destroyed before rebuilding, so repeated enables do not stack a
		// second grid.
		for (int i = this.RectTransform.childCount - 1; i >= 0; i--)
		{
			GameObject.Destroy(this.RectTransform.GetChild(i).gameObject);
		}
		for (int j = 0; j <= Minimap.Distance * 2; j++)
		{
			for (int k = 0; k <= Minimap.Distance * 2; k++)
			{
				GameObject gameObject = (GameObject)UnityEngine.Object.Instantiate(original);
				gameObject.transform.SetParent(base.transform);
				RectTransform squareTransform = gameObject.GetComponent<RectTransform>();
				Image squareImage = gameObject.GetComponent<Image>();
				squareTransform.localScale = new Vector3(1f, 1f, 1f);
				squareTransform.sizeDelta = size;
				// Each square is offset by (j + 0.5) cells across and (k + 0.5) cells downward,
				// centred in its cell; with 24-pixel squares, (0, 0) sits at (12, -12) from its
				// anchor.
				squareTransform.anchoredPosition3D = new Vector3((j + 0.5f) * size.x, -(k + 0.5f) * size.y, 0f);
				squareTransform.pivot = new Vector2(0.5f, 0.5f);
				Button squareButton = squareImage.GetComponent<Button>();
				// Copies of the loop counters are captured so each listener reports its own
				// square; capturing j and k directly would give every listener the final values.
				int currentX = j;
				int currentY = k;
				squareButton.onClick.AddListener(delegate()
				{
					this.OnSquareClicked(currentX, currentY);
				});
				squareButton.interactable = Minimap.LevelData.WaitingForBlockSelection;
				// Raycast targeting follows interactability, so disabled squares do not catch
				// clicks.
				squareButton.image.raycastTarget = squareButton.interactable;
				this._mapSquares[j, k] = squareImage;
			}
		}
		// The flag keeps repeated enables from registering this component twice with
		// ManualUpdateReceivers.
		if (!this.ManualUpdateReceiverAdded)
		{
			this.ManualUpdateReceiverAdded = true;
			Minimap.LevelData.ManualUpdateReceivers.Add(this);
		}
	}

	public override void CheckDependencies()
	{
		base.CheckDependencies();
		// Runs only while no SmoothToolsUi is referenced: it reuses one on the same object or adds
		// one, then turns on smoothed position and scale animation.
		if (this.SmoothTools == null && null != base.gameObject)
		{
			this.SmoothTools = base.GetComponent<SmoothToolsUi>();
			if (this.SmoothTools == null)
			{
				this.SmoothTools = base.gameObject.AddComponent<SmoothToolsUi>();
			}
			this.SmoothTools.SmoothingEnabled = true;
			this.SmoothTools.AnimateScale = true;
			this.SmoothTools.ScaleSpeedCoefficient = 5f;
			this.SmoothTools.AnimatePosition = true;
			this.SmoothTools.MovementSpeedCoefficient = 20f;
		}
	}

	/// <summary>
	/// Re-applies WaitingForBlockSelection to every square; call it after that flag changes. It
	/// expects OnEnable to have filled the grid, since it dereferences each entry.
	/// </summary>
	public void UpdateInteractibility()
	{
		for (int i = 0; i < this._mapSquares.GetLength(0); i++)
		{
			for (int j = 0; j < this._mapSquares.GetLength(1); j++)
			{
				Image image = this._mapSquares[i, j];
				Button button = image.GetComponent<Button>();
				button.interactable = Minimap.LevelData.WaitingForBlockSelection;
				image.raycastTarget = button.interactable;
			}
		}
	}

	public override void ManualUpdate()
	{
		base.ManualUpdate();
		// Redraws at most once per 0.33 seconds; calls in between return without touching
		// _lastUpdate.
		if (Time.time - this._lastUpdate < 0.33f)
		{
			return;
		}
		this.UpdateMap();
		this._lastUpdate = Time.time;
	}

	public void UpdateMap()
	{
		// Without level data, group controls or a block under the party, the map keeps what it
		// last drew.
		if (Minimap.LevelData == null || Minimap.LevelData.GroupControls == null)
		{
			return;
		}
		BuildingBlock blockByCoordinates = Minimap.LevelData.GetBlockByCoordinates(Minimap.LevelData.GroupControls.transform.position);
		if (blockByCoordinates == null)
		{
			return;
		}
		int startingGridX = blockByCoordinates.GridX - Minimap.Distance;
		int startingGridZ = blockByCoordinates.GridZ - Minimap.Distance;
		// Collects enemies eligible for display: not Civillian or Medusa, not hidden, and accepted
		// by IsOnMinimap. The fallback branch below consumes them one square at a time.
		List<Enemy> shownEnemies = new List<Enemy>();
		for (int i = 0; i < Minimap.LevelData.Enemies.Count; i++)
		{
			Enemy enemy = Minimap.LevelData.Enemies[i];
			if (!(enemy is Civillian) && !(enemy is Medusa))
			{
				if (!enemy.PersistentData.Hidden)
				{
					if (Minimap.LevelData.IsOnMinimap(enemy))
					{
						shownEnemies.Add(enemy);
					}
				}
			}
		}
		for (int j = blockByCoordinates.GridX - Minimap.Distance; j <= blockByCoordinates.GridX + Minimap.Distance; j++)
		{
			for (int k = blockByCoordinates.GridZ - Minimap.Distance; k <= blockByCoordinates.GridZ + Minimap.Distance; k++)
			{
				// Subtracting the start coordinates turns grid coordinates into array indices
				// 0..8; with the party at GridX 10 the start is 6, so block column 6 is array
				// column 0.
				Image image = this._mapSquares[j - startingGridX, k - startingGridZ];
				if (!(image == null))
				{
					BuildingBlock blockByAnchor = Minimap.LevelData.GetBlockByAnchor(blockByCoordinates.FloorNumber, j, k);
					Color color = Color.white;
					// A square is drawn with LevelData.EmptySprite when there is no block, or when
					// the block is unmapped and the level is not in automatic fight mode
					// (FightMode off or ManualFightMode on); during automatic fights unmapped
					// blocks are still drawn.
					if (blockByAnchor == null || (!blockByAnchor.PersistentData.Mapped && (!Minimap.LevelData.FightMode || Minimap.LevelData.ManualFightMode)))
					{
						this.SetSpriteIfDifferent(image, Minimap.LevelData.EmptySprite);
					}
					else
					{
						// Unmapped blocks and open abysses use the NoBackground sprite variants;
						// mapped blocks use the framed sprites.
						bool mapped = blockByAnchor.PersistentData.Mapped && !blockByAnchor.IsOpenAbbys();
						if (blockByAnchor == blockByCoordinates)
						{
							float heading = Minimap.LevelData.GroupControls.transform.rotation.eulerAngles.y;
							// The yaw is snapped to the nearest 90 degrees and normalised to
							// 0..359, then z is 360 minus that heading, with 0 kept at 0: yaw 100
							// rounds to 90 and gives z 270, yaw 180 gives z 180.
							heading = Mathf.RoundToInt(heading / 90f) * 90f;
							while (heading < 0f)
							{
								heading += 360f;
							}
							heading %= 360f;
							float z;
							if (heading < 45f)
							{
								z = 0f;
							}
							else if (heading < 135f)
							{
								z = 270f;
							}
							else if (heading < 225f)
							{
								z = 180f;
							}
							else
							{
								z = 90f;
							}
							this.SetSpriteIfDifferent(image, (!mapped) ? this.GroupArrowNoBackground : this.GroupArrow);
							image.rectTransform.rotation = Quaternion.Euler(0f, 0f, z);
						}
						else
						{
							// Whatever obstructs the block under _request picks the icon. Enemies
							// other than Civillian and Medusa are drawn by friendliness, other
							// player characters only when alive and outside the active player's
							// group, and any other non-Civillian obstruction as a gray tile.
							EnvironmentItem obstruction = blockByAnchor.GetObstruction(this._request);
							if (obstruction is Enemy && !(obstruction is Civillian) && !(obstruction is Medusa))
							{
								// An enemy whose SharesBlockWith check fails for this block leaves
								// the square empty.
								if (!obstruction.SharesBlockWith(blockByAnchor))
								{
									this.SetSpriteIfDifferent(image, (!mapped) ? Minimap.LevelData.EmptySprite : this.EmptySquare);
								}
								else if ((obstruction as Enemy).IsFriendly(Minimap.LevelData.ActivePlayer))
								{
									this.SetSpriteIfDifferent(image, (!mapped) ? this.FriendlyCharacterNoBackground : this.FriendlyCharacter);
								}
								else
								{
									this.SetSpriteIfDifferent(image, (!mapped) ? this.EnemyCharacterNoBackground : this.EnemyCharacter);
								}
							}
							else if (obstruction is PlayerCharacter)
							{
								PlayerCharacter playerCharacter = obstruction as PlayerCharacter;
								if (playerCharacter.GetHealth() > 0 && Minimap.LevelData.ActivePlayer)
								{
									// Members of the active player's own group are drawn empty
									// here, as are dead characters, and any character when there
									// is no active player.
									if (playerCharacter.PersistentData.GroupNumber != Minimap.LevelData.ActivePlayer.PersistentData.GroupNumber)
									{
										this.SetSpriteIfDifferent(image, (!mapped) ? this.FriendlyCharacterNoBackground : this.FriendlyCharacter);
									}
									else
									{
										this.SetSpriteIfDifferent(image, (!mapped) ? Minimap.LevelData.EmptySprite : this.EmptySquare);
									}
								}
								else
								{
									this.SetSpriteIfDifferent(image, (!mapped) ? Minimap.LevelData.EmptySprite : this.EmptySquare);
								}
							}
							else if (obstruction && !(obstruction is Civillian))
							{
								// Only this branch tints the square; every other branch reaches
								// the white reset below.
								color = Color.gray;
								this.SetSpriteIfDifferent(image, (!mapped) ? Minimap.LevelData.EmptySprite : this.EmptySquare);
							}
							else
							{
								// With no obstruction, the listed enemies are searched; a match is
								// removed once drawn, so each enemy marks one square at most.
								// Iterating backward keeps RemoveAt from shifting unvisited
								// entries.
								bool enemyShown = false;
								for (int l = shownEnemies.Count - 1; l >= 0; l--)
								{
									Enemy enemy2 = shownEnemies[l];
									if (enemy2.SharesBlockWith(blockByAnchor))
									{
										if (enemy2.IsFriendly(Minimap.LevelData.ActivePlayer))
										{
											this.SetSpriteIfDifferent(image, (!mapped) ? this.FriendlyCharacterNoBackground : this.FriendlyCharacter);
											enemyShown = true;
											shownEnemies.RemoveAt(l);
										}
										else
										{
											this.SetSpriteIfDifferent(image, (!mapped) ? this.EnemyCharacterNoBackground : this.EnemyCharacter);
											enemyShown = true;
											shownEnemies.RemoveAt(l);
										}
										break;
									}
								}
								if (!enemyShown)
								{
									this.SetSpriteIfDifferent(image, (!mapped) ? Minimap.LevelData.EmptySprite : this.EmptySquare);
								}
							}
						}
						image.color = color;
					}
				}
			}
		}
	}

	private void SetSpriteIfDifferent(Image image, Sprite sprite)
	{
		if (image.sprite != sprite)
		{
			image.sprite = sprite;
		}
	}

	private void OnSquareClicked(int x, int y)
	{
		// Ignores clicks unless a block selection is pending.
		if (!Minimap.LevelData.WaitingForBlockSelection)
		{
			return;
		}
		BuildingBlock blockByCoordinates = Minimap.LevelData.GetBlockByCoordinates(Minimap.LevelData.GroupControls.transform.position);
		if (blockByCoordinates == null)
		{
			return;
		}
		// Inverts the index mapping of UpdateMap: with the party at (10, 7), square (0, 8) selects
		// grid (6, 11). The floor comes from GroupControls.FloorNumber.
		int gridX = blockByCoordinates.GridX - Minimap.Distance + x;
		int gridZ = blockByCoordinates.GridZ - Minimap.Distance + y;
		BuildingBlock blockByAnchor = Minimap.LevelData.GetBlockByAnchor(Minimap.LevelData.GroupControls.FloorNumber, gridX, gridZ);
		if (blockByAnchor == null)
		{
			return;
		}
		Minimap.LevelData.SelectBlock(blockByAnchor);
	}
}
