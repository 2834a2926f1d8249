/*
 * Wraps Unity IAP. Awake registers five consumable products and starts initialization with this
 * object as the store listener. IsReady stays false until OnInitialized supplies the store
 * controller, and an initialization failure is recorded in FailReason. Buy starts a purchase by
 * product id. The store answers through ProcessPurchase or OnPurchaseFailed, which pass the id on
 * to the OnSuccess and OnFail delegates that screens assign and clear.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Purchasing;

public class IAPPurchaser: MonoBehaviour, IStoreListener
{
    private IStoreController _сontroller;
    public string FailReason;
    /// <summary>
    /// Screens assign these directly and set them to null, so only the last assigned handler is
    /// called.
    /// </summary>
    public Action<string> OnSuccess;
    public Action<string> OnFail;

    public const string MinPurchase = "coin_min";
    /// <summary>
    /// Hard currency that BonusDialogController credits for MinPurchase.
    /// </summary>
    public const int MinHardPrice = 10;

    public bool IsReady => _сontroller != null;

    public void Awake()
    {
        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());


        builder.AddProduct(MinPurchase, ProductType.Consumable);
        builder.AddProduct("coin_base", ProductType.Consumable);
        builder.AddProduct("coin_max", ProductType.Consumable);
        builder.AddProduct("coin_start", ProductType.Consumable);
        builder.AddProduct("coin_sale", ProductType.Consumable);
        UnityPurchasing.Initialize(this, builder);
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        FailReason = string.Empty;
        _сontroller = controller;
        Debug.Log("Available items:");
        // Logs every product the store reports as available to buy.
        foreach (var item in this._сontroller.products.all)
        {
            if (item.availableToPurchase)
            {
                Debug.Log(string.Join(" - ",
                    new[]
                    {
                        item.metadata.localizedTitle,
                        item.metadata.localizedDescription,
                        item.metadata.isoCurrencyCode,
                        item.metadata.localizedPrice.ToString(),
                        item.metadata.localizedPriceString,
                        item.transactionID,
                        item.receipt
                    }));
            }

        }
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        FailReason = error.ToString();
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        Debug.LogFormat("Purchase OK: {0} receipt {1}", e.purchasedProduct.definition.id, e.purchasedProduct.receipt);
        // With no handler set, the purchase still completes and nothing is credited.
        if (OnSuccess != null)
        {
            OnSuccess(e.purchasedProduct.definition.id);
        }

        // Complete tells the store the consumable has been delivered, so it is not reported again.
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product i, PurchaseFailureReason p)
    {
        Debug.LogFormat("fail {0} : {1}", i.definition.id, p.ToString());
        if (OnFail != null)
        {
            OnFail(i.definition.id);
        }
    }

    /// <summary>
    /// _сontroller is null until initialization, so callers check IsReady first; an id the store
    /// does not know starts nothing.
    /// </summary>
    public void Buy(string productId)
    {
        var item = _сontroller.products.WithID(productId);
        if (item != null)
        {
            _сontroller.InitiatePurchase(item);
        }
    }

    /// <summary>
    /// Space-separated product ids, or fixed text before initialization.
    /// </summary>
    public string ProductString
    {
        get
        {
            if (null == _сontroller)
            {
                return "not inicialized";
            }

            var sb = new StringBuilder();
            foreach (var product in _сontroller.products.all)
            {
                sb.AppendFormat("{0} ", product.definition.id);
            }

            return sb.ToString();
        }
    }
}
