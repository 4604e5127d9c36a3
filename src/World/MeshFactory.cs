/*
 * Builds and caches two roof meshes on a one-unit square base, one unit high, through Builder,
 * which collects triangles and quads and on Build turns each face outward with its own flat normal
 * before fan triangulation.
 */
using UnityEngine;
using System.Collections.Generic;
namespace Ancient.World {
public static class MeshFactory {
 static Mesh _gable,_hip;
 /// <summary>
 /// Unity's object check rebuilds the mesh if the cached one was destroyed; otherwise every caller
 /// shares one instance.
 /// </summary>
 public static Mesh GableRoof(){ if(_gable)return _gable; var b=new Builder();
 var a=new Vector3(-.5f,0,-.5f);var c=new Vector3(.5f,0,-.5f);var d=new Vector3(.5f,0,.5f);var f=new Vector3(-.5f,0,.5f);
 var g=new Vector3(-.5f,1,0);var h=new Vector3(.5f,1,0);
 var p1=new Vector3(-.5f,.45f,-.27f);var p2=new Vector3(.5f,.45f,-.27f);var p3=new Vector3(.5f,.45f,.27f);var p4=new Vector3(-.5f,.45f,.27f);
 b.Quad(a,p1,p2,c); b.Quad(p1,g,h,p2); b.Quad(d,p3,p4,f); b.Quad(p3,h,g,p4);
 b.Tri(a,f,p4); b.Tri(a,p4,p1); b.Tri(p1,p4,g); b.Tri(c,p2,p3); b.Tri(c,p3,d); b.Tri(p2,h,p3);
 b.Quad(a,c,d,f);
 _gable=b.Build("GableRoof"); return _gable; }
 public static Mesh HipRoof(){ if(_hip)return _hip; var b=new Builder();
 var a=new Vector3(-.5f,0,-.5f);var c=new Vector3(.5f,0,-.5f);var d=new Vector3(.5f,0,.5f);var f=new Vector3(-.5f,0,.5f);
 var a2=new Vector3(-.25f,1,0);var b2=new Vector3(.25f,1,0);
 b.Quad(a,a2,b2,c);b.Quad(d,b2,a2,f);b.Tri(f,a2,a);b.Tri(c,b2,d);b.Quad(a,c,d,f);
 _hip=b.Build("HipRoof");return _hip; }
 class Builder{
  readonly List<Vector3> _v=new List<Vector3>(), _n=new List<Vector3>();
  readonly List<int> _t=new List<int>();
  readonly List<Vector3[]> _faces=new List<Vector3[]>();
  public void Tri(Vector3 a,Vector3 b,Vector3 c){_faces.Add(new[]{a,b,c});}
  public void Quad(Vector3 a,Vector3 b,Vector3 c,Vector3 d){_faces.Add(new[]{a,b,c,d});}
  public Mesh Build(string name){
   // The reference point averages all face corners with y set to 0.3 so that it sits inside the
   // roof; Max avoids dividing by zero when there are no faces.
   Vector3 ctr=Vector3.zero;int n=0;foreach(var f in _faces)foreach(var v in f){ctr+=v;n++;} ctr/=Mathf.Max(n,1);ctr.y=0.3f;
   foreach(var f in _faces){ var nrm=Vector3.Cross(f[1]-f[0],f[2]-f[0]).normalized; Vector3 cen=Vector3.zero; foreach(var v in f)cen+=v; cen/=f.Length;
    // Faces whose normal points toward that point are flipped, so the base quad at y 0 ends up
    // facing down.
    bool flip=Vector3.Dot(nrm,cen-ctr)<0; if(flip)nrm=-nrm;
    int start=_v.Count; foreach(var v in f){_v.Add(v);_n.Add(nrm);}
    // Fan triangulation turns a quad into two triangles, with the winding reversed when flipped so
    // that front faces match the normal.
    for(int i=1;i<f.Length-1;i++){ if(flip){_t.Add(start);_t.Add(start+i+1);_t.Add(start+i);} else {_t.Add(start);_t.Add(start+i);_t.Add(start+i+1);} }
   }
   var m=new Mesh();m.name=name;m.SetVertices(_v);m.SetNormals(_n);m.SetTriangles(_t,0);m.RecalculateBounds();return m; }
 }
}
}
