// Stand-in for the host game: screens and layers, keyboard input, sprite categories and Gauntlet
// movies. A movie is read from GUI/Prefabs/<name>.xml in a module folder and rendered as text:
// each bound text with its view-model value, and each Command.Click as a command to call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.InputSystem
{
    public enum InputKey { Escape, Enter }

    [Flags]
    public enum InputUsageMask { Invalid = 0, Mouse = 1, Keyboard = 2, All = 3 }

    public static class Input
    {
        private static readonly HashSet<InputKey> Pressed = new HashSet<InputKey>();
        /// <summary>The key counts as pressed until the host ends the frame.</summary>
        public static void Press(InputKey key) => Pressed.Add(key);
        public static void EndFrame() => Pressed.Clear();
        public static bool IsKeyPressed(InputKey key) => Pressed.Contains(key);
    }
}

namespace TaleWorlds.ScreenSystem
{
    using TaleWorlds.InputSystem;

    public class InputRestrictions
    {
        public bool MouseVisibility { get; private set; }
        public InputUsageMask Mask { get; private set; }
        public void SetInputRestrictions(bool isMouseVisible = true, InputUsageMask mask = InputUsageMask.All)
        {
            MouseVisibility = isMouseVisible; Mask = mask;
        }
    }

    public class ScreenLayer
    {
        public string Name { get; }
        public int LocalOrder { get; }
        public bool IsFocusLayer { get; set; }
        public InputRestrictions InputRestrictions { get; } = new InputRestrictions();
        public ScreenLayer(string name, int localOrder) { Name = name; LocalOrder = localOrder; }
    }

    public class ScreenBase
    {
        public readonly List<ScreenLayer> Layers = new List<ScreenLayer>();
        /// <summary>
        /// Adding a layer that has IsFocusLayer set gives it focus at once in this stub. In the
        /// game a layer gets focus only through ScreenManager.TrySetFocus.
        /// </summary>
        public void AddLayer(ScreenLayer layer)
        {
            if (!Layers.Contains(layer)) Layers.Add(layer);
            if (layer.IsFocusLayer) ScreenManager.FocusedLayer = layer;
        }
        public void RemoveLayer(ScreenLayer layer)
        {
            if (Layers.Remove(layer) && layer is TaleWorlds.Engine.GauntletUI.GauntletLayer g) g.Movie?.Release();
        }
        public bool HasLayer(ScreenLayer layer) => Layers.Contains(layer);
    }

    public static class ScreenManager
    {
        private static readonly List<ScreenBase> Stack = new List<ScreenBase>();
        public static ScreenBase TopScreen => Stack.Count > 0 ? Stack[Stack.Count - 1] : null;
        public static ScreenLayer FocusedLayer { get; internal set; }
        /// <summary>
        /// PushScreen only adds the screen to the stack here. The game's screen manager also
        /// activates and initializes the screen.
        /// </summary>
        public static void PushScreen(ScreenBase screen) => Stack.Add(screen);
        public static void Clear() { Stack.Clear(); FocusedLayer = null; }
        public static void TryLoseFocus(ScreenLayer layer) { if (FocusedLayer == layer) FocusedLayer = null; }
    }
}

namespace TaleWorlds.TwoDimension
{
    public class SpriteCategory
    {
        public string Name { get; }
        public SpriteCategory(string name) { Name = name; }
        /// <summary>
        /// Unload does nothing in this stub, while the game's releases the category's sprite
        /// textures.
        /// </summary>
        public void Unload() { }
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    using TaleWorlds.TwoDimension;

    public static class UIResourceManager
    {
        /// <summary>The folders of the loaded modules, where GUI/Prefabs are looked up.</summary>
        public static readonly List<string> ModuleFolders = new List<string>();

        /// <summary>
        /// Each call makes a new category that holds only the name. The game loads its shared
        /// category from the sprite data and returns that.
        /// </summary>
        public static SpriteCategory LoadSpriteCategory(string name) => new SpriteCategory(name);

        internal static string FindPrefab(string movieName)
            => ModuleFolders.Select(m => Path.Combine(m, "GUI", "Prefabs", movieName + ".xml")).FirstOrDefault(File.Exists);
    }

