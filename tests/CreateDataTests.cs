/*
 * Checks that a CreateData component turns its element lists into lookup tables, name and ID
 * lists, a total cost and a random album-unlock picker. Build fills the lists on an inactive
 * GameObject and only then activates it, so the component starts up with complete lists. Each test
 * then reads back the dictionaries, the logged errors or the picker's choices.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class CreateDataTests : EngineTest
{
    /// <summary>
    /// Makes a proto with the given cost and a single Glue action. Passing trigger false gives a
    /// proto with no trigger action, which should draw the No Trigger Action error.
    /// </summary>
    static CreateElementProto Proto(string name, int cost, bool trigger = true)
    {
        return new CreateElementProto { name = name, cost = cost, ingredientActions = new List<IngredientAction> { new IngredientAction { ingredient = "Glue", time = 1f, trigger = trigger } } };
    }

    static CreateData Build(System.Action<CreateData> fill)
    {
        var go = new GameObject("CreateData");
        // Unity does not wake a component added to an inactive GameObject, so the lists filled by
        // the caller are in place before CreateData builds its tables on activation.
        go.SetActive(false);
        var cd = go.AddComponent<CreateData>();
        // Glue and Stir must exist as ingredients before activation: the protos name Glue, and the
        // tests expect each built proto to end with a Stir action.
        cd.ingredients.Add(new CreateIngredient { name = "Glue" });
        cd.ingredients.Add(new CreateIngredient { name = "Stir" });
        fill(cd);
        go.SetActive(true);
        return cd;
    }

    [Fact]
    public void DictionariesAreBuiltFromTheLists()
    {
        var cd = Build(c => {
            c.protos.Add(Proto("Classic", 2));
            c.protoColors.Add(new CreateElementColor { name = "Red", cost = 4 });
            c.decos.Add(new CreateElementDeco { name = "Stars", cost = 1 });
            c.decoColors.Add(new CreateElementDecoColor { name = "Gold" });
            c.canisters.Add(new CreateElementCanister { name = "Basic", id = "0" });
        });
        // Activation alone makes this component the shared instance.
        Assert.Same(cd, CreateData.Instance);
        Assert.Equal(new[] { "Classic" }, CreateData.GetProtoNames());
        Assert.Equal("Red", cd.allProtoColors["Red"].name);
        Assert.Equal("Stars", cd.allDecos["Stars"].name);
        Assert.Equal("Basic", cd.GetCanisterById("0").name);
        // An unknown canister id yields null rather than throwing.
        Assert.Null(cd.GetCanisterById("9"));
        // One entry from each of the five lists lands in elements.
        Assert.Equal(5, cd.elements.Count);
        Assert.Equal("Stir", cd.allProtos["Classic"].ingredientActions.Last().ingredient);
        // 7 = proto 2 + colour 4 + deco 1. The deco colour and the canister set no cost, so they
        // add nothing.
        Assert.Equal(7, cd.GetTotalCost());
        Assert.True(CreateElement.MAX_COST >= 4);
    }

    [Fact]
    public void DuplicateNamesKeepTheLaterEntryAndBadCanisterIdsAreSkipped()
    {
        var logs = new List<string>();
        // Only error-level messages are collected, and only their text.
        Application.logMessageReceived += (c, s, t) => { if (t == LogType.Error) logs.Add(c); };
        var first = Proto("Twin", 1);
        var second = Proto("Twin", 2, trigger: false);
        var cd = Build(c => {
            c.protos.Add(first);
            c.protos.Add(second);
            c.canisters.Add(new CreateElementCanister { name = "Dash", id = "a-b" });
            c.canisters.Add(new CreateElementCanister { name = "Long", id = "12345" });
            c.canisters.Add(new CreateElementCanister { name = "Ok", id = "A1" });
        });
        // The dictionary keeps the later Twin, but both Twin entries stay in elements, giving a
        // count of 2.
        Assert.Same(second, cd.allProtos["Twin"]);
        Assert.Equal(2, cd.elements.Count(e => e.name == "Twin"));
        // Only A1 reaches the ID list. "a-b" holds a dash and "12345" is also refused, and neither
        // appears in elements.
        Assert.Equal(new[] { "A1" }, CreateData.GetCanisterIDs());
        Assert.DoesNotContain(cd.elements, e => e.name == "Dash" || e.name == "Long");
        Assert.Contains(logs, l => l.StartsWith("Duplicate"));
        Assert.Contains(logs, l => l.StartsWith("No Trigger Action in proto Twin"));
        Assert.Contains(logs, l => l.StartsWith("Canister ID must be alphanumeric"));
    }

    [Fact]
    public void RandomAlbumUnlockPicksOnlyLockedElementsOfTheAskedTypes()
    {
        var cd = Build(c => {
            c.protos.Add(Proto("Free", 0));
            c.protos.Add(Proto("Owned", 2));
            c.protos.Add(Proto("Locked", 2));
            c.decos.Add(new CreateElementDeco { name = "Stars", cost = 2 });
        });
        // Owned is unlocked by hand, which leaves Locked as the only proto to draw. The test
        // expects Free, at cost 0, never to be a candidate.
        cd.allProtos["Owned"].AlbumUnlock();
        Assert.False(cd.allProtos["Owned"].IsLockedInAlbum);

        var got = cd.RandomAlbumUnlock(CreateElement.ElemType.proto);
        Assert.Same(cd.allProtos["Locked"], got);
        Assert.False(got.IsLockedInAlbum);
        // With no locked proto left the picker returns null, yet Stars still keeps the album from
        // being empty.
        Assert.Null(cd.RandomAlbumUnlock(CreateElement.ElemType.proto));
        Assert.True(cd.AnythingLeftInAlbum());
        // Decos are of the child type, so asking for child as well makes Stars eligible.
        Assert.Same(cd.allDecos["Stars"], cd.RandomAlbumUnlock(CreateElement.ElemType.proto, CreateElement.ElemType.child));
        Assert.False(cd.AnythingLeftInAlbum());
    }
}
