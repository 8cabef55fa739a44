/*
 * Common store for a parsed HAL resource, holding its state, links and embedded resources as
 * public, mutable dictionaries keyed by name or relation.
 */
using System.Collections.Generic;
using System.Linq;

namespace HalClient.Net.Parser
{
    public abstract class ResourceObjectBase
    {
        protected ResourceObjectBase(IEnumerable<StateValue> state, IEnumerable<EmbeddedResourceObject> embedded, IEnumerable<LinkObject> links)
        {
            // Links and embedded resources that share a relation are grouped into arrays in input
            // order, so First() on a relation returns the first one listed. State names must be
            // unique, or ToDictionary throws ArgumentException.
            var linkDictionary = links.GroupBy(x => x.Rel).ToDictionary(x => x.Key, x => (IEnumerable<LinkObject>) x.ToArray());
            var embeddedDictionary = embedded.GroupBy(x => x.Rel).ToDictionary(x => x.Key, x => (IEnumerable<EmbeddedResourceObject>) x.ToArray());
            var stateDictionary = state.ToDictionary(x => x.Name);

            State = new Dictionary<string, StateValue>(stateDictionary);
            Embedded = new Dictionary<string, IEnumerable<EmbeddedResourceObject>>(embeddedDictionary);
            Links = new Dictionary<string, IEnumerable<LinkObject>>(linkDictionary);
        }

        /// <summary>
        /// Gives three empty dictionaries rather than null, so lookups such as ContainsKey work on
        /// a bare resource.
        /// </summary>
        protected ResourceObjectBase() : this(new StateValue[0], new EmbeddedResourceObject[0], new LinkObject[0])
        {
        }

        public Dictionary<string, StateValue> State { get; set; }

        public Dictionary<string, IEnumerable<EmbeddedResourceObject>> Embedded { get; set; }

        public Dictionary<string, IEnumerable<LinkObject>> Links { get; set; }
    }
}
