/*
 * Plays quest levels end to end in the booted scene. Each test writes an onboarding state, a saved
 * level index and, if needed, remote config entries, then boots the scene. It drives play through
 * QuestManager calls, touches and frame steps passed to Actions.Run. Assertions read
 * QuestManager.state, UI objects found by name and the Slimer and CreateData singletons. Some
 * tests reach private QuestManager fields and methods by reflection to grade answers or promote
 * levels directly. Every Unity log message is collected, so any exception logged during play fails
 * the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using S = QuestManager.State;

/// <summary>Quest levels, played in the scene of example/, and their rules.</summary>
public class QuestTests : EngineTest
{
    /// <summary>
    /// Filled by the handler that Boot attaches. Exceptions are stored with an "Exception " prefix
    /// and all other messages as plain text.
    /// </summary>
    readonly List<string> log = new List<string>();

    // A returning player (onboarding done) at a saved level, with optional remote config entries.
    void Boot(int level = 0, string config = null)
    {
        // Written before Scene.Boot so the managers find these values while they start up.
        PlayerPrefs.SetInt("OnboardState", 2);
        PlayerPrefs.SetInt(QuestManager.CURRENT_LEVEL_KEY, level);
        // Single quotes become double quotes and the text is wrapped in braces, so 'EnergyMax': 3
        // is written as {"EnergyMax": 3}.
        if (config != null) File.WriteAllText(Path.Combine(SaveDir, "remote-config.json"), "{" + config.Replace('\'', '"') + "}");
        // Attached before the boot so that messages logged during startup are caught too.
        Application.logMessageReceived += (c, s, t) => log.Add(t == LogType.Exception ? "Exception " + c : c);
        Scene.Boot();
    }

    void NoExceptions() => Assert.DoesNotContain(log, l => l.StartsWith("Exception"));
    static QuestManager Quest => QuestManager.Instance;
    static Slimer Slime => Slimer.Instance;
    static CreateData CD => CreateData.Instance;
    static int Energy => Economics.Instance.Energy;
    /// <summary>
    /// Actions.Run returns an empty string on success, so any other reply fails the assertion and
    /// shows that reply.
    /// </summary>
    static void Run(params string[] actions) { foreach (string a in actions) Assert.Equal(string.Empty, Actions.Run(a)); }
    static GameObject Find(string name) => Actions.FindOrNull(name);
    static GameObject Under(string parent, string name) => GameUtils.FindDeepChild(Find(parent), name);
    /// <summary>
    /// Active checks the whole hierarchy. On, below, checks only the child's own flag, so On can be
    /// true under a hidden parent.
    /// </summary>
    static bool Active(string name) => Find(name).activeInHierarchy;
    static bool On(string parent, string name) => Under(parent, name).activeSelf;
    static string Text(string name) => Find(name).GetComponent<Text>().text;
    // Starts the saved level and plays its preview up to the first choice.
    static void Start(string from = "FunArea") => Run(Q + "OnPlayFrom" + from, "frames 120", Q + "OnPreviewPlay", "frames 120");
    /// <summary>
    /// Holds a touch at the screen point for 400 frames, which is long enough to finish a stir. It
    /// then lifts and steps two frames so the state change shows.
    /// </summary>
    static void Stir() => Run("touch 540 960", "frames 400", "release", "frames 2");
    /// <summary>
    /// Both calls are needed: OnQuestCancel alone only opens the cancel panel, as the tutorial test
    /// shows.
    /// </summary>
    static void Cancel() => Run(Q + "OnQuestCancel", Q + "OnQuestCancelConfirm", "frames 10");
    /// <summary>
    /// Counts direct children of the slime that carry a deco's child object name, such as "Star".
    /// </summary>
    static int Children(string name) => Slime.transform.Cast<Transform>().Count(t => t.name == name);
    /// <summary>
    /// A part reads "-" when neither its Right nor its Wrong child is on, which is how parts the
    /// level does not ask for appear.
    /// </summary>
    static string Result(string part) => On(part, "Right") ? "right" : On(part, "Wrong") ? "wrong" : "-";

    const string Q = "call QuestManager.";
    /// <summary>
    /// Only private instance members are looked up. Invoke passes no arguments, so it suits
    /// parameterless methods only.
    /// </summary>
    const BindingFlags Own = BindingFlags.Instance | BindingFlags.NonPublic;
    static FieldInfo Field(string name) => typeof(QuestManager).GetField(name, Own);
    static void Invoke(string method) => typeof(QuestManager).GetMethod(method, Own).Invoke(Quest, null);

    [Fact]
    public void StartShowsTheSavedLevelsAnswerAndPlaySpendsItsEnergyOrWaitsForIt()
    {
        // Saved index 2 is the third level, so the preview label ends in 3. The cost of 2 and the
        // cap of 3 come from the written config.
        Boot(level: 2, config: "'QuestEnergyCost': 2, 'EnergyMax': 3");
        Run(Q + "OnPlayFromGallery", "frames 5");
        // The preview state is reached with no energy spent yet.
        Assert.Equal((S.Preview, "关卡 3", "2"), (Quest.state, Text("LevelPreviewNumber"), Text("EnergyCostText")));
        // The answer: Fluffy in its own colour, then Beads, and Stars in Gold.
        Assert.Equal(("Fluffy", CD.allProtos["Fluffy"].color), (Slime.slimeName, Slime.textureOverrideColor));
        // The answer slime in the preview carries the level's decos in order, with 10 beads and 8
        // stars as children.
        Assert.Equal(new[] { "Beads", "Stars" }, Slime.decoData.Select(d => d.decoName));
        Assert.Equal(CD.allDecoColors["Gold"].colors[0], Slime.decoData[1].childMaterials[0].color);
        Assert.Equal((10, 8), (Children("Bead"), Children("Star")));

        Run(Q + "OnPreviewPlay", "frames 120");
        // Playing drops energy from the full 3 to 1, which is the cost of 2. The slime is reset to
        // the default name for the player's build.
        Assert.Equal((S.ProtoSelect, 1, Slimer.DEFAULT_SLIME_NAME), (Quest.state, Energy, Slime.slimeName));

        // A tapped energy notification starts the level after a splash; the energy left is too little.
        Cancel();
        // A tapped energy notification is expected to reopen the preview with the splash showing.
        Run("notification 1 energy 0", "frames 10");
        Assert.True(Quest.state == S.Preview && Active("QuestSplash"));
        // After the splash runs its 120 frames, playing with 1 energy against a cost of 2 leads to
        // NoEnergy, and the splash is gone.
        Run("frames 120", Q + "OnPreviewPlay");
        Assert.Equal((S.NoEnergy, 1, false), (Quest.state, Energy, Active("QuestSplash")));
        // No award button is shown on the no-energy panel under this config.
        Assert.True(Active("QuestNoEnergyPanel") && !On("QuestNoEnergyPanel", "AwardButton"));
        // The refill timer is read as minutes and seconds and must show between 19 and 20 minutes.
        Assert.InRange(TimeSpan.ParseExact(Text("EnergyTimer"), @"mm\:ss", null).TotalMinutes, 19, 20);
        // Writing enough energy straight to PlayerPrefs returns the player to Preview within two
        // frames, so the no-energy state follows the stored value.
        PlayerPrefs.SetInt(Economics.ENERGY_KEY, 2);
        Run("frames 2");
        Assert.True(Quest.state == S.Preview && !Active("QuestNoEnergyPanel"));
        NoExceptions();
    }

    [Fact]
    public void PlayStirsEachPartOnlyWhileAFingerIsOnTheSlime()
    {
        Boot(level: 1, config: "'EconomicsMode': 'Active'");
        Start();
        // Level 1 offers Glitter among its proto buttons but not Fluffy.
        Assert.Equal((S.ProtoSelect, true, false), (Quest.state, Active("QuestProtoButton-Glitter"), Active("QuestProtoButton-Fluffy")));
        Run(Q + "OnQuestProto QuestProtoButton-Glitter", "frames 300");
        // Even after 300 frames the slider stays at 0 with no touch, so stirring only advances
        // while a finger is down.
        Assert.Equal((S.ProtoStir, 0f), (Quest.state, Find("StirSlider").GetComponent<Slider>().value)); // no finger yet
        Stir();
        Assert.Equal((S.ColorSelect, "Glitter"), (Quest.state, Slime.slimeName));
        Run(Q + "OnQuestColor QuestProtoColorButton-Blue");
        Stir();
        Assert.Equal((S.ChildrenSelect, CD.allProtoColors["Blue"].color), (Quest.state, Slime.textureOverrideColor));

        Run(Q + "OnQuestChildren QuestDecoButton-Stars", "frames 5");
        Assert.True(Active("QuestChildrenColorPanel"));
        Run(Q + "OnChangeChildColor QuestDecoColorButton-Neon", Q + "OnQuestChildColorDone", "frames 60");
        Assert.Equal(0, Children("Star"));
        // A 150-frame hold grows some of the eight stars but not all, so children appear bit by
        // bit as the stir goes on.
        Run("touch 540 960", "frames 150");
        Assert.InRange(Children("Star"), 1, 7);
        // A lifted finger pauses the stir and brings back the hint.
        Run("release", "frames 125");
        Assert.True(Active("Finger"));
        // Another 250 frames of holding finishes the stir with all 8 stars. Neon is expected to
        // turn them magenta.
        Run("touch 540 960", "frames 250", "release", "frames 2");
        Assert.Equal((S.Summary, 8, Color.magenta), (Quest.state, Children("Star"), Slime.decoData[0].childMaterials[0].color));
        // The second deco and its colour read "-" because level 1 asks for no second deco.
        Assert.Equal(new[] { "right", "right", "right", "right", "-", "-" },
            new[] { "ProtoResult", "ProtoColorResult", "DecoResult", "DecoColorResult", "Deco2Result", "DecoColor2Result" }.Select(Result));

        // The level's proto reward is unlocked and shown after Continue.
        Assert.Equal(1, PlayerPrefs.GetInt(CreateElement.QUEST_UNLOCK_KEY + "Glitter"));
        Run(Q + "OnPlayContinue");
        // After Continue, the reward icon text names the proto this level unlocks.
        Assert.Equal((S.Reward, "Glitter"), (Quest.state, Under("RewardButtonIcon", "Text").GetComponent<Text>().text));
        NoExceptions();
    }

    [Fact]
    public void ADecoWithoutMaterialsSkipsItsColourPanelAndAWrongLevelIsKept()
    {
        // Writes a Stars slime whose deco lists no child materials. The test expects it to be used
        // for the Stars option, so there is nothing to colour.
        File.WriteAllText(Path.Combine(SaveDir, "Stars.slm"), "{\"decos\":[{\"decoName\":\"Stars\",\"childCount\":8,\"childObject\":\"Star\"}]}");
        Boot(level: 1);
        int credits = Economics.Instance.Credits;
        Start();
        Run(Q + "OnQuestProto QuestProtoButton-Glitter");
        Stir();
        Run(Q + "OnQuestColor QuestProtoColorButton-None", "frames 20");
        Assert.Equal(CD.allProtos["Glitter"].color, Slime.textureOverrideColor); // "None" keeps the proto's colour
        Run(Q + "OnQuestChildren QuestDecoButton-Stars", "frames 5");
        // With no materials, the colour panel is skipped and play goes straight to ChildrenStir.
        Assert.Equal((S.ChildrenStir, false), (Quest.state, Active("QuestChildrenColorPanel")));
        Stir();
        // "None" is wrong for this level's proto colour, and the deco colour is wrong because no
        // colour was chosen, yet the deco itself is right.
        Assert.Equal((S.Summary, "wrong", "right", "wrong"), (Quest.state, Result("ProtoColorResult"), Result("DecoResult"), Result("DecoColorResult")));
        Assert.True(Active("Failure") && Active("RetryButton") && !Active("ContinueButton"));
        // A failed level keeps the saved index at 1 and adds no credits.
        Assert.Equal((1, credits), (PlayerPrefs.GetInt(QuestManager.CURRENT_LEVEL_KEY), Economics.Instance.Credits));
        // Retry reopens the preview of the same level.
        Run(Q + "OnPlayRetry", "frames 5");
        Assert.Equal("关卡 2", Text("LevelPreviewNumber"));
        NoExceptions();
    }

    [Fact]
    public void ASingleColourDecoAnswersTheDefaultAndLeavesTheNamedColoursAsTheyAre()
    {
        Boot(level: 2);
        // Copies the shared Pastel colour list before play, so the test can later check that
        // answering left it unchanged.
        var pastel = CD.allDecoColors["Pastel"].colors.ToList();
        Start();
        Run(Q + "OnQuestProto QuestProtoButton-Fluffy");
        Stir();
        Run(Q + "OnQuestColor QuestProtoColorButton-None", "frames 20", Q + "OnQuestChildren QuestDecoButton-Beads", "frames 5");
        // A deco with a single colour shows TitleNoChoose, and the player confirms without
        // picking.
        Assert.True(Active("QuestChildrenColorPanel") && Active("TitleNoChoose"));
        Run(Q + "OnQuestChildColorDone");
        Stir();
        Run(Q + "OnQuestChildren QuestDecoButton-Stars", "frames 5", Q + "OnChangeChildColor QuestDecoColorButton-Gold", Q + "OnQuestChildColorDone");
        Stir();
        // The first deco's colour reads "-" because the level asks for none for Beads. Stars in
        // Gold is graded right on both parts.
        Assert.Equal((S.Summary, "right", "right", "-", "right", "right"), (Quest.state, Result("ProtoResult"), Result("DecoResult"), Result("DecoColorResult"), Result("Deco2Result"), Result("DecoColor2Result")));
        Assert.True(Active("Success"));
        Assert.Equal(pastel, CD.allDecoColors["Pastel"].colors);
        NoExceptions();
    }

    [Fact]
    public void ARightLevelAwardsSavesItsSlimeAndMovesOn()
    {
        Boot();
        int credits = Economics.Instance.Credits;
        // The tutorial level has one proto: it stirs by itself up to the colour choice.
        Start();
        // The tutorial's only proto is stirred without any input, so after Start the level already
        // waits for a colour.
        Assert.Equal(S.ColorSelect, Quest.state);
        Run(Q + "OnQuestColor QuestProtoColorButton-Red");
        Stir();
        // No proto result is shown, because the proto was never a choice here.
        Assert.True(Active("Success") && Active("ContinueButton") && !Active("ProtoResult"));
        // Success moves the saved index from 0 to 1 and adds 20 credits.
        Assert.Equal((1, credits + 20), (PlayerPrefs.GetInt(QuestManager.CURRENT_LEVEL_KEY), Economics.Instance.Credits));
        // The answer slime is saved in the save directory under a fixed prefix joined to the
        // level's uuid.
        Assert.True(File.Exists(Path.Combine(SaveDir, "__user_ad_00001_" + QuestData.Instance.levels[0].uuid + ".slm")));
        Run(Q + "OnPlayContinue", "frames 5");
        // Continue opens the next level's preview; 4 is the energy the test expects to be shown at
        // that point.
        Assert.Equal(("关卡 2", 4), (Text("LevelPreviewNumber"), Energy));
        // The answer slime is listed under Lu-Lu's slimes.
        Cancel();
        Run("call Slimer.ShowSlimeSelection");
        Assert.Contains("Name \"First Slime\"", Actions.Run("show Tab.Quest"));
    }

    [Fact]
    public void TutorialPointsAtTheTipThenTheAnswerMusicSwitchesAndCancelGoesBack()
    {
        Boot();
        Run("call Slimer.ShowSlimeSelection");
        Start("Gallery");
        // The tutorial shows the description panel, with an arrow anchored at the tip button.
        Assert.True(Active("DescPanel") && On("QuestTipButtonPanel", "ArrowAnchor"));
        Run(Q + "ShowTip", "frames 10");
        Assert.True(Active("QuestTipPanel") && !Active("DescPanel"));
        Run(Q + "HideTip", "frames 90");
        // Once the tip closes and 90 frames pass, the onboarding overlay appears and the first
        // clone button holds Red.
        Assert.True(!Active("QuestTipPanel") && Active("QuestOnboardPanelOverlay"));
        Assert.Equal("Red", Find("Clones").GetComponentInChildren<CreateElementButton>().createElement.name);

        AudioSource music = MusicManager.Instance.tracks[0].audioSource;
        Assert.True(music.isPlaying);
        Run(Q + "ToggleMusic false", "frames 20");
        // Turning music off stores 0 under the quest music key, swaps the on and off buttons and
        // stops the track.
        Assert.Equal((0, true, false, false), (PlayerPrefs.GetInt(QuestManager.QUEST_MUSIC_KEY), Active("MusicOffButton"), Active("MusicOnButton"), music.isPlaying));
        Run(Q + "ToggleMusic true", "frames 20");
        Assert.True(music.isPlaying);

        Run(Q + "OnQuestCancel");
        Assert.True(Active("QuestCancelPanel"));
        Run(Q + "OnQuestCancelConfirm", "frames 20");
        // When the quest was started from the gallery, confirming cancel returns to Selection with
        // the gallery open, the default slime and the music stopped.
        Assert.Equal((false, AppState.Selection, true, Slimer.DEFAULT_SLIME_NAME, false),
            (Active("QuestPanel"), Slime.GetAppState(), SlimeGallery.Instance.IsGalleryActive(), Slime.slimeName, music.isPlaying));

        // Started from the maker, cancel shows the main UI, and the state is the one it means.
        Run("call Slimer.OnCreateStart", "frames 30", "call SlimeCreator.GotoQuest", "frames 120", Q + "OnPreviewPlay", "frames 60");
        // This cancel follows a start from the maker and must lead back to the main UI in the Fun
        // state, not to the gallery.
        Cancel();
        Assert.Equal((true, false, AppState.Fun), (Active("MainUIPanel"), SlimeGallery.Instance.IsGalleryActive(), Slime.GetAppState()));
        NoExceptions();
    }

    [Fact]
    public void QuestDataLoadsVerifiesAndLinksRewards()
    {
        Boot();
        QuestData qd = QuestData.Instance;
        // Glitter and Beads carry the level that unlocks them, while Classic, which no level
        // rewards, holds -1.
        Assert.Equal((1, 2, -1), (CD.allProtos["Glitter"].questLevelUnlocking, CD.allDecos["Beads"].questLevelUnlocking, CD.allProtos["Classic"].questLevelUnlocking));
        List<ChallengeData> levels = qd.levels;
        // Loading a document with a non-numeric version and no challenges leaves the existing list
        // object in place.
        typeof(QuestData).GetMethod("LoadData", Own).Invoke(qd, new object[] { "{\"version\":\"one\",\"challenges\":[]}" });
        Assert.Same(levels, qd.levels);
        qd.LoadLocal();
        // The local data has a fourth entry, All Done, which is the completion screen the last
        // test reaches.
        Assert.Equal("All Done", qd.levels[3].levelName);

        // No uuid, and an unknown proto that is not among the options: three errors.
        qd.levels.Add(new ChallengeData { levelName = "Bad", protoAnswer = "Slimy", protoColorAnswer = "None", protoOptions = { "Classic" } });
        qd.VerifyLevels();
        // The summary line is the last thing logged by verification.
        Assert.Equal("Levels verification ended with 3 errors.", log.Last());
        string first = qd.levels[0].uuid;
        qd.levels.Add(new ChallengeData { uuid = first });
        // Four local levels, plus the bad one and the copy, make 6. Six distinct non-empty uuids
        // mean both the blank and the repeated uuid were replaced, while the first level kept its
        // own.
        qd.VerifyUUIDs();
        Assert.Equal((first, 6), (qd.levels[0].uuid, qd.levels.Select(l => l.uuid).Where(u => !string.IsNullOrEmpty(u)).Distinct().Count()));
    }

    [Fact]
    public void CheckResultsGradesEachPartAndLeavesOutPartsNotAsked()
    {
        Boot();
        // Copies the level through JSON to get an all-correct answer sheet, then applies the
        // change. It places both in QuestManager's private fields, runs the grading and returns
        // the seven grades. The last grade, taken from levelName, is the overall verdict.
        Func<int, Action<ChallengeData>, string> check = (index, change) => {
            ChallengeData level = QuestData.Instance.levels[index];
            ChallengeData answers = JsonUtility.FromJson<ChallengeData>(JsonUtility.ToJson(level));
            change(answers);
            Field("currentLevelData").SetValue(Quest, level);
            Field("userAnswers").SetValue(Quest, answers);
            Invoke("CheckResults");
            var r = (ChallengeData)Field("results").GetValue(Quest);
            return string.Join(" ", r.protoAnswer, r.protoColorAnswer, r.decoAnswer, r.decoColorAnswer, r.decoAnswer2, r.decoColorAnswer2, r.levelName);
        };
        // Level 3 asks no colour for its first deco; a deco colour counts only when a deco was chosen.
        Assert.Equal("right right right na right right right", check(2, a => { }));
        // Choosing "None" as the second deco makes its colour "na", because a colour counts only
        // when a deco was chosen.
        Assert.Equal("wrong wrong wrong na wrong na wrong", check(2, a => { a.protoAnswer = "Classic"; a.protoColorAnswer = "Green"; a.decoAnswer = "Stars"; a.decoAnswer2 = "None"; }));
        Assert.Equal("right right right na right wrong wrong", check(2, a => a.decoColorAnswer2 = "Neon"));
        // In index 1 (level 2), picking no deco makes its colour "na", so the Gold choice is not
        // graded at all.
        Assert.Equal("right right wrong na na na wrong", check(1, a => { a.decoAnswer = "None"; a.decoColorAnswer = "Gold"; }));
    }

    [Fact]
    public void TheLastLevelIsTheCompletionScreenAndPassingItWrapsToTheFirst()
    {
        Boot(level: 3);
        Run(Q + "OnPlayFromDIY", "frames 5");
        // Index 3 is the last entry, so the completion panel shows instead of the preview, and the
        // display level reads 3.
        Assert.Equal((S.Complete, true, false, 3), (Quest.state, Active("QuestCompletePanel"), Active("ChallengePreviewPanel"), Quest.GetCurrentDisplayLevel()));

        // A saved level past the end (the list has grown shorter) is the completion screen too.
        PlayerPrefs.SetInt(QuestManager.CURRENT_LEVEL_KEY, 9);
        Run(Q + "OnPlayRetry", "frames 5");
        // A saved index of 9 is past the end, so it is brought back to the last index, 3, and
        // shows the completion screen.
        Assert.Equal((S.Complete, 3), (Quest.state, Quest.CurrentLevelIndex));

        Invoke("PromoteLevelAndUnlockRewards");
        // Promoting from the last level wraps the saved index to 0.
        Assert.Equal(0, PlayerPrefs.GetInt(QuestManager.CURRENT_LEVEL_KEY));
    }
}
