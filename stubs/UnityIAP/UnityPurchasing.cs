// Stand-in for Unity IAP (UnityEngine.Purchasing), a billing service: the store knows the products it is
// given, and every purchase is refused as unpaid (PaymentDeclined). Only a test's own call to
// UnityPurchasing.PayNextPurchase makes the next purchase paid.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Builds a store from the ids added to a ConfigurationBuilder and hands it to the listener at
    /// once. Each purchase is then answered through that same listener, either with
    /// OnPurchaseFailed or with ProcessPurchase and a numbered transaction and receipt.
    /// </summary>
    public enum ProductType
    {
        Consumable,
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable,
    }

    public enum PurchaseFailureReason
    {
        PaymentDeclined,
    }

    public enum PurchaseProcessingResult
    {
        Complete,
    }

    public interface IExtensionProvider
    {
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
    }

    public class ProductDefinition
    {
        public string id { get; internal set; }
    }

    public class ProductMetadata
    {
        public string localizedTitle { get; internal set; }
        public string localizedDescription { get; internal set; }
        public string isoCurrencyCode { get; internal set; }
        public decimal localizedPrice { get; internal set; }
        public string localizedPriceString { get; internal set; }
    }

    public class Product
    {
        public ProductDefinition definition { get; internal set; }
        public ProductMetadata metadata { get; internal set; }
        public bool availableToPurchase => true;
        public string transactionID { get; internal set; }
        public string receipt { get; internal set; }
    }

    public class ProductCollection
    {
        public Product[] all { get; internal set; }

        public Product WithID(string id) => all.FirstOrDefault(product => product.definition.id == id);
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; internal set; }
    }

    public class StandardPurchasingModule
    {
        public static StandardPurchasingModule Instance() => new StandardPurchasingModule();
    }

    public class ConfigurationBuilder
    {
        internal readonly List<Product> products = new List<Product>();

        public static ConfigurationBuilder Instance(StandardPurchasingModule module) => new ConfigurationBuilder();

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.Add(new Product
            {
                definition = new ProductDefinition { id = id },
                metadata = new ProductMetadata { localizedTitle = id, localizedDescription = id, isoCurrencyCode = "RUB", localizedPriceString = "0" },
            });
            return this;
        }
    }

    public static class UnityPurchasing
    {
        private static bool nextPaid;
        private static int transactions;

        /// <summary>
        /// This stub calls OnInitialized before returning and never calls OnInitializeFailed, while
        /// the real Unity IAP reports initialization later, once it has reached the store.
        /// </summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder) =>
            listener.OnInitialized(new StoreController(listener, builder.products), new Extensions());

        // For a test only: the next purchase is paid.
        public static void PayNextPurchase() => nextPaid = true;

        internal static void Reset() => nextPaid = false;

        private class Extensions : IExtensionProvider
        {
        }

        private class StoreController : IStoreController
        {
            private readonly IStoreListener listener;

            public StoreController(IStoreListener listener, List<Product> products)
            {
                this.listener = listener;
                this.products = new ProductCollection { all = products.ToArray() };
            }

            public ProductCollection products { get; }

            public void InitiatePurchase(Product product)
            {
                if (!nextPaid)
                {
                    listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                    return;
                }
                nextPaid = false;
                product.transactionID = "transaction-" + ++transactions;
                product.receipt = product.definition.id + ":" + product.transactionID;
                listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product });
            }
        }
    }
}
