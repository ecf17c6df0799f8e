// INTERIM, not game code: the compiled part of src/ names three members of GameRoot.cs and GameDirector.cs, which
// join the build with GameUI and KaiserBridge. Until then they are declared here as those files declare them:
// GameRoot.FindDeep and GameRoot.FaceForward (MonsterAI, CrowStrike: copied unchanged), GameDirector.I and
// GameDirector.monster (PlatformMotion). Delete this file when GameRoot.cs and GameDirector.cs are compiled.
using UnityEngine;

namespace BRARIRIO
{
    public class GameRoot : MonoBehaviour
    {
        public static void FaceForward(Transform model, Transform root, Transform head, string what) {
            if (!head) { Debug.LogWarning("[BRARIRIO] " + what + ": no head bone found"); return; }
            Vector3 hl = root.InverseTransformPoint(head.position);
            if (hl.z < 0) {
                model.localRotation = Quaternion.Euler(0, 180, 0) * model.localRotation;
                Debug.Log($"[BRARIRIO] {what}: turned to face +Z (head was at {hl})");
            } else Debug.Log($"[BRARIRIO] {what}: faces +Z (head at {hl})");
        }

        public static Transform FindDeep(Transform t, string name) {
            if (t.name == name || t.name.EndsWith(":" + name) || t.name.EndsWith("|" + name)) return t;
            foreach (Transform c in t) { var r = FindDeep(c, name); if (r) return r; }
            return null;
        }
    }

    public class GameDirector : MonoBehaviour
    {
        public static GameDirector I;   // as GameDirector.cs
        public MonsterAI monster;       // as GameDirector.cs
    }
}
