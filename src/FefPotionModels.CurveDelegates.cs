/*
 * Gathers small curve functions that map a parameter, usually 0..1, to a radius, thickness, scale
 * factor or 3D path point, together with holders that turn other curves into one-argument
 * functions and a routine that lofts a pointed, tapered shape between two points. caj keeps one
 * shared instance in tvh and a large set of static delegate slots, all null until assigned, whose
 * signatures match its instance methods. Those methods have no side effects and read only literals
 * and static members of FefPotionModels such as RingY, RingR, StrapThickF78, WandPommel, Smooth01
 * and Bump. cbp and cbq are plain holders: their fields must be set before their methods run,
 * after which vee, vef and veg can be passed on as Func<float, float>. cbr needs its GearMesh
 * field m set first; veh then builds six rings and hands them to m.Loft.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefPotionModels
    {
        /// <summary>
        /// Holds no per-instance state, so the single instance in tvh is enough to reach every
        /// method. Most float methods return values in the thousandths for u in 0..1. The
        /// exceptions are unl, which peaks near 0.07, uyr and uyt, which return unitless factors
        /// between 0.75 and 1, and uyu, vbu and vbv, which depend on RingR or RingY.
        /// </summary>
        [Serializable]
        private sealed class caj
        {
            /// <summary>
            /// Because the field is readonly, this instance is created once during type
            /// initialization and is never replaced. Delegate slots that point at instance methods
            /// can all share it.
            /// </summary>
            public static readonly caj tvh = new caj();
            /// <summary>
            /// Each static slot stays null until something assigns it, and invoking a null slot
            /// throws NullReferenceException. The Func&lt;float, float&gt; slots have the same
            /// shape as the single-parameter float methods below.
            /// </summary>
            public static Func<float, float> tvi;
            public static Func<float, float> tvj;
            public static Func<float, float> tvk;
            public static Func<float, float> tvl;
            public static Func<float, float> tvm;
            public static Func<float, float> tvn;
            public static Func<float, float> tvo;
            public static Func<float, float> tvp;
            public static Func<float, float> tvq;
            public static Func<float, float> tvr;
            public static Func<float, float> tvs;
            public static Func<float, float> tvt;
            /// <summary>
            /// Slots of this two-float-to-float shape fit umh and umk, which take an angle-like
            /// first argument and a second parameter v.
            /// </summary>
            public static Func<float, float, float> tvu;
            public static Func<float, float> tvv;
            public static Func<float, float> tvw;
            public static Func<float, float, float> tvx;
            public static Func<float, float> tvy;
            public static Func<float, float> tvz;
            public static Func<float, float> twa;
            public static Func<float, float> twb;
            public static Func<float, float, Vector3> twc;
            public static Func<float, float, Vector3> twd;
            public static Func<float, float> twe;
            public static Func<float, float, Vector3> twf;
            public static Func<float, float> twg;
            public static Func<float, float> twh;
            public static Func<float, float> twi;
            public static Func<float, float> twj;
            public static Func<float, float> twk;
            public static Func<float, float> twl;
            public static Func<float, float> twm;
            public static Func<float, float> twn;
            public static Func<float, float> two;
            public static Func<float, float> twp;
            public static Func<float, float> twq;
            public static Func<float, float, float> twr;
            public static Func<float, float> tws;
            public static Func<float, float> twt;
            public static Func<float, float> twu;
            public static Func<float, float> twv;
            public static Func<float, float> tww;
            public static Func<float, float> twx;
            public static Func<float, float> twy;
            public static Func<float, float> twz;
            public static Func<float, float> txa;
            public static Func<float, float> txb;
            public static Func<float, float> txc;
            public static Func<float, float> txd;
            public static Func<float, float> txe;
            public static Func<float, float> txf;
            public static Func<float, float> txg;
            public static Func<float, float> txh;
            public static Func<float, float> txi;
            public static Func<float, float> txj;
            public static Func<float, float> txk;
            public static Func<float, float> txl;
            public static Func<float, float> txm;
            public static Func<float, float> txn;
            public static Func<float, float> txo;
            public static Func<float, float> txp;
            public static Func<float, float> txq;
            public static Func<float, float> txr;
            public static Func<float, float> txs;
            public static Func<float, float> txu;
            public static Func<float, float> txv;
            public static Func<float, float> txw;
            public static Func<float, float> txx;
            public static Func<float, float> txy;
            public static Func<float, float> txz;
            public static Func<float, float> tya;
            public static Func<float, float> tyb;
            public static Func<float, float> tyc;
            public static Func<float, float> tyd;
            public static Func<float, float> tye;
            public static Func<float, float> tyf;
            public static Func<float, float> tyg;
            public static Func<float, float> tyh;
            public static Func<float, float> tyi;
            public static Func<float, float> tyj;
            public static Func<float, float> tyk;
            public static Func<float, float> tyl;
            public static Func<float, float> tym;
            public static Func<float, float> tyn;
            public static Func<float, float> tyo;
            public static Func<float, float> typ;
            public static Func<float, float> tyq;
            public static Func<float, float> tyr;
            public static Func<float, float> tys;
            public static Func<float, float> tyt;
            public static Func<float, float> tyu;
            public static Func<float, float> tyv;
            public static Func<float, float> tyw;
            public static Func<float, float> tyx;
            public static Func<float, float> tyy;
            public static Func<float, float> tyz;
            public static Func<float, float> tza;
            /// <summary>
            /// Slots of type Func&lt;float, Vector3&gt; fit the path methods uvl, uvu, uyf, uyk,
            /// uym, uyq and uys.
            /// </summary>
            public static Func<float, Vector3> tzb;
            public static Func<float, float> tzc;
            public static Func<float, float> tzd;
            public static Func<float, Vector3> tze;
            public static Func<float, float> tzf;
            public static Func<float, float> tzg;
            public static Func<float, float> tzh;
            public static Func<float, float> tzi;
            public static Func<float, float> tzj;
            public static Func<float, float> tzk;
            public static Func<float, float> tzl;
            public static Func<float, Vector3> tzm;
            public static Func<float, Vector3> tzn;
            public static Func<float, float> tzo;
            public static Func<float, float> tzp;
            public static Func<float, float> tzq;
            public static Func<float, float> tzr;
            public static Func<float, float> tzs;
            public static Func<float, float> tzt;
            public static Func<float, float> tzu;
            public static Func<float, float> tzv;
            public static Func<float, float> tzw;
            public static Func<float, Vector3> tzx;
            public static Func<float, float> tzy;
            public static Func<float, float> tzz;
            public static Func<float, Vector3> uaa;
            public static Func<float, float> uab;
            public static Func<float, float> uac;
            public static Func<float, Vector3> uad;
            public static Func<float, float> uae;
            public static Func<float, float> uaf;
            public static Func<float, float> uag;
            public static Func<float, float> uah;
            public static Func<float, float> uai;
            public static Func<float, float> uaj;
            public static Func<float, float> uak;
            public static Func<float, float> ual;
            public static Func<float, float> uam;
            public static Func<float, float> uan;
            public static Func<float, float> uao;
            public static Func<float, float> uap;
            public static Func<float, float> uaq;
            public static Func<float, float> uar;
            public static Func<float, float> uas;
            public static Func<Vector2, float> uat;
            public static Func<float, float> uau;
            public static Func<float, float> uav;
            public static Func<float, float> uaw;
            public static Func<float, float> uax;
            public static Func<float, float> uay;
            public static Func<float, float> uaz;
            public static Func<float, float> uba;
            public static Func<float, float> ubb;
            public static Func<float, float> ubc;
            public static Func<float, float> ubd;
            /// <summary>
            /// This slot has the same type as cbp.prof, so a delegate stored here can be assigned
            /// there unchanged.
            /// </summary>
            public static Func<float[], float[], float, float> ube;
            public static Func<float, float> ubf;
            public static Func<float, float> ubg;
            public static Func<float, float> ubh;
            public static Func<float, float> ubi;
            public static Func<float, float> ubj;
            public static Func<float, float> ubk;
            public static Func<float, float> ubl;
            public static Func<float, float> ubm;
            public static Func<float, float> ubn;
            public static Func<float, float> ubo;
            public static Func<float, float> ubp;
            public static Func<float, float> ubq;
            public static Func<float, float> ubr;
            public static Func<float, float> ubs;
            public static Func<float, float> ubt;
            public static Func<float, float> ubu;
            public static Func<float, float> ubv;
            public static Func<float, Vector3> ubw;
            public static Func<float, float> ubx;
            public static Func<float, float> uby;
            public static Func<float, float> ubz;
            public static Func<float, float> uca;
            public static Func<float, float> ucb;
            public static Func<float, float> ucc;
            public static Func<float, float> ucd;
            public static Func<float, float> uce;
            public static Func<float, float> ucf;
            public static Func<float, float> ucg;
            public static Func<float, float> uch;
            public static Func<float, float> uci;
            public static Func<float, float> ucj;
            public static Func<float, float> uck;
            public static Func<float, float> ucl;
            public static Func<float, float, Vector2> ucm;
            public static Func<float, float> ucn;
            public static Func<float, float> uco;
            public static Func<float, float> ucp;
            public static Func<float, float> ucq;
            public static Func<float, float> ucr;
            public static Func<float, float> ucs;
            public static Func<float, float> uct;
            public static Func<float, float> ucu;
            public static Func<float, float> ucv;
            public static Func<float, float> ucw;
            public static Func<float, float> ucx;
            public static Func<float, float> ucy;
            public static Func<float, float> ucz;
            public static Func<float, float> uda;
            public static Func<float, float> udb;
            public static Func<float, float> udc;
            public static Func<float, float> udd;
            public static Func<float, float> ude;
            public static Func<float, float> udf;
            public static Func<float, float> udg;
            public static Func<float, float> udh;
            public static Func<float, float, float, List<Vector2>> udi;
            public static Func<float, float> udj;
            public static Func<float, float> udk;
            public static Func<float, float> udl;
            public static Func<float, float> udm;
            public static Func<float, float> udn;
            public static Func<float, float> udo;
            public static Func<float, float> udp;
            public static Func<float, float> udq;
            public static Func<float, float> udr;
            public static Func<float, float> uds;
            public static Func<float, float> udt;
            public static Func<float, float> udu;
            public static Func<float, float> udv;
            public static Func<float, float> udw;
            public static Func<float, float> udx;
            public static Func<float, float> udy;
            public static Func<float, float> udz;
            public static Func<float, float> uea;
            public static Func<float, float> ueb;
            public static Func<float, float> uec;
            public static Func<float, float> ued;
            public static Func<float, float> uee;
            public static Func<float, float> uef;
            public static Func<float, float> ueg;
            public static Func<float, float> ueh;
            public static Func<float, float> uei;
            public static Func<float, float> uej;
            public static Func<float, float> uek;
            public static Converter<Vector2, Vector2> uel;
            public static Func<float, float> uem;
            public static Func<float, float> uen;
            public static Func<float, float> ueo;
            public static Func<float, float> uep;
            public static Func<float, float> ueq;
            public static Func<float, float> uer;
            public static Func<float, float> ues;
            public static Func<float, float> uet;
            public static Func<float, float> ueu;
            public static Func<float, float> uev;
            public static Func<float, Vector3> uew;
            public static Func<float, float> uex;
            public static Func<float, float> uey;
            public static Func<float, float> uez;
            public static Func<float, float> ufa;
            public static Func<float, float> ufb;
            public static Func<float, float> ufc;
            public static Func<float, float> ufd;
            public static Func<float, Vector3> ufe;
            public static Func<float, float> uff;
            public static Func<float, float> ufg;
            public static Func<float, float> ufh;
            public static Func<float, float> ufi;
            public static Func<float, float> ufj;
            public static Func<float, float> ufk;
            public static Func<float, float> ufl;
            public static Func<float, float> ufm;
            public static Func<float, float> ufn;
            public static Func<float, float> ufo;
            public static Func<float, float> ufp;
            public static Func<float, float> ufq;
            public static Func<float, float> ufr;
            public static Func<float, float> ufs;
            public static Func<float, float> uft;
            public static Func<float, float> ufu;
            public static Func<float, float> ufv;
            public static Func<float, float> ufw;
            public static Func<float, float> ufx;
            public static Func<float, float> ufy;
            public static Func<float, float> ufz;
            public static Func<float, float> uga;
            public static Func<float, float> ugb;
            public static Func<float, float> ugc;
            public static Func<float, float> ugd;
            public static Func<float, float> uge;
            public static Func<float, float> ugf;
            public static Func<float, float> ugg;
            public static Func<float, float> ugh;
            public static Func<float, float> ugi;
            public static Func<float, float> ugj;
            public static Func<float, float> ugk;
            public static Func<float, float> ugl;
            public static Func<Vector2, float> ugm;
            public static Func<float, float> ugn;
            public static Func<float, float> ugo;
            public static Func<float, float> ugp;
            public static Func<float, float> ugq;
            public static Func<float, float> ugr;
            public static Func<float, float> ugs;
            public static Func<float, float> ugt;
            public static Func<float, float> ugu;
            public static Func<float, Vector3> ugv;
            public static Func<float, float> ugw;
            public static Func<float, float> ugx;
            public static Func<float, float, float, float, float> ugy;
            public static Func<float, Vector3> ugz;
            public static Func<float, float> uha;
            public static Func<float, float> uhb;
            public static Func<float, float> uhc;
            public static Func<float, float, Vector3> uhd;
            public static Func<float, float> uhe;
            public static Func<float, float> uhf;
            public static Func<float, float> uhg;
            public static Func<float, float, Vector3> uhh;
            public static Func<float, float> uhi;
            public static Func<float, float> uhj;
            public static Func<float, float> uhk;
            public static Func<float, float> uhl;
            public static Func<float, float> uhm;
            public static Func<float, float> uhn;
            /// <summary>
            /// Func&lt;Vector3, int&gt; is the shape of uye, which sorts a direction into 0 or 1.
            /// </summary>
            public static Func<Vector3, int> uho;
            public static Func<float, Vector3> uhp;
            public static Func<float, float> uhq;
            public static Func<float, float> uhr;
            public static Func<float, float> uhs;
            public static Func<float, float> uht;
            public static Func<float, Vector3> uhu;
            public static Func<float, float> uhv;
            public static Func<float, Vector3> uhw;
            public static Func<float, float> uhx;
            public static Func<float, float> uhy;
            public static Func<float, float> uhz;
            public static Func<float, Vector3> uia;
            public static Func<float, float> uib;
            public static Func<float, Vector3> uic;
            public static Func<float, float> uie;
            public static Func<float, float> uif;
            public static Func<float, float> uig;
            public static Func<float, float> uih;
            public static Func<float, float> uii;
            public static Func<float, float> uij;
            public static Func<float, float> uik;
            public static Func<float, float> uil;
            public static Func<float, float> uim;
            public static Func<float, float> uin;
            public static Func<float, float> uio;
            public static Func<float, float> uip;
            public static Func<float, float> uiq;
            public static Func<float, Vector3> uir;
            public static Func<float, float> uis;
            public static Func<float, float> uit;
            public static Func<float, float> uiu;
            public static Func<float, float> uiv;
            public static Func<float, float> uiw;
            public static Func<float, float> uix;
            public static Func<float, float> uiy;
            public static Func<float, float> uiz;
            public static Func<float, float> uja;
            public static Func<float, float> ujb;
            public static Func<float, float> ujc;
            public static Func<float, float> ujd;
            public static Func<float, float> uje;
            public static Func<float, float> ujf;
            public static Func<float, float> ujg;
            public static Func<float, Vector3> ujh;
            public static Func<float, float> uji;
            public static Func<float, float> ujj;
            public static Func<float, float> ujk;
            public static Func<float, Vector3> ujl;
            public static Func<float, float> ujm;
            public static Func<float, float> ujn;
            public static Func<float, float> ujo;
            public static Func<float, Vector3> ujp;
            public static Func<float, float> ujq;
            public static Func<float, float> ujr;
            public static Func<float, float> ujs;
            public static Func<float, float> ujt;
            public static Func<float, float> uju;
            public static Func<float, Vector3> ujv;
            public static Func<float, float> ujw;
            public static Func<float, float> ujx;
            public static Func<float, float> ujy;
            public static Func<float, float> ujz;
            public static Func<float, float> uka;
            public static Func<float, float> ukb;
            public static Func<float, float> ukc;
            public static Func<float, float> ukd;
            public static Func<float, float> uke;
            public static Func<float, float> ukf;
            public static Func<float, float> ukg;
            public static Func<float, float> ukh;
            public static Func<float, float> uki;
            public static Func<float, float> ukj;
            public static Func<float, float> ukk;
            public static Func<float, float> ukl;
            public static Func<float, float> ukm;
            public static Func<float, float> ukn;
            public static Func<float, float> uko;
            public static Func<float, float> ukp;
            public static Func<float, float> ukq;
            public static Func<float, float> ukr;
            public static Func<float, float> uks;
            public static Func<float, float> ukt;
            public static Func<float, float> uku;
            public static Func<float, float> ukv;
            public static Func<float, float> ukw;
            public static Func<float, float> ukx;
            public static Func<Color, float, Color> uky;
            public static Func<float, float> ukz;
            public static Func<float, float> ula;
            public static Func<float, float> ulb;
            public static Func<float, float> ulc;
            public static Func<float, float> uld;
            public static Func<float, float> ule;
            public static Func<float, float> ulf;
            public static Func<float, float> ulg;
            public static Func<float, float> ulh;
            public static Func<float, float> uli;
            public static Func<float, float> ulj;
            public static Func<float, float> ulk;
            public static Func<float, float> ull;
            public static Func<float, float> ulm;
            public static Func<float, float> uln;
            public static Func<float, float> ulo;
            public static Func<float, float> ulp;
            public static Func<float, float> ulq;
            public static Func<float, float> ulr;
            public static Func<float, float> uls;
            public static Func<float, float> ult;
            public static Func<float, float> ulu;
            /// <summary>
            /// Returns a constant and ignores u. The other constant curves below behave the same
            /// way and differ only in the value they return.
            /// </summary>
            internal float uly(float u) => 0.0013f;
            /// <summary>
            /// Shrinks linearly to 60 percent at u=1. For example, u=0 gives 0.003, u=0.5 gives
            /// 0.0024 and u=1 gives 0.0018.
            /// </summary>
            internal float ulz(float u) => 0.003f * (1f - u * 0.4f);
            /// <summary>
            /// Reaches exactly zero at u=1, and because u is not clamped it goes negative for u
            /// above 1. For example, u=0.5 gives 0.0015.
            /// </summary>
            internal float uma(float u) => 0.003f * (1f - u);
            internal float umb(float u) => 0.0018f;
            internal float umc(float u) => 0.0018f;
            internal float umd(float u) => 0.0013f;
            /// <summary>
            /// Mathf.Lerp clamps its third argument to 0..1, so inputs outside that range hold at
            /// the end values. For example, u=0.5 gives 0.00475.
            /// </summary>
            internal float ume(float u) => Mathf.Lerp(0.006f, 0.0035f, u);
            /// <summary>
            /// Halves across the range: 0.002 at u=0, 0.0015 at u=0.5 and 0.001 at u=1.
            /// </summary>
            internal float umf(float u) => 0.002f * (1f - u * 0.5f);
            /// <summary>
            /// The base 0.006 + 0.011*(1 - v*v) falls from 0.017 at v=0 to 0.006 at v=1. The two
            /// sine ripples are multiplied by v, so they vanish at v=0 and grow toward v=1. The
            /// last two terms are weighted by Smooth01 over 0.8..1 and 0.55..1 of v. The final term
            /// is also shaped around a=2.3 by Bump.
            /// </summary>
            internal float umh(float a, float v) => 0.006f + 0.011f * (1f - v * v) + v * (0.0022f * Mathf.Sin(a * 7f + v * 9f) + 0.0016f * Mathf.Sin(v * 23f + a * 3f)) + 0.006f * FefPotionModels.Smooth01(0.8f, 1f, v) * (0.4f + 0.6f * Mathf.Abs(Mathf.Sin(a * 2.5f))) + 0.05f * Mathf.Pow(FefPotionModels.Smooth01(0.55f, 1f, v), 1.6f) * FefPotionModels.Bump(a, 2.3f, 26f);
            internal float umi(float u) => 0.0034f;
            /// <summary>
            /// Covers only the middle 80 percent of a half-sine, so the ends never reach zero. u=0
            /// or u=1 gives about 0.00034, while u=0.5 gives the peak of 0.0011.
            /// </summary>
            internal float umj(float u) => 0.0011f * Mathf.Sin(3.1415927f * (0.1f + 0.8f * u));
            /// <summary>
            /// With v=0 the ripple term is multiplied away, giving 0.0095. With v=1 the result is
            /// 0.0035 plus a ripple of at most ±0.0012 that depends on a.
            /// </summary>
            internal float umk(float a, float v) => 0.0035f + 0.006f * (1f - v * v) + 0.0012f * Mathf.Sin(a * 5f + v * 8f) * v;
            internal float uml(float u) => 0.0011f;
            internal float umm(float u) => 0.0011f;
            /// <summary>
            /// Only the sine uses the clamped s, while the tilt factor 1.12 - 0.34*s uses raw s.
            /// The exponent 0.62 lifts the shoulders above a plain sine, and the tilt makes the
            /// s-near-0 side fuller. For example, s=0.25 gives about 0.0626, s=0.5 gives 0.07125,
            /// s=0.75 gives about 0.0523, and s=0 gives 0.
            /// </summary>
            internal float unl(float s) => 0.075f * Mathf.Pow(Mathf.Sin(3.1415927f * Mathf.Clamp01(s)), 0.62f) * (1.12f - 0.34f * s);
            /// <summary>
            /// The 0.0006 offset keeps both ends above zero: u=0 and u=1 give 0.0006, and u=0.5
            /// gives 0.0036.
            /// </summary>
            internal float unm(float u) => 0.003f * Mathf.Sin(3.1415927f * Mathf.Clamp01(u)) + 0.0006f;
            internal float uvd(float u) => 0.0062f;
            internal float uve(float u) => Mathf.Lerp(0.0035f, 0.002f, u);
            /// <summary>
            /// An exponent below 1 makes the taper fall faster early on. For example, u=0.5 raises
            /// 0.5 to about 0.5548, which gives about 0.004585 rather than the 0.0051 midpoint of a
            /// straight lerp.
            /// </summary>
            internal float uvf(float u) => Mathf.Lerp(0.0098f, 0.0004f, Mathf.Pow(u, 0.85f));
            /// <summary>
            /// This equals 1.02 times uvf(0.6 + 0.4*u), so over u=0..1 it retraces the last 40
            /// percent of uvf's taper about 2 percent thicker. It runs from about 0.00379 at u=0 to
            /// 0.000408 at u=1.
            /// </summary>
            internal float uvg(float u) => Mathf.Lerp(0.0098f, 0.0004f, Mathf.Pow(0.6f + 0.4f * u, 0.85f)) * 1.02f;
            internal float uvh(float u) => Mathf.Lerp(0.0125f, 0.0095f, u);
            internal float uvi(float u) => Mathf.Lerp(0.0098f, 0.0078f, u);
            internal float uvj(float u) => 0.0011f * (1f - 0.6f * u);
            internal float uvk(float u) => 0.0012f;
            /// <summary>
            /// Traces a path at fixed height 0.0016 whose x runs from 0.026 to 0.201. Its z adds a
            /// 0.05 sine wiggle to a drift of -RingY*t, so the point at t=0 is (0.026, 0.0016, 0).
            /// </summary>
            internal Vector3 uvl(float t) => new Vector3(0.026f + 0.175f * t, 0.0016f, 0f + 0.05f * Mathf.Sin(t * 5.2f) - FefPotionModels.RingY * t);
            internal float uvm(float u) => 0.0011f;
            internal float uvn(float u) => Mathf.Lerp(0.0185f, 0.009f, u);
            internal float uvo(float u) => 0.0016f;
            internal float uvp(float u) => 0.0011f;
            internal float uvq(float u) => 0.0014f;
            internal float uvr(float u) => 0.0015f;
            internal float uvt(float u) => 0.0018f;
            /// <summary>
            /// Traces a straight segment at height 0.0315 on z=0, from x=-0.03 at t=0 to x=RingY at
            /// t=1. Lerp clamps t, so points never pass either end.
            /// </summary>
            internal Vector3 uvu(float t) => new Vector3(Mathf.Lerp(-0.03f, FefPotionModels.RingY, t), 0.0315f, 0f);
            internal float uvv(float u) => 0.0018f;
            internal float uvw(float u) => Mathf.Lerp(0.011f, 0.017f, u);
            /// <summary>
            /// sin(3u) rises to 1 near u≈0.524 and then falls to about 0.141 at u=1. The value
            /// therefore peaks at 0.0165 mid-range and ends near 0.01478 instead of returning to
            /// 0.0145.
            /// </summary>
            internal float uvx(float u) => Mathf.Lerp(0.0145f, 0.0165f, Mathf.Sin(u * 3f));
            /// <summary>
            /// The 0.75 exponent front-loads the drop from 0.0125 toward 0.0008, so most of the
            /// thinning happens in the first half of u.
            /// </summary>
            internal float uvy(float u) => Mathf.Lerp(0.0125f, 0.0008f, Mathf.Pow(u, 0.75f));
            internal float uvz(float u) => 0.0012f;
            internal float uwa(float u) => 0.0016f;
            internal float uwb(float u) => 0.0016f;
            internal float uwc(float u) => 0.0009f;
            internal float uwk(float u) => Mathf.Lerp(0.0012f, 0.0004f, u);
            internal float uwl(float u) => Mathf.Lerp(0.009f, 0.0035f, u);
            internal float uwm(float u) => Mathf.Lerp(0.0018f, 0.0008f, u);
            /// <summary>
            /// Starts at the same 0.0185 as uvn but ends at 0.0115 rather than 0.009, so it tapers
            /// less.
            /// </summary>
            internal float uwn(float u) => Mathf.Lerp(0.0185f, 0.0115f, u);
            internal float uwo(float u) => Mathf.Lerp(0.0028f, 0.0022f, u);
            internal float uwp(float u) => Mathf.Lerp(0.0042f, 0.0032f, u);
            internal float uwq(float u) => 0.0006f;
            internal float uwr(float u) => 0.0024f;
            internal float uws(float u) => 0.0014f;
            internal float uwt(float u) => Mathf.Lerp(0.0055f, 0.0038f, u);
            /// <summary>
            /// Forms a V-shape that is thinnest at the middle: 0.0011 at u=0.5 and 0.0015 at both
            /// u=0 and u=1.
            /// </summary>
            internal float uwu(float u) => 0.0011f + 0.0008f * Mathf.Abs(u - 0.5f);
            internal float uwv(float u) => Mathf.Lerp(0.004f, 0.003f, u);
            /// <summary>
            /// Uses the sine from 0.15π to 0.85π, so the ends are not zero. u=0 or u=1 gives about
            /// 0.00182, and u=0.5 gives 0.004.
            /// </summary>
            internal float uww(float u) => 0.004f * Mathf.Sin(3.1415927f * Mathf.Lerp(0.15f, 0.85f, u));
            internal float uwx(float u) => Mathf.Lerp(0.0048f, 0.002f, u);
            internal float uwy(float u) => 0.0024f;
            internal float uwz(float u) => 0.0012f;
            internal float uxa(float u) => Mathf.Lerp(0.0028f, 0.0005f, u);
            internal float uxh(float u) => 0.0013f;
            internal float uxi(float u) => Mathf.Lerp(0.0028f, 0.0014f, u);
            internal float uxj(float u) => Mathf.Lerp(0.0012f, 0.0004f, u);
            /// <summary>
            /// Splits directions into two interleaved bands by the sign of a wavy angular function,
            /// and a result of exactly 0 falls into band 1. For example, d=(1,0,0) gives
            /// sin(-0.2515) &lt; 0, so band 1. d=(1,0.2,0) adds 0.8 to the argument, giving
            /// sin(0.5485) &gt; 0, so band 0.
            /// </summary>
            internal int uye(Vector3 d) => (Mathf.Sin(2f * Mathf.Atan2(d.z, d.x) + 4f * d.y + 0.9f * Mathf.Sin(6f * d.x + 3f * d.z)) > 0f) ? 0 : 1;
            /// <summary>
            /// x runs from -0.17 to 0.19, and y lifts from 0.008 to 0.012 at t=0.5 and back. z
            /// covers three quarters of a sine period, peaking at 0.025 near t=1/3 and ending at
            /// -0.025 at t=1.
            /// </summary>
            internal Vector3 uyf(float t) => new Vector3(-0.17f + 0.36f * t, 0.008f + 0.004f * Mathf.Sin(t * 3.1416f), 0.025f * Mathf.Sin(t * 6.2832f * 0.75f));
            internal float uyg(float u) => Mathf.Lerp(0.0042f, 0.0012f, u);
            internal float uyh(float u) => Mathf.Lerp(0.0021f, 0.0006f, u);
            /// <summary>
            /// Squaring u keeps the start flat: u=0.5 gives 0.015, which covers only a quarter of
            /// the total drop from 0.018 to 0.006.
            /// </summary>
            internal float uyi(float u) => Mathf.Lerp(0.018f, 0.006f, u * u);
            internal float uyj(float u) => Mathf.Lerp(0.009f, 0.002f, u);
            /// <summary>
            /// Unlike the other paths, x moves toward negative values, from -0.05 to -0.25. z
            /// swings with amplitude RingY through about 1.11 sine cycles, since 7 radians is a
            /// little over 2π.
            /// </summary>
            internal Vector3 uyk(float t) => new Vector3(-0.05f - 0.2f * t, FefPotionModels.StrapThickF78, FefPotionModels.RingY * Mathf.Sin(t * 7f));
            internal float uyl(float u) => Mathf.Lerp(0.007f, 0.0012f, u);
            /// <summary>
            /// x runs from -0.09 to 0.08 at height 0.009, while z completes 0.9 of a sine period
            /// scaled by WandPommel.
            /// </summary>
            internal Vector3 uym(float t) => new Vector3(-0.09f + 0.17f * t, 0.009f, FefPotionModels.WandPommel * Mathf.Sin(t * 6.2832f * 0.9f));
            internal float uyn(float u) => 0.0008f;
            internal float uyo(float u) => Mathf.Lerp(0.0024f, 0.0006f, u);
            internal float uyp(float u) => 0.0018f;
            /// <summary>
            /// x runs from -0.09 to 0.07 at height StrapThickF78. z uses 3.4 radians, just over
            /// half a sine period, scaled by RingR, so it rises and then turns back slightly below
            /// zero by t=1.
            /// </summary>
            internal Vector3 uyq(float t) => new Vector3(-0.09f + 0.16f * t, FefPotionModels.StrapThickF78, FefPotionModels.RingR * Mathf.Sin(t * 3.4f));
            /// <summary>
            /// Returns a unitless factor rather than a size: 1 at u=0 and 0.75 at u=1. uyu applies
            /// this same curve to RingR.
            /// </summary>
            internal float uyr(float u) => Mathf.Lerp(1f, 0.75f, u);
            /// <summary>
            /// x runs from -0.1 to 0.09 at height 0.015, and z bows to the negative side. For
            /// example, t=0.5 gives a z of about -0.01795.
            /// </summary>
            internal Vector3 uys(float t) => new Vector3(-0.1f + 0.19f * t, 0.015f, -0.018f * Mathf.Sin(t * 3f));
            internal float uyt(float u) => Mathf.Lerp(1f, 0.8f, u);
            internal float uyu(float u) => FefPotionModels.RingR * Mathf.Lerp(1f, 0.75f, u);
            internal float uyv(float u) => 0.003f;
            internal float uyw(float u) => 0.0032f;
            internal float uyx(float u) => 0.0011f * (1f - 0.6f * u);
            internal float uyy(float u) => Mathf.Lerp(0.0035f, 0.0028f, u);
            internal float vbt(float u) => Mathf.Lerp(0.0068f, 0.002f, u);
            /// <summary>
            /// vbv(1) and vbu(0) both equal RingY, so evaluating vbv and then vbu yields one
            /// continuous profile from 0.019 down to 0.004.
            /// </summary>
            internal float vbu(float u) => Mathf.Lerp(FefPotionModels.RingY, 0.004f, Mathf.Pow(u, 0.8f));
            /// <summary>
            /// The exponent 1.8 keeps the value near 0.019 for longer before it approaches RingY at
            /// u=1.
            /// </summary>
            internal float vbv(float u) => Mathf.Lerp(0.019f, FefPotionModels.RingY, Mathf.Pow(u, 1.8f));
            internal float vbx(float u) => 0.0022f;
            internal float vby(float u) => Mathf.Lerp(0.011f, 0.0028f, u);
            internal float vbz(float u) => Mathf.Lerp(0.009f, 0.0026f, u);
            internal float vca(float u) => 0.0026f;
            internal float vcb(float u) => 0.0024f;
            internal float vcc(float u) => Mathf.Lerp(0.0085f, 0.0035f, u);
        }

        /// <summary>
        /// Binds one profile function to two pairs of arrays, so vee and vef become one-argument
        /// curves driven by tables. All five fields must be assigned before either method runs.
        /// prof receives the array objects themselves, so later changes to their contents show up
        /// in later calls.
        /// </summary>
        private sealed class cbp
        {
            /// <summary>
            /// Called as prof(first array, second array, t). Any rules on array length or on the
            /// range of t are those of the function assigned here.
            /// </summary>
            public Func<float[], float[], float, float> prof;

            public float[] gh;

            public float[] gr;

            public float[] wh;

            public float[] wr;

            /// <summary>
            /// Evaluates prof against gh and gr. vef below differs only in using wh and wr, so the
            /// two curves follow the same rule over different tables.
            /// </summary>
            internal float vee(float t) => prof(gh, gr, t);

            internal float vef(float t) => prof(wh, wr, t);
        }

        /// <summary>
        /// Wraps a thickness curve so that veg returns it 5 percent thinner. thick must be assigned
        /// before veg is called.
        /// </summary>
        private sealed class cbq
        {
            public Func<float, float> thick;

            /// <summary>
            /// For example, thick(u)=0.004 gives 0.0038. The sign and any zeros of thick pass
            /// through unchanged.
            /// </summary>
            internal float veg(float u) => thick(u) * 0.95f;
        }

        private sealed partial class cbr
        {
            /// <summary>
            /// veh appends to this mesh, so it must be assigned before veh is called.
            /// </summary>
            public GearMesh m;

            /// <summary>
            /// Lofts a shape from base eb to tip et through six rings. Width and thickness shrink
            /// toward et, so the shape narrows to a zero-width tip. ew scales the side vector and
            /// eth scales the normal vector of each ring.
            /// </summary>
            internal void veh(Vector3 eb, Vector3 et, float ew, float eth, GearMat emat)
            {
                Vector3 axis = et - eb;
                Vector3 dir = axis.normalized;
                // Removes the part of Vector3.forward that lies along dir, leaving side
                // perpendicular to the axis. If dir is parallel to forward, this remainder is zero
                // and normalized returns Vector3.zero. If eb equals et, dir is zero, side stays
                // forward and normal below becomes zero.
                Vector3 side = (Vector3.forward - dir * Vector3.Dot(Vector3.forward, dir)).normalized;
                Vector3 normal = Vector3.Cross(dir, side);
                // Flipping keeps normal on the +x side whatever the axis direction, so the
                // thickness direction is chosen consistently. Only normal is flipped, which can
                // reverse the handedness of dir, side and normal.
                if (normal.x < 0f)
                {
                    normal = -normal;
                }
                // The three arrays are read by the same index, so they must keep equal length.
                // Stations are fractions of the base-to-tip axis, and the widest ring sits at 0.2.
                // For example, ew=0.02 gives widths 0.016, 0.02, 0.018, 0.011, 0.0044 and 0.
                float[] stations = new float[6] { 0f, 0.2f, 0.45f, 0.7f, 0.9f, 1f };
                float[] widthScale = new float[6] { 0.8f, 1f, 0.9f, 0.55f, 0.22f, 0f };
                float[] thickScale = new float[6] { 1f, 1f, 0.9f, 0.7f, 0.4f, 0.05f };
                List<GearMesh.Ring> rings = new List<GearMesh.Ring>();
                for (int i = 0; i < stations.Length; i++)
                {
                    // Each ring is centered at eb + axis*station, so station 0.45 sits 45 percent
                    // of the way to et. Its side and normal vectors are scaled by that station's
                    // width and thickness factors.
                    rings.Add(new GearMesh.Ring(eb + axis * stations[i], side * (ew * widthScale[i]), normal * (eth * thickScale[i]), 0f));
                }
                // The arguments after emat are constants, including 12 and a full 2π turn, so
                // every shape built by veh is lofted with the same settings.
                m.Loft(rings, emat, 12, true, true, 0f, 6.2831855f);
            }
        }
    }
}
