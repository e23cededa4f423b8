// Stand-in for the Windows Update Agent COM library (WUApiLib): searches the stand-in machine's
// updates, the state file's "updates" array. Like the real agent, it fails while the Windows Update
// service (wuauserv) is disabled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using WindowsStandIn;

namespace WUApiLib
{
    public interface IUpdate
    {
        bool IsMandatory { get; }
        bool IsHidden { get; }
        string MsrcSeverity { get; }
        string Title { get; }
    }

    public interface ISearchResult
    {
        IEnumerable<IUpdate> Updates { get; }
    }

    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        ISearchResult Search(string criteria);
    }

    public class UpdateSession
    {
        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new UpdateSearcher();
        }
    }

    internal class UpdateSearcher : IUpdateSearcher
    {
        public bool Online { get; set; } = true;

        /// <summary>Criteria of the form "Name=0 And Name=1", each a boolean property of the update.</summary>
        public ISearchResult Search(string criteria)
        {
            var terms = new List<KeyValuePair<string, bool>>();
            foreach (var term in criteria.Split(new[] { " And ", " and ", " AND " }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = term.Split('=');
                // The real agent accepts a richer criteria language, with quoted values, other
                // properties and Or, and reports bad criteria as a COMException. This stub takes
                // only name=0 or name=1 terms joined by And and throws ArgumentException for
                // anything else.
                if (pair.Length != 2 || (pair[1].Trim() != "0" && pair[1].Trim() != "1"))
                    throw new ArgumentException("Unsupported search criteria: " + criteria);
                terms.Add(new KeyValuePair<string, bool>(pair[0].Trim(), pair[1].Trim() == "1"));
            }

            JObject state = StandInState.Load();
            if (WindowsUpdateDisabled(state))
                throw new COMException("The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.", unchecked((int)0x80070422));

            var updates = StandInState.Array(state, "updates").OfType<JObject>()
                .Where(u => terms.All(t => Flag(u, t.Key) == t.Value))
                .Select(u => (IUpdate)new Update(u))
                .ToList();
            return new SearchResult(updates);
        }

        /// <summary>Whether wuauserv is disabled, by its registry Start value or else its state.</summary>
        private static bool WindowsUpdateDisabled(JObject state)
        {
            var service = StandInState.Cimv2(state, "Win32_Service").OfType<JObject>()
                .FirstOrDefault(s => string.Equals((string)s["Name"], "wuauserv", StringComparison.OrdinalIgnoreCase));
            return StandInState.IsDisabled(service ?? new JObject { ["Name"] = "wuauserv" });
        }

        private static bool Flag(JObject update, string name)
        {
            var value = update.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return value != null && value.Type != JTokenType.Null && value.Value<bool>();
        }
    }

    internal class SearchResult : ISearchResult
    {
        public SearchResult(IEnumerable<IUpdate> updates)
        {
            Updates = updates;
        }

        public IEnumerable<IUpdate> Updates { get; }
    }

    internal class Update : IUpdate
    {
        private readonly JObject data;

        public Update(JObject data)
        {
            this.data = data;
        }

        public bool IsMandatory => (bool?)data["IsMandatory"] ?? false;
        public bool IsHidden => (bool?)data["IsHidden"] ?? false;
        public string MsrcSeverity => (string)data["MsrcSeverity"] ?? "";
        public string Title => (string)data["Title"] ?? "";
    }
}
