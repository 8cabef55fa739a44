/*
 * An embedded HAL resource: the base class indexes its state, nested resources and links, and this
 * type adds a relation name, which must be non-empty or ArgumentNullException is thrown.
 */
using System;
using System.Collections.Generic;

namespace HalClient.Net.Parser
{
    public class EmbeddedResourceObject : ResourceObjectBase, IHaveLinkRelation
    {
        public EmbeddedResourceObject(IEnumerable<LinkObject> links, IEnumerable<EmbeddedResourceObject> embedded, IEnumerable<StateValue> state, string rel)
            : base(state, embedded, links)
        {
            if (string.IsNullOrEmpty(rel))
            {
                throw new ArgumentNullException("rel");
            }
            Rel = rel;
        }

        public string Rel { get; set; }
    }
}
