/*
 * Merchant that sells and buys inventory items from a stock list built from its configured goods.
 * On first enable each good gets a random amount, or -1 for unlimited, and goods that roll zero
 * are left out. Clicking opens the merchant inventory, whose buy and sell paths call back here to
 * move items, change money and refresh the view. Prices scale an item's base price by the ratio of
 * player and merchant charisma. Stock amounts are saved as JSON with each good's prefab path and
 * rebuilt by matching those paths against the goods list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

// Merchant that can trade with players
[AddComponentMenu("Seven Mages/Game/Merchant")]
public class Merchant:ClickableEnvironmentItem
{
	[Serializable]
	public class MerchantItem
	{
		public InventoryItem ItemPrefab;
		public bool AlwaysInStock;
		/// <summary>
		/// Zero means the good is never stocked on a fresh merchant; a positive value is the upper
		/// bound of the random starting amount.
		/// </summary>
		[Tooltip("negative for infinite amount")]
		public int MaximumAmount = -1;
	}

	[Serializable]
	public class StockItem
	{
		[Serializable]
		public class PersistentStockItemData
		{
			/// <summary>
			/// -1 is unlimited; 0 means sold out while the entry stays in the list.
			/// </summary>
			public int Amount;
			/// <summary>
			/// Filled in only when saving, from the prefab path; on load it selects the matching
			/// good.
			/// </summary>
			public string MerchantItemPath;
		}

		public MerchantItem MerchantItem;
		public RectTransform Label;

		public PersistentStockItemData PersistentData = new PersistentStockItemData();
	}

	public Sprite Portrait;
	public int Charisma = 10;
	public List<MerchantItem> Goods = new List<MerchantItem>();

	/// <summary>
	/// An empty list marks a fresh merchant, and only then does OnEnable fill it; a non-empty list
	/// is left as it is.
	/// </summary>
	[HideInInspector] public List<StockItem> StockItems = new List<StockItem>(); 

	public override void OnEnable()
	{
		base.OnEnable();
		AnimatePosition = false;
		AnimateRotation = false;
		Renderers = null;

		// fill in stock on fresh merchant
		if (StockItems.Count <= 0)
		{
			for (int i = 0; i < Goods.Count; i++)
			{
				MerchantItem item = Goods[i];
				StockItem stockItem = new StockItem();
				stockItem.MerchantItem = item;
				// set amount
				if (item.MaximumAmount < 0)
				{
					stockItem.PersistentData.Amount = -1; // infinite
				}
				else if (item.MaximumAmount > 0)
				{
					// Lower bound is 1 when always in stock, else 0; e.g. a maximum of 3 without
					// AlwaysInStock can round to 0, and the good is then skipped.
					stockItem.PersistentData.Amount = Mathf.RoundToInt(LevelDataDependent.LevelData.URand.Range(item.AlwaysInStock ? 1 : 0, item.MaximumAmount));
				}
				if (stockItem.PersistentData.Amount != 0)
				{
					StockItems.Add(stockItem); // don't add items that are out of stock
				}
			}
		}
	}

	/// <summary>
	/// Maps rarity to 0.25, 0.5 or 1; any other value gets 0.25.
	/// </summary>
	private float GetRarityMultiplier(StockItem item)
	{
		switch (item.MerchantItem.ItemPrefab.Rare)
		{
			case InventoryItem.Rarity.Common:
				return 0.25f;
			case InventoryItem.Rarity.Rare:
				return 0.5f;
			case InventoryItem.Rarity.Unique:
				return 1f;
		}
		return 0.25f; // default
	}

	public int GetPlayerToMerchantPrice(StockItem item, PlayerCharacter player)
	{
		return GetPlayerToMerchantPrice(item.MerchantItem.ItemPrefab, player);
	}

	public int GetMerchantToPlayerPrice(StockItem item, PlayerCharacter player)
	{
		return GetMerchantToPlayerPrice(item.MerchantItem.ItemPrefab, player);
	}

	// base price multiplier from charisma
	public int GetPlayerToMerchantPrice(InventoryItem item, PlayerCharacter player)
	{
		// Sell factor 4*(playerCharisma/merchantCharisma - 0.5)/9 + 1/3, clamped to [1/3, 1]; with
		// both at 10 it is about 0.556, so a base price of 100 sells for 56, and a player at 5
		// gets the floor of 1/3, i.e. 33.
		return Mathf.RoundToInt(Mathf.Min(Mathf.Max(4f * ((float)player.PersistentData.Charisma / Charisma - 0.5f) / 9f + 1f / 3, 1f / 3), 1) * item.BasePrice);
	}

	public int GetMerchantToPlayerPrice(InventoryItem item, PlayerCharacter player)
	{
		// Buy factor 2*(merchantCharisma/playerCharisma - 0.5)/1.5 + 1, clamped to [1, 3]; with
		// both at 10 it is about 1.667, so base 100 costs 167, and a player at 20 pays 100. A
		// player charisma of 0 gives infinity in float division and clamps to 3.
		return Mathf.RoundToInt(Mathf.Min(Mathf.Max(2f * ((float)Charisma / player.PersistentData.Charisma - 0.5f) / 1.5f + 1f, 1f), 3) * item.BasePrice);
	}

	public override void OnItemClicked()
	{
		CheckDependencies();
		// ActiveMerchant is set before the merchant view is cleared and reloaded.
		LevelDataDependent.LevelData.ActiveMerchant = this;
		LevelDataDependent.LevelData.ShowInventory(Inventory.InventoryMode.Merchant, true);
		LevelDataDependent.LevelData.Tutorial.FireEvent("show_merchant");
		LevelDataDependent.LevelData.Inventory.ClearMerchantInventory();
		LevelDataDependent.LevelData.Inventory.LoadMerchantInventory();
	}

	/// <summary>
	/// In strict mode the stock entry referenced by the item wins at once. Otherwise entries match
	/// by prefab path: the first match with a non-zero amount, or any match when allowZeroes is
	/// set, is returned. If every match is at zero, the last match is returned, and null if nothing
	/// matches.
	/// </summary>
	public StockItem FindStockItem(InventoryItem item, bool strictMode, bool allowZeroes)
	{
		StockItem lastResult = null; 
		for (int i = 0; i < StockItems.Count; i++)
		{
			StockItem stockedItem = StockItems[i];
			if (strictMode && stockedItem == item.StockItem)
			{
				return stockedItem;
			}
			if (!stockedItem.MerchantItem.ItemPrefab)
			{
				continue;
			}
			// Both sides get their paths filled in so the comparison does not run on unset paths.
			stockedItem.MerchantItem.ItemPrefab.FixEmptyFields();
			item.FixEmptyFields();
			if (stockedItem.MerchantItem.ItemPrefab.PersistentData.PrefabPath == item.PersistentData.PrefabPath)
			{
				lastResult = stockedItem;
				if (allowZeroes || lastResult.PersistentData.Amount != 0)
				{
					return stockedItem;
				}	
			}
		}
		return lastResult;
	}

	public MerchantItem FindGoodsByPath(string itemName)
	{
		for (int i = 0; i < Goods.Count; i++)
		{
			MerchantItem item = Goods[i];
			if (!item.ItemPrefab)
			{
				continue;
			}
			item.ItemPrefab.FixEmptyFields();
			if (item.ItemPrefab.PersistentData.PrefabPath == itemName)
			{
				return item;
			}
		}
		return null;
	}

	public void SellToMerchant(InventoryItem item, int price)
	{
		// allowZeroes is set so a sold-out entry is counted up again instead of a second entry
		// being added.
		StockItem stockItem = FindStockItem(item, false, true);
		if (stockItem != null)
		{
			// An unlimited amount of -1 stays unlimited.
			if (stockItem.PersistentData.Amount >= 0)
			{
				stockItem.PersistentData.Amount++;
			}
			DestroyImmediate(item.gameObject);
		}
		else
		{
			// For an item with no stock entry, a copy with a new unique id becomes a new good with
			// an amount of 1, and the original goes to the merchant's inventory.
			MerchantItem merchItem = new MerchantItem();
			merchItem.ItemPrefab = Instantiate(item);
			merchItem.ItemPrefab.UniqueObjectId = Guid.NewGuid().ToString();
			merchItem.AlwaysInStock = false;
			merchItem.MaximumAmount = -1;
			stockItem = new StockItem();
			stockItem.PersistentData.Amount = 1;
			stockItem.MerchantItem = merchItem;
			StockItems.Add(stockItem);
			LevelDataDependent.LevelData.Inventory.GiveItemToMerchant(item);
		}
		LevelDataDependent.LevelData.Money += price;
		LevelDataDependent.LevelData.PlayGuiSound(LevelDataDependent.LevelData.SellToMerchantSound);
		LevelDataDependent.LevelData.Inventory.ClearMerchantInventory();
		LevelDataDependent.LevelData.Inventory.LoadMerchantInventory();
		LevelDataDependent.LevelData.Inventory.UpdateInventory();
	}

	public void BuyFromMerchant(InventoryItem item, int price)
	{
		StockItem stockItem = FindStockItem(item, false, false);
		if (stockItem != null)
		{
			// An unlimited amount of -1 is not counted down.
			if (stockItem.PersistentData.Amount > 0)
			{
				stockItem.PersistentData.Amount--;
			}
			LevelDataDependent.LevelData.Inventory.GiveItemToPlayer(item, LevelDataDependent.LevelData.ActivePlayer);
			LevelDataDependent.LevelData.Money -= price;
			LevelDataDependent.LevelData.PlayGuiSound(LevelDataDependent.LevelData.BuyFromMerchantSound);
		}
		else
		{
			// With no matching stock the item object is destroyed, and no money changes hands.
			DestroyImmediate(item.gameObject);
		}
		LevelDataDependent.LevelData.Inventory.ClearMerchantInventory();
		LevelDataDependent.LevelData.Inventory.LoadMerchantInventory();
		LevelDataDependent.LevelData.Inventory.UpdateInventory();
	}

	public string SerializeStock()
	{
		List<StockItem.PersistentStockItemData> persistentStock = new List<StockItem.PersistentStockItemData>();
		for (int i = 0; i < StockItems.Count; i++)
		{
			StockItem item = StockItems[i];
			// Entries without an item or prefab are left out of the save.
			if (item == null || item.MerchantItem == null || item.MerchantItem.ItemPrefab == null)
			{
				continue;
			}
			item.MerchantItem.ItemPrefab.FixEmptyFields();
			item.PersistentData.MerchantItemPath = item.MerchantItem.ItemPrefab.PersistentData.PrefabPath;
			persistentStock.Add(item.PersistentData);
		}
		return JsonConvert.SerializeObject(persistentStock);
	}

	public void DeserializeStock(string serialized)
	{
		List<StockItem.PersistentStockItemData> deserialized = JsonConvert.DeserializeObject<List<StockItem.PersistentStockItemData>>(serialized);
		// Null or empty data keeps the current stock.
		if (deserialized == null || deserialized.Count <= 0)
		{
			return;
		}
		// assert that prefabs have their paths set
		for (int i = 0; i < Goods.Count; i++)
		{
			MerchantItem item = Goods[i];
			if (item == null || !item.ItemPrefab)
			{
				continue;
			}
			item.ItemPrefab.FixEmptyFields();
		}
		// load persistent data, wipe previous stocks
		StockItems.Clear();
		for (int i = 0; i < deserialized.Count; i++)
		{
			StockItem.PersistentStockItemData data = deserialized[i];
			StockItem stockItem = new StockItem();
			stockItem.PersistentData = data;
			stockItem.MerchantItem = FindGoodsByPath(data.MerchantItemPath);
			StockItems.Add(stockItem);
		}
	}
}
