/*
 * Sways hair root bones as the head moves: the head's velocity, taken in the head's own space,
 * becomes a clamped and smoothed tilt that is applied on top of each root's rest rotation, which
 * OnEnable records and OnDisable restores.
 */
using UnityEngine;
namespace RepoTeto{
public sealed class TetoHairMotion:MonoBehaviour{public Transform Head;public Transform[] Roots;Quaternion[] rest;Vector3 previous,angle,velocity;
void OnEnable(){if(!Head||Roots==null)return;previous=Head.position;angle=velocity=Vector3.zero;rest=new Quaternion[Roots.Length];for(int i=0;i<Roots.Length;i++)rest[i]=Roots[i]?Roots[i].localRotation:Quaternion.identity;}
void OnDisable(){if(Roots==null||rest==null||rest.Length!=Roots.Length)return;for(int i=0;i<Roots.Length;i++)if(Roots[i])Roots[i].localRotation=rest[i];}
/// <summary>
/// A local speed above 20 units per second clears the sway for that frame instead of swinging the
/// hair; a sideways speed of 2 gives an 8-degree roll, and a speed of 5 gives 20, which is clamped
/// to 12.
/// </summary>
void LateUpdate(){if(!Head||Roots==null)return;if(rest==null||rest.Length!=Roots.Length){OnEnable();return;}float dt=Mathf.Clamp(Time.deltaTime,0.001f,0.05f);Vector3 lv=Head.InverseTransformDirection((Head.position-previous)/dt);previous=Head.position;if(lv.sqrMagnitude>400f){angle=velocity=Vector3.zero;return;}Vector3 target=new Vector3(Mathf.Clamp(-lv.z*4f,-12f,12f),0f,Mathf.Clamp(lv.x*4f,-12f,12f));angle=Vector3.SmoothDamp(angle,target,ref velocity,0.12f,250f,dt);for(int i=0;i<Roots.Length;i++)if(Roots[i])Roots[i].localRotation=rest[i]*Quaternion.Euler(angle);}}
}
