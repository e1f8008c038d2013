/*
 * Declares the enums shared by the surgery data: which body side to target, what a condition
 * tests, and the update frequencies.
 */
using HarmonyLib;
using UnityEngine;
using Verse;
using RimWorld;

namespace AutoSurgeryPolicy
{
    // --- ENUMS ---
    public enum PartSide { Any, Left, Right }
    public enum ConditionType { Item, RequiredHediff, ForbiddenHediff, NoSpecificSurgery, MaxItem, Gender }
    public enum UpdateFrequency { Hourly, SixHours, Daily, Quadrum }
}
