/*
 * Declares two field-only records: AutoNode, which is mutable and whose Copy makes a duplicate,
 * and AutoHint, which pairs a Node and State with an UntilMs number.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BraroLin
{
    /// <summary>A node of the LIST/AUTO routing model
    /// (docs/TZ_SMARTDNS_LIST_AUTO_WINDOWS_PORT.md).</summary>
    internal sealed class AutoNode
    {
        public string Id = "";
        public string Tier = "main";
        public string Country = "";
        public string CountryName = "";
        public List<string> Names = new List<string>();
        public string Entry = "";
        public string Ep = "";
        public bool? Alive;
        public int Prio;
        public bool Shed;
        /// <summary>
        /// Names is given a new list, so adding or removing names on the copy leaves the original's
        /// list unchanged; the other fields are strings or value types, so plain assignment is
        /// enough.
        /// </summary>
        internal AutoNode Copy()
        {
            return new AutoNode { Id = Id, Tier = Tier, Country = Country, CountryName = CountryName, Names = new List<string>(Names), Entry = Entry, Ep = Ep, Alive = Alive, Prio = Prio, Shed = Shed };
        }
    }

    internal sealed class AutoHint
    {
        public long UntilMs;
        public string Node = "";
        public string State = "";
    }
}
