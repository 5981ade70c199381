using BepInEx.Bootstrap;
using HarmonyLib;
using Ixrilio.Core;
