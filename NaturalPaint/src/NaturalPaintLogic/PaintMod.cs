/*
 * Defines a palette finish record and a reflection bridge to the game's item, player-profile, stat
 * and ZDO-variable types. CraftCompatibility resolves its fields and methods once in its
 * constructor. A member that is missing or has an unexpected type stays null, and the call that
 * needs it does nothing. SetItemMetadata returns the resulting cheated flag, the same kind of
 * value RecordCraft forwards to the stat methods.
 */
using System;using System.Collections.Generic;using System.IO;using System.Text.RegularExpressions;using System.Reflection;using System.Reflection.Emit;using HarmonyLib;using UnityEngine;using UnityEngine.Rendering;using BepInEx;using BepInEx.Configuration;
namespace NaturalPaintLogic
{
    /// <summary>
    /// Immutable palette entry: id, display name, a group name compared with PaintMaterial names,
    /// swatch string and colour channels.
    /// </summary>
    internal sealed class Finish
    {
        internal readonly int Id;internal readonly string Name;internal readonly string Group;internal readonly string Swatch;internal readonly float R;internal readonly float G;internal readonly float B;
        internal Finish(int id,string name,string group,string swatch,float r,float g,float b){Id=id;Name=name;Group=group;Swatch=swatch;R=r;G=g;B=b;}
    }

    internal sealed class CraftCompatibility
    {
        private const BindingFlags InstanceFlags=BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic;
        private const BindingFlags StaticFlags=BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
        private readonly FieldInfo _itemFlag;
        private readonly FieldInfo _bypassChecks;
        private readonly FieldInfo _stationKey;
        private readonly Type _statType;
        private readonly MethodInfo _incrementStat;
        private readonly MethodInfo _incrementItemCraft;
        private readonly Action<string,Exception> _report;

        /// <summary>
        /// Each lookup checks for the expected field type or parameter list. The three-argument
        /// stat overloads are tried before the two-argument ones, and IncrementStat is sought only
        /// when statType is an enum.
        /// </summary>
        internal CraftCompatibility(Type itemType,Type profileType,Type statType,Type zdoVarsType,Action<string,Exception> report)
        {
            _report=report;
            _itemFlag=FindField(itemType,"m_cheated",typeof(bool),InstanceFlags);
            _bypassChecks=FindField(profileType,"s_bypassCheatChecks",typeof(bool),StaticFlags);
            _stationKey=FindField(zdoVarsType,"s_cheated",typeof(int),StaticFlags);
            _statType=statType!=null&&statType.IsEnum?statType:null;
            if(_statType!=null)
            {
                _incrementStat=FindMethod(profileType,"IncrementStat",new[]{_statType,typeof(float),typeof(bool)})??FindMethod(profileType,"IncrementStat",new[]{_statType,typeof(float)});
            }
            _incrementItemCraft=FindMethod(profileType,"IncrementStatItemCraft",new[]{typeof(string),typeof(int),typeof(bool)})??FindMethod(profileType,"IncrementStatItemCraft",new[]{typeof(string),typeof(int)});
        }

        /// <summary>
        /// Null when the type is null, the field is absent, or its type differs; e.g. an int
        /// m_cheated would be ignored.
        /// </summary>
        private static FieldInfo FindField(Type type,string name,Type fieldType,BindingFlags flags)
        {
            FieldInfo field=type==null?null:type.GetField(name,flags);
            return field!=null&&field.FieldType==fieldType?field:null;
        }

        private static MethodInfo FindMethod(Type type,string name,params Type[] args)
        {
            // Instance methods only, matched by exact parameter types.
            return type==null?null:type.GetMethod(name,InstanceFlags,null,args,null);
        }

        internal bool HasItemFlag
        {
            get{return _itemFlag!=null;}
        }

        internal string Description
        {
            // Diagnostic summary of which members resolved.
            get{return"itemFlag="+(_itemFlag!=null)+"; bypassField="+(_bypassChecks!=null)+"; stationFlag="+(_stationKey!=null)+"; craftStats="+(_incrementStat!=null);}   
        }

        internal bool IsItemCheated(object item)
        {
            return item!=null&&_itemFlag!=null&&(bool)_itemFlag.GetValue(item);
        }

        internal int? StationCheatedKey
        {
            // Current value of the static int field, or null when that field was not found.
            get{return _stationKey==null?null:(int?)_stationKey.GetValue(null);}
        }

        /// <summary>
        /// Returns false without touching the item when the flag field is missing. Otherwise a set
        /// flag stays set, and an unset flag becomes set when any of the three inputs is true,
        /// unless the static bypass field reads true. E.g. noCost with bypass false sets it, while
        /// with bypass true an unflagged item stays false.
        /// </summary>
        internal bool SetItemMetadata(object item,bool noCost,bool resourceCheated,bool stationCheated)
        {
            if(_itemFlag==null)return false;
            bool bypass=_bypassChecks!=null&&(bool)_bypassChecks.GetValue(null);
            bool cheated=IsItemCheated(item)||(!bypass&&(noCost|resourceCheated|stationCheated));
            _itemFlag.SetValue(item,cheated);
            return cheated;
        }

        /// <summary>
        /// Adds 1 to CraftsOrUpgrades and amount to Crafts, then raises the per-item craft stat,
        /// passing cheated only to three-parameter overloads; a null profile records nothing.
        /// </summary>
        internal void RecordCraft(object profile,string itemName,int amount,bool cheated)
        {
            if(profile==null)return;
            Increment(profile,"CraftsOrUpgrades",1f,cheated);
            Increment(profile,"Crafts",amount,cheated);
            if(_incrementItemCraft!=null)InvokeStat(_incrementItemCraft,profile,_incrementItemCraft.GetParameters().Length==3?new object[]{itemName,amount,cheated}:new object[]{itemName,amount});
        }

        private void Increment(object profile,string name,float amount,bool cheated)
        {
            // Stat names absent from the enum are skipped, so Enum.Parse cannot throw.
            if(_incrementStat==null||!Enum.IsDefined(_statType,name))return;
            object stat=Enum.Parse(_statType,name);
            InvokeStat(_incrementStat,profile,_incrementStat.GetParameters().Length==3?new object[]{stat,amount,cheated}:new object[]{stat,amount});
        }

        /// <summary>
        /// Failures are reported under "craft.stats" with the TargetInvocationException wrapper
        /// removed, and are not rethrown to the caller.
        /// </summary>
        private void InvokeStat(MethodInfo method,object profile,object[] args)
        {
            try{method.Invoke(profile,args);}
            catch(Exception ex){ if(_report!=null)_report("craft.stats",ex is TargetInvocationException&&ex.InnerException!=null?ex.InnerException:ex);}
        }
    }

}
