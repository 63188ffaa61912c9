/*
 * Command argument kinds, plus a set of static boolean switches. Each switch defaults to false
 * until code sets it.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Player is zero and is the default argument kind.
    /// </summary>
    public enum FefArg
    {
        Player,
        Item,
        Book,
        Int,
        Race,
        Class,
        Subclass,
        Background,
        Deity,
        Alignment,
        Feat,
        Boss,
        Abil,
        Reaction,
        OnOff,
        ConfigKey,
        ConfigValue,
        Command,
        Filter,
        RaceOrAll,
        ClassOrAll,
        SkillOrAbil,
        Creature,
        Difficulty,
        TimeOfDay,
        Text,
        Number,
        Realm,
        Lock,
    }

    public static class FefCacheTest
    {
        public static bool Force;
    }

    public static class FefDiceFxTest
    {
        public static bool Allow;
    }

    public static class FefFinaleTest
    {
        public static bool AnyRealm;
    }

    public static class FefMountedTest
    {
        public static bool Riding;
    }

    public static class FefRebuildTest
    {
        public static bool Allow;
    }

    /// <summary>
    /// Next is a single static flag shared by all callers, and it starts false.
    /// </summary>
    public static class FefSkipRoll
    {
        public static bool Next;
    }

    public static class FefToolsTest
    {
        public static bool Always;
    }

    public static class FefUndercroftTest
    {
        public static bool Allow;
    }
}
