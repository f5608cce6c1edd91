// Stand-in for VoxelBusters Native Plugins (billing): a store where nothing is bought; only a test's own call marks a product bought.
using System.Collections.Generic;
using System.Linq;

namespace VoxelBusters.NativePlugins
{
	/// <summary>
	/// Answers every request at once without a store: product lists are echoed back with a dollar
	/// price, and a purchase succeeds only for an id marked through MarkPurchasedForTest. Restore
	/// reports every marked id.
	/// </summary>
	public enum eBillingTransactionState { PURCHASED, FAILED, RESTORED, REFUNDED }

	public enum eBillingTransactionVerificationState { NOT_CHECKED, SUCCESS, FAILED }

	public class BillingProduct
	{
		public string Name;
		public string ProductIdentifier;
		public float Price;
		public string LocalizedPrice;
	}

	public class BillingTransaction
	{
		public string ProductIdentifier;
		public eBillingTransactionState TransactionState;
		public eBillingTransactionVerificationState VerificationState;
		public string Error;
	}

	public class Billing
	{
		public delegate void RequestForBillingProductsCompletion(BillingProduct[] _regProductsList, string _error);
		public delegate void TransactionRequestCompletion(BillingTransaction[] _transactionList, string _error);

		public static event RequestForBillingProductsCompletion DidFinishProductsRequestEvent;
		public static event TransactionRequestCompletion DidReceiveTransactionInfoEvent;

		private static readonly HashSet<string> _boughtForTest = new HashSet<string>();

		public static void MarkPurchasedForTest(string productId, bool bought = true)
		{
			if (bought) _boughtForTest.Add(productId); else _boughtForTest.Remove(productId);
		}

		public static implicit operator bool(Billing billing) => billing != null;

		/// <summary>
		/// Fixed at true whatever the platform.
		/// </summary>
		public bool IsSupported() => true;

		public bool IsProductPurchased(string _productIdentifier) => _boughtForTest.Contains(_productIdentifier);

		public void RequestForBillingProducts(BillingProduct[] _products)
		{
			// The price string is built from Price with InvariantCulture, not taken from a store's
			// localized price.
			var registered = _products.Select(p => new BillingProduct { Name = p.Name ?? p.ProductIdentifier, ProductIdentifier = p.ProductIdentifier, Price = p.Price, LocalizedPrice = "$" + p.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) }).ToArray();
			DidFinishProductsRequestEvent?.Invoke(registered, null);
		}

		public void BuyProduct(string _productIdentifier)
		{
			bool bought = IsProductPurchased(_productIdentifier);
			DidReceiveTransactionInfoEvent?.Invoke(new[] { new BillingTransaction {
				ProductIdentifier = _productIdentifier,
				TransactionState = bought ? eBillingTransactionState.PURCHASED : eBillingTransactionState.FAILED,
				VerificationState = bought ? eBillingTransactionVerificationState.SUCCESS : eBillingTransactionVerificationState.FAILED } }, null);
		}

		public void RestoreCompletedTransactions()
		{
			DidReceiveTransactionInfoEvent?.Invoke(_boughtForTest.Select(id => new BillingTransaction {
				ProductIdentifier = id, TransactionState = eBillingTransactionState.RESTORED,
				VerificationState = eBillingTransactionVerificationState.SUCCESS }).ToArray(), null);
		}
	}

	public static class NPBinding
	{
		public static Billing Billing { get; } = new Billing();
	}

	public static class NPSettings
	{
		public class BillingSettings
		{
			public BillingProduct[] Products;
		}

		private static readonly string[] _productIds = { "fullgame", "bones", "darkforest", "dragon", "mountains", "sea", "storm", "swamp", "temple", "skeldal", "labyrint" };

		public static BillingSettings Billing { get; } = new BillingSettings {
			Products = _productIds.Select(id => new BillingProduct { Name = id, ProductIdentifier = id, Price = id == "fullgame" ? 9.99f : 1.99f }).ToArray()
		};
	}
}
