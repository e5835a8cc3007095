// Stand-in for the host game: the save system. Definers found in the loaded assemblies register
// class types by id and container types; SaveDataStore writes what a behavior hands to SyncData
// as XML, by SaveableProperty ids, and refuses any type that no definer registered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;

namespace TaleWorlds.SaveSystem
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SaveablePropertyAttribute : Attribute
    {
        public SaveablePropertyAttribute(int localSaveId) { LocalSaveId = localSaveId; }
        public int LocalSaveId { get; }
    }

    public abstract class SaveableTypeDefiner
    {
        private readonly int _saveBaseId;
        internal readonly Dictionary<Type, string> Classes = new Dictionary<Type, string>();
        internal readonly HashSet<Type> Containers = new HashSet<Type>();

        protected SaveableTypeDefiner(int saveBaseId) { _saveBaseId = saveBaseId; }

        protected virtual void DefineClassTypes() { }
        protected virtual void DefineContainerDefinitions() { }

        protected void AddClassDefinition(Type type, int saveId) => Classes[type] = _saveBaseId + ":" + saveId;
        protected void ConstructContainerDefinition(Type type) => Containers.Add(type);

        internal void Define() { DefineClassTypes(); DefineContainerDefinitions(); }
    }

    /// <summary>The types that the definers of the loaded assemblies register.</summary>
    public sealed class SaveableTypes
    {
        private readonly Dictionary<Type, string> _classes = new Dictionary<Type, string>();
        private readonly Dictionary<string, Type> _byId = new Dictionary<string, Type>();
        private readonly HashSet<Type> _containers = new HashSet<Type>();

        public SaveableTypes(IEnumerable<Assembly> assemblies)
        {
            foreach (var t in assemblies.SelectMany(a => a.GetTypes())
                         .Where(t => typeof(SaveableTypeDefiner).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var definer = (SaveableTypeDefiner)Activator.CreateInstance(t);
                definer.Define();
                foreach (var kv in definer.Classes) { _classes[kv.Key] = kv.Value; _byId[kv.Value] = kv.Key; }
                _containers.UnionWith(definer.Containers);
            }
        }

        private static bool IsBasic(Type t) => t == typeof(string) || t.IsPrimitive;

        internal XElement Write(string name, object value, Type declared)
        {
            var e = new XElement(name);
            if (value == null) { e.SetAttributeValue("null", true); return e; }
            var t = value.GetType();
            if (IsBasic(t)) { e.Value = Convert.ToString(value, CultureInfo.InvariantCulture); return e; }
            if (_containers.Contains(t) && value is IDictionary dict)
            {
                foreach (DictionaryEntry kv in dict)
                    e.Add(new XElement("entry", Write("key", kv.Key, null), Write("value", kv.Value, null)));
                return e;
            }
            if (_containers.Contains(t) && value is IList list)
            {
                foreach (var item in list) e.Add(Write("item", item, null));
                return e;
            }
            if (!_classes.TryGetValue(t, out var id))
                throw new InvalidOperationException("Type " + t.FullName + " is not registered for saving");
            e.SetAttributeValue("type", id);
            // Only properties marked SaveableProperty are written, and fields are never looked at.
            // The game's save system also saves fields marked SaveableField.
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = p.GetCustomAttribute<SaveablePropertyAttribute>();
                if (a == null) continue;
                var pe = Write("p", p.GetValue(value), p.PropertyType);
                pe.SetAttributeValue("id", a.LocalSaveId);
                pe.SetAttributeValue("name", p.Name);
                e.Add(pe);
            }
            return e;
        }

        internal object Read(XElement e, Type declared)
        {
            if ((bool?)e.Attribute("null") == true) return null;
            if (IsBasic(declared)) return Convert.ChangeType(e.Value, declared, CultureInfo.InvariantCulture);
            if (_containers.Contains(declared) && typeof(IDictionary).IsAssignableFrom(declared))
            {
                var args = declared.GetGenericArguments();
                var dict = (IDictionary)Activator.CreateInstance(declared);
                foreach (var entry in e.Elements("entry"))
                    dict[Read(entry.Element("key"), args[0])] = Read(entry.Element("value"), args[1]);
                return dict;
            }
            if (_containers.Contains(declared) && typeof(IList).IsAssignableFrom(declared))
            {
                var list = (IList)Activator.CreateInstance(declared);
                foreach (var item in e.Elements("item")) list.Add(Read(item, declared.GetGenericArguments()[0]));
                return list;
            }
            var id = (string)e.Attribute("type");
            if (id == null || !_byId.TryGetValue(id, out var t))
                throw new InvalidOperationException("Saved type " + id + " is not registered");
            var obj = Activator.CreateInstance(t);
            var props = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(p => p.GetCustomAttribute<SaveablePropertyAttribute>() != null)
                .ToDictionary(p => p.GetCustomAttribute<SaveablePropertyAttribute>().LocalSaveId);
            foreach (var pe in e.Elements("p"))
                if (props.TryGetValue((int)pe.Attribute("id"), out var p) && p.CanWrite)
                    p.SetValue(obj, Read(pe, p.PropertyType));
            return obj;
        }
    }

    /// <summary>What one behavior hands to SyncData, written to or read from one XML element.</summary>
    public sealed class SaveDataStore : IDataStore
    {
        private readonly SaveableTypes _types;
        public XElement Element { get; }
        public bool IsSaving { get; }

        public SaveDataStore(SaveableTypes types, XElement element, bool saving)
        {
            _types = types; Element = element; IsSaving = saving;
        }

        public bool SyncData<T>(string key, ref T data)
        {
            if (IsSaving)
            {
                var e = _types.Write("data", data, typeof(T));
                e.SetAttributeValue("key", key);
                Element.Add(e);
                return true;
            }
            var found = Element.Elements("data").FirstOrDefault(d => (string)d.Attribute("key") == key);
            if (found == null) return false;
            data = (T)_types.Read(found, typeof(T));
            return true;
        }
    }
}
