// The console host (stand-in for the host game's part): reads a world file into a campaign and
// writes a campaign back in the same form, for new games and for saves. A file whose root names
// a base file ("base" attribute) is that file with its elements' attributes overridden by id.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.Party;
using TaleWorlds.CampaignSystem.Settlements;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace HostLauncher
{
    public static class WorldFile
    {
        private static readonly string[] TraitNames = { "Valor", "Calculating", "Honor", "Mercy", "Generosity" };

        public static XElement Load(string path)
        {
            var root = XDocument.Load(path).Root;
            var basePath = (string)root.Attribute("base");
            if (basePath == null) return root;
            var merged = Load(Path.Combine(Path.GetDirectoryName(path), basePath));
            foreach (var e in root.Elements())
            {
                var target = merged.Elements(e.Name).FirstOrDefault(b => (string)b.Attribute("id") == (string)e.Attribute("id") && e.Attribute("id") != null);
                if (target == null) merged.Add(e);
                else foreach (var a in e.Attributes()) target.SetAttributeValue(a.Name, a.Value);
            }
            return merged;
        }

        private static float F(XElement e, string name, float def = 0f)
            => e.Attribute(name) is XAttribute a ? float.Parse(a.Value, CultureInfo.InvariantCulture) : def;
        private static bool B(XElement e, string name, bool def = false)
            => e.Attribute(name) is XAttribute a ? bool.Parse(a.Value) : def;
        private static string S(XElement e, string name) => (string)e.Attribute(name);

        public static Campaign Read(XElement w)
        {
            var c = new Campaign { ElapsedDays = F(w, "day") };
            // Cultures exist only as ids gathered from the culture attributes, each named by its
            // own id. The game's cultures come with their full definitions.
            var cultures = w.Descendants().Select(e => S(e, "culture")).Where(x => x != null).Distinct()
                .ToDictionary(x => x, x => new CultureObject { StringId = x, Name = new TextObject(x) });
            CultureObject Culture(XElement e) => S(e, "culture") is string id ? cultures[id] : null;

            foreach (var e in w.Elements("Kingdom"))
                c.Kingdoms.Add(new Kingdom { StringId = S(e, "id"), Name = new TextObject(S(e, "name")), Culture = Culture(e) });
            foreach (var e in w.Elements("Clan"))
                c.Clans.Add(new Clan
                {
                    StringId = S(e, "id"), Name = new TextObject(S(e, "name")), Culture = Culture(e),
                    Kingdom = c.Kingdoms.FirstOrDefault(k => k.StringId == S(e, "kingdom")),
                    Influence = F(e, "influence"), Tier = (int)F(e, "tier", 1),
                    IsUnderMercenaryService = B(e, "mercenary"), IsMinorFaction = B(e, "minor")
                });
            foreach (var e in w.Elements("Hero"))
            {
                var h = new Hero
                {
                    StringId = S(e, "id"), Name = new TextObject(S(e, "name")),
                    Clan = c.Clans.FirstOrDefault(x => x.StringId == S(e, "clan")),
                    Gold = (int)F(e, "gold"), Age = F(e, "age", 30), IsAlive = B(e, "alive", true),
                    IsWanderer = B(e, "companion"), IsPrisoner = B(e, "prisoner"), IsKnownToPlayer = B(e, "known", true)
                };
                h.FirstName = h.Name;
                foreach (var t in TraitNames) if (e.Attribute(t.ToLowerInvariant()) != null) h.Traits[t] = (int)F(e, t.ToLowerInvariant());
                c.Heroes.Add(h);
            }
            foreach (var e in w.Elements("Clan"))
                c.Clans.First(x => x.StringId == S(e, "id")).Leader = c.Heroes.FirstOrDefault(h => h.StringId == S(e, "leader"));
            foreach (var e in w.Elements("Kingdom"))
                c.Kingdoms.First(x => x.StringId == S(e, "id")).RulingClan = c.Clans.FirstOrDefault(x => x.StringId == S(e, "rulingClan"));
            foreach (var e in w.Elements("Settlement"))
            {
                string type = S(e, "type");
                SettlementComponent component = type == "village"
                    ? new Village()
                    : new Town { IsCastle = type == "castle", Prosperity = F(e, "prosperity"), Loyalty = F(e, "loyalty"), Security = F(e, "security") };
                c.Settlements.Add(new Settlement
                {
                    StringId = S(e, "id"), Name = new TextObject(S(e, "name")), Culture = Culture(e),
                    OwnerClan = c.Clans.FirstOrDefault(x => x.StringId == S(e, "owner")),
                    Position = new Vec2(F(e, "x"), F(e, "y")), Militia = F(e, "militia"), SettlementComponent = component
                });
            }
            foreach (var e in w.Elements("Settlement").Where(e => S(e, "bound") != null))
                c.Settlements.First(s => s.StringId == S(e, "id")).Village.Bound = c.Settlements.First(s => s.StringId == S(e, "bound"));
            foreach (var e in w.Elements("Party"))
            {
                var leader = c.Heroes.FirstOrDefault(h => h.StringId == S(e, "leader"));
                var p = new MobileParty
                {
                    StringId = S(e, "id"), Name = new TextObject(S(e, "name") ?? (leader?.Name + "的部队")),
                    LeaderHero = leader, OwnerClan = c.Clans.FirstOrDefault(x => x.StringId == S(e, "clan")) ?? leader?.Clan,
                    Position = new Vec2(F(e, "x"), F(e, "y"))
                };
                // The roster gets only a head count, set directly, with no troop types. The game's
                // TroopRoster counts its total from the troops it holds.
                p.MemberRoster.TotalManCount = (int)F(e, "troops");
                c.Parties.Add(p);
            }
            foreach (var e in w.Elements("Army"))
            {
                var parties = S(e, "parties").Split(' ').Select(id => c.Parties.First(p => p.StringId == id)).ToList();
                var army = new Army { LeaderParty = parties[0] };
                army.Parties.AddRange(parties);
                foreach (var p in parties) p.Army = army;
            }
            foreach (var e in w.Elements("Relation"))
                c.Relations[Campaign.PairKey(S(e, "a"), S(e, "b"))] = (int)F(e, "value");
            foreach (var e in w.Elements("War"))
                c.SetWar(Faction(c, S(e, "a")), Faction(c, S(e, "b")), true);
            c.MainHero = c.Heroes.First(h => h.StringId == S(w.Element("Player"), "hero"));
            return c;
        }

        public static IFaction Faction(Campaign c, string id)
            => (IFaction)c.Kingdoms.FirstOrDefault(k => k.StringId == id) ?? c.Clans.FirstOrDefault(x => x.StringId == id);

        private static string N(float v) => v.ToString(CultureInfo.InvariantCulture);

        public static XElement Write(Campaign c)
        {
            var w = new XElement("World", new XAttribute("day", N((float)c.ElapsedDays)));
            foreach (var k in c.Kingdoms)
                w.Add(new XElement("Kingdom", new XAttribute("id", k.StringId), new XAttribute("name", k.Name),
                    new XAttribute("rulingClan", k.RulingClan?.StringId ?? ""), Opt("culture", k.Culture?.StringId)));
            foreach (var x in c.Clans)
                w.Add(new XElement("Clan", new XAttribute("id", x.StringId), new XAttribute("name", x.Name),
                    Opt("kingdom", x.Kingdom?.StringId), Opt("leader", x.Leader?.StringId), new XAttribute("influence", N(x.Influence)),
                    new XAttribute("tier", x.Tier), new XAttribute("mercenary", x.IsUnderMercenaryService),
                    new XAttribute("minor", x.IsMinorFaction), Opt("culture", x.Culture?.StringId)));
            foreach (var h in c.Heroes)
                w.Add(new XElement("Hero", new XAttribute("id", h.StringId), new XAttribute("name", h.Name?.ToString() ?? ""),
                    Opt("clan", h.Clan?.StringId), new XAttribute("gold", h.Gold), new XAttribute("age", N(h.Age)),
                    new XAttribute("alive", h.IsAlive), new XAttribute("companion", h.IsWanderer), new XAttribute("prisoner", h.IsPrisoner),
                    new XAttribute("known", h.IsKnownToPlayer),
                    h.Traits.Select(t => new XAttribute(t.Key.ToLowerInvariant(), t.Value))));
            foreach (var s in c.Settlements)
                w.Add(new XElement("Settlement", new XAttribute("id", s.StringId), new XAttribute("name", s.Name),
                    new XAttribute("type", s.IsVillage ? "village" : s.IsCastle ? "castle" : "town"), Opt("owner", s.OwnerClan?.StringId),
                    new XAttribute("x", N(s.Position.x)), new XAttribute("y", N(s.Position.y)), new XAttribute("militia", N(s.Militia)),
                    s.Town == null ? null : new[] { new XAttribute("prosperity", N(s.Town.Prosperity)), new XAttribute("loyalty", N(s.Town.Loyalty)), new XAttribute("security", N(s.Town.Security)) },
                    Opt("bound", s.Village?.Bound?.StringId), Opt("culture", s.Culture?.StringId)));
            foreach (var p in c.Parties)
                w.Add(new XElement("Party", new XAttribute("id", p.StringId), new XAttribute("name", p.Name), Opt("leader", p.LeaderHero?.StringId),
                    Opt("clan", p.OwnerClan?.StringId), new XAttribute("x", N(p.Position.x)), new XAttribute("y", N(p.Position.y)),
                    new XAttribute("troops", p.MemberRoster.TotalManCount)));
            foreach (var a in c.Parties.Where(p => p.Army != null && p.Army.LeaderParty == p).Select(p => p.Army))
                w.Add(new XElement("Army", new XAttribute("parties", string.Join(" ", a.Parties.Select(p => p.StringId)))));
            foreach (var r in c.Relations)
            {
                var ids = r.Key.Split('|');
                w.Add(new XElement("Relation", new XAttribute("a", ids[0]), new XAttribute("b", ids[1]), new XAttribute("value", r.Value)));
            }
            foreach (var war in c.Wars)
            {
                var ids = war.Split('|');
                w.Add(new XElement("War", new XAttribute("a", ids[0]), new XAttribute("b", ids[1])));
            }
            w.Add(new XElement("Player", new XAttribute("hero", c.MainHero.StringId)));
            return w;
        }

        private static XAttribute Opt(string name, string value) => value == null ? null : new XAttribute(name, value);
    }
}
