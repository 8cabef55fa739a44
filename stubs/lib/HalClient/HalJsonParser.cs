// Stand-in for the rest of the HalClient.Net HAL parser (the library is not served here; two of its
// files are in ConfigurationUtils/src/HalClient). Compiled into the library beside those files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HalClient.Net.Parser
{
    public interface IHaveLinkRelation
    {
        string Rel { get; }
    }

    public class LinkObject : IHaveLinkRelation
    {
        public string Rel { get; set; }
        public Uri Href { get; set; }
    }

    public class StateValue
    {
        public StateValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        /// <summary>
        /// Text of the value: JSON text for objects and arrays, True/False for booleans.
        /// </summary>
        public string Value { get; set; }
    }

    public class RootResourceObject : ResourceObjectBase
    {
        public RootResourceObject(IEnumerable<LinkObject> links, IEnumerable<EmbeddedResourceObject> embedded, IEnumerable<StateValue> state)
            : base(state, embedded, links)
        {
        }
    }

    public class HalJsonParser
    {
        public RootResourceObject ParseResource(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                JObject o = JObject.Load(reader);
                return new RootResourceObject(Links(o), Embedded(o), State(o));
            }
        }

        // _links and _embedded map a rel to one object or to an array of them.
        private static IEnumerable<JObject> Items(JToken t)
        {
            return t is JArray ? t.Children<JObject>() : t is JObject ? new[] { (JObject)t } : Enumerable.Empty<JObject>();
        }

        private static IEnumerable<LinkObject> Links(JObject o)
        {
            JObject links = o["_links"] as JObject;
            if (links == null)
                return new LinkObject[0];
            return links.Properties().SelectMany(p => Items(p.Value).Select(l => new LinkObject
            {
                Rel = p.Name,
                Href = new Uri((string)l["href"] ?? string.Empty, UriKind.RelativeOrAbsolute)
            })).ToArray();
        }

        private static IEnumerable<EmbeddedResourceObject> Embedded(JObject o)
        {
            JObject embedded = o["_embedded"] as JObject;
            if (embedded == null)
                return new EmbeddedResourceObject[0];
            return embedded.Properties().SelectMany(p => Items(p.Value).Select(e => new EmbeddedResourceObject(Links(e), Embedded(e), State(e), p.Name))).ToArray();
        }

        private static IEnumerable<StateValue> State(JObject o)
        {
            return o.Properties().Where(p => p.Name != "_links" && p.Name != "_embedded").Select(p => new StateValue(p.Name,
                p.Value is JContainer ? p.Value.ToString(Formatting.None)
                : Convert.ToString(((JValue)p.Value).Value, CultureInfo.InvariantCulture))).ToArray();
        }
    }
}
