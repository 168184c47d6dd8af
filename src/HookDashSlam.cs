/*
 * Implements three skill states and a static effects helper. Hook casts once on the authority,
 * sends the hit point, victim and victim-local offset to other clients, and draws a chain toward
 * the target. About 0.1 s in, it fires a bullet at a struck victim. After that, holding skill2
 * pulls the user in, and pressing skill1 within 8 units switches to a short cross phase. Dash
 * moves along the input direction under a brief server-side buff. Slam winds up, can dive from the
 * air, and bursts on impact with a size based on the height lost since the highest point.
 */
using System;
using System.Linq;
using BepInEx;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace TojiMod {
public class Hook : Move {
 /// <summary>
 /// point is a world position. offset is local to the victim, so Target follows a moving victim.
 /// hadVictim tells a destroyed victim apart from never having had one.
 /// </summary>
 Vector3 point; Vector3 offset; GameObject victim; bool hit, cross, queued, hadVictim; bool arrived; float crossTime;
 Chain chain; bool receivedCast;
 Vector3 Target { get { return victim ? victim.transform.TransformPoint(offset) : point; } }
 public override void OnEnter() {
  base.OnEnter(); Pose("spear", 0);
  // A client that already received the serialized cast keeps that point. Otherwise the point
  // defaults to 96 units along the aim.
  Ray aim = GetAimRay(); if (isAuthority || !receivedCast) point = aim.GetPoint(96);
  if (isAuthority) { RaycastHit[] hits = Physics.SphereCastAll(aim, .48f, 96, LayerIndex.world.mask | LayerIndex.entityPrecise.mask);
   // The cast results are sorted by distance, so the first hit the loop accepts is the nearest
   // one.
   Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance)); hit = false;
   foreach (RaycastHit h in hits) { HurtBox box = h.collider.GetComponent<HurtBox>();
    // Skips hurtboxes that have no health component, that friendly fire rules block, or that
    // belong to the user. World colliders have no HurtBox and are accepted, so terrain stops the
    // hook.
    if (box && (!box.healthComponent || !FriendlyFireManager.ShouldDirectHitProceed(box.healthComponent, GetTeam()) || box.healthComponent == healthComponent)) continue;
    // A zero point, as reported for colliders already overlapping at the cast start, is replaced
    // by the collider point closest to the aim origin.
    hit = true; point = h.point == Vector3.zero ? h.collider.ClosestPoint(aim.origin) : h.point;
    if (box) { victim = box.healthComponent.gameObject; offset = victim.transform.InverseTransformPoint(point); hadVictim = true; }
    break;
   }
  }
  chain = new GameObject("Inverted Spear chain").AddComponent<Chain>(); chain.Init(rig); FX.Sound(gameObject, 1);
 }
 /// <summary>
 /// The write order here must match the read order in OnDeserialize.
 /// </summary>
 public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write(hit); w.Write(point); w.Write(victim); w.Write(offset); }
 public override void OnDeserialize(NetworkReader reader) { base.OnDeserialize(reader); hit = reader.ReadBoolean(); point = reader.ReadVector3(); victim = reader.ReadGameObject(); offset = reader.ReadVector3(); receivedCast = true; }
 public override void Update() {
  base.Update(); if (!chain) return; Vector3 start = rig ? rig.Hand : characterBody.corePosition;
  // The chain tip moves from the hand to Target over 0.1 s. At age 0.05 it is halfway.
  chain.Draw(start, Vector3.Lerp(start, Target, Mathf.Clamp01(age / .1f)), age);
 }
 public override void FixedUpdate() {
  base.FixedUpdate(); Pose(cross ? "cross" : "spear", cross ? (fixedAge - crossTime) / .28f : fixedAge / .35f);
  // Ends the state when a victim the hook had is destroyed or dead.
  if (hadVictim && (!victim || !victim.GetComponent<HealthComponent>().alive)) { End(); return; }
  // Runs once at 0.1 s, when the chain is drawn fully extended. The extra 1.5 units of range let
  // the bullet reach just past the surface point.
  if (!arrived && fixedAge >= .1f) { arrived = true; if (isAuthority && victim) { Ray aim = GetAimRay(); Vector3 d = Target - aim.origin;
    new BulletAttack { owner = gameObject, weapon = gameObject, origin = aim.origin, aimVector = d.normalized, maxDistance = d.magnitude + 1.5f,
     radius = .5f, damage = damageStat * 12, procCoefficient = 1, isCrit = RollCrit(), falloffModel = BulletAttack.FalloffModel.None,
     smartCollision = true, stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask }.Fire(); } }
  // The cross phase lasts 0.19 s. Velocity is cut to 34% only if the victim is still alive.
  if (cross) { if (fixedAge - crossTime > .19f) { if (isAuthority && victim && victim.GetComponent<HealthComponent>().alive) characterMotor.velocity *= .34f; End(); } return; }
  if (fixedAge < .22f) return;
  // From 0.22 s on, the state ends on a miss, on releasing skill2, or after 2.4 s.
  if (!hit || !inputBank.skill2.down || fixedAge > 2.4f) { End(); return; }
  // queued latches a skill1 press, so an early press still triggers the cross once the user is in
  // range.
  Vector3 delta = Target - characterBody.corePosition; Vector3 v = delta.normalized; queued |= inputBank.skill1.down;
  // A near-zero delta falls back to the aim direction so that v is never zero.
  if (queued && delta.magnitude < 8) { if (v.sqrMagnitude < .01f) v = GetAimRay().direction; cross = true; crossTime = fixedAge; Pose("cross", 0); Fly(v * 51 + Vector3.up * 12);
   // The burst centre is at most 5.2 units ahead of the user.
   Burst(characterBody.corePosition + v * Mathf.Min(5.2f, delta.magnitude), 16, 6.89f); FX.Arc(characterBody.corePosition, v, 2); FX.Sound(gameObject, 0);
  } else if (delta.magnitude > 1.8f) Fly(v * Mathf.Min(62, delta.magnitude / Time.fixedDeltaTime)); else Fly(Vector3.zero);
 }
 /// <summary>
 /// The chain object is separate from the user, so it is destroyed here.
 /// </summary>
 public override void OnExit() { if (chain) Destroy(chain.gameObject); base.OnExit(); }
}
public class Dash : Move {
 Vector3 dir;
 /// <summary>
 /// Falls back to the aim direction when there is no movement input.
 /// </summary>
 public override void OnEnter() { base.OnEnter(); Pose("dash", 0); dir = inputBank.moveVector.sqrMagnitude > .01f ? inputBank.moveVector.normalized : GetAimRay().direction;
  // The buff is added only on the server and lasts 0.24 s, which is longer than the 0.19 s dash.
  if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, .24f); Fly(dir * 49);
 }
 public override void FixedUpdate() { base.FixedUpdate(); if (fixedAge < .19f) Fly(dir * 49); else End(); }
}
public class Slam : Move {
 float top, impact = -1f;
 Vector3 dir;
 bool air, committed;
 public override void OnEnter() { base.OnEnter(); air = !isGrounded; top = characterBody.corePosition.y; dir = GetAimRay().direction; FX.Sound(gameObject, 3); }
 public override void FixedUpdate() {
  // windup is 0.42 / sqrt(attack speed). At attack speed 4 it is 0.21 s. The 0.1 floor caps it
  // near 1.33 s.
  base.FixedUpdate(); float windup = .42f / Mathf.Sqrt(Mathf.Max(.1f, attackSpeedStat)); Pose("slam", impact >= 0 ? .8f + (fixedAge - impact) : fixedAge / windup * .55f);
  if (impact >= 0) { if (fixedAge - impact > .25f) End(); return; }
  // top tracks the highest core height reached during the state. It feeds the impact size.
  Vector3 origin = characterBody.corePosition; top = Mathf.Max(top, origin.y);
  // During the windup the aim keeps updating, and an airborne user is held in place.
  if (fixedAge < windup) { dir = GetAimRay().direction; if (air) Fly(Vector3.zero); return; }
  if (air && !isGrounded) {
   // The direction is fixed once. The check looks for a living enemy within 28 units that the
   // world does not hide.
   if (!committed) { committed = true; dir = GetAimRay().direction; bool enemy = false;
    foreach (RaycastHit h in Physics.SphereCastAll(origin, 1.35f, dir, 28, LayerIndex.entityPrecise.mask)) {
     HurtBox box = h.collider.GetComponent<HurtBox>(); if (box && box.healthComponent && box.healthComponent.alive && box.teamIndex != GetTeam() && !Physics.Linecast(origin, h.point, LayerIndex.world.mask)) { enemy = true; break; } }
    // With no enemy found, the dive is forced downward. A flat aim (1,0,0) becomes (1,-0.48,0)
    // normalized, about (0.90,-0.43,0).
    if (!enemy) dir = new Vector3(dir.x, Mathf.Min(-.48f, dir.y), dir.z).normalized;
   }
   // Impact needs world geometry within 2.7 units or an enemy hurtbox near the front. Otherwise
   // the dive goes on, ending after 3.5 s.
   Fly(dir * 73); bool target = Physics.Raycast(origin, dir, 2.7f, LayerIndex.world.mask);
   if (!target) { foreach (Collider c in Physics.OverlapSphere(origin + dir * 1.3f, 2.3f, LayerIndex.entityPrecise.mask)) { HurtBox h = c.GetComponent<HurtBox>(); if (h && h.teamIndex != GetTeam()) { target = true; break; } } }
   if (!target) { if (fixedAge > 3.5f) End(); return; }
  }
  // Also reached when the state started grounded or the user has landed. Height is clamped to
  // 0–25, so a 25-unit drop gives a burst of 30 + 20 = 50.
  impact = fixedAge; Pose("slam", .8f); float height = Mathf.Clamp(top - origin.y, 0, 25);
  Burst(origin, 30 + height * .8f, 14); FX.Ring(origin - Vector3.up * .7f); FX.Sound(gameObject, 2);
  if (isAuthority) characterMotor.velocity *= .12f;
 }
}
static class FX {
 static Material material;
 /// <summary>
 /// The material is fetched once and cached for later lines.
 /// </summary>
 internal static LineRenderer Line(string name, Color color, float width, int count) {
  if (!material) material = Plugin.Tracer; LineRenderer line = new GameObject(name).AddComponent<LineRenderer>(); line.sharedMaterial = material;
  line.startColor = line.endColor = color; line.startWidth = line.endWidth = width; line.positionCount = count; line.useWorldSpace = true; return line;
 }
 internal static void SoulTrail(Vector3 start, Vector3 end) {
  LineRenderer trail = Line("Soul Unbound", new Color(.78f, .36f, .95f, .85f), .1f, 2); trail.SetPosition(0, start); trail.SetPosition(1, end); trail.endWidth = .018f; UnityEngine.Object.Destroy(trail.gameObject, .18f);
 }
 internal static void Arc(Vector3 pos, Vector3 forward, int i) {
  LineRenderer line = Line("Split soul", new Color(.84f, .93f, 1, .87f), .047f, 22); Vector3 side = Quaternion.LookRotation(forward) * Vector3.right;
  // Draws 22 points over about ±1.6 rad at radius 2.6. Passing i == 1 tilts the arc downward.
  for (int k = 0; k < 22; k++) { float a = (k / 21f - .5f) * 3.2f; line.SetPosition(k, pos + (forward * Mathf.Cos(a) + side * Mathf.Sin(a)) * 2.6f + Vector3.up * Mathf.Sin(a) * (i == 1 ? -.76f : .76f)); }
  line.endWidth = .004f; UnityEngine.Object.Destroy(line.gameObject, .095f);
 }
 internal static void CutArc(Vector3 p, Vector3 aim, int cut, float attackSpeed) {
  LineRenderer line = Line("Katana edge", new Color(.86f, .94f, 1, .7f), .017f, 17); Quaternion rot = Quaternion.LookRotation(aim); float side = cut == 0 ? -1 : 1;
  for (int i = 0; i < 17; i++) { float t = i / 16f, angle = Mathf.Lerp(-.88f, .18f, t) * side;
   Vector3 n = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * (cut == 1 ? 1.31f : 1.12f);
   n.y = (cut == 0 ? .4f : cut == 1 ? .15f : -.08f) + (cut == 0 ? .78f : cut == 1 ? -.12f : -.31f) * (t - .5f);
   line.SetPosition(i, p + rot * (n * 1.3f));
  }
  // Lifetime is 0.07 / attackSpeed, clamped. At attack speed 2 it is 0.035 s.
  line.endWidth = .003f; UnityEngine.Object.Destroy(line.gameObject, Mathf.Clamp(.07f / attackSpeed, .025f, .085f));
 }
 internal static void Ring(Vector3 p) {
  for (int a = 0; a < 12; a++) {
   LineRenderer r = Line("Fracture", new Color(.65f, .55f, .46f), .12f, 6);
   // Makes 12 cracks, 30° apart. Each crack spans 6 points that sweep 0.75 of a step, with length
   // 8 ± 0.45.
   for (int i = 0; i < 6; i++) { float angle = (a + i * .15f) * Mathf.PI / 6, len = 8 + .45f * Mathf.Sin(a * 19 + i * 11); r.SetPosition(i, p + new Vector3(Mathf.Sin(angle) * len, .1f, Mathf.Cos(angle) * len)); }
   UnityEngine.Object.Destroy(r.gameObject, .22f);
  }
  // Emission is disabled, so only the manual Emit calls below spawn particles.
  GameObject dust = new GameObject("Stone dust"); dust.transform.position = p; ParticleSystem s = dust.AddComponent<ParticleSystem>(); s.Stop(); var m = s.main; m.loop = false; m.startLifetime = .34f; m.startSize = .27f; m.startColor = new Color(.61f, .55f, .47f); m.gravityModifier = 2; var e = s.emission; e.enabled = false; s.GetComponent<ParticleSystemRenderer>().sharedMaterial = Plugin.Dust; s.Play();
  // Emits 36 particles 2.4 rad apart, with an outward speed of 12 and an upward speed from 3 to 9.
  for (int a = 0; a < 36; a++) { float angle = a * 2.4f; s.Emit(new ParticleSystem.EmitParams { velocity = new Vector3(Mathf.Sin(angle) * 12, 3 + a % 7, Mathf.Cos(angle) * 12) }, 1); }
  UnityEngine.Object.Destroy(dust, .55f);
 }
 /// <summary>
 /// Passes the numeric kind through to WeaponAudio.Play unchanged.
 /// </summary>
 internal static void Sound(GameObject owner, int kind) { WeaponAudio.Play(owner, kind); }
}
}
