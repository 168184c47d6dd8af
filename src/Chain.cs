/*
 * Simulates a sagging chain between two moving points using Verlet integration over 32 points. It
 * draws the chain as 31 stretched oval links, each turned 90° from the one before. Init must run
 * once before Draw, since it creates the link objects. Draw is then called each frame with both
 * endpoints and an age. Early in its age the chain gets extra slack and sags, and by 0.22 it is
 * drawn as a straight line.
 */
using RoR2;
using UnityEngine;
namespace TojiMod {
 public sealed class Chain : MonoBehaviour {
  const int count=32;
  readonly Vector3[] points=new Vector3[count],previous=new Vector3[count];
  readonly Transform[] links=new Transform[count-1];
  static Mesh linkMesh;
  static Material metal;
  Transform tip;
  bool seeded;
  /// <summary>
  /// The oval link mesh is built once and shared by all chains: 10 steps around the loop times 4
  /// around the wire gives 40 vertices and 240 indices. The loop spans about 0 to 1 along z, so a z
  /// scale equal to the segment length fits it to a segment.
  /// </summary>
  public void Init(Rig rig){
   if(!linkMesh){
    Vector3[] vertices=new Vector3[40];
    int[] triangles=new int[240];
    for(int row=0;row<10;row++){
     float outer=row*Mathf.PI*2/10;
     for(int column=0;column<4;column++){
      float inner=column*Mathf.PI*2/4;
      int v=row*4+column,rv=(row+1)%10*4+column,cn=row*4+(column+1)%4,rn=(row+1)%10*4+(column+1)%4;
      vertices[v]=new Vector3(Mathf.Cos(outer)*(.053f+.014f*Mathf.Cos(inner)),Mathf.Sin(inner)*.014f,.5f+Mathf.Sin(outer)*(.5f+.07f*Mathf.Cos(inner)));
      int t=v*6;
      triangles[t]=v;triangles[t+1]=rv;triangles[t+2]=cn;triangles[t+3]=cn;triangles[t+4]=rv;triangles[t+5]=rn;
     }
    }
    linkMesh=new Mesh{vertices=vertices,triangles=triangles};
    linkMesh.RecalculateNormals();
    metal=new Material(Plugin.SurfaceShader){color=new Color(.54f,.56f,.61f)};
    metal.SetFloat("_Metallic",.48f);
   }
   for(int i=0;i<links.Length;i++){
    GameObject link=new GameObject("Link");
    links[i]=link.transform;
    links[i].SetParent(transform,false);
    link.AddComponent<MeshFilter>().sharedMesh=linkMesh;
    link.AddComponent<MeshRenderer>().sharedMaterial=metal;
   }
   // When a rig is given, Draw also places the transform returned by rig.Projectile at the far
   // end, aligned with the chain.
   if(rig)tip=rig.Projectile(transform);
  }
  public void Draw(Vector3 a,Vector3 b,float age){
   // Slack is 0.34 up to age 0.08 and falls to 0 by 0.22. For a 3.1-unit span at full
   // slack, each segment's rest length is 3.1 × 1.34 / 31 ≈ 0.134 instead of 0.1.
   float span=Vector3.Distance(a,b),slack=Mathf.Lerp(.34f,0,Mathf.Clamp01((age-.08f)/.14f)),segment=span*(1+slack)/(count-1);
   // The first call lays points on a straight line with previous equal to points, so the chain
   // starts with no velocity.
   if(!seeded){
    for(int i=0;i<count;i++)previous[i]=points[i]=Vector3.Lerp(a,b,i/(float)(count-1));
    seeded=true;
   }
   // Capping the step keeps a long frame from adding a large jump from gravity.
   float delta=Mathf.Min(Time.deltaTime,.035f);
   for(int i=1;i<count-1;i++){
    Vector3 oldPosition=points[i];
    // Keeping 86% of last frame's motion damps swinging; the endpoints are skipped because they
    // are pinned.
    points[i]+=(points[i]-previous[i])*.86f+Physics.gravity*delta*delta;
    previous[i]=oldPosition;
   }
   // Six relaxation passes with the ends re-pinned each time. A pinned end never moves, so its
   // neighbour gets only half a correction per pass, and the repeated passes close the remaining
   // gap.
   for(int pass=0;pass<6;pass++){
    points[0]=a;
    points[count-1]=b;
    for(int i=0;i<count-1;i++){
     Vector3 segmentVector=points[i+1]-points[i];
     float distance=segmentVector.magnitude;
     if(distance<.0001f)continue;
     Vector3 correction=segmentVector*(1-segment/distance);
     if(i>0)points[i]+=correction*.5f;
     if(i+1<count-1)points[i+1]-=correction*.5f;
    }
   }
   for(int i=0;i<count;i++){
    float d=i/(float)(count-1);
    // Blends toward the straight line by slack × 2.5: 85% simulated at full slack and fully
    // straight at zero slack. The simulation keeps running underneath.
    points[i]=Vector3.Lerp(Vector3.Lerp(a,b,d),points[i],slack*2.5f);
   }
   points[0]=a;points[count-1]=b;
   for(int i=0;i<count-1;i++){
    Vector3 segmentVector=points[i+1]-points[i];
    // A near-zero segment leaves that link in its previous pose instead of feeding LookRotation a
    // zero vector.
    if(segmentVector.sqrMagnitude<.000001f)continue;
    links[i].position=points[i];
    links[i].rotation=Quaternion.LookRotation(segmentVector)*Quaternion.AngleAxis((i%2)*90,Vector3.forward);
    links[i].localScale=new Vector3(1,1,segmentVector.magnitude);
   }
   if(tip){
    tip.position=b;
    tip.rotation=Quaternion.FromToRotation(Vector3.up,(b-a).normalized);
   }
  }
 }
}
