/*
 * Drives a mod assembly from a text script. Start registers each melon from its assembly's
 * MelonInfo attribute, calls the init hooks in load order, builds the level and announces it as a
 * scene. Frame then advances time by a fixed step, calls every OnUpdate, steps physics and drags
 * the rig after its pelvis. Execute turns one script line into frames, button and key presses,
 * spawned objects, menu actions or printed reports. BuildLevel fills the static Player fields the
 * mod reads, so Start must run before any Execute or Frame, and started sounds are tracked by two
 * separate cursors into AudioSource.Started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ExampleHost
{
    /// <summary>
    /// Settings taken from the command line. A null WavFolder writes no sound files, and a
    /// FusionPort of zero or less skips both the link and the real-time pacing in Frame. Start is
    /// where the rig root is placed, so the feet body sits 0.1 m above it.
    /// </summary>
    public class HostOptions
    {
        public string WavFolder;
        public bool FusionHost;
        public int FusionPort;
        public Vector3 Start;
    }

    /// <summary>
    /// Plays the loader's and the game's part: loads the melons, builds a small level with the player
    /// rig, runs frames at a fixed 1/60 s step and carries out the script's commands.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Frame adds exactly this much to Time.time however long the frame really took, so 60
        /// frames are always one second of game time.
        /// </summary>
        public const float Step = 1f / 60f;
        /// <summary>
        /// Parallel to BodyHeights: index i names the body and gives its height above the rig root.
        /// Other methods use fixed indexes (2 is the pelvis that FollowPelvis tracks, 3 the chest
        /// that Status reports), so reordering breaks them.
        /// </summary>
        private static readonly string[] BodyNames = { "Feet", "Knee", "Pelvis", "ChestBody", "HeadBody" };
        private static readonly float[] BodyHeights = { 0.1f, 0.5f, 0.95f, 1.3f, 1.7f };

        private readonly HostOptions options;
        /// <summary>
        /// Melons in load order; every hook is called on them in this order.
        /// </summary>
        private readonly List<MelonBase> melons = new List<MelonBase>();
        /// <summary>
        /// Spawned objects with their command kind, listed by Status. An entry whose object was
        /// destroyed stays until LoadScene clears the list, and Status skips it.
        /// </summary>
        private readonly List<KeyValuePair<string, GameObject>> things = new List<KeyValuePair<string, GameObject>>();
        /// <summary>
        /// Clips already saved, so a clip played many times is written to disk once.
        /// </summary>
        private readonly HashSet<AudioClip> written = new HashSet<AudioClip>();
        private readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Two separate cursors into AudioSource.Started: Status advances this one and
        /// WriteNewSounds the next. Each sound is therefore printed once and written once,
        /// independently of the other.
        /// </summary>
        private int soundsShown;
        private int soundsWritten;
        /// <summary>
        /// Frames run since Start, used only by the Fusion pacing in Frame.
        /// </summary>
        private long frames;
        /// <summary>
        /// Scene index handed to OnSceneWasInitialized: 0 for the level Start builds, then one more
        /// for each scene command.
        /// </summary>
        private int buildIndex;
        /// <summary>
        /// Set by BuildLevel and replaced on each LoadScene; null until Start.
        /// </summary>
        private Transform rigRoot;
        private Rigidbody[] bodies;

        public Host(HostOptions options) { this.options = options; }

        public void Start()
        {
            // The order matters. The Fusion link's melon is loaded before the mod so it comes
            // first in every hook, and all OnInitializeMelon calls finish before any
            // OnLateInitializeMelon. The level and Player fields exist before the scene hook, and
            // the clock starts last so pacing counts from the first frame.
            if (options.FusionPort > 0)
            {
                FusionLink.Start(options.FusionHost, options.FusionPort);
                Load(typeof(FusionLink).Assembly);
            }
            // AudioImportLib is another mod: loaded when it is installed beside the host.
            if (File.Exists(Path.Combine(AppContext.BaseDirectory, "AudioImportLib.dll"))) Assembly.Load("AudioImportLib");
            Load(Assembly.Load("AtomicBreathMod"));
            foreach (MelonBase melon in melons) melon.OnInitializeMelon();
            foreach (MelonBase melon in melons) melon.OnLateInitializeMelon();
            BuildLevel();
            foreach (MelonBase melon in melons) melon.OnSceneWasInitialized(buildIndex, "Level");
            clock.Start();
        }

        private void Load(Assembly assembly)
        {
            // Instantiates the attribute's SystemType through its parameterless constructor and
            // registers it with the attribute's info. An assembly without the attribute leaves
            // info null, so the next line throws and Start stops.
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            MelonBase melon = (MelonBase)Activator.CreateInstance(info.SystemType);
            melon.Register(info);
            melons.Add(melon);
            Console.WriteLine("Loaded " + info.Name + " " + info.Version + " by " + info.Author);
        }

        // A floor under y = 0 and the player: head 1.7 m up facing +z, hands, bodies with colliders.
        private void BuildLevel()
        {
            GameObject floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            // A 1 m thick box centred at y = -0.5, so its top face is the ground plane at y = 0,
            // 2000 m on each side.
            floor.AddComponent<BoxCollider>().size = new Vector3(2000f, 1f, 2000f);

            GameObject root = new GameObject("PlayerRig");
            rigRoot = root.transform;
            // Body heights are local to the root, so with Start at (0, 0, 0) the feet body is at y
            // = 0.1 and the head at 1.7.
            rigRoot.position = options.Start;
            RigManager rig = root.AddComponent<RigManager>();
            rig.health = root.AddComponent<Player_Health>();
            GameObject physics = Child(rigRoot, "PhysicsRig", Vector3.zero);
            rig.physicsRig = physics.AddComponent<PhysicsRig>();
            // Each body is a 0.3 m cube collider with a damage receiver and a 15 kg rigidbody,
            // five bodies and 75 kg in all. The loop follows BodyNames, which the slot assignments
            // below rely on.
            bodies = new Rigidbody[BodyNames.Length];
            for (int i = 0; i < bodies.Length; i++)
            {
                GameObject part = Child(physics.transform, BodyNames[i], new Vector3(0f, BodyHeights[i], 0f));
                part.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
                part.AddComponent<PlayerDamageReceiver>();
                bodies[i] = part.AddComponent<Rigidbody>();
                bodies[i].mass = 15f;
            }
            rig.physicsRig.rbFeet = bodies[0];
            rig.physicsRig.rbKnee = bodies[1];
            rig.physicsRig.torso = new PhysTorso { rbPelvis = bodies[2], rbChest = bodies[3], rbHead = bodies[4] };

            // Hands sit 0.25 m to each side, 1.25 m up and 0.3 m forward along +z; they have no
            // rigidbody, so physics does not move them.
            GameObject left = Child(rigRoot, "LeftHand", new Vector3(-0.25f, 1.25f, 0.3f));
            GameObject right = Child(rigRoot, "RightHand", new Vector3(0.25f, 1.25f, 0.3f));
            // These static fields are what the mod reads for the player; each BuildLevel
            // overwrites them with the new rig.
            Player.RigManager = rig;
            Player.PhysicsRig = rig.physicsRig;
            // The head is a bare transform with no body: only the look command turns it.
            Player.Head = Child(rigRoot, "Head", new Vector3(0f, 1.7f, 0f)).transform;
            Player.Chest = bodies[3].transform;
            Player.LeftHand = left.AddComponent<Hand>();
            Player.RightHand = right.AddComponent<Hand>();
            // Each hand carries both a Hand and the BaseController whose button flags Buttons and
            // SetButton write.
            Player.LeftController = left.AddComponent<BaseController>();
            Player.RightController = right.AddComponent<BaseController>();
        }

        private static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            // Parents without keeping the world position, then places the child relative to its
            // parent, so the same local offsets work wherever the rig root stands.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        // One frame: time and input, every melon's update, due destroys, then bodies move.
        public void Frame()
        {
            // Time moves before the updates so every melon sees this frame's time; 60 frames add
            // exactly 1 s.
            Time.deltaTime = Step;
            Time.time += Step;
            foreach (MelonBase melon in melons)
            {
                // An exception from one melon is printed and the others still update, so one
                // failing hook does not stop the script.
                try { melon.OnUpdate(); }
                catch (Exception ex) { Console.WriteLine("[ERROR] " + melon.Info.Name + " update: " + ex); }
            }
            Object.RunDueDestroys();
            Physics.Simulate(Step);
            // FollowPelvis comes right after the physics step so the rig and its bodies show where
            // the pelvis moved this frame.
            FollowPelvis();
            // Sounds are written after the updates, so a clip started this frame is saved in the
            // same frame.
            WriteNewSounds();
            // Cleared at the end, so a key added by the key command is down for exactly one frame
            // of updates.
            Input.KeysDown.Clear();
            frames++;
            if (options.FusionPort > 0)
            {
                // With Fusion on, frames are paced to real time: frame n should end no sooner than
                // n/60 s after the clock started. At frame 120 the target is 2000 ms, so with 1990
                // ms elapsed it sleeps 10 ms. When it is behind it neither sleeps nor skips
                // frames.
                long wait = (long)(frames * Step * 1000f) - clock.ElapsedMilliseconds;
                if (wait > 0) System.Threading.Thread.Sleep((int)wait);
            }
        }

        // The rig stands in for the game's joints: it goes where its pelvis body went, and every body
        // is held at its place on the rig, keeping its velocity.
        private void FollowPelvis()
        {
            // Nothing to follow before BuildLevel has made the rig.
            if (rigRoot == null) return;
            // rest is where the pelvis would sit if it had not moved relative to the root, and the
            // difference moves the root. With the root at y = 0 and the pelvis fallen to y = 0.9,
            // rest is 0.95 and the root drops 0.05.
            Vector3 rest = rigRoot.position + new Vector3(0f, BodyHeights[2], 0f);
            rigRoot.position += bodies[2].position - rest;
            // Snapping every body back to its height undoes drift between bodies. Only positions
            // change, so velocities carry into the next step.
            for (int i = 0; i < bodies.Length; i++)
                bodies[i].transform.localPosition = new Vector3(0f, BodyHeights[i], 0f);
        }

        public void RunSeconds(float seconds)
        {
            // Rounds to the nearest whole frame and runs at least one: 0.5 s is 30 frames, while
            // 0.001 s rounds to 0 and still runs one.
            int count = Math.Max(1, (int)Math.Round(seconds / Step));
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Carries out one command; false once the script says quit.</summary>
        public bool Execute(string line)
        {
            // A null separator splits on any whitespace and empty entries are dropped, so extra
            // spaces and tabs don't matter.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped and keep the script running.
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            // Missing words, bad numbers and unknown names throw one of the caught types, which
            // prints the line and lets the script go on. Other exceptions leave Execute and end
            // the run.
            try
            {
                switch (words[0])
                {
                    case "wait": RunSeconds(Num(words[1])); break;
                    // press holds its buttons for one frame; the hand is the third word, right
                    // when omitted.
                    case "press": Buttons(words[1], Hand(words, 2), 1); break;
                    // hold takes seconds as the third word and the hand as the fourth: "hold a 0.5
                    // left" holds A on the left controller for 30 frames.
                    case "hold": Buttons(words[1], Hand(words, 3), Math.Max(1, (int)Math.Round(Num(words[2]) / Step))); break;
                    case "key":
                        // Key names parse case-insensitively. The frame run here is the only one
                        // that sees the key, since Frame clears KeysDown.
                        Input.KeysDown.Add((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                        Frame();
                        break;
                    // look takes a direction, not a point: the head turns to face along x y z.
                    case "look": Player.Head.rotation = Quaternion.LookRotation(Vec(words, 1)); break;
                    case "move": Move(Vec(words, 1)); break;
                    // npc NAME x y z: a 0.6 by 1.8 by 0.6 m box of 70 kg standing on the point.
                    case "npc": Thing("npc", words[1], Vec(words, 2), new Vector3(0.6f, 1.8f, 0.6f), 70f); break;
                    // prop NAME x y z MASS; a mass of zero or less gives a kinematic box.
                    case "prop": Thing("prop", words[1], Vec(words, 2), new Vector3(0.5f, 0.5f, 0.5f), Num(words[5])); break;
                    // wall NAME x y z width height depth; the mass is unused because walls get no
                    // rigidbody.
                    case "wall": Thing("wall", words[1], Vec(words, 2), Vec(words, 5), -1f); break;
                    // Passes everything after the command word, so menu labels may contain spaces.
                    // words[0] is menu, so the first match is the command itself.
                    case "menu": Menu(line.Substring(line.IndexOf("menu", StringComparison.Ordinal) + 4).Trim()); break;
                    case "hurt": Player.RigManager.health.TAKEDAMAGE(Num(words[1])); break;
                    case "seed": UnityEngine.Random.InitState(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
                    case "scene": LoadScene(words[1]); break;
                    case "status": Status(); break;
                    case "dump": Dump(line.Substring(line.IndexOf("dump", StringComparison.Ordinal) + 4).Trim()); break;
                    // Only quit returns false; Main then stops reading the script.
                    case "quit": return false;
                    default: Console.WriteLine("unknown command: " + words[0]); break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                Console.WriteLine("cannot read command: " + line);
            }
            return true;
        }

        /// <summary>
        /// Any word other than left or right, such as both, selects both controllers in Buttons.
        /// </summary>
        private static string Hand(string[] words, int index) => words.Length > index ? words[index] : "right";

        // The button (or buttons joined with '+') is down on the first frame and held for all of them.
        private void Buttons(string button, string hand, int count)
        {
            // The right controller is used unless the hand is left, and the left unless it is
            // right, so any other word presses both.
            List<BaseController> controllers = new List<BaseController>();
            if (hand != "left") controllers.Add(Player.RightController);
            if (hand != "right") controllers.Add(Player.LeftController);
            for (int i = 0; i < count; i++)
            {
                foreach (BaseController c in controllers)
                    foreach (string part in button.Split('+')) SetButton(c, part, true, i == 0);
                Frame();
            }
            // Release runs without a frame of its own, so the mod first sees the buttons up on the
            // next frame run.
            foreach (BaseController c in controllers)
                foreach (string part in button.Split('+')) SetButton(c, part, false, false);
        }

        private static void SetButton(BaseController c, string button, bool held, bool down)
        {
            // Names are case-insensitive. An unknown name throws FormatException, which Execute
            // reports as an unreadable command.
            switch (button.ToLowerInvariant())
            {
                case "a": c.AHeld = held; c.ADown = down; break;
                case "b": c.BHeld = held; c.BDown = down; break;
                case "menu": c.MenuHeld = held; c.MenuDown = down; break;
                case "stick": c.StickHeld = held; c.StickDown = down; break;
                default: throw new FormatException(button);
            }
        }

        private void Move(Vector3 position)
        {
            // Teleports the rig and zeroes every body's velocity so the rig does not carry its old
            // motion to the new spot; FollowPelvis then lines the root up with the pelvis.
            rigRoot.position = position;
            foreach (Rigidbody body in bodies) body.velocity = Vector3.zero;
            FollowPelvis();
        }

        // npc: stands on the point; prop: a loose box (mass 0: kinematic) with a second collider; wall: a static box.
        private void Thing(string kind, string name, Vector3 position, Vector3 size, float mass)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            // Raises the npc's collider by half its height so the box stands on the point: for 1.8
            // m the centre is 0.9 m up.
            if (kind == "npc") box.center = new Vector3(0f, size.y * 0.5f, 0f);
            if (kind != "wall")
            {
                // ImpactProperties gives the object the health that Status prints; walls have none
                // and show '-'.
                go.AddComponent<ImpactProperties>();
                Rigidbody body = go.AddComponent<Rigidbody>();
                // The rigidbody's mass is kept at least 0.01, while the original value decides
                // kinematic: a prop with mass 0 becomes a 0.01 kg kinematic box.
                body.mass = Math.Max(mass, 0.01f);
                body.isKinematic = mass <= 0f;
            }
            // The handle sits 0.35 m above the prop's centre and is 0.2 m tall, so on the 0.5 m
            // box it spans 0.25 to 0.45 m, just above the top face.
            if (kind == "prop") Child(go.transform, name + "Handle", new Vector3(0f, 0.35f, 0f)).AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.2f, 0.1f);
            things.Add(new KeyValuePair<string, GameObject>(kind, go));
        }

        // Presses a function, or sets a bool, float or enum element (without a value: prints it); the path is
        // labels joined with '/'.
        private void Menu(string text)
        {
            // The whole text is tried as a path first, so a label with spaces can be reached; only
            // if that fails is the last word split off as a value. For "Page/Speed 2" the first
            // lookup fails, then Page/Speed is found with value 2.
            Element element = Page.Root.Find(text);
            string value = null;
            int split = text.LastIndexOf(' ');
            if (element == null && split > 0)
            {
                element = Page.Root.Find(text.Substring(0, split));
                value = text.Substring(split + 1);
            }
            // Cases are tried in order: a function is pressed even when a value is given, reads
            // come before sets, and a page link is never set.
            switch (element)
            {
                case null: Console.WriteLine("menu: no element " + text); return;
                case FunctionElement function:
                    function.Invoke();
                    Console.WriteLine("pressed " + function.ElementName);
                    return;
                case FloatElement number when value == null: Console.WriteLine(text + " = " + F(number.Value)); return;
                case BoolElement flag when value == null: Console.WriteLine(text + " = " + flag.Value); return;
                case EnumElement choice when value == null: Console.WriteLine(text + " = " + choice.Value); return;
                case PageLinkElement: Console.WriteLine(text + " is a page"); return;
                // Numbers parse with the invariant culture, so the decimal mark is always a dot.
                case FloatElement number when value != null && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f):
                    number.SetValue(f); return;
                case BoolElement flag when value != null && TryBool(value, out bool b): flag.SetValue(b); return;
                // The value may be a member name in any case or a number. IsDefined then rejects a
                // number with no member, such as 99.
                case EnumElement choice when value != null && Enum.TryParse(choice.Value.GetType(), value, true, out object e) && Enum.IsDefined(choice.Value.GetType(), e):
                    choice.SetValue((Enum)e); return;
                // Reached for unparsable values and for set attempts on element types not handled
                // above.
                default: Console.WriteLine("menu: cannot set " + element.ElementName + " to '" + value + "'"); return;
            }
        }

        private static bool TryBool(string text, out bool value)
        {
            // Only exact lower-case forms count: true, on, 1 and false, off, 0. The result says
            // whether the text was one of them, so "True" is rejected.
            value = text == "true" || text == "on" || text == "1";
            return value || text == "false" || text == "off" || text == "0";
        }

        private void LoadScene(string name)
        {
            // Every root goes, floor and rig included, at once rather than later, so BuildLevel
            // starts from an empty scene.
            foreach (GameObject go in GameObject.RootObjects) Object.DestroyImmediate(go);
            // Spawned objects were among those roots, so their list is emptied.
            things.Clear();
            BuildLevel();
            // Melons are not initialised again; they only see the scene hook, with the first scene
            // command giving index 1.
            buildIndex++;
            foreach (MelonBase melon in melons) melon.OnSceneWasInitialized(buildIndex, name);
        }

        private void Status()
        {
            RigManager rig = Player.RigManager;
            // An empty avatar barcode prints as (none).
            Console.WriteLine("player health " + F(rig.health.curr_Health) + "/" + F(rig.health.max_Health)
                + " avatar " + (rig.AvatarBarcode.Length > 0 ? rig.AvatarBarcode : "(none)")
                + " at " + rigRoot.position + " chest velocity " + bodies[3].velocity);
            // Entries whose object compares equal to null are skipped. Things without
            // ImpactProperties or a Rigidbody print '-' and a zero velocity.
            foreach (KeyValuePair<string, GameObject> thing in things.Where(t => t.Value != null))
            {
                ImpactProperties impact = thing.Value.GetComponent<ImpactProperties>();
                Rigidbody body = thing.Value.GetComponent<Rigidbody>();
                Console.WriteLine(thing.Key + " " + thing.Value.name + " health " + (impact != null ? F(impact.health) : "-")
                    + " at " + thing.Value.transform.position + " velocity " + (body != null ? body.velocity : Vector3.zero));
            }
            // Root objects are counted by name, giving for example "Floor 1, PlayerRig 1".
            Console.WriteLine("roots: " + string.Join(", ", GameObject.RootObjects.GroupBy(g => g.name).Select(g => g.Key + " " + g.Count())));
            List<PlayedSound> started = AudioSource.Started;
            // Continues from where the last Status stopped, so each started sound is listed once
            // across all calls.
            for (; soundsShown < started.Count; soundsShown++)
            {
                PlayedSound s = started[soundsShown];
                Console.WriteLine("sound " + s.Clip.name + " samples " + s.Clip.samples + " volume " + F(s.Volume)
                    + " pitch " + F(s.Pitch) + " loop " + s.Loop + " spatial " + F(s.SpatialBlend));
            }
        }

        private void Dump(string name)
        {
            // Only root objects are searched, by exact name, and the first match is printed.
            GameObject go = GameObject.RootObjects.FirstOrDefault(g => g.name == name);
            if (go == null) Console.WriteLine("dump: no " + name);
            else DumpObject(go, "");
        }

        private static void DumpObject(GameObject go, string indent)
        {
            Console.WriteLine(indent + go.name + " at " + go.transform.position + (go.activeSelf ? "" : " inactive"));
            // Passing true includes inactive objects. The filter keeps only this object's own
            // components, since children are printed by the recursion below with two more spaces
            // of indent.
            foreach (Component c in go.GetComponentsInChildren<Component>(true).Where(c => c.gameObject == go))
            {
                string values = Describe(c);
                if (values != null) Console.WriteLine(indent + "  " + values);
            }
            for (int i = 0; i < go.transform.childCount; i++) DumpObject(go.transform.GetChild(i).gameObject, indent + "  ");
        }

        private static string Describe(Component c)
        {
            // Returns null for component types it does not describe, so DumpObject prints nothing
            // for them.
            switch (c)
            {
                case LineRenderer line:
                    // The width printed is the multiplier times the start width.
                    return "LineRenderer enabled " + line.enabled + " first " + line.GetPosition(0) + " last " + line.GetPosition(line.positionCount - 1)
                        + " width " + F(line.widthMultiplier * line.startWidth) + " color " + line.startColor;
                case Light light:
                    return "Light color " + light.color + " intensity " + F(light.intensity) + " range " + F(light.range);
                case ParticleSystem ps:
                    return "ParticleSystem playing " + ps.isPlaying + " rate " + F(ps.emission.rateOverTime.constant) + " emitted " + ps.particlesEmitted
                        + " color " + ps.main.startColor.color;
                case AudioSource source:
                    return "AudioSource clip " + (source.clip != null ? source.clip.name : "-") + " playing " + source.isPlaying
                        + " volume " + F(source.volume) + " pitch " + F(source.pitch);
                case MeshRenderer mesh:
                    Material m = mesh.sharedMaterial;
                    // Prefers _TintColor when the material has it, as the particle materials from
                    // Visuals do, otherwise the main colour.
                    return "MeshRenderer enabled " + mesh.enabled + " color " + (m == null ? "-" : m.HasProperty("_TintColor") ? m.GetColor("_TintColor").ToString() : m.color.ToString());
                case Rigidbody body:
                    return "Rigidbody velocity " + body.velocity + " kinematic " + body.isKinematic;
                default:
                    return null;
            }
        }

        // Each clip that starts playing is written once, as 16-bit PCM.
        private void WriteNewSounds()
        {
            List<PlayedSound> started = AudioSource.Started;
            for (; soundsWritten < started.Count; soundsWritten++)
            {
                AudioClip clip = started[soundsWritten].Clip;
                // The cursor advances even when nothing is written. A clip already in written is
                // skipped, but a different clip with the same name overwrites the earlier file.
                if (options.WavFolder == null || !written.Add(clip)) continue;
                Directory.CreateDirectory(options.WavFolder);
                // GetData fills interleaved samples, so the buffer holds samples times channels
                // floats.
                float[] data = new float[clip.samples * clip.channels];
                clip.GetData(data, 0);
                using BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(options.WavFolder, clip.name + ".wav")));
                // A 44-byte PCM header, little-endian through BinaryWriter. The RIFF size is 36
                // plus the data bytes, so one second of mono 44100 Hz audio gives 88200 data bytes
                // and a RIFF size of 88236.
                w.Write("RIFF".ToCharArray());
                w.Write(36 + data.Length * 2);
                w.Write("WAVEfmt ".ToCharArray());
                // Format chunk of 16 bytes: format 1 (PCM), then channels, sample rate, byte rate
                // (rate × channels × 2), block align (channels × 2) and 16 bits per sample.
                w.Write(16);
                w.Write((short)1);
                w.Write((short)clip.channels);
                w.Write(clip.frequency);
                w.Write(clip.frequency * clip.channels * 2);
                w.Write((short)(clip.channels * 2));
                w.Write((short)16);
                w.Write("data".ToCharArray());
                w.Write(data.Length * 2);
                // Samples are clamped to [-1, 1] and scaled by 32767, so 1 becomes 32767, -1
                // becomes -32767 and 0.5 rounds to 16384.
                foreach (float sample in data) w.Write((short)Math.Round(Mathf.Clamp(sample, -1f, 1f) * 32767f));
            }
        }

        /// <summary>
        /// Invariant culture, so a script reads the same on any locale: "0.5" is one half even
        /// where the comma is the decimal mark.
        /// </summary>
        private static float Num(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// Reads three consecutive words starting at the index.
        /// </summary>
        private static Vector3 Vec(string[] words, int at) => new Vector3(Num(words[at]), Num(words[at + 1]), Num(words[at + 2]));
        /// <summary>
        /// At most two decimals, with trailing zeros dropped: 2.5 prints as 2.5 and 3 as 3.
        /// </summary>
        private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
