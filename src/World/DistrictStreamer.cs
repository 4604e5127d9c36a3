/*
 * Shows and hides district roots by the player's distance to each district's edge, rechecked every
 * half second; Add registers districts and Update toggles them.
 */
using UnityEngine;
using System.Collections.Generic;
namespace Ancient.World {
public class DistrictStreamer : MonoBehaviour {
 public Transform Player;
 public float LoadDistance=140f,UnloadMargin=25f;
 public readonly List<District> Districts=new List<District>();
 float _timer;
 public class District{public string Name;public GameObject Root;public Vector3 Center;public float Radius;}
 public District Add(string name,Transform parent,Vector3 center,float radius){var go=new GameObject("District: "+name);go.transform.SetParent(parent,false);var d=new District{Name=name,Root=go,Center=center,Radius=radius};Districts.Add(d);return d;}
 public int LoadedCount{get{int n=0;foreach(var d in Districts) if(d.Root.activeSelf)n++;return n;}}
 /// <summary>
 /// With the defaults a district loads under 140 and unloads only past 165, so it does not flicker
 /// near a single threshold; for example, a center 200 away with radius 50 gives 150, so an
 /// inactive district stays off.
 /// </summary>
 void Update(){if(!Player)return;_timer-=Time.deltaTime;if(_timer>0)return;_timer=.5f;foreach(var d in Districts){float dist=Vector3.Distance(Player.position,d.Center)-d.Radius;if(!d.Root.activeSelf&&dist<LoadDistance)d.Root.SetActive(true);else if(d.Root.activeSelf&&dist>LoadDistance+UnloadMargin)d.Root.SetActive(false);}}
}
}
