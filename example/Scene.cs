/*
 * Builds the game's scene from the embedded scene.txt. Parse turns each line into an indent depth
 * and space-separated tokens, the lines from the first depth-0 '=' line onward become macros, and
 * Expand splices those macros back into the scene lines. Build makes one GameObject per line,
 * nested by depth, and Token turns each further token into one of: a component, a button call, a
 * height, an inactive flag or a deferred field reference. The field references run once every
 * object exists, then Wire adds the data the file has no syntax for, and only after that are the
 * roots activated. The named, macros and types tables are static and shared by these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

/// <summary>
/// Unity's part at load time: the scene of scene.txt built in code with its inspector data, woken
/// in the order the scripts need (the canvas, then the slime with Slimer, then the managers).
/// </summary>
public static class Scene {
    /// <summary>
    /// Scene objects by name, with underscores already turned into spaces. When a name repeats, the
    /// first object wins, so later duplicates can never be the target of a field reference or of
    /// Wire. The table is cleared at the start of each Build.
    /// </summary>
    static readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
    /// <summary>
    /// Component types by simple name, filled on the first component token. Engine types are added
    /// first and game types after, so a game type that shares a name with an engine type replaces
    /// it.
    /// </summary>
    static Dictionary<string, Type> types;
    static readonly Assembly game = typeof(Slimer).Assembly, engine = typeof(GameObject).Assembly;

    /// <summary>The project's Assets folder, above the program or the current folder.</summary>
    public static string AssetsFolder() {
        // Each start folder is walked up to the root, the base directory first. The first folder
        // holding Assets/StreamingAssets gives its Assets folder; an Assets folder without
        // StreamingAssets is passed over.
        foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() }) {
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent) {
                if (Directory.Exists(Path.Combine(d.FullName, "Assets", "StreamingAssets"))) return Path.Combine(d.FullName, "Assets");
            }
        }
        throw new DirectoryNotFoundException("Assets folder not found");
    }

    /// <summary>
    /// Builds and wakes the scene, loads the quest levels and runs frames until the app is ready.
    /// Random starts from seed 0, so runs repeat.
    /// </summary>
    public static List<GameObject> Boot() {
        UnityEngine.Random.InitState(0);
        List<GameObject> roots = Build();
        QuestData.Instance.LoadLocal();
        // Waits at most 300 frames. If Slimer.Ready never turns true, Boot still returns, with no
        // error, after those frames and the two extra ones.
        for (int i = 0; i < 300 && !Slimer.Ready; i++) Host.Frame();
        Host.Frames(2);
        return roots;
    }

    /// <summary>Builds the scene inactive, sets its inspector data, then wakes the roots in file order.</summary>
    public static List<GameObject> Build() {
        List<(int, string[])> lines;
        using (var reader = new StreamReader(typeof(Scene).Assembly.GetManifestResourceStream("scene.txt"))) lines = Parse(reader.ReadToEnd());
        // Everything from the first depth-0 line whose first token starts with '=' is macro
        // definitions; the lines before it are the scene. With no such line, FindIndex gives -1,
        // so every line goes to the macro loop and Take(-1) builds nothing.
        int defs = lines.FindIndex(l => l.Item1 == 0 && l.Item2[0][0] == '=');
        string macro = null;
        foreach (var (depth, tokens) in lines.Skip(defs)) {
            // A depth-0 line opens the macro named by its first token, '=' included, and replaces
            // any earlier body of that name. Deeper lines join the body one level shallower, so
            // the body is relative to where the macro is used. Tokens after the name on the
            // opening line are ignored.
            if (depth == 0) macros[macro = tokens[0]] = new List<(int, string[])>(); else macros[macro].Add((depth - 1, tokens));
        }
        named.Clear();
        var roots = new List<GameObject>();
        var refs = new List<Action>();
        var parents = new List<GameObject>();
        bool ui = false;
        foreach (var (depth, tokens) in Expand(lines.Take(defs), 0)) {
            // Names use '_' for spaces, so Main_Camera in the file becomes the Main Camera that
            // Wire looks up.
            string name = tokens[0].Replace('_', ' ');
            // Decided at each root and kept for its whole subtree: roots named Canvas or marked
            // '*', and all their descendants, get a RectTransform.
            if (depth == 0) ui = name == "Canvas" || tokens.Contains("*");
            var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            // A child's parent is the latest object one level up, so a line must be indented at
            // most one step deeper than the line before it.
            if (depth > 0) go.transform.SetParent(parents[depth - 1].transform, false);
            else if (tokens.Contains("*")) Host.MakeAsset(go);
            else { go.SetActive(false); roots.Add(go); }
            if (parents.Count <= depth) parents.Add(go); else parents[depth] = go;
            if (!named.ContainsKey(name)) named[name] = go;
            // Tokens apply left to right, so a component must be listed before any token on the
            // same line that needs it, such as Button before a '!' call.
            foreach (string t in tokens.Skip(1)) Token(go, t, refs);
        }
        // Field references run only now, when every object exists, so a line may point at an
        // object defined further down the file.
        foreach (Action a in refs) a();
        Wire();
        foreach (GameObject root in roots) root.SetActive(true);
        return roots;
    }

    /// <summary>
    /// Depth is the count of leading spaces; tabs are not counted. Blank lines and lines starting
    /// with '#' after the indent are dropped. Example: '  Button !Menu.Open:2' gives (2, [Button,
    /// !Menu.Open:2]).
    /// </summary>
    static List<(int, string[])> Parse(string text) {
        var list = new List<(int, string[])>();
        foreach (string line in text.Split('\n')) {
            string body = line.TrimEnd('\r').TrimStart(' ');
            if (body.Length > 0 && body[0] != '#') list.Add((line.Length - line.TrimStart(' ').Length, body.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        }
        return list;
    }

    static readonly Dictionary<string, List<(int, string[])>> macros = new Dictionary<string, List<(int, string[])>>();

    // The lines with the macros put in their place.
    static IEnumerable<(int, string[])> Expand(IEnumerable<(int, string[])> lines, int offset) {
        foreach (var (depth, tokens) in lines) {
            // A line led by a macro name is replaced by that macro's body and is not yielded
            // itself, so any plain tokens after the name are lost. Any other line is yielded
            // without its macro tokens.
            if (tokens[0][0] != '=') yield return (depth + offset, tokens.Where(t => t[0] != '=').ToArray());
            foreach (string m in tokens.Where(t => t[0] == '=')) {
                // A leading macro's body goes at the line's own depth, while macros named after
                // the first token become children one level deeper. Example: 'Panel =row' at depth
                // 1 yields Panel at depth 1 and the body of =row from depth 2. Bodies may use
                // macros too, each adding its offset; an undefined name throws
                // KeyNotFoundException.
                foreach (var l in Expand(macros[m], depth + offset + (m == tokens[0] ? 0 : 1))) yield return l;
            }
        }
    }

    /// <summary>
    /// Token forms are checked in this order: '*', '-', 'h' followed by a digit, '!', field=name,
    /// and last a component type name.
    /// </summary>
    static void Token(GameObject go, string t, List<Action> refs) {
        if (t == "*") return;
        if (t == "-") { go.SetActive(false); return; }
        if (t[0] == 'h' && char.IsDigit(t[1])) {
            var rt = (RectTransform)go.transform;
            // Example: h120 sets the height to 120 and keeps the width. The object must be a UI
            // object, or the cast throws. The number is read in invariant culture, so decimals use
            // '.'.
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, float.Parse(t.Substring(1), CultureInfo.InvariantCulture));
            return;
        }
        if (t[0] == '!') {
            // '!Type.Method:a:b' adds an onClick listener that calls Actions.Call("Type",
            // "Method", [a, b]). The Button must already be on the object, and the arguments
            // cannot contain spaces or colons.
            string[] call = t.Substring(1).Split(':');
            string[] tm = call[0].Split('.');
            go.GetComponent<Button>().onClick.AddListener(() => Actions.Call(tm[0], tm[1], call.Skip(1).ToList()));
            return;
        }
        int eq = t.IndexOf('=');
        if (eq > 0) {
            string field = t.Substring(0, eq), value = t.Substring(eq + 1);
            // Deferred until every object exists. It sets the public field of that name on the
            // first component that has one. A GameObject field gets the named object; any other
            // field gets that object's component of the field's type. The name is looked up as
            // written, without the '_' to space change.
            refs.Add(() => {
                Component c = go.GetComponents<Component>().First(x => x.GetType().GetField(field) != null);
                FieldInfo f = c.GetType().GetField(field);
                GameObject target = named[value];
                f.SetValue(c, f.FieldType == typeof(GameObject) ? target : (object)target.GetComponent(f.FieldType));
            });
            return;
        }
        if (types == null) {
            types = new Dictionary<string, Type>();
            foreach (Type x in engine.GetTypes().Concat(game.GetTypes()).Where(x => typeof(Component).IsAssignableFrom(x))) types[x.Name] = x;
        }
        Type type = types[t];
        // A type already present, such as the RectTransform of a UI object, is reused rather than
        // added twice.
        Component comp = go.GetComponent(type) ?? go.AddComponent(type);
        // Game components get their empty fields filled as Unity's scene loading would; engine
        // components are left as constructed.
        if (type.Assembly == game) Deserialize(comp, 0);
    }

    // Unity deserializes every serialized field of a scene object: null strings, lists, arrays and
    // [Serializable] classes come back empty rather than null.
    static void Deserialize(object o, int depth) {
        // Walks the object's class and its base classes while they belong to game; fields declared
        // in engine or system base classes are left alone.
        for (Type ty = o.GetType(); ty != null && ty.Assembly == game; ty = ty.BaseType) {
            foreach (FieldInfo f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                // Only fields Unity would serialize are touched: public or [SerializeField], not
                // readonly, not [NonSerialized].
                if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                Type ft = f.FieldType;
                object v = f.GetValue(o);
                // A null string becomes empty, a null one-dimensional array becomes empty, and a
                // null List<T> becomes a new list. Example: a null public List<Track> tracks
                // becomes an empty List<Track>.
                if (v == null && ft == typeof(string)) f.SetValue(o, string.Empty);
                else if (v == null && ft.IsArray && !ft.GetElementType().IsArray) f.SetValue(o, Array.CreateInstance(ft.GetElementType(), 0));
                else if (v == null && ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(o, Activator.CreateInstance(ft));
                else if (depth < 7 && ft.Assembly == game && ft.IsDefined(typeof(SerializableAttribute)) && ft.IsClass && !ft.IsAbstract) {
                    // A null [Serializable] game class is created when it has a parameterless
                    // constructor and is left null otherwise. Recursion stops at depth 7, so
                    // deeper nesting and cycles end there.
                    if (v == null && ft.GetConstructor(Type.EmptyTypes) != null) f.SetValue(o, v = Activator.CreateInstance(ft));
                    if (v != null) Deserialize(v, depth + 1);
                } else if (v is IList list && depth < 7) {
                    // Non-null lists and arrays fall past the branches above; their game-class
                    // elements are filled in turn.
                    foreach (object e in list) if (e != null && e.GetType().Assembly == game && e.GetType().IsClass) Deserialize(e, depth + 1);
                }
            }
        }
    }

    static T C<T>(string name) where T : Component {
        return named[name].GetComponent<T>();
    }

    static Texture2D Blank(int size, Color c) {
        var tex = new Texture2D(size, size);
        tex.SetPixels(Enumerable.Repeat(c, size * size).ToArray());
        tex.Apply();
        return tex;
    }

    static AudioClip Clip(string name, float seconds) {
        // A mono 44.1 kHz clip of the given length with no samples written; for example, 0.5 s
        // gives 22050 samples.
        return AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
    }

    // Inspector data and event wiring the scene file holds no syntax for.
    static void Wire() {
        named["Main Camera"].tag = "MainCamera";
        named["Main Camera"].transform.position = new Vector3(0, 0, -10);
        Material mat = Resources.Load<Material>("Materials/SlimeMat");
        // A copy of SlimeMat, so changes to the slime's material leave the loaded asset alone.
        // Without SlimeMat, a plain Standard material is used.
        mat = mat != null ? new Material(mat) : new Material(Shader.Find("Standard"));
        mat.mainTexture = Resources.Load<Texture2D>("Textures/white") ?? Blank(512, Color.white);
        C<MeshRenderer>("Slime").sharedMaterial = mat;
        C<AudioSource>("AudioDrip").clip = Clip("drip", 0.5f);
        C<AudioSource>("AudioPour").clip = Clip("pour", 1f);
        // Finger-paint palette: each button's colour is the paint it picks.
        C<Image>("ColorBtnDefault").color = new Color(1f, 0.3f, 0.6f);
        C<Image>("ColorBtnRed").color = new Color(0.9f, 0.1f, 0.1f);
        C<Image>("ColorBtnBlue").color = new Color(0.1f, 0.3f, 0.95f);
        C<Image>("ColorRainbow").color = Color.red;  // the hue the rainbow starts its walk at

        // The tabs are one group; the gallery opens on My Slimes.
        foreach (Toggle t in named["GalleryBar"].GetComponentsInChildren<Toggle>(true)) {
            Toggle toggle = t;
            // isOn is set before the listener is added, so this setup doesn't call
            // OnChangeSelectionTab. The search includes inactive toggles.
            toggle.isOn = toggle.name == "Tab-User";
            toggle.group = C<ToggleGroup>("GalleryBar");
            toggle.onValueChanged.AddListener(on => SlimeGallery.Instance.OnChangeSelectionTab(toggle));
        }
        C<HorizontalScrollSnap>("TabScroller").OnSelectionPageChangedEvent.AddListener(page => SlimeGallery.Instance.ChangeGroup(page));
        C<ScrollRect>("TabScroller").onValueChanged.AddListener(v => SlimeGallery.Instance.OnTabScrollChange(v));
        // The gallery's four tab pages side by side in the horizontal scroller, each a vertical list.
        C<ScrollRect>("TabScroller").vertical = C<ScrollRect>("GridContainer").horizontal = false;
        // Tabs is 4320 = 4 × 1080 wide, four screen-wide pages in a 1080 viewport. Highlight is
        // 270 = 1080 / 4, one tab's share of the 1080 bar.
        foreach (var (n, w) in new[] { ("TabScroller", 1080f), ("Tabs", 4320f), ("GalleryBar", 1080f), ("Highlight", 270f) }) {
            var rt = (RectTransform)named[n].transform;
            rt.sizeDelta = new Vector2(w, rt.sizeDelta.y);
        }
        // Any ScrollRect under a root, inactive ones too, that has no content takes its first
        // child; a child that isn't a RectTransform leaves content null. Roots come from named, so
        // a root whose name repeats an earlier one is not searched.
        foreach (GameObject root in named.Values.Where(g => g.transform.parent == null)) {
            foreach (ScrollRect sr in root.GetComponentsInChildren<ScrollRect>(true)) {
                if (sr.content == null && sr.transform.childCount > 0) sr.content = sr.transform.GetChild(0) as RectTransform;
            }
        }

        var am = C<AudioManager>("AudioManager");
        foreach (string n in new[] { "BtnClick", "ElemSelect", "BuyDIYElement", "Complete", "GetEnergy", "Reward" }) {
            am.clips.Add(new ManagedAudioClip { name = n, clip = Clip(n, 1f) });
        }
        C<MusicManager>("MusicManager").tracks.Add(new Track { id = "quest-game", clip = Clip("quest-game", 60f) });
        var notif = C<NotifHelper>("NotifHelper");
        for (int i = 0; i < 3; i++) notif.gachaNotificationPic.Add(Blank(64, Color.white));
        notif.energyNotificationPic = Blank(64, Color.white);
        // The about button's inspector event opens the about panel.
        var about = new UnityEngine.Events.UnityEvent();
        about.AddListener(() => named["AboutPanel"].SetActive(true));
        C<UnityEventCaller>("AboutButton").events.Add(about);

        Sprite sprite = Sprite.Create(Blank(64, Color.white), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        Func<string, int, Color, CreateElementProto> proto = (n, cost, c) => E(new CreateElementProto { color = c }, n, cost, sprite);
        Func<string, int, Color, CreateElementColor> color = (n, cost, c) => E(new CreateElementColor { color = c, buttonColor = c }, n, cost, sprite);
        Func<string, int, bool, Color[], CreateElementDecoColor> decoColor = (n, cost, def, cs) => E(new CreateElementDecoColor { colors = cs.ToList(), defaultColor = def }, n, cost, sprite);
        var cd = C<CreateData>("CreateData");
        foreach (var (n, text) in new[] { ("Glue", "Add glue"), ("Activator", "Add activator"), ("Foam", "Add foam"), ("Stir", "Stir!") }) {
            // Only Glue gets a start slime. An ingredient takes the particle system of the scene
            // object with its own name, if there is one.
            cd.ingredients.Add(new CreateIngredient { name = n, actionText = text, icon = sprite, StartSlimeName = n == "Glue" ? "__ing_glue_clear" : string.Empty,
                particles = named.ContainsKey(n) ? C<ParticleSystem>(n) : null });
        }
        cd.protos.Add(Recipe(proto("Classic", 0, new Color(0.9f, 0.5f, 0.7f)), "Glue", "Activator"));
        cd.protos.Add(Recipe(proto("Glitter", 2, new Color(0.6f, 0.5f, 0.9f)), "Glue", "Foam"));
        cd.protos.Add(Recipe(proto("Fluffy", 4, new Color(0.5f, 0.8f, 0.9f)), "Glue", "Foam", "Activator"));
        // The photo proto: the maker blends a picked photo into its slime.
        CreateElementProto photo = Recipe(proto("__greenscreen", 0, Color.white), "Glue", "Activator");
        photo.buttonLabel = "Photo";
        cd.protos.Add(photo);
        // Placeholder protos: the maker's timed locks are laid out for ten proto buttons.
        foreach (var (n, c) in new[] { ("Butter", new Color(1f, 0.9f, 0.5f)), ("Cloud", new Color(0.95f, 0.95f, 1f)), ("Jelly", new Color(0.9f, 0.4f, 0.6f)),
            ("Crunchy", new Color(0.7f, 0.5f, 0.3f)), ("Clear", new Color(0.6f, 0.9f, 0.95f)), ("Metallic", new Color(0.6f, 0.5f, 0.8f)) }) {
            // These six placeholders, after the three recipes and the photo, bring protos to 10.
            cd.protos.Add(Recipe(proto(n, 0, c), "Glue", "Activator"));
        }
        cd.protoColors.Add(color("None", 0, Color.white));
        cd.protoColors.Add(color("Red", 0, new Color(0.9f, 0.2f, 0.2f)));
        cd.protoColors.Add(color("Blue", 2, new Color(0.2f, 0.4f, 0.9f)));
        cd.protoColors.Add(color("Green", 4, new Color(0.2f, 0.8f, 0.3f)));
        cd.decos.Add(E(new CreateElementDeco(), "None", 0, sprite));
        cd.decos.Add(E(new CreateElementDeco(), "Stars", 2, sprite));
        cd.decos.Add(E(new CreateElementDeco { childSingleColor = true }, "Beads", 4, sprite));
        Color[] pastel = { new Color(1f, 0.8f, 0.85f), new Color(0.8f, 0.9f, 1f), new Color(0.85f, 1f, 0.8f) };
        // The default, first: the quest panel's first button and the maker's CreateDecoColorButton-Default,
        // into which both write the opened deco's own colours.
        cd.decoColors.Add(decoColor("Default", 0, true, Enumerable.Repeat(Color.white, 3).ToArray()));
        cd.decoColors.Add(decoColor("Pastel", 0, false, pastel));
        cd.decoColors.Add(decoColor("Neon", 0, false, new[] { Color.magenta, Color.cyan, Color.yellow }));
        cd.decoColors.Add(decoColor("Gold", 0, false, new[] { new Color(1f, 0.84f, 0f), new Color(0.85f, 0.65f, 0.13f), new Color(1f, 0.93f, 0.55f) }));
        cd.canisters.Add(E(new CreateElementCanister { id = "0" }, "Basic", 0, sprite));
        cd.canisters.Add(E(new CreateElementCanister { id = "T1" }, "Tall", 0, sprite));
        // The deco colour panel's cancel button also closes the panel, back to the deco choice.
        C<Button>("ChildColorCancelButton").onClick.AddListener(() => named["CreateChildrenColorPanel"].SetActive(false));
        // Runs last, once every element is added. It fills their null strings and lists as Unity
        // does for inspector data, starting at depth 1.
        foreach (var l in new IList[] { cd.ingredients, cd.protos, cd.protoColors, cd.decos, cd.decoColors, cd.canisters }) {
            foreach (object e in l) Deserialize(e, 1);
        }
    }

    static T E<T>(T e, string name, int cost, Sprite sprite) where T : CreateElement {
        e.name = e.buttonLabel = name;
        e.cost = cost;
        e.buttonImage = sprite;
        return e;
    }

    static CreateElementProto Recipe(CreateElementProto p, params string[] ingredients) {
        // Every ingredient becomes a 2-second step, and only the first has trigger set. Example:
        // Fluffy gives Glue (trigger), Foam, Activator.
        p.ingredientActions = ingredients.Select((ing, i) => new IngredientAction { ingredient = ing, time = 2f, trigger = i == 0 }).ToList();
        return p;
    }
}
