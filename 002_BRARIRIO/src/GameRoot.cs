using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace BRARIRIO {
    /// <summary>Boots the whole game from the assets in the scene.</summary>
    [DefaultExecutionOrder(-100)]
    public class GameRoot : MonoBehaviour {
        public GameAssets assets;
        public GameDirector director { get; private set; }
        public static GameRoot I;

        void Awake() {
            I = this;
            Application.runInBackground = true;
            // Store.Load must come before the camera setup and SettingsApplier, because both read
            // Store.Settings.
            Store.Load();
            Mats.Init(assets);

            // player
            GameObject player = new GameObject("Player");
            player.transform.SetParent(transform, false);
            player.AddComponent<CharacterController>();
            var motor = player.AddComponent<PlayerMotor>();
            Transform head = new GameObject("Head").transform;
            // The head sits at eye height, and the Shake child lets the rig offset the camera
            // separately from the head.
            head.SetParent(player.transform, false); head.localPosition = new Vector3(0, PlayerMotor.EyeHeight, 0);
            motor.head = head;
            Transform shake = new GameObject("Shake").transform; shake.SetParent(head, false);
            GameObject camGo = new GameObject("Camera"); camGo.tag = "MainCamera"; camGo.transform.SetParent(shake, false);
            var cam = camGo.AddComponent<Camera>();
            cam.nearClipPlane = 0.04f; cam.farClipPlane = 600f; cam.fieldOfView = Store.Settings.fov;
            camGo.AddComponent<AudioListener>();
            var camData = camGo.AddComponent<UniversalAdditionalCameraData>();
            // Depth and colour textures are requested for this camera so passes that sample them
            // have data.
            camData.renderPostProcessing = true; camData.requiresDepthTexture = true; camData.requiresColorTexture = true;
            // the rig lives with the player
            var rig = player.AddComponent<CameraRig>(); rig.cam = cam; rig.shakeT = shake;

            Transform sys = new GameObject("Systems").transform;
            sys.SetParent(transform, false);
            // This local helper gives each subsystem its own GameObject named n, parented under
            // Systems, and returns the new component.
            T AddSystem<T>(string n) where T : Component { var g = new GameObject(n); g.transform.SetParent(sys, false); return g.AddComponent<T>(); }

            // subsystems
            var audio = AddSystem<GameAudio>("Audio"); audio.Init(assets, camGo.transform);
            var env = AddSystem<WorldEnvironment>("Environment"); env.Init(assets.skyMaterial);
            var water = AddSystem<WaterSystem>("WaterSystem"); water.Init(Mats.Water); water.follow = camGo.transform;
            var fx = AddSystem<GameFX>("FX"); fx.Init(assets, camGo.transform);
            var post = AddSystem<PostFX>("PostFX"); post.Init();
            var level = AddSystem<CourseRuntime>("Course"); level.Init(motor);
            env.follow = camGo.transform;

            // the monster
            GameObject mg = new GameObject("Creature"); mg.transform.SetParent(transform, false);
            var mon = mg.AddComponent<MonsterAI>();
            // Without a model the creature still gets MonsterAI and Init, but anim, model, head
            // and jaw stay unassigned.
            if (assets.monsterModel) {
                var m = Object.Instantiate(assets.monsterModel, mg.transform); m.name = "Model";
                m.transform.localScale = Vector3.one * 1.20f;
                foreach (var r in m.GetComponentsInChildren<Renderer>()) {
                    var mats = r.sharedMaterials;
                    // Every material slot is replaced with the shared skin material, keeping each
                    // renderer's slot count.
                    for (int i = 0; i < mats.Length; i++) mats[i] = Mats.Skin;
                    r.sharedMaterials = mats;
                    // Skinned meshes keep updating while off screen, and each vertex is limited to
                    // two bone influences.
                    if (r is SkinnedMeshRenderer smr) { smr.updateWhenOffscreen = true; smr.quality = SkinQuality.Bone2; }
                    r.shadowCastingMode = ShadowCastingMode.On;
                }
                var anim = m.GetComponentInChildren<Animator>();
                // An Animator is added when the model has none, so the controller assignment below
                // always has a target.
                if (!anim) anim = m.AddComponent<Animator>();
                anim.runtimeAnimatorController = assets.monsterAnimator;
                // Root motion is off so animation never moves the creature's transform, and
                // AlwaysAnimate keeps bones posed while out of view.
                anim.applyRootMotion = false; anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                mon.anim = anim; mon.model = m.transform;
                mon.head = FindDeep(m.transform, "head");
                mon.jaw = FindDeep(m.transform, "jaw");
                FaceForward(m.transform, mg.transform, mon.head, "creature");
            } else Debug.LogError("[BRARIRIO] The creature model is missing (run Tools > BRARIRIO > Build Assets).");
            mon.course = level;
            mon.Init(motor);
            var jump = mg.AddComponent<Jumpscare>(); jump.monster = mon; jump.player = motor; jump.rig = rig; jump.cam = cam;
            var crows = AddSystem<CrowStrike>("Crows"); crows.Init(assets, motor, rig);
            var ui = AddSystem<GameUI>("UI"); ui.Init(assets);
            var bridge = new KaiserBridge();

            // director
            director = AddSystem<GameDirector>("Director");
            director.assets = assets; director.player = motor; director.rig = rig; director.cam = cam;
            director.level = level; director.env = env; director.monster = mon; director.jumpscare = jump;
            director.crows = crows; director.ui = ui; director.bridge = bridge;
            director.autopilot = new Autopilot { level = level };

            SettingsApplier.Apply(Store.Settings, cam);
            var voice = mg.AddComponent<MonsterVoice>(); voice.Init(mon); mon.voice = voice;
            // The lambda is evaluated on each call, so it reflects the current phase, water state
            // and hunting state rather than their values at startup.
            voice.allowed = () => director.phase == Phase.Playing && !motor.inWater && !mon.Hunting;

            // Boot runs only after every director field has been assigned.
            director.Boot();
            bridge.Start();
        }

        public static void FaceForward(Transform model, Transform root, Transform head, string what) {
            // Without a head bone nothing is rotated.
            if (!head) { Debug.LogWarning("[BRARIRIO] " + what + ": no head bone found"); return; }
            // This is the head position in root-local space; a negative z means the model looks
            // toward the root's negative Z.
            Vector3 hl = root.InverseTransformPoint(head.position);
            if (hl.z < 0) {
                // Multiplying on the left adds a 180-degree turn about the parent's up axis on top
                // of any existing local rotation.
                model.localRotation = Quaternion.Euler(0, 180, 0) * model.localRotation;
                Debug.Log($"[BRARIRIO] {what}: turned to face +Z (head was at {hl})");
            } else Debug.Log($"[BRARIRIO] {what}: faces +Z (head at {hl})");
        }

        public static Transform FindDeep(Transform t, string name) {
            // Matches exact names or names ending in a colon or bar separator, so "Rig:head" and
            // "Armature|head" match while "forehead" does not.
            if (t.name == name || t.name.EndsWith(":" + name) || t.name.EndsWith("|" + name)) return t;
            // The search is depth-first with children in order; the first match wins, and null is
            // returned if there is none.
            foreach (Transform c in t) { var r = FindDeep(c, name); if (r) return r; }
            return null;
        }
    }
}
