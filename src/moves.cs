/*
 * Defines the melee moves as entity states that share a base for posing the rig and applying
 * authority-only effects. A charged draw grows an arc cue while its key is held. On release it
 * passes charge and direction to a dash state, which serializes them so every copy cuts along the
 * same path. A three-step cut cycles its step through the Fighter component's combo and lastCut
 * fields. Its third step can carry the fighter past enemies it hit. Damage, teleports and velocity
 * changes happen only on the authority, while poses, trails and sounds run on every copy.
 */
using EntityStates;
using RoR2;
using UnityEngine;
namespace TojiMod {
 public abstract class Move:BaseSkillState {
  protected Rig rig;
  protected float duration;
  protected string pose;
  protected Fighter fighter;
  /// <summary>
  /// Rig may be absent, which Pose tolerates. Fighter is required, and every move starts by calling
  /// CancelLaunch on it.
  /// </summary>
  public override void OnEnter(){base.OnEnter();rig=characterBody.modelLocator.modelTransform.GetComponent<Rig>();fighter=GetComponent<Fighter>();fighter.CancelLaunch();}
  protected void Pose(string name,float progress){if(rig){rig.action=name;rig.progress=Mathf.Clamp01(progress);}}
  public override void OnExit(){if(rig)rig.action="";base.OnExit();}
  protected void End(){if(isAuthority)outer.SetNextStateToMain();}
  /// <summary>
  /// Copies without authority get a default result with a hit count of zero, so callers reading it
  /// there see no hits.
  /// </summary>
  protected BlastAttack.Result Burst(Vector3 pos,float power,float radius){
   if(!isAuthority)return default(BlastAttack.Result);
   return new BlastAttack{attacker=gameObject,inflictor=gameObject,position=pos,baseDamage=damageStat*power,baseForce=0,radius=radius,
    teamIndex=GetTeam(),crit=RollCrit(),procCoefficient=1,falloffModel=BlastAttack.FalloffModel.None,attackerFiltering=AttackerFiltering.NeverHitSelf}.Fire();
  }
  /// <summary>
  /// Briefly ungrounding the motor stops ground snapping from cancelling the new velocity.
  /// </summary>
  protected void Fly(Vector3 velocity){if(isAuthority){characterMotor.Motor.ForceUnground(.1f);characterMotor.velocity=velocity;}}
  public override InterruptPriority GetMinimumInterruptPriority(){return InterruptPriority.PrioritySkill;}
 }
 public class ChargeDraw:Move {
  const float FullChargeTime=1.2f,readyTime=.2f;
  /// <summary>
  /// A value of −1 means not yet released. Otherwise it holds the fixedAge when the key was first
  /// seen up, so charge reflects that moment. A tap at 0.05 s still waits until 0.2 s and gives a
  /// charge of 0.05 / 1.2 ≈ 0.04.
  /// </summary>
  float releaseAge=-1;
  LineRenderer cue;
  public override void OnEnter(){
   base.OnEnter();Pose("cutCharged",0);
   cue=FX.Line("Bakufu charge",new Color(.77f,.66f,1,.9f),.029f,25);
  }
  public override void Update(){
   base.Update();float charge=Mathf.Clamp01(age/FullChargeTime);
   // The pose rises to 0.45 over the first 0.2 s, then follows charge from 0.45 toward 0.62. At
   // 0.2 s charge is already 0.167, so the pose steps to about 0.478.
   Pose("cutCharged",age<readyTime?.45f*age/readyTime:Mathf.Lerp(.45f,.62f,charge));
   if(!cue||!rig)return;
   // The cue has 2 to 25 points spaced 15° apart. At full charge the 25 points close a full circle
   // of radius 0.27 around the hand, in the plane of the character's right and world up.
   Vector3 focus=rig.Hand;float radius=Mathf.Lerp(.11f,.27f,charge);int points=1+Mathf.Max(1,Mathf.RoundToInt(charge*24));
   cue.positionCount=points;
   for(int i=0;i<points;i++){float angle=i*Mathf.PI/12;cue.SetPosition(i,focus+radius*(transform.right*Mathf.Cos(angle)+Vector3.up*Mathf.Sin(angle)));}
  }
  public override void FixedUpdate(){
   base.FixedUpdate();
   if(!isAuthority)return;
   if(releaseAge<0&&!IsKeyDownAuthority())releaseAge=fixedAge;
   if(releaseAge>=0&&fixedAge>=readyTime){
    Vector3 direction=GetAimRay().direction;
    // On the ground the aim is flattened, falls back to facing when aimed straight up or down, and
    // is then laid onto the ground plane so the dash follows slopes. In the air the raw aim is
    // kept.
    if(isGrounded){Vector3 flat=Vector3.ProjectOnPlane(direction,Vector3.up);if(flat.sqrMagnitude<.001f)flat=characterDirection.forward;direction=Vector3.ProjectOnPlane(flat,characterMotor.Motor.GroundingStatus.GroundNormal);}
    outer.SetNextState(new ReleaseDraw{charge=Mathf.Clamp01(releaseAge/FullChargeTime),direction=direction.normalized});
   }
  }
  public override void OnExit(){if(cue)Object.Destroy(cue.gameObject);base.OnExit();}
 }
 public class ReleaseDraw:Move {
  /// <summary>
  /// ReleaseDraw ends at 0.28 s, which equals wind + recovery.
  /// </summary>
  const float wind=.09f,recovery=.19f;
  internal float charge;
  internal Vector3 direction;
  bool fired;
  /// <summary>
  /// SetNextState is called on the authority only, so charge and direction must travel with the
  /// state for other copies to match.
  /// </summary>
  public override void OnSerialize(UnityEngine.Networking.NetworkWriter writer){base.OnSerialize(writer);writer.Write(charge);writer.Write(direction);}
  public override void OnDeserialize(UnityEngine.Networking.NetworkReader reader){base.OnDeserialize(reader);charge=reader.ReadSingle();direction=reader.ReadVector3();}
  public override void OnEnter(){base.OnEnter();Pose("cutCharged",.63f);}
  public override void Update(){
   base.Update();
   // Kept below 0.8 so the moment of firing shows as a distinct step to 0.8.
   if(!fired)Pose("cutCharged",Mathf.Lerp(.63f,.799f,age/wind));
   else Pose("cutCharged",Mathf.Lerp(.8f,1,(age-wind)/recovery));
  }
  public override void FixedUpdate(){
   base.FixedUpdate();
   if(!fired&&fixedAge>=wind){
    fired=true;Pose("cutCharged",.8f);
    Vector3 start=characterBody.corePosition;
    // Charge 0.5 gives a 10-unit dash, 16.5 × damage and a 6.75 radius, centred halfway along the
    // path, before ClearDistance shortens it.
    float distance=ClearDistance(Mathf.Lerp(6,14,charge));
    Vector3 end=start+direction*distance;
    if(isAuthority){
     new BlastAttack{attacker=gameObject,inflictor=gameObject,position=(start+end)*.5f,baseDamage=damageStat*Mathf.Lerp(9,24,charge),radius=Mathf.Lerp(4.5f,9,charge),
      teamIndex=GetTeam(),crit=RollCrit(),procCoefficient=1,falloffModel=BlastAttack.FalloffModel.None,losType=BlastAttack.LoSType.NearestHit,attackerFiltering=AttackerFiltering.NeverHitSelf}.Fire();
     KinematicCharacterController.KinematicCharacterMotor motor=characterMotor.Motor;
     // Teleports the motor with interpolation bypassed instead of moving it by velocity.
     motor.SetPosition(motor.TransientPosition+direction*distance,true);
    }
    FX.SoulTrail(start,end);FX.CutArc(end,direction,2,1);FX.Sound(gameObject,5);
   }
   if(fixedAge>=wind+recovery)End();
  }
  /// <summary>
  /// Sweeps the character capsule against world geometry. Only surfaces facing against the motion
  /// count, and the dash stops 0.035 short of the nearest one, so a wall 8 units ahead gives 7.965.
  /// </summary>
  float ClearDistance(float distance){
   CapsuleCollider capsule=characterMotor.Motor.Capsule;
   Vector3 center=capsule.transform.TransformPoint(capsule.center),offset=capsule.transform.up*Mathf.Max(0,capsule.height*.5f-capsule.radius);
   foreach(RaycastHit h in Physics.CapsuleCastAll(center+offset,center-offset,capsule.radius,direction,distance,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
    if(Vector3.Dot(h.normal,direction)<-.025f)distance=Mathf.Min(distance,Mathf.Max(0,h.distance-.035f));
   return distance;
  }
 }
 public class Cut:Move {
  int index;
  bool fired,remoteImpact;
  int contactFrame=-1;
  float drawContactAge=-1;
  Vector3 direction;
  Vector3 passDirection;
  float travelRemaining;
  BlastAttack.Result passHits;
  public override void OnEnter(){
   // A gap of more than 1.1 s since the last cut restarts at step 0. Otherwise the stored step is
   // used, and the next one is stored wrapping after 2.
   base.OnEnter();index=Time.time-fighter.lastCut>1.1f?0:fighter.combo;fighter.combo=(index+1)%3;fighter.lastCut=Time.time;
   // Attack speed is floored at 0.1 so duration stays bounded; at attack speed 2 a light cut lasts
   // 0.1475 s.
   duration=(index==2?.49f:.295f)/Mathf.Max(.1f,attackSpeedStat);
   direction=GetAimRay().direction;
   Pose("cut"+index,0);
  }
  /// <summary>
  /// Plays the hit sound once per cut no matter how often it is called.
  /// </summary>
  internal void RemoteImpact(){
   if(remoteImpact)return;
   remoteImpact=true;
   FX.Sound(gameObject,4);
  }
  /// <summary>
  /// The fraction of the duration at which damage lands for each step.
  /// </summary>
  internal float ContactPhase{get{return index==0?.28f:index==1?.34f:.8f;}}
  public override void Update(){
   base.Update();
   if(index==2){
    // Hold the held cast pose at damage; the decisive follow-through only begins after the impact.
    float contactDuration=Mathf.Ceil(duration*ContactPhase/Time.fixedDeltaTime)*Time.fixedDeltaTime;
    // The render age of the first frame after the hit anchors the follow-through, which runs from
    // the phase to 1 over the remaining time; Max keeps the range non-empty.
    if(fired&&drawContactAge<0)drawContactAge=age;
    float progress=fired?Mathf.Lerp(ContactPhase,1,Mathf.InverseLerp(drawContactAge,Mathf.Max(duration,drawContactAge+.001f),age)):Mathf.Min(ContactPhase-.001f,age/contactDuration*ContactPhase);
    Pose("cut2",progress);
   }
   else if(rig) Pose("cut"+index,fired?(Time.frameCount==contactFrame?ContactPhase:Mathf.Max(ContactPhase,age/duration)):Mathf.Min(age/duration,ContactPhase-.001f));
  }
  public override void FixedUpdate(){
   base.FixedUpdate();
   float progress=fixedAge/duration;bool contact=!fired&&progress>=ContactPhase;
   Pose("cut"+index,contact?ContactPhase:progress);
   if(contact){// Damage lands on the released pose, before the follow-through recovery.
    fired=true;contactFrame=Time.frameCount;
    // Light cuts hit 2.6 units ahead with 4.5 × damage in a 4.81 radius; the finisher hits 4.55
    // ahead with 9 × damage in a 6.5 radius.
    Vector3 impactPos=characterBody.corePosition+direction*(index==2?4.55f:2.6f);
    BlastAttack.Result result=Burst(impactPos,index==2?9:4.5f,index==2?6.5f:4.81f);
    if(index==2&&isAuthority)BeginPass(result);
    FX.CutArc(characterBody.corePosition,direction,index,attackSpeedStat);
    // Copies without authority always play sound 5 here and get the hit sound through
    // RemoteImpact.
    FX.Sound(gameObject,isAuthority&&result.hitCount>0?4:5);
   }
   // The carry runs one fixed step after BeginPass sets it, and is cleared so it happens once.
   if(travelRemaining>0&&isAuthority){AdvancePastTarget(travelRemaining);travelRemaining=0;}
   if(progress>=1)End();
  }
  /// <summary>
  /// Enemies count if they lie ahead (along ≥ −0.1) and within both radii plus 1 sideways. Travel
  /// is along + both radii + 1.8, capped at 12, taking the largest across hit points. A target 3
  /// ahead with radii 0.5 and 1 gives 6.3. With no such target the fighter lunges at 34 along the
  /// aim; otherwise velocity is zeroed before the carry.
  /// </summary>
  void BeginPass(BlastAttack.Result result){
   passDirection=direction;
   if(isGrounded&&Mathf.Abs(direction.y)<.65f)passDirection=Vector3.ProjectOnPlane(direction,characterMotor.Motor.GroundingStatus.GroundNormal).normalized;
   if(passDirection.sqrMagnitude<.5f)passDirection=direction;
   passHits=result;
   if(result.hitCount>0)
    foreach(BlastAttack.HitPoint p in result.hitPoints){
     HurtBox hurt=p.hurtBox;
     if(!hurt||!hurt.healthComponent)continue;
     CharacterBody target=hurt.healthComponent.body;
     if(!target)continue;
     Vector3 offset=target.corePosition-characterBody.corePosition;
     float along=Vector3.Dot(offset,passDirection);
     Vector3 lateral=offset-passDirection*along;
     if(isGrounded)lateral.y=0;
     if(along<-.1f||lateral.magnitude>target.radius+characterBody.radius+1)continue;
     travelRemaining=Mathf.Max(travelRemaining,Mathf.Min(12,along+target.radius+characterBody.radius+1.8f));
    }
   if(travelRemaining<=0)Fly(direction*34);else Fly(Vector3.zero);
  }
  /// <summary>
  /// Sweeps a capsule at 94% radius along the pass on the motor's collidable layers. It ignores its
  /// own colliders, surfaces not facing the motion, and bodies the finisher hit. Anything else
  /// stops the move 0.025 short.
  /// </summary>
  void AdvancePastTarget(float step){
   KinematicCharacterController.KinematicCharacterMotor motor=characterMotor.Motor;
   CapsuleCollider capsule=motor.Capsule;
   Vector3 center=capsule.transform.TransformPoint(capsule.center),up=capsule.transform.up;
   float radius=capsule.radius*.94f;
   Vector3 offset=up*Mathf.Max(0,capsule.height*.5f-capsule.radius);
   float allowed=step;
   RaycastHit[] hits=Physics.CapsuleCastAll(center+offset,center-offset,radius,passDirection,step+.025f,motor.CollidableLayers,QueryTriggerInteraction.Ignore);
   foreach(RaycastHit hit in hits){
    if(hit.collider.transform.IsChildOf(transform)||Vector3.Dot(hit.normal,passDirection)>-.025f)continue;
    CharacterBody body=hit.collider.GetComponentInParent<CharacterBody>(); bool knownTarget=false;
    if(body)foreach(BlastAttack.HitPoint p in passHits.hitPoints)if(p.hurtBox&&p.hurtBox.healthComponent&&p.hurtBox.healthComponent.body==body){knownTarget=true;break;}
    if(!knownTarget)allowed=Mathf.Min(allowed,Mathf.Max(0,hit.distance-.025f));
   }
   motor.SetPosition(motor.TransientPosition+passDirection*allowed,true);
  }
 }
}
