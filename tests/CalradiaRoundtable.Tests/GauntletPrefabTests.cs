/*
 * Loads each Gauntlet movie against a fresh view model and checks the bindings in both directions.
 * Every binding and command the movie names must resolve on the view model. Every DataSource
 * property and Execute method of the view model must be used by the movie. Both movies load inside
 * one Play session, which is disposed at the end.
 */
using System;
using System.Linq;
using System.Reflection;
using CalradiaRoundtable.UI.Gauntlet;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.Library;
using Xunit;

namespace CalradiaRoundtable.Tests
{
    public class GauntletPrefabTests
    {
        [Fact]
        public void EachPrefabBindsEveryPropertyAndCommandOfItsViewModelAndNothingElse()
        {
            using var play = new Play("ruler.xml");   // registers the module folder, as the launcher does
            Check("M2Choice", new M2ChoiceViewModel());
            Check("M2CouncilSelect", new M2CouncilSelectViewModel("", "", "", "", ""));
        }

        private static void Check(string movie, ViewModel vm)
        {
            var m = new GauntletLayer(movie, 0).LoadMovie(movie, vm);
            var t = vm.GetType();
            const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;
            var properties = t.GetProperties(Public).Where(p => p.IsDefined(typeof(DataSourcePropertyAttribute))).Select(p => p.Name);
            var commands = t.GetMethods(Public).Where(x => x.Name.StartsWith("Execute")).Select(x => x.Name);
            var unknownBindings = m.Bindings.Where(b => t.GetProperty(b, Public) == null).ToList();
            // Only a parameterless public overload counts, so a command named after an Execute
            // method that takes arguments is reported as unknown.
            var unknownCommands = m.Commands.Where(c => t.GetMethod(c, Public, null, Type.EmptyTypes, null) == null).ToList();
            Assert.Empty(unknownBindings);
            Assert.Empty(unknownCommands);
            // Set difference: a marked property the movie never binds makes this fail even when
            // every binding resolved.
            Assert.Empty(properties.Except(m.Bindings));
            Assert.Empty(commands.Except(m.Commands));
        }
    }
}
