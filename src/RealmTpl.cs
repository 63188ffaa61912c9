/*
 * Pairs a GameObject and a name with bounds B and S; G returns B, or, when Snap is set, B with
 * every axis where S is wider than 0.3 taken from S.
 */
using BepInEx;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.Networking;
namespace FairyRace {
public class RealmTpl {
   public GameObject Go;
   public Bounds B;
   public string Name;
   public Bounds S;
   public bool Snap;
   public Bounds G { get { if(!Snap) return B;
         var p = B.min;   var q = B.max;
         // Axes are checked separately: an S x-size of 0.2 keeps B's x range while a wider y axis
         // still switches.
         if(S.size.x > 0.3f) { p.x = S.min.x; q.x = S.max.x; }
         if(S.size.y > 0.3f) { p.y = S.min.y; q.y = S.max.y; }
         if(S.size.z > 0.3f) { p.z = S.min.z; q.z = S.max.z; }
         var b=new Bounds();
         b.SetMinMax(p,q);   return b; } }
}
}
