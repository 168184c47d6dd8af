/*
 * Replaces a fighter's hand-held sword with a custom blade and fits a sheath to it. The blade
 * comes from one binary file holding mesh data and an encoded image. It is read once, and the part
 * above the guard is stretched. Attach is the single entry point: its first call tries to load,
 * and later calls reuse the cached meshes and material. If loading fails, it returns null and
 * leaves the original sword alone. Otherwise it swaps the hand mesh, hides the old sheath, and
 * adds a fitted scabbard and a stowed copy of the blade, which it returns.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace TojiMod {
 internal static class Bakufu {
  internal const float LengthScale=1.35f;
  internal const float WidthScale=1.18f;
  // Preserves the hilt attachment located at y=0.043. Scaling across that seam
  // would elongate the hilt into the blade and detach the hand from the grip.
  internal const float GuardY=0.043f;
  /// <summary>
  /// Reports the stretched length only once the blade has loaded, for example 0.77 × 1.35 ≈ 1.04,
  /// and reports 0.77 before loading or after a failed load.
  /// </summary>
  internal static float BladeLength{
   get{return .77f*(blade?LengthScale:1);}
  }
  static Mesh blade,scabbard;
  static Material material;
  /// <summary>
  /// Set before Load runs, so a missing or broken file is tried and logged only once rather than on
  /// every Attach.
  /// </summary>
  static bool attempted;
  /// <summary>
  /// Each entry is one cross-section of the scabbard, ordered from the mouth (x = 0) to the far end
  /// (x = 1.045). x is the distance along the length, y is the centre offset on local x, z is the
  /// half-width and w is the half-depth.
  /// </summary>
  static readonly Vector4[] sections=new Vector4[]{
   new Vector4(0,-.018f,.068f,.032f),
   new Vector4(.075f,-.019f,.067f,.029f),
   new Vector4(.17f,-.024f,.059f,.018f),
   new Vector4(.46f,-.03f,.053f,.017f),
   new Vector4(.75f,-.041f,.041f,.016f),
   new Vector4(.94f,-.058f,.027f,.015f),
   new Vector4(1.045f,-.072f,.014f,.012f)};
  static Vector3 ReadVector(BinaryReader reader){
   return new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
  }
  /// <summary>
  /// File layout: three int32 counts (vertices, indices, image bytes), then per vertex eight floats
  /// (position, normal, uv), then the int32 triangle indices, then the encoded image. The blade
  /// field is assigned last, so Attach only sees a blade once the whole file has been read.
  /// </summary>
  static void Load(){
   string path=Path.Combine(Plugin.Folder,"bakufu.bin");
   using(BinaryReader reader=new BinaryReader(File.OpenRead(path))){
    int vertexCount=reader.ReadInt32(),triangleCount=reader.ReadInt32(),textureBytes=reader.ReadInt32();
    Vector3[] vertices=new Vector3[vertexCount],normals=new Vector3[vertexCount];
    Vector2[] uvs=new Vector2[vertexCount];
    for(int i=0;i<vertexCount;i++){
     vertices[i]=ReadVector(reader);
     normals[i]=ReadVector(reader);
     // Only vertices above the guard are scaled, e.g. y = 0.5 becomes 0.043 + 0.457 × 1.35 ≈ 0.66.
     // Dividing the normal by the same factors keeps it perpendicular to the stretched surface.
     if(vertices[i].y>GuardY){
      vertices[i].y=GuardY+(vertices[i].y-GuardY)*LengthScale;
      vertices[i].x*=WidthScale;
      normals[i]=new Vector3(normals[i].x/WidthScale,normals[i].y/LengthScale,normals[i].z).normalized;
     }
     uvs[i]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
    }
    int[] triangles=new int[triangleCount];
    for(int i=0;i<triangleCount;i++)triangles[i]=reader.ReadInt32();
    // The 2×2 size is only a starting value; LoadImage resizes the texture to the decoded image.
    Texture2D atlas=new Texture2D(2,2,TextureFormat.RGBA32,true);
    // Undecodable bytes make LoadImage return false, and the throw sends Attach into its logged
    // fallback.
    if(!ImageConversion.LoadImage(atlas,reader.ReadBytes(textureBytes)))throw new InvalidDataException("Bakufu atlas");
    material=new Material(Plugin.SurfaceShader){mainTexture=atlas};
    material.SetColor("_Color",Color.white);
    material.SetFloat("_SpecularStrength",.24f);
    material.SetFloat("_Smoothness",.32f);
    blade=new Mesh{name="Bakufu",vertices=vertices,normals=normals,uv=uvs,triangles=triangles};
   }
  }
  /// <summary>
  /// Makes a hollow shell from two passes over the sections. Rings 0–6 trace the outer wall from
  /// the far end to the mouth, and rings 7–13 trace the inner wall from the mouth back, inset by
  /// 0.003. The inner far ring sits 0.004 nearer the mouth, and both far ends are closed with fans.
  /// </summary>
  static Mesh MakeScabbard(){
   int rings=sections.Length*2,ringVertices=24;
   Vector3[] vertices=new Vector3[rings*ringVertices];
   Vector2[] uvs=new Vector2[vertices.Length];
   List<int> triangles=new List<int>();
   // Every vertex shares this one UV, so the whole scabbard samples a single point of
   // Surface.Material's texture.
   Vector2 uv=Surface.Shapes["sheath"].uv[0];
   for(int ring=0;ring<rings;ring++){
    bool inner=ring>=sections.Length;
    int section=inner?ring-sections.Length:sections.Length-1-ring;
    Vector4 s=sections[section];
    float inset=inner?.003f:0;
    float along=s.x-(inner&&section==sections.Length-1?.004f:0);
    for(int i=0;i<ringVertices;i++){
     float angle=Mathf.PI*2*i/ringVertices,sine=Mathf.Sin(angle),cosine=Mathf.Cos(angle);
     int v=ring*ringVertices+i;
     // The square root of |sin| and |cos| gives a boxy outline. At 45° a point sits at 84% of the
     // half-extent, against 71% for an ellipse.
     vertices[v]=new Vector3(
      s.y+(s.z-inset)*Mathf.Sign(sine)*Mathf.Sqrt(Mathf.Abs(sine)),
      .02f-along,
      (s.w-inset)*Mathf.Sign(cosine)*Mathf.Sqrt(Mathf.Abs(cosine)));
     uvs[v]=uv;
     // The last ring has no ring after it, so it adds vertices but no side quads.
     if(ring==rings-1)continue;
     int next=ring*ringVertices+(i+1)%ringVertices;
     triangles.AddRange(new[]{v,next,v+ringVertices,next,next+ringVertices,v+ringVertices});
    }
   }
   int tipRing=(rings-1)*ringVertices;
   // Fans opposite in winding close ring 0 and the last ring; the fan starts at index 1 so each
   // triangle uses three distinct vertices.
   for(int i=1;i<ringVertices-1;i++)triangles.AddRange(new[]{0,i+1,i,tipRing,tipRing+i,tipRing+i+1});
   Mesh mesh=new Mesh{name="Fitted Bakufu saya",vertices=vertices,uv=uvs,triangles=triangles.ToArray()};
   mesh.RecalculateNormals();
   return mesh;
  }
  /// <summary>
  /// Unparented-local SetParent leaves the child at the parent's origin with identity rotation, and
  /// the layer is copied so the display renders with its parent.
  /// </summary>
  static Transform Display(Transform parent,string name,Mesh mesh,Material mat){
   GameObject display=new GameObject(name);
   display.layer=parent.gameObject.layer;
   display.transform.SetParent(parent,false);
   display.AddComponent<MeshFilter>().sharedMesh=mesh;
   display.AddComponent<MeshRenderer>().sharedMaterial=mat;
   return display.transform;
  }
  internal static GameObject Attach(Transform handSword,Transform sheath){
   if(!attempted){
    attempted=true;
    try{Load();}catch(Exception error){Debug.LogWarning("Bakufu unavailable, using original katana. "+error.Message);}
   }
   if(!blade)return null;
   handSword.GetComponent<MeshFilter>().sharedMesh=blade;
   handSword.GetComponent<MeshRenderer>().sharedMaterial=material;
   if(!scabbard)scabbard=MakeScabbard();
   Display(sheath,"Bakufu scabbard",scabbard,Surface.Material);
   // The original sheath mesh is hidden rather than removed; the fitted scabbard added just above
   // replaces it visually.
   sheath.GetComponent<MeshRenderer>().enabled=false;
   Transform stowed=Display(sheath,"Stowed Bakufu",blade,material);
   // Flipped so the blade points into the scabbard. The guard at 0.043 lands at 0.071 − 0.043 =
   // 0.028, just above the mouth at y = 0.02.
   stowed.localRotation=Quaternion.AngleAxis(180,Vector3.right);
   stowed.localPosition=Vector3.up*.071f;
   return stowed.gameObject;
  }
 }
}
