/*
 * Registers the mod's saved model classes and the generic collections that hold them with the
 * Bannerlord save system, so kingdom state, records and snapshots can be written into and read
 * back from save games.
 */
using CalradiaRoundtable.Models;
using System.Collections.Generic;
using TaleWorlds.SaveSystem;

namespace CalradiaRoundtable.Core.Save
{
    public class RoundtableSaveDefiner : SaveableTypeDefiner
    {
        /// <summary>
        /// This is the base id passed to the save system. The class ids below are registered
        /// relative to it, so neither it nor those ids should change once saves exist.
        /// </summary>
        private const int TypeId = 1397817345;

        public RoundtableSaveDefiner() : base(TypeId)
        {
        }

        protected override void DefineClassTypes()
        {
            base.DefineClassTypes();
            // Each id identifies a type inside saved data, so the id matters and the order of
            // calls does not. For example, ClanMotionRecord takes 11 even though it is listed
            // before ClanFoundationRecord with 10.
            AddClassDefinition(typeof(KingdomState), 1);
            AddClassDefinition(typeof(StrategicResolution), 2);
            AddClassDefinition(typeof(ClanObedienceRecord), 3);
            AddClassDefinition(typeof(ViolationEntry), 4);
            AddClassDefinition(typeof(RoundtableSaveState), 5);
            AddClassDefinition(typeof(RoundtableLoanSnapshot), 6);
            AddClassDefinition(typeof(KingdomSocialSnapshot), 7);
            AddClassDefinition(typeof(ClanPactRecord), 8);
            AddClassDefinition(typeof(ClanFaction), 9);
            AddClassDefinition(typeof(ClanMotionRecord), 11);
            AddClassDefinition(typeof(ClanFoundationRecord), 10);
        }

        protected override void DefineContainerDefinitions()
        {
            base.DefineContainerDefinitions();
            // Each generic collection type held by a saved field gets its own container definition
            // here, including plain List<string> and Dictionary<string, float>.
            ConstructContainerDefinition(typeof(List<ClanObedienceRecord>));
            ConstructContainerDefinition(typeof(List<ViolationEntry>));
            ConstructContainerDefinition(typeof(Dictionary<string, float>));
            ConstructContainerDefinition(typeof(Dictionary<string, KingdomState>));
            ConstructContainerDefinition(typeof(List<RoundtableSaveState>));
            ConstructContainerDefinition(typeof(List<RoundtableLoanSnapshot>));
            ConstructContainerDefinition(typeof(List<KingdomSocialSnapshot>));
            ConstructContainerDefinition(typeof(List<ClanPactRecord>));
            ConstructContainerDefinition(typeof(List<ClanFaction>));
            ConstructContainerDefinition(typeof(List<string>));
            ConstructContainerDefinition(typeof(List<ClanMotionRecord>));
            ConstructContainerDefinition(typeof(List<ClanFoundationRecord>));
        }
    }
}
