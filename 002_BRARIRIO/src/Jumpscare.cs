using UnityEngine;

namespace BRARIRIO {
/* The monster jumpscare. Gameplay freezes, the monster's face is pushed into frame while the
   sting plays, then the view fades to black and back. Kept short so it doesn't become a
   game-over. Reduced and disabled jumpscare settings tone it down or replace it with a growl. */
public class Jumpscare : MonoBehaviour {
    public MonsterAI monster; public PlayerMotor player; public CameraRig rig; public Camera cam;
    Light _faceLight;
    float _t; bool _black;
    public bool active { get; private set; }
    public event System.Action OnBlack, OnDone;
    public float Duration => _off ? 0.75f : 1.45f;
    Quaternion _camFrom;
    float _intensity;
    float _faceDist;  // captured at Begin so a mid-scare settings change can't move the face
    float _side;      // snapshotted so the face keeps the same tilt for the whole scare
    bool _reduced; bool _off;
    public void Begin() {
        var gs = Store.Settings;
        _off = !gs.jumpscares; _reduced = gs.reducedJumpscare;
        _intensity = Mathf.Lerp(0.35f, 1f, gs.jumpscareIntensity);
        active = true; _t = 0;
        if (!_faceLight) {
            var lgo = new GameObject("JumpscareLight");
            lgo.transform.SetParent(cam.transform, false);
            lgo.transform.localPosition = new Vector3(0.25f, 0.35f, -0.1f);
            _faceLight = lgo.AddComponent<Light>();
            _faceLight.type = LightType.Point; _faceLight.range = 4f;
            _faceLight.color = new Color(0.75f, 0.85f, 0.95f); _faceLight.shadows = LightShadows.None;
        }
        _faceLight.intensity = _off || _reduced ? 0 : 1;
        _faceLight.enabled = !_off && !_reduced;
        _black = false;
        player.frozen = true;
        _camFrom = cam.transform.rotation;
        _faceDist = Mathf.Lerp(1.9f, 1.4f, _intensity);
        _side = Random.value < 0.5f ? -1f : 1f;
        // Duck the music for the length of the scare.
        GameAudio.I.duck = 0.25f;
        if (_off) { GameAudio.I?.PlayAt("mon_growl", monster.transform.position, 0.7f, 1f, 1f); rig.Shake(0.25f); return; }
        float v=_reduced?0.45f:1f;
        GameAudio.I?.Play2D("js_stinger",v*_intensity,1f);
        GameAudio.I?.Play2D(_reduced?"mon_growl":"mon_scream",v*Mathf.Lerp(0.6f,1,_intensity),Random.Range(0.94f,1.04f));
        GameAudio.I?.Play2D("js_impact",v*_intensity,1f);
        rig.Shake(_reduced? 0.35f : 0.95f*_intensity);
        rig.FovKick(_reduced? -4f : -14f*_intensity);
        if (PostFX.I) PostFX.I.scare = _reduced ? 0.3f : 1f;
        if (!_reduced) PlaceFace(0);
        monster.Play("Jumpscare", 0.03f, 1f); // jaws open on their own, no snap-to-rest lerp
        monster.ForceJaw(1f);                  // and they hold wide from frame one
    }
    void PlaceFace(float k, Quaternion shake = default) {
        // Puts the monster's face in front of the camera, slightly above eye level,
        // turned towards the player with a small tilt to one side.
        var mon = monster.transform; var t = cam.transform;
        Vector3 fwd = new Vector3(t.forward.x, 0, t.forward.z).normalized;
        // The face is pulled in over the slam and the optional shake rotation jitters it.
        float dist = Mathf.Lerp(_faceDist, _faceDist*0.62f, Mathf.SmoothStep(0,1,k));
        Vector3 headPos = t.position + fwd*dist + Vector3.up*0.20f;
        var want = Quaternion.LookRotation(-fwd, Vector3.up)*Quaternion.Euler(10, 12*_side, 0)*(shake.w == 0 ? Quaternion.identity : shake);
        mon.rotation = want;
        mon.position += headPos - monster.FacePoint;
    }
    Vector3 MouthPoint => monster.FacePoint + monster.FaceForward*0.10f + Vector3.down*0.16f; // slightly forward of and below the face
    public void Abort() { if (!active) return; if (!_black) { _black = true; OnBlack?.Invoke(); } Finish(); }
    void Finish() {
        active = false; player.frozen = false;
        if (_faceLight) _faceLight.enabled = false;
        if (PostFX.I) { PostFX.I.scare = 0; PostFX.I.darken = 0; }
        GameAudio.I.duck = 1f;
        rig.extraFov = 0f; cam.transform.localRotation = Quaternion.identity;
        OnDone?.Invoke();
    }
    public void Tick(float dt) {
        if (!active) return;
        _t += dt;
        float slam = _off ? 0.35f : 1.15f; float hold = Duration;
        if (_t < slam) {
            if (!_off) {
                var aim = Quaternion.LookRotation((MouthPoint - cam.transform.position).normalized, Vector3.up);
                // Turn the camera quickly onto the monster's mouth.
                cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation, aim, Mathf.Clamp01(dt*30f));
                if (!_reduced) {
                    // Small fast drift on the face so it never sits still.
                    var drift=Quaternion.Euler(Mathf.Sin(_t*47)*1.2f*_intensity, Mathf.Sin(_t*31)*1.6f*_intensity, Mathf.Sin(_t*53)*2.2f*_intensity);
                    PlaceFace(Mathf.Clamp01(_t/0.85f),drift);
                    if (_t > 0.35f && _t < 0.4f) rig.Shake(0.4f*_intensity);
                }
                if (PostFX.I) PostFX.I.scare = Mathf.Lerp(PostFX.I.scare, _reduced?0.25f:0.8f, dt*4);
            }
            float b = Mathf.Clamp01((_t - (slam-0.3f))/0.3f);
            if (PostFX.I) PostFX.I.darken = b;
            if (b > 0) cam.transform.rotation = cam.transform.rotation * Quaternion.Euler((b)*25f*dt*10f, 0,0);
            return;
        }
        if (!_black) {
            _black = true;
            if (_faceLight) _faceLight.enabled = false;
            if (PostFX.I) { PostFX.I.darken = 1; PostFX.I.scare = 0; }
            OnBlack?.Invoke();
        }
        // The rest of the hold lifts the black veil gradually.
        float u = Mathf.Clamp01((_t - slam)/(hold - slam));
        if (PostFX.I) PostFX.I.darken = 1 - u;
        if (_t >= hold) Finish();
    }
}
}
