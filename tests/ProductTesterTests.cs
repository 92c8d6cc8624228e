/*
 * Checks how ProductTester assigns A/B test variants on a device. A new tester draws each test's
 * variant with UnityEngine.Random and stores it in PlayerPrefs under the test's name. A value that
 * is already stored is reused. A stored variant that has zero weight moves on to another one. Only
 * one instance may exist at a time.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class ProductTesterTests : EngineTest
{
    static ProductTester Fresh(ProdTestType[] active = null)
    {
        // Clears the singleton so the constructor can run again on every pass; a second live
        // instance throws ApplicationException.
        ProductTester.Instance = null;
        return new ProductTester(active);
    }

    [Fact]
    public void VariantIsDrawnByWeightAndKeptPerDevice()
    {
        int ads0 = 0, coins1 = 0;
        for (int seed = 0; seed < 200; seed++)
        {
            // Wipes stored variants, so each seed makes a fresh draw instead of reading the choice
            // from the previous pass.
            PlayerPrefs.DeleteAll();
            UnityEngine.Random.InitState(seed);
            var pt = Fresh();
            if (pt.Test(ProdTestType.IncreasedAds01) == 0) ads0++;
            if (pt.Test(ProdTestType.AndroidCoins) == 1) coins1++;
            // The drawn ShowYucky variant must equal what was written to PlayerPrefs under the
            // same name.
            Assert.Equal(PlayerPrefs.GetInt("ShowYucky"), pt.Test(ProdTestType.ShowYucky));
        }
        // The ranges let at most 20 of the 200 draws land elsewhere, so variant 0 of
        // IncreasedAds01 and variant 1 of AndroidCoins must each carry about nine tenths of the
        // weight or more.
        Assert.InRange(ads0, 180, 200);
        Assert.InRange(coins1, 180, 200);

        // Once a value is stored, every seed returns 1: the stored variant wins over the draw.
        PlayerPrefs.SetInt("ShowYucky", 1);
        for (int seed = 0; seed < 20; seed++)
        {
            UnityEngine.Random.InitState(seed);
            Assert.Equal(1, Fresh().Test(ProdTestType.ShowYucky));
        }
    }

    [Fact]
    public void StoredVariantWithZeroWeightMovesToTheNext()
    {
        // Stored variants 2 and 1 both come back as 0, so a stored choice with zero weight is
        // moved on rather than kept.
        PlayerPrefs.SetInt("IncreasedAds01", 2);
        PlayerPrefs.SetInt("UNUSED_DriftingCamera", 1);
        var pt = Fresh();
        Assert.Equal(0, pt.Test(ProdTestType.IncreasedAds01));
        Assert.Equal(0, pt.Test(ProdTestType.UNUSED_DriftingCamera));
    }

    [Fact]
    public void SummaryListsActiveTestsAndASecondInstanceThrows()
    {
        PlayerPrefs.SetInt("IncreasedAds01", 0);
        PlayerPrefs.SetInt("AndroidCoins", 1);
        var pt = Fresh(new[] { ProdTestType.IncreasedAds01, ProdTestType.AndroidCoins });
        // Only the tests passed as active are listed, each as a short label, a dash and its
        // variant, joined by commas.
        Assert.Equal("Ads-0,Coins-1", pt.GetTestSummaryString());
        Assert.Throws<ApplicationException>(() => new ProductTester());
    }
}
