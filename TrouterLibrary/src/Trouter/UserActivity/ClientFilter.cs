/*
 * Parses a comma-separated list of allow/deny rules and answers whether a client's four
 * identifying fields pass them. Update turns the filter string into a rule array that replaces the
 * old one as a whole. IsAllowed walks that array, and the first rule whose non-wildcard fields all
 * equal the client's decides; when no rule matches, the client is allowed.
 */
namespace TrouterLibrary.Trouter.UserActivity
{
    using Microsoft.Extensions.Logging;
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public sealed class ClientFilter : IClientFilter
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Starts empty, so a filter that fails to parse in the constructor allows every client.
        /// </summary>
        private Rule[] _rules;

        public ClientFilter(ILogger logger, string filter)
        {
            _logger = logger;
            _rules = Array.Empty<Rule>();
            Update(filter);
        }

        public void Update(string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                _rules = Array.Empty<Rule>();
                return;
            }
            var rules = filter.Split(',');
            var concreteRules = new List<Rule>(rules.Length);
            // rule format: [+-][productctx|version|platformid|app]
            foreach (var definition in rules)
            {
                if (definition.Length < 1 || (definition[0] != '-' && definition[0] != '+'))
                {
                    _logger.LogError("Invalid rule: {def}", definition);
                    // Aborts the whole update, so the rules from the previous call stay in force
                    // rather than a partial list.
                    return;
                }
                // allowed by default, so this check is like "not blocked"
                var rule = new Rule { Outcome = definition[0] == '+' };
                if (definition.Length > 1)
                {
                    // Split into at most four parts, so the fourth field keeps any further '|'
                    // characters; e.g. "-ACS|*|web" blocks product context ACS on platform web for
                    // any version and app.
                    var parts = definition.Substring(1).Split(new[] { '|' }, 4);
                    // A missing field or "*" becomes null, which matches anything; other values
                    // are unescaped and later compared for exact equality, not as regex patterns.
                    rule.ProductContext = parts.Length == 0 || parts[0] == "*" ? null : Regex.Unescape(parts[0]);
                    rule.ServiceVersion = parts.Length > 1 && parts[1] != "*" ? Regex.Unescape(parts[1]) : null;
                    rule.PlatformId = parts.Length > 2 && parts[2] != "*" ? Regex.Unescape(parts[2]) : null;
                    rule.AppName = parts.Length > 3 && parts[3] != "*" ? Regex.Unescape(parts[3]) : null;
                }
                concreteRules.Add(rule);
            }
            _rules = concreteRules.ToArray();
        }

        public bool IsAllowed(IClientFilter.ClientInfo clientInfo)
        {
            foreach (var rule in _rules)
            {
                if ((rule.ProductContext == null || rule.ProductContext == clientInfo.ProductContext) &&
                    (rule.ServiceVersion == null || rule.ServiceVersion == clientInfo.ServiceVersion) &&
                    (rule.PlatformId == null || rule.PlatformId == clientInfo.PlatformId) &&
                    (rule.AppName == null || rule.AppName == clientInfo.AppName))
                {
                    return rule.Outcome;
                }
            }
            return true;
        }

        private sealed class Rule : IClientFilter.ClientInfo
        {
            public bool Outcome;
        }
    }
}
