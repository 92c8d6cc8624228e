/*
 * Assigns each product test a variant index drawn at random from per-variant weights, and keeps it
 * across runs in PlayerPrefs. The constructor registers the single instance, initializes every
 * test, and throws if any enum value was left out, so each new enum member needs a matching
 * InitTest call. Callers read a variant with Test and can report the active tests as a short
 * summary string.
 */
using System.Collections.Generic;
using UnityEngine;

public enum ProdTestType
{
    IncreasedAds01,
    UNUSED_IncreasedCreditReward,
    ShareCanisterText,
    UNUSED_DriftingCamera,
    OnboardCreate,
    UNUSED_StoreNewProducts,
    SlimeStart,
    ShowYucky,
    UNUSED_ExpressionChanging,
    AndroidCoins,
    UNUSED_OxygenLifetime,
    SocialPanel,
    Dummy
}

public class ProductTester
{
    public static ProductTester Instance;

    public ProdTestType[] ActiveTests;
    /// <summary>
    /// Resolved variant index for each test. The index is never one whose weight is zero.
    /// </summary>
    Dictionary<ProdTestType, int> test;

    /// <summary>
    /// Short names map both ways, and InitTest rejects a short name that is reused.
    /// </summary>
    Dictionary<ProdTestType, string> shortNames;
    Dictionary<string, ProdTestType> revShortNames;

    /// <summary>
    /// Throws if an instance already exists, so only one can be built per run.
    /// </summary>
    public ProductTester(ProdTestType[] activeTests = null)
    {
        if (Instance != null)
        {
            throw new System.ApplicationException("Multiple ProductTester instances");
        }
        Instance = this;

        ActiveTests = activeTests;

        test = new Dictionary<ProdTestType, int>();
        shortNames = new Dictionary<ProdTestType, string>();
        revShortNames = new Dictionary<string, ProdTestType>();

        InitTest(ProdTestType.IncreasedAds01, "Ads", 98.0f, 2.0f);

        InitTest(ProdTestType.AndroidCoins, "Coins", 2.0f, 98.0f);

        InitTest(ProdTestType.SocialPanel, "Social", 95.0f, 5.0f);
        InitTest(ProdTestType.ShareCanisterText, "Sharetxt", 95.0f, 5.0f);

        InitTest(ProdTestType.SlimeStart, "SlStart", 50.0f, 50.0f);

        InitTest(ProdTestType.OnboardCreate, "Create", 80.0f, 20.0f);

        InitTest(ProdTestType.ShowYucky, "Yucky", 50.0f, 50.0f);
        InitTest(ProdTestType.Dummy, "Dummy", 50.0f, 50.0f);

        // Retired tests keep their single variant, so the check below holds.
        InitTest(ProdTestType.UNUSED_IncreasedCreditReward, "UCredit", 100.0f);
        InitTest(ProdTestType.UNUSED_DriftingCamera, "UCamera", 100.0f);
        InitTest(ProdTestType.UNUSED_StoreNewProducts, "UStore", 100.0f);
        InitTest(ProdTestType.UNUSED_ExpressionChanging, "UExpr", 100.0f);
        InitTest(ProdTestType.UNUSED_OxygenLifetime, "UOxygen", 100.0f);

        // run-time verification that everything is initialized correctly
        foreach (ProdTestType prodTest in System.Enum.GetValues(typeof(ProdTestType)))
        {
            if (!test.ContainsKey(prodTest))
            {
                throw new System.ArgumentException("Missing Initialization for test: " + prodTest);
            }
        }
    }

    private string GetKeyName(ProdTestType type)
    {
        return type.ToString();
    }

    /// <summary>
    /// Up to three weights are allowed. They do not need to sum to 100, since the draw is made over
    /// their sum.
    /// </summary>
    private void InitTest(ProdTestType type, string shortTestName, float prob0, float prob1 = 0.0f, float prob2 = 0.0f)
    {
        if (test.ContainsKey(type))
        {
            throw new System.ArgumentException("Duplicate test initialization: " + type);
        }
        if (revShortNames.ContainsKey(shortTestName))
        {
            throw new System.ArgumentException("Duplicate short test name: " + shortTestName);
        }

        float[] probs = { prob0, prob1, prob2 };
        float sum = 0.0f;
        foreach (float p in probs)
        {
            if (p < 0)
            {
                throw new System.ArgumentException("Negative probabilities found in test: " + type);
            }
            sum += p;
        }

        string keyName = GetKeyName(type);
        if (!PlayerPrefs.HasKey(keyName))
        {           
            // Example: for weights 98 and 2, a draw of 99 exceeds 98, becomes 1 after subtracting,
            // and 1 <= 2 selects variant 1.
            float val = Random.Range(0, sum);
            int testind = -1;
            for (int i = 0; i < probs.Length; ++i)
            {
                float p = probs[i];
                if ((p >= 0) && (val <= p))
                {
                    testind = i;
                    break;
                }
                else
                {
                    val = val - p;
                }
            }

            if (testind == -1)
            {
                throw new System.ArgumentException("I have a bug");
            }

            PlayerPrefs.SetInt(keyName, testind);
        }
        int testNumber = PlayerPrefs.GetInt(keyName);
        // Skips stored indices whose weight is zero, wrapping around. A stored 1 for a
        // single-variant test goes 1, then 2, then back to 0.
        while (probs[testNumber] == 0)
        {
            testNumber = (testNumber + 1) % probs.Length;
        }

        revShortNames[shortTestName] = type;
        shortNames[type] = shortTestName;
        test[type] = testNumber;

        Debug.Log("Test value for " + type + ": " + testNumber);
    }

    public int Test(ProdTestType type)
    {
        return test[type];
    }

    public string GetTestSummaryString()
    {
        List<string> tostr = new List<string>();
        // ActiveTests must be non-null here, since it is iterated directly.
        foreach (ProdTestType t in ActiveTests)
        {
            tostr.Add(shortNames[t] + "-" + test[t]);
        }
        return string.Join(",", tostr.ToArray());
    }

    /// <summary>
    /// Stores variant 1 for every test. The new values are read on the next construction; tests
    /// with zero weight there move on to the next variant.
    /// </summary>
    public void ActivateAll()
    {
        foreach (ProdTestType t in System.Enum.GetValues(typeof(ProdTestType)))
        {
            PlayerPrefs.SetInt(GetKeyName(t), 1);
        }       
    }
}