    /// <summary>A prefab bound to its view model.</summary>
    public class GauntletMovie
    {
        public string Name { get; }
        public ViewModel DataSource { get; }
        public XElement Root { get; }
        /// <summary>Set when a bound property changes; the host draws the movie again.</summary>
        public bool Dirty { get; set; } = true;

        private readonly HashSet<string> _bound;

        public GauntletMovie(string name, XElement root, ViewModel dataSource)
        {
            Name = name; Root = root; DataSource = dataSource;
            _bound = new HashSet<string>(Bindings);
            dataSource.PropertyChanged += OnChanged;
        }

        private void OnChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_bound.Contains(e.PropertyName)) Dirty = true;
        }

        public void Release() => DataSource.PropertyChanged -= OnChanged;

        /// <summary>Every view-model property the prefab binds with "@Name".</summary>
        public IEnumerable<string> Bindings => Root.DescendantsAndSelf().SelectMany(e => e.Attributes())
            .Where(a => a.Value.StartsWith("@")).Select(a => a.Value.Substring(1)).Distinct();

        /// <summary>Every command the prefab's buttons call.</summary>
        public IEnumerable<string> Commands => Root.DescendantsAndSelf().SelectMany(e => e.Attributes())
            .Where(a => a.Name.LocalName.StartsWith("Command.")).Select(a => a.Value).Distinct();

        public object Read(string property)
            => DataSource.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.Public)?.GetValue(DataSource);

        private object Value(XAttribute a) => a.Value.StartsWith("@") ? Read(a.Value.Substring(1)) : a.Value;

        private bool Shown(XElement e)
        {
            var visible = e.Attribute("IsVisible");
            var hidden = e.Attribute("IsHidden");
            return (visible == null || Value(visible) is not false) && (hidden == null || Value(hidden) is not true);
        }

        /// <summary>The visible texts and buttons, one line each, in prefab order.</summary>
        public List<string> Render()
        {
            var lines = new List<string>();
            Walk(Root, lines, 0);
            Dirty = false;
            return lines;
        }

        private void Walk(XElement e, List<string> lines, int depth)
        {
            if (!Shown(e)) return;
            string pad = new string(' ', depth);
            var command = e.Attributes().FirstOrDefault(a => a.Name.LocalName == "Command.Click");
            foreach (var a in e.Attributes().Where(a => a.Value.StartsWith("@") && a.Name.LocalName.EndsWith("Text")))
            {
                string text = Value(a)?.ToString();
                if (!string.IsNullOrEmpty(text)) lines.Add(pad + text.Replace("\n", "\n" + pad));
            }
            foreach (var a in e.Attributes().Where(a => a.Value.StartsWith("@") && a.Name.LocalName.StartsWith("Is")
                         && a.Name.LocalName != "IsVisible" && a.Name.LocalName != "IsHidden"))
                if (Value(a) is bool b) lines.Add(pad + a.Name.LocalName + "=" + b);
            if (command != null)
            {
                var enabled = e.Attribute("IsEnabled");
                bool on = enabled == null || Value(enabled) is not false;
                lines.Add(pad + "[" + command.Value + "]" + (on ? "" : " (disabled)"));
            }
            foreach (var child in e.Elements()) Walk(child, lines, child.Name.LocalName == "Children" ? depth : depth + 1);
        }

        /// <summary>Calls a command as a click on its button would; false when the movie has no such button.</summary>
        public bool Execute(string command)
        {
            if (!Commands.Contains(command)) return false;
            var m = DataSource.GetType().GetMethod(command, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
            if (m == null) return false;
            m.Invoke(DataSource, null);
            return true;
        }
    }

    public class GauntletLayer : ScreenLayer
    {
        public GauntletMovie Movie { get; private set; }

        public GauntletLayer(string name, int localOrder) : base(name, localOrder) { }

        /// <summary>Loads GUI/Prefabs/movieName.xml from a module; a missing prefab fails, as the host's does.</summary>
        public GauntletMovie LoadMovie(string movieName, ViewModel dataSource)
        {
            string path = UIResourceManager.FindPrefab(movieName)
                ?? throw new FileNotFoundException("Movie " + movieName + " not found in any module's GUI/Prefabs");
            Movie = new GauntletMovie(movieName, XDocument.Load(path).Root, dataSource);
            return Movie;
        }
    }
}
