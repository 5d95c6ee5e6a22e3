/*
 * Defines a door record that Unity Netcode sends by copying its bytes, and a helper that scales
 * the emissive colour of matching head materials. The record compares all seven fields for
 * equality, but its hash mixes only Door, WeldId, Status and Integrity, which still gives equal
 * records equal hashes. The emissive helper finds its materials once at construction, then
 * rewrites their colour through property blocks on each Apply.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.HighDefinition;
using ObnoTec.Shared;
namespace BrataVex { internal struct Type05DoorRecord:INetworkSerializeByMemcpy,IEquatable<Type05DoorRecord>{public NetworkBehaviourReference Door;public NetworkBehaviourReference Twin;public int WeldId;public byte Status;public ushort Integrity;public ushort MaxIntegrity;public Vector3 Seam;public bool Equals(Type05DoorRecord other){return Door.Equals(other.Door)&&Twin.Equals(other.Twin)&&WeldId==other.WeldId&&Status==other.Status&&Integrity==other.Integrity&&MaxIntegrity==other.MaxIntegrity&&Seam.Equals(other.Seam);}public override bool Equals(object obj){return obj is Type05DoorRecord&&Equals((Type05DoorRecord)obj);}public override int GetHashCode(){return((((Door.GetHashCode()*397)^WeldId)*397)^Status*31)^Integrity;}} internal sealed class Type05EyeEmissive { private const string HeadMaterialToken = "Head_Default"; private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor"); private readonly Slot[] _slots; private float _appliedScale = -1f; private static MaterialPropertyBlock _scratch; private struct Slot { public Renderer Renderer; public int Index; public Color BaseEmissive; }
   /// <summary>
   /// Keeps a slot for each shared material of every non-null renderer that has _EmissiveColor and
   /// whose name contains the head token in any case. Each slot stores the material index and
   /// original emissive colour. With null or no matching renderers the array is empty and Apply
   /// does nothing.
   /// </summary>
   public Type05EyeEmissive(Renderer[] renderers){List<Slot> list=new List<Slot>(2);if(renderers!=null){for(int i=0;i<renderers.Length;i++){Renderer renderer=renderers[i];if(renderer==null){continue;}Material[] sharedMaterials=renderer.sharedMaterials;for(int j=0;j<sharedMaterials.Length;j++){Material material=sharedMaterials[j];if(material==null||!material.HasProperty(EmissiveColorId)||material.name.IndexOf(HeadMaterialToken,StringComparison.OrdinalIgnoreCase)<0){continue;}list.Add(new Slot{Renderer=renderer,Index=j,BaseEmissive=material.GetColor(EmissiveColorId)});}}}_slots=list.ToArray();}
   /// <summary>
   /// Returns early when the scale equals the last one applied; _appliedScale starts at -1, so the
   /// first other value writes. Each slot's existing block is read first so its other overrides
   /// survive. Colour is base times scale with base alpha kept, so base (2,1,0,1) at 0.5 gives
   /// (1,0.5,0,1). The scratch block is static and shared by all instances.
   /// </summary>
   public void Apply(float scale){if(_slots.Length==0||scale.Equals(_appliedScale)){return;}_appliedScale=scale;if(_scratch==null){_scratch=new MaterialPropertyBlock();}for(int i=0;i<_slots.Length;i++){Slot slot=_slots[i];if(slot.Renderer==null){continue;}slot.Renderer.GetPropertyBlock(_scratch,slot.Index);Color final=slot.BaseEmissive*scale;final.a=slot.BaseEmissive.a;_scratch.SetColor(EmissiveColorId,final);slot.Renderer.SetPropertyBlock(_scratch,slot.Index);}}}}
