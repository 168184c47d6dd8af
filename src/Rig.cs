/*
 * Builds a jointed figure from JSON data in the plugin folder and poses it every frame. Start
 * hides the host renderers, makes one GameObject per bone under a new root and attaches meshes.
 * Without a CharacterBody it adds a lobby fill light; with one it sets up the run cycle and the
 * pose-blend buffers. Other code drives the pose by setting action and progress. LateUpdate writes
 * procedural rotations in a fixed order, where later writes override earlier ones, then runs
 * RunCycle, blends in from the last pose and lets KatanaPose adjust the result.
 */
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TojiMod
{
  public class Rig : MonoBehaviour
  {
    /// <summary>
    /// Shared by every instance and loaded once by the first Start.
    /// </summary>
    static Figure figure;
    readonly Dictionary<string, Transform> joint = new Dictionary<string, Transform>();
    CharacterBody body;
    /// <summary>
    /// clock is total seconds; step is the gait angle in radians; land is set to 1 on touchdown and
    /// decays to 0; airBlend runs from 0 on the ground to 1 in the air.
    /// </summary>
    float clock, step, land, airBlend;
    bool grounded;
    /// <summary>
    /// An empty action means idle; progress is read as the action's 0..1 phase.
    /// </summary>
    internal string action = "";
    internal float progress;
    GameObject root;
    GameObject stowedSword;
    RunCycle running;
    KatanaPose katanaPose;
    /// <summary>
    /// previous holds the last rotations written to blendNames, in the same order; from is a
    /// snapshot of it taken when the action changes; blendAge counts seconds since that change.
    /// </summary>
    Quaternion[] previous;
    Quaternion[] from;
    float blendAge;

    static void Load()
    {
      // Surface.Build must run only once, because adding the same bone names to Shapes a second
      // time would throw.
      if (figure != null) return;
      figure = JsonUtility.FromJson<Figure>(System.IO.File.ReadAllText(System.IO.Path.Combine(Plugin.Folder, "model.json")));
      Surface.Build(figure);
    }

    void Start()
    {
      Load();
      body = GetComponentInParent<CharacterBody>();
      CharacterModel configured = GetComponent<CharacterModel>();
      if (configured != null && configured.body != null)
        body = configured.body;
      // Hides the renderers already under this object, so that only the rig built below is drawn.
      if (configured != null || body != null)
      {
        foreach (Renderer old in GetComponentsInChildren<Renderer>(true)) old.forceRenderingOff = true;
      }
      root = new GameObject("Toji rig");
      root.transform.SetParent(transform, false);
      // Bones must be listed parent before child, or joint[part.parent] throws; an empty parent
      // attaches the bone to root.
      foreach (Joint part in figure.bones)
      {
        Transform bone = new GameObject(part.name).transform;
        bone.SetParent(part.parent == "" ? root.transform : joint[part.parent], false);
        bone.localPosition = new Vector3(part.x, part.y, part.z);
        joint.Add(part.name, bone);
      }
      bool bundled = SurvivorSkin.Attach(root.transform, joint, gameObject.layer);
      foreach (var shape in Surface.Shapes)
      {
        // When the bundled skin is attached, procedural meshes are added only for joints that
        // SurvivorSkin.IsProp accepts.
        if (bundled && !SurvivorSkin.IsProp(shape.Key)) continue;
        GameObject segment = joint[shape.Key].gameObject;
        segment.layer = gameObject.layer;
        segment.AddComponent<MeshFilter>().sharedMesh = shape.Value;
        segment.AddComponent<MeshRenderer>().sharedMaterial = Surface.Material;
      }
      // Requires "katana" and "sheath" joints in the figure.
      stowedSword = Bakufu.Attach(joint["katana"], joint["sheath"]);
      katanaPose = new KatanaPose(root.transform, joint);
      // With no body this is the lobby display; the light's culling mask limits it to this
      // figure's layer.
      if (!body)
      {
        Light fill = new GameObject("Toji lobby fill").AddComponent<Light>();
        fill.transform.SetParent(root.transform, false);
        fill.transform.localPosition = new Vector3(0.7f, 2.16f, 1.32f);
        fill.type = LightType.Point;
        fill.range = 3.7f;
        fill.intensity = 2;
        fill.color = new Color(0.85f, 0.91f, 1);
        fill.cullingMask = 1 << gameObject.layer;
        fill.shadows = LightShadows.None;
      }
      // running and the blend buffers exist only with a body, and LateUpdate checks for that
      // before it uses them.
      if (body)
      {
        running = new RunCycle(joint);
        previous = new Quaternion[blendNames.Length];
        from = new Quaternion[blendNames.Length];
        for (int i = 0; i < previous.Length; i++) previous[i] = Quaternion.identity;
        // Starting at 1 makes settle 1 on the first frame, so the first pose shows unblended.
        blendAge = 1;
      }
    }

    /// <summary>
    /// Sets an absolute local rotation, discarding whatever the joint held before.
    /// </summary>
    void R(string name, float x, float y, float z)
    {
      joint[name].localRotation = Quaternion.Euler(x, y, z);
    }
    // Eases from the current orientation by airBlend instead of snapping.
    void AirJoint(string name, float x, float y, float z)
    {
      Transform limb = joint[name];
      limb.localRotation = Quaternion.Slerp(limb.localRotation, Quaternion.Euler(x, y, z), airBlend);
    }

    void LateUpdate()
    {
      // root is null until Start has run.
      if (!root) return;
      if (katanaPose != null) katanaPose.ResetProps();
      clock += Time.deltaTime;
      float pace = body && body.characterMotor ? body.characterMotor.velocity.magnitude : 0;
      // The gait rate is capped at 14 rad/s; pace 5 gives 7 rad/s, and pace 10 or more gives 14.
      step += Time.deltaTime * Mathf.Min(14, pace * 1.4f);
      bool ground = !body || body.characterMotor.isGrounded;
      // land becomes 1 only on the frame of touchdown and reaches 0 after 0.25 s at 4 per second.
      if (ground && !grounded) land = 1;
      grounded = ground;
      land = Mathf.MoveTowards(land, 0, 4 * Time.deltaTime);
      // The stride swing scales with pace up to 6; in the air it is held at 0.24.
      float gait = ground ? Mathf.Sin(step) * Mathf.Clamp01(pace / 6) : 0.24f;
      string move = body ? action : "select";
      // The lobby loops every 9 s: clock%9 of 2.2 gives (2.2-0.7)/3 = 0.5, and the value is held
      // at 0 before 0.7 s and at 1 after 3.7 s.
      float phase = body ? progress : Mathf.Clamp01(((clock % 9f) - 0.7f) / 3f);
      // Defaults for idle and for actions that set no guard or arm values.
      float guard = 0, sword = 0, elbow = -14f, twist = -4f, lean = 6f;
      if (move == "cross" || move.StartsWith("cut"))
      {
        float reach = move == "cross" ? 1 : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(move == "cut2" ? 0.19f : 0.13f, 0.27f, phase));
        guard = 0.77f;
        sword = reach;
        elbow = -72f + 53f * reach;
        twist = (move == "cut1" ? -1 : 1) * (-27f + 72f * reach);
        lean = 6 + 12 * reach;
      }
      if (move == "spear")
      {
        guard = 0.91f;
        sword = 1;
        // thrust runs from 0 at phase 0.25 to 1 at about 0.583; SmoothStep clamps outside that
        // range.
        float thrust = Mathf.SmoothStep(0, 1, (phase - 0.25f) * 3);
        elbow = -8f - 23f * thrust;
        twist = 30f - 21f * thrust;
        lean = 6 + 12 * thrust;
      }
      if (move == "slam")
      {
        // The slam raises over phase 0..0.45, swings over 0.48..0.8 and settles over 0.82..1; at
        // phase 0.64, sword is SmoothStep of 0.5, which is 0.5.
        float raise = Mathf.SmoothStep(0, 1, Mathf.Clamp01(phase / 0.45f));
        sword = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.48f, 0.8f, phase));
        float settle = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.82f, 1, phase));
        guard = 0.48f + 0.52f * raise;
        elbow = -35f - 65f * raise + 87f * sword - 22f * settle;
        lean = 6 - 31 * raise + 65 * sword - 20 * settle;
        twist = -4 - 30 * raise + 64 * sword - 19 * settle;
      }
      // The base pose for every move; the blocks below overwrite single joints for their own move.
      R("torso", lean + land * 10, twist, 0);
      R("head", -lean * 0.72f, 4, 0);
      R("thigh1", -29 * gait - 6 * land, 0, 3);
      R("thigh-1", 29 * gait - 6 * land, 0, -3);
      R("shin1", Mathf.Max(0, 30 * gait) + land * 20, 0, 0);
      R("shin-1", Mathf.Max(0, -30 * gait) + land * 20, 0, 0);
      R("arm1", gait * 14 - guard * 75 + (move == "slam" ? -52 + 100 * sword : 0),
        -guard * 18, 8 - guard * 27 + sword * 36);
      R("fore1", elbow, 0, -guard * 14);
      R("arm-1", -gait * 17 - (move == "slam" ? 65f * (1f - sword) : 0), 0, -9);
      R("fore-1", -17 - land * 8, 0, 0);
      if (move == "dash")
      {
        R("torso", 34, -8, 0);
        R("head", -27, 0, 0);
        R("arm1", 24, 0, 7);
        R("fore1", -69, 0, 0);
      }
      if (move == "slam")
      {
        // stomp ramps up over phase 0.7..0.8 and fall drops over 0.82..0.945, so lunge peaks at 1
        // between 0.8 and 0.82.
        float stomp = Mathf.Clamp01((phase - 0.7f) * 10);
        float fall = 1 - Mathf.SmoothStep(0, 1, (phase - 0.82f) * 8);
        float lunge = stomp * fall;
        R("thigh1", -38f * lunge, 0, 5);
        R("thigh-1", -32f * lunge, 0, -7);
        R("shin1", 67 * lunge, 0, 0);
        R("shin-1", 60 * lunge, 0, 0);
      }
      // Hands and props are rewritten every frame, so nothing that KatanaPose or the soul moves
      // set carries over.
      R("hand1", 0, 0, 0);
      R("hand-1", 0, 0, 0);
      R("sheath", 63, 0, -12);
      R("spear", 67, 0, -17);
      R("katana", 75, 0, 4);
      R("staff", 67, 0, 18);
      // The staff links unfold as sword goes from 0 to 1.
      R("staffLink1", 10, 0, -54 + 60 * sword);
      R("staffLink2", -16, 8, 86 - 78 * sword);
      if (move == "slam" && phase >= 0.8f)
      {
        float recoil = Mathf.Sin(Mathf.Clamp01((phase - 0.8f) / 0.18f) * Mathf.PI);
        R("staffLink1", 8, 0, 6 - 17 * recoil);
        R("staffLink2", -6, 4, 8 + 29 * recoil);
      }
      if (body && move == "")
      {
        float wait = Mathf.Sin(clock * 2.15f);
        // The guarded idle fades out as pace rises from 0 to 3.
        float guarded = 1 - Mathf.Clamp01(pace / 3);
        R("torso", lean + 2 * wait * guarded + 15 * land, twist - 5 * guarded, 2f * guarded);
        R("head", -lean * 0.72f - wait * guarded, 6f * guarded, -guarded);
        R("arm1", gait * 14 - 13 * guarded, 0, 10 + 2 * wait * guarded);
        R("fore1", -18 - 16 * guarded, 0, 0);
        R("thigh1", -29 * gait - 32 * land, 0, 3);
        R("thigh-1", 29 * gait - 24 * land, 0, -4);
        R("shin1", Mathf.Max(0, 30 * gait) + 58 * land, 0, 0);
        R("shin-1", Mathf.Max(0, -30 * gait) + 46 * land, 0, 0);
      }
      // Airborne limbs slerp from whatever pose they hold toward the jump pose.
      airBlend = Mathf.MoveTowards(airBlend, ground ? 0 : 1, Time.deltaTime * (ground ? 12 : 8));
      // The jump pose applies only with no action, and fades in at 8 per second and out at 12.
      if (body && move == "" && airBlend > 0)
      {
        // Maps vertical velocity -7..8 to 0..1, so rising speed lifts the knees and arms further.
        float up = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-7, 8, body.characterMotor.velocity.y));
        AirJoint("thigh1", -20 - 34 * up, 3, 8);
        AirJoint("shin1", 30 + 58 * up, 0, 0);
        AirJoint("thigh-1", 12 - 24 * (1 - up), -3, -9);
        AirJoint("shin-1", 25 + 14 * up, 0, 0);
        AirJoint("arm1", -12 - 24 * up, -10, 23 + 13 * (1 - up));
        AirJoint("fore1", -40 - 19 * up, 0, 0);
        AirJoint("arm-1", 15 + 16 * up, 6, -26);
        AirJoint("fore-1", -38, 0, 0);
      }
      // Runs after the procedural pose, so it blends from that pose by its weight; during an
      // action it changes only lower-body tracks.
      if (running != null)
      {
        running.Apply(body, move);
        // Sinks the hips by up to 0.09 after RunCycle has set them, easing back out from phase
        // 0.82 to 0.945.
        if (move == "slam" && phase >= 0.7f)
          joint["hips"].localPosition += Vector3.down * (0.09f * (1f - Mathf.SmoothStep(0, 1, (phase - 0.82f) * 8)));
      }
      if (move == "soulCharge" || move == "soulSlash")
      {
        // For soulSlash, drop falls from 1 to 0 over phase 0.67..1 and rise is 1-drop; for
        // soulCharge, rise grows from 0.45 to 1.
        float drop = move == "soulSlash" ? 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.67f, 1, phase)) : 0;
        float rise = move == "soulCharge" ? Mathf.Lerp(0.45f, 1, phase) : 1 - drop;
        R("torso", 8 + 20 * drop, -23 * rise + 28 * drop, 0);
        R("arm1", 18 * rise - 90 * drop, -8, 15);
        R("fore1", -97 * rise - 8 * drop, 0, -8);
        R("katana", 35, -16, 65 - 120 * drop);
        R("hand1", -8 * drop, 0, 8);
        R("arm-1", -40 * rise + 14 * drop, 0, -16);
        R("fore-1", -64, 0, 0);
      }
      if (move == "select")
      {
        float sway = Mathf.Sin(clock * 1.55f);
        R("hips", 0, -12, 0);
        R("torso", 5 + sway, 18, -2);
        R("head", -3 - sway, -9, 1);
        R("thigh1", -6, 5, 6);
        R("shin1", 10, 0, 0);
        R("thigh-1", 2, -7, -5);
        R("shin-1", 4, 0, 0);
        R("arm-1", 5, 0, -9);
        R("fore-1", -21, 0, 0);
      }
      if (body)
      {
        // A new action blends in from the pose last held.
        if (move != previousMove)
        {
          // Snapshots the last shown pose so the new action starts blending from it.
          Array.Copy(previous, from, previous.Length);
          blendAge = 0;
          previousMove = move;
        }
        blendAge += Time.deltaTime;
        // The blend lasts 0.072 s; cut moves may settle sooner once phase/0.17 is larger, and
        // cross and spear snap at once.
        float settle = Mathf.Clamp01(blendAge / 0.072f);
        bool cut = move.StartsWith("cut");
        if (cut) settle = Mathf.Max(settle, Mathf.Clamp01(phase / 0.17f));
        if (move == "cross" || move == "spear") settle = 1;
        for (int i = 0; i < blendNames.Length; i++)
        {
          Transform limb = joint[blendNames[i]];
          // Storing the blended output means a later change of action starts from what was
          // actually shown.
          previous[i] = Quaternion.Slerp(from[i], limb.localRotation, settle);
          limb.localRotation = previous[i];
        }
      }
      // In the lobby move is always "select", so Animate and body.attackSpeed are never reached
      // without a body.
      bool held = move == "select" || katanaPose.Animate(move, phase, body.attackSpeed, running);
      if (move == "select") katanaPose.LobbyGuard();
      // When KatanaPose holds the pose, its result replaces previous so that the next blend starts
      // from it.
      if (held && body)
        for (int i = 0; i < blendNames.Length; i++)
          previous[i] = joint[blendNames[i]].localRotation;
      // Each knee cloth turns half as far as its shin.
      joint["kneeCloth1"].localRotation = Quaternion.Slerp(Quaternion.identity, joint["shin1"].localRotation, 0.5f);
      joint["kneeCloth-1"].localRotation = Quaternion.Slerp(Quaternion.identity, joint["shin-1"].localRotation, 0.5f);
      // The spear joint stays hidden; Projectile shows only a clone of it.
      joint["spear"].gameObject.SetActive(false);
      joint["staff"].gameObject.SetActive(move == "slam");
      joint["katana"].gameObject.SetActive(held || move == "cross" || move == "soulCharge" || move == "soulSlash");
      // Reads the katana's activeSelf from the line above, so exactly one of the two swords is
      // shown.
      if (stowedSword) stowedSword.SetActive(!joint["katana"].gameObject.activeSelf);
    }

    /// <summary>
    /// Returns null when there is no spear joint; the clone is activated because the source stays
    /// hidden.
    /// </summary>
    internal Transform Projectile(Transform parent)
    {
      if (!joint.ContainsKey("spear")) return null;
      Transform tip = Instantiate(joint["spear"].gameObject, parent).transform;
      tip.gameObject.SetActive(true);
      return tip;
    }

    /// <summary>
    /// Falls back to one unit above the object when there is no hand joint.
    /// </summary>
    internal Vector3 Hand { get { return joint.ContainsKey("hand1") ? joint["hand1"].position : transform.position + Vector3.up; } }

    /// <summary>
    /// The order here indexes previous and from.
    /// </summary>
    readonly string[] blendNames = { "torso", "head", "arm1", "arm-1", "fore1", "fore-1", "hand1", "hand-1",
      "thigh1", "thigh-1", "shin1", "shin-1" };
    string previousMove = "";

  }
  [Serializable]
  internal class RunTrack { public string joint; public Vector3[] angles; public Vector3[] sprint; }
  /// <summary>
  /// height and sprintHeight give the per-frame hip offset; every track's arrays must be at least
  /// as long as height.
  /// </summary>
  [Serializable]
  internal class RunClip { public RunTrack[] tracks; public float[] height; public float[] sprintHeight; }
  /// <summary>
  /// Plays the captured run or sprint loop on top of the current pose and plants the feet with
  /// FootPlant.
  /// </summary>
  internal sealed class RunCycle
  {
    static RunClip clip;
    readonly Transform[] joints;
    readonly bool[] lowerBody;
    readonly Transform hips;
    readonly Vector3 rest;
    /// <summary>
    /// phase is the 0..1 position in the loop; weight is the blend strength; sprint runs 0..1;
    /// startSteps counts strides since starting; braking is set to 1 on stopping and decays.
    /// </summary>
    float phase, weight, sprint, startSteps, braking;
    bool moving;
    internal float StrideWeight { get { return weight; } }
    /// <summary>
    /// Peaks at 1 when phase is 0.12 and reaches -1 half a cycle later.
    /// </summary>
    internal float SupportBalance { get { return Mathf.Cos(2f * Mathf.PI * (phase - 0.12f)); } }

    readonly FootPlant[] feet = new FootPlant[2];
    internal RunCycle(Dictionary<string, Transform> rig)
    {
      if (clip == null) clip = JsonUtility.FromJson<RunClip>(System.IO.File.ReadAllText(System.IO.Path.Combine(Plugin.Folder, "run.json")));
      hips = rig["hips"];
      // The hips' rest position is captured once; Apply writes the hips absolutely from it every
      // frame.
      rest = hips.localPosition;
      feet[0] = new FootPlant(rig, 1);
      feet[1] = new FootPlant(rig, -1);
      joints = new Transform[clip.tracks.Length];
      lowerBody = new bool[joints.Length];
      for (int i = 0; i < joints.Length; i++)
      {
        string name = clip.tracks[i].joint;
        joints[i] = rig[name];
        lowerBody[i] = name == "hips" || name.StartsWith("thigh") || name.StartsWith("shin") || name.StartsWith("foot");
      }
    }

    internal void Apply(CharacterBody body, string action)
    {
      Vector3 planar = Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up);
      float speed = planar.magnitude;
      // Capping delta at 0.06 s keeps a long frame from jumping the cycle.
      float delta = Mathf.Min(Time.deltaTime, 0.06f);
      bool ground = body.characterMotor.isGrounded;
      // The input must exceed 0.2 in length; copies without authority fall back to a speed above
      // 0.6.
      bool intending = body.inputBank.moveVector.sqrMagnitude > 0.04f || (!body.hasEffectiveAuthority && speed > 0.6f);
      bool walking = ground && intending && speed > 0.3f;
      // Restarts the cycle only when the previous stride has almost faded out.
      if (walking && !moving && weight < 0.12f) { phase = 0.04f; startSteps = 0; }  // first stride strikes
      if (moving && !walking && ground) braking = 1;
      moving = walking;
      // Cycles per second: speed 7 gives 7*7/31, about 1.58, within the range 0.85..3.15.
      float tempo = Mathf.Clamp(speed * (7f / 31f), 0.85f, 3.15f);
      // Moving against the facing plays the loop backwards.
      float facing = Vector3.Dot(planar, body.characterDirection.forward) < -0.3f ? -1 : 1;  // backstep
      if (walking) { phase = Mathf.Repeat(phase + delta * tempo * facing, 1); startSteps += delta * tempo * 2; }
      braking = Mathf.MoveTowards(braking, 0, delta * 3.7f);
      sprint = Mathf.MoveTowards(sprint, body.isSprinting ? 1 : 0, delta * 5);
      // Weight reaches full at speed 2.5, so speed 1.25 targets 0.5; it rises at 7 per second and
      // falls at 4.2.
      float target = walking ? Mathf.InverseLerp(0, 2.5f, speed) : 0;
      if (action == "dash" || action == "slam") target = 0;
      weight = Mathf.MoveTowards(weight, target, delta * (target > weight ? 7f : 4.2f));
      // Falls from 1 to 0 as startSteps reaches 2, which takes one cycle because it grows at twice
      // the tempo.
      float begins = walking ? Mathf.Clamp01(1 - startSteps / 2f) : 0;  // gather before stepping
      // With 20 frames and phase 0.53, position is 10.6, so f=10, t=11 and u=0.6; on the last
      // frame t wraps to 0.
      float position = phase * clip.height.Length;
      int f = (int)position;
      int t = (f + 1) % clip.height.Length;
      float u = position - f;
      // Blends run and sprint height, lowers it during the start, scales it by weight, then
      // subtracts the braking dip.
      hips.localPosition = rest + Vector3.up * ((Mathf.Lerp(Mathf.Lerp(clip.height[f], clip.height[t], u),
        Mathf.Lerp(clip.sprintHeight[f], clip.sprintHeight[t], u), sprint) - begins * 0.045f) * weight - braking * 0.042f);
      for (int i = 0; i < joints.Length; i++)
      {
        // During an action, only the lower body follows the clip.
        if (!lowerBody[i] && action.Length != 0) continue;
        Transform bone = joints[i];
        // The hips and feet blend from identity; other joints blend from the pose already written.
        Quaternion authored = bone == hips || clip.tracks[i].joint.StartsWith("foot") ? Quaternion.identity : bone.localRotation;
        Vector3 angles = Vector3.Lerp(Vector3.Lerp(clip.tracks[i].angles[f], clip.tracks[i].angles[t], u),
          Vector3.Lerp(clip.tracks[i].sprint[f], clip.tracks[i].sprint[t], u), sprint);
        string jointName = clip.tracks[i].joint;
        if (jointName == "torso") angles.x += begins * 13;
        if (jointName == "head") angles.x -= begins * 11;
        if (jointName.StartsWith("shin")) angles.x += begins * 9;
        Quaternion stride = Quaternion.Slerp(authored, Quaternion.Euler(angles), weight);
        // The braking lean in degrees, scaled by braking.
        float brakeLean = jointName == "torso" ? -8 : jointName == "head" ? 6 :
          jointName.StartsWith("thigh") ? -18 : jointName.StartsWith("shin") ? 30 : 0;
        bone.localRotation = stride * Quaternion.Euler(brakeLean * braking, 0, 0);
      }
      // Each foot is planted while its stance runs.
      float planted = walking && facing > 0 && (action.Length == 0 || action.StartsWith("cut")) ? weight : 0;
      feet[0].Apply(phase, planted, body.characterDirection.forward);
      // The second foot runs half a cycle behind the first.
      feet[1].Apply(Mathf.Repeat(phase + 0.5f, 1), planted, body.characterDirection.forward);
    }
    // A stance foot holds its world point against the ground with two-bone IK; lifting
    // releases the anchor.
    sealed class FootPlant
    {
      readonly Transform thigh, shin, foot;
      bool planted;
      Vector3 anchor;
      internal FootPlant(Dictionary<string, Transform> rig, int side)
      {
        // side builds names such as "thigh1" or "thigh-1".
        thigh = rig["thigh" + side]; shin = rig["shin" + side]; foot = rig["foot" + side];
      }
      internal void Apply(float u, float strength, Vector3 forward)
      {
        // The stance is u below 0.24; outside it, or at low strength, the anchor is released.
        if (u >= 0.24f || strength < 0.15f) { planted = false; return; }
        // Re-anchors on a new stance or when the foot has drifted more than 1 unit from the
        // anchor.
        if (!planted || Vector3.Distance(foot.position, anchor) > 1f)
        {
          anchor = foot.position;
          // Casts from 0.35 above the foot down 0.85, so ground up to 0.5 below is found; the
          // anchor sits 0.09 above the hit.
          if (Physics.Raycast(anchor + Vector3.up * 0.35f, Vector3.down, out RaycastHit ground, 0.85f,
            LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            anchor.y = ground.point.y + 0.09f;
          planted = true;
        }
        // settle is 1 until u reaches 0.155 and 0 at 0.24; u=0.2 gives SmoothStep of 0.47, about
        // 0.46.
        float settle = Mathf.SmoothStep(0, 1, Mathf.Clamp01((0.24f - u) / 0.085f));
        Vector3 target = Vector3.Lerp(foot.position, anchor, strength * settle);
        float thighLength = Vector3.Distance(thigh.position, shin.position);
        float shinLength = Vector3.Distance(shin.position, foot.position);
        Vector3 axis = (target - thigh.position).normalized;
        // Keeps the target just inside full reach, so the square root below stays real.
        float leg = Mathf.Clamp(Vector3.Distance(target, thigh.position), 0.1f, thighLength + shinLength - 0.004f);
        // Thigh bends forward; law of cosines fixes the knee along the sagittal bend plane.
        float reach = (thighLength * thighLength - shinLength * shinLength + leg * leg) / (2 * leg);
        Vector3 knee = thigh.position + axis * reach + Vector3.ProjectOnPlane(forward, axis).normalized *
          Mathf.Sqrt(Mathf.Max(0, thighLength * thighLength - reach * reach));
        // The foot's world rotation is restored after its parents turn, so the ankle keeps its
        // orientation.
        Quaternion ankle = foot.rotation;
        // The thigh turns first so the shin lands on the knee; the shin is then aimed from its new
        // position.
        thigh.rotation = Quaternion.FromToRotation(shin.position - thigh.position,
          knee - thigh.position) * thigh.rotation;
        shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, target - shin.position) * shin.rotation;
        foot.rotation = ankle;
      }
    }
  }
}
