// Stand-in for the fentetro in-app purchasing plug-in (billing). There is no store: it is never
// ready, and nothing is bought unless a test sets a purchase with SetPurchasedForTest. The scripts
// name IAPManager without importing fentetro.inappPurchasing, so it is declared in the global
// namespace.
using System.Collections.Generic;
using UnityEngine;

public class IAPManager
{
    public const string NO_ADS_SKU = "noads";

    static IAPManager instance;
    readonly HashSet<string> purchased = new HashSet<string>();

    static IAPManager()
    {
        Host.Reset += () => instance = null;
    }

    public static IAPManager Instance { get { return instance ?? (instance = new IAPManager()); } }

    /// <summary>Whether the store is connected and can sell; the stand-in has no store.</summary>
    public bool Ready { get { return false; } }

    public bool NoAds { get { return purchased.Contains(NO_ADS_SKU); } }

    /// <summary>Test only: records a purchase of the sku.</summary>
    public static void SetPurchasedForTest(string sku)
    {
        Instance.purchased.Add(sku);
    }
}

namespace fentetro.inappPurchasing
{
    // The scripts import this namespace; IAPManager itself is reached from the global namespace.
    internal static class PurchasingNamespace { }
}
