/*
 * Resolves a free-form component request such as "Category.SubCategory.Name", "Name" or "A / B" to
 * a Grasshopper component GUID. GetComponentGuid parses the request and tries each slash
 * alternative recursively, ranking the results. It then walks a fixed cascade: context-filtered
 * and global proxy searches in FindComponentInContext, an exact global name pass, a substring
 * heuristic for multi-word queries, three whitelist key forms, and a FuzzySharp scoring pass over
 * every installed proxy. Two lookups are built once in the constructor and only read afterwards: a
 * whitelist from an embedded JSON resource, and a map of names that occur in more than one
 * category, which the disambiguation methods query. Ties among candidate proxies go through
 * ChoosePreferredProxy, which instantiates proxies so that native components rank first.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Raven.Core.Services
{
    /// <summary>
    /// Service responsible for locating Grasshopper components by name and category.
    /// Provides methods to find components in the Grasshopper component server and obtain their GUIDs.
    /// Supports both context-aware lookup (with category/subcategory) and whitelist-based lookup.
    /// </summary>
    public class ComponentLocatorService
    {
        /// <summary>
        /// Name → GUID map built by LoadWhitelist with case-insensitive keys. It holds the names as
        /// written in the JSON plus whitespace-stripped copies of them as extra keys, so a query
        /// stripped the same way can still hit.
        /// </summary>
        private readonly Dictionary<string, Guid> _componentWhitelist;
        /// <summary>
        /// Maps a component name to its sorted list of categories, for names that valid proxies
        /// list under two or more categories. It is a snapshot of the component server taken at
        /// construction.
        /// </summary>
        private readonly Dictionary<string, List<string>> _ambiguousComponents;

        // ---------------------------------------------------------------------
        // Shared, heuristic thresholds for fuzzy name matching.
        // Centralised here so behaviour can be tuned without hunting magic numbers.
        // ---------------------------------------------------------------------
        // A candidate name/nick must cover this fraction of the user's query length
        // to qualify as a meaningful substring match (e.g. "Fibonacci" vs query "Fibonacci Number").
        private const double MIN_SUBSTRING_COVERAGE_RATIO = 0.5;

        /// <summary>
        /// Remove space/tab/CR/LF characters for whitespace-insensitive comparisons.
        /// </summary>
        private static string StripWhitespace(string name)
        {
            // Removes every character that char.IsWhiteSpace accepts, so other Unicode spaces go
            // too, and "Se ries" becomes "Series". Null or empty input returns "" rather than
            // null, so callers can call IndexOf on the result without a null check.
            if (string.IsNullOrEmpty(name)) return string.Empty;
            return new string(name.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// Returns true when substring-based fuzzy heuristics are meaningful for the query.
        /// (Prevents odd matches for single-letter or short single-word components.)
        /// </summary>
        private static bool QuerySupportsSubstringHeuristics(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return false;
            // Multi-word user-supplied queries are strong signals.
            if (query.IndexOf(' ') >= 0 && query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2) return true;
            // CamelCase / PascalCase heuristic: contains an internal uppercase transition.
            char prev = '\0';
            foreach (char ch in query)
            {
                if (char.IsUpper(ch))
                {
                    if (char.IsLower(prev) || char.IsDigit(prev)) return true;
                }
                prev = ch;
            }
            return false;
        }
        

        /// <summary>
        /// Constructor. Loads the whitelist from whiteListed.json and collects ambiguous component names.
        /// </summary>
        public ComponentLocatorService()
        {
            // Both lookups are built here and never rebuilt. The ambiguous-name map reads
            // Grasshopper.Instances.ComponentServer, so it reflects only the proxies loaded when
            // the service is constructed.
            _componentWhitelist = LoadWhitelist();
            _ambiguousComponents = LoadAmbiguousComponents();
        }

        /// <summary>
        /// Result of ParseComponentName. Category and SubCategory stay null when the request has
        /// fewer dot-separated parts, and OriginalInput keeps the request text untouched.
        /// </summary>
        private class ParsedComponentName
        {
            public string Category { get; set; }
            public string SubCategory { get; set; }
            public string ComponentName { get; set; } = string.Empty;
            public string OriginalInput { get; set; } = string.Empty;
        }

        /// <summary>
        /// JSON property names match whiteListed.json / Grasshopper library export:
        /// top-level object: category string → array of { "Name", "GUID" }.
        /// </summary>
        private class WhitelistComponentEntry
        {
            [JsonProperty("Name")]
            public string Name { get; set; }

            [JsonProperty("GUID")]
            public string GUID { get; set; }
        }

        /// <summary>
        /// Splits the request on '.' and assigns parts from the left: one part is a bare name, two
        /// are Category.Name and three are Category.SubCategory.Name. With four or more parts the
        /// remainder is rejoined as the name, so "Maths.Script.Eval.Expr" yields the name
        /// "Eval.Expr", and that rejoined name is not trimmed, unlike the other cases. A blank
        /// request yields an empty name, which GetComponentGuid treats as a parse failure.
        /// </summary>
        private ParsedComponentName ParseComponentName(string componentType)
        {
            var parsed = new ParsedComponentName { OriginalInput = componentType };
            if (string.IsNullOrWhiteSpace(componentType))
            {
                parsed.ComponentName = string.Empty;
                return parsed;
            }

            // Any dot splits the text, so a request like "1.5x" becomes Category "1" with name
            // "5x".
            string[] parts = componentType.Split('.');
            switch (parts.Length)
            {
                case 1:
                    parsed.ComponentName = parts[0].Trim();
                    break;
                case 2:
                    parsed.Category = parts[0].Trim();
                    parsed.ComponentName = parts[1].Trim();
                    break;
                case 3:
                    parsed.Category = parts[0].Trim();
                    parsed.SubCategory = parts[1].Trim();
                    parsed.ComponentName = parts[2].Trim();
                    break;
                default:
                    parsed.Category = parts[0].Trim();
                    parsed.SubCategory = parts[1].Trim();
                    parsed.ComponentName = string.Join(".", parts.Skip(2));
                    break;
            }

            return parsed;
        }

        /// <summary>
        /// Turns "Divide / Division" into ["Divide", "Division"]. Parts are trimmed, empty pieces
        /// are dropped and case-insensitive duplicates keep only the first, so "Area / area"
        /// collapses to one entry and a lone "/" yields an empty list. A name without '/' comes
        /// back as a single trimmed entry, which GetComponentGuid reads as having no alternatives.
        /// </summary>
        private static List<string> SplitSlashAlternatives(string componentName)
        {
            if (string.IsNullOrWhiteSpace(componentName) || componentName.IndexOf('/') < 0)
            {
                return string.IsNullOrWhiteSpace(componentName)
                    ? new List<string>()
                    : new List<string> { componentName.Trim() };
            }

            return componentName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Re-attaches the parsed context to one alternative so the recursive lookup keeps the same
        /// scope: Category "Maths", SubCategory "Operators" and alternative "Division" give
        /// "Maths.Operators.Division". A SubCategory without a Category is dropped, because a
        /// two-part string would be re-parsed as Category.Name.
        /// </summary>
        private static string BuildComponentType(ParsedComponentName parsedName, string componentName)
        {
            if (!string.IsNullOrWhiteSpace(parsedName.Category) && !string.IsNullOrWhiteSpace(parsedName.SubCategory))
                return $"{parsedName.Category}.{parsedName.SubCategory}.{componentName}";
            if (!string.IsNullOrWhiteSpace(parsedName.Category))
                return $"{parsedName.Category}.{componentName}";
            return componentName;
        }

        /// <summary>
        /// Reads the number out of the message GetComponentGuid builds for fuzzy matches:
        /// "Component fallback: Fuzzy match (score 94): ..." gives 94. It returns false with score
        /// -1 when the marker or the closing parenthesis is missing, or when the text between them
        /// is not an integer.
        /// </summary>
        private static bool TryExtractFuzzyScore(string errorMessage, out int score)
        {
            score = -1;
            if (string.IsNullOrWhiteSpace(errorMessage)) return false;

            int scoreTokenStart = errorMessage.IndexOf("Fuzzy match (score ", StringComparison.OrdinalIgnoreCase);
            if (scoreTokenStart < 0) return false;
            scoreTokenStart += "Fuzzy match (score ".Length;
            int scoreTokenEnd = errorMessage.IndexOf(')', scoreTokenStart);
            if (scoreTokenEnd < 0) return false;

            return int.TryParse(errorMessage.Substring(scoreTokenStart, scoreTokenEnd - scoreTokenStart).Trim(), out score);
        }

        /// <summary>
        /// Orders the results of slash alternatives. No GUID gives -1; a GUID with no message (the
        /// form every proxy, cluster and whitelist hit returns) gives 10000; a fuzzy fallback gives
        /// its score, which is at most 100; any other message gives 0. Any non-fuzzy hit therefore
        /// outranks every fuzzy one.
        /// </summary>
        private static int GetMatchRank(Guid? guid, string errorMessage)
        {
            if (!guid.HasValue) return -1;
            if (string.IsNullOrWhiteSpace(errorMessage)) return 10000;

            // Fuzzy score entries are approximation fallbacks and should lose to exact matches.
            if (TryExtractFuzzyScore(errorMessage, out int fuzzyScore)) return fuzzyScore;

            // Fuzzy/general errors collapse to a lower rank so exact matches win.
            return 0;
        }

        /// <summary>
        /// Builds a deferred LINQ query, so each enumeration rescans ObjectProxies. The filters are
        /// case-insensitive equality on Desc.Category and Desc.SubCategory, and a blank filter is
        /// skipped, so two blank filters return every proxy.
        /// </summary>
        private IEnumerable<IGH_ObjectProxy> GetFilteredProxies(string category, string subCategory)
        {
            IEnumerable<IGH_ObjectProxy> proxies = Grasshopper.Instances.ComponentServer.ObjectProxies.AsEnumerable();
            if (!string.IsNullOrWhiteSpace(category))
            {
                proxies = proxies.Where(p => string.Equals(p.Desc.Category, category, StringComparison.OrdinalIgnoreCase));
            }
            if (!string.IsNullOrWhiteSpace(subCategory))
            {
                proxies = proxies.Where(p => string.Equals(p.Desc.SubCategory, subCategory, StringComparison.OrdinalIgnoreCase));
            }
            return proxies;
        }

        /// <summary>
        /// Returns the first non-null result of ordered stages, or null. With a category or
        /// subcategory it first searches only that context: name equality, name substring, nickname
        /// substring, reversed word order, then the longest installed name contained in the query.
        /// When the context yields nothing, execution continues into a global search with no
        /// context filter, so a qualified request can still resolve to a component from another
        /// category. All comparisons ignore case, and most are repeated with whitespace stripped
        /// from both sides.
        /// </summary>
        private IGH_ObjectProxy FindComponentInContext(string componentName, string category, string subCategory)
        {
            // Computed once so every stage compares against the same stripped query.
            string strippedComponentName = StripWhitespace(componentName);

            if (!string.IsNullOrWhiteSpace(category) || !string.IsNullOrWhiteSpace(subCategory))
            {
                // Context-qualified search first
                var proxies = GetFilteredProxies(category, subCategory);
                // A proxy matches when its name equals the query either as written or with all
                // whitespace removed on both sides.
                var exactMatches = proxies
                    .Where(p => (string.Equals(p.Desc.Name, componentName, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(StripWhitespace(p.Desc.Name), strippedComponentName, StringComparison.OrdinalIgnoreCase)) &&
                                IsValidComponent(p))
                    .ToList();

                if (exactMatches.Any())
                {
                    // Prefer instantiable components over IGH_Param duplicates for the same name.
                    // This preserves user-specified component choices like "Divide (/)" over param "/".
                    var componentProxyMatches = exactMatches
                        .Where(IsComponentProxy)
                        .ToList();
                    // IsComponentProxy instantiates each match to tell components from parameters
                    // that share a name; parameters are considered only when no component matched.
                    var chosen = ChoosePreferredProxy(componentProxyMatches.Any() ? componentProxyMatches : exactMatches);
                    if (chosen != null) return chosen;
                }

                // Then partial/nickname/etc. within context
                var partial = proxies.FirstOrDefault(p =>
                    (p.Desc.Name.IndexOf(componentName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     StripWhitespace(p.Desc.Name).IndexOf(strippedComponentName, StringComparison.OrdinalIgnoreCase) >= 0) && IsValidComponent(p));
                // This stage takes the first proxy in server order whose name contains the query,
                // without going through ChoosePreferredProxy, so any proxy whose name contains
                // "Area" could answer a query for "Area".
                if (partial != null) return partial;

                // Unlike the global nickname stage, no minimum nickname length applies here, so a
                // one- or two-character nickname that contains the query also qualifies.
                var nicknameMatches = proxies.Where(p =>
                    (p.Desc.NickName.IndexOf(componentName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     StripWhitespace(p.Desc.NickName).IndexOf(strippedComponentName, StringComparison.OrdinalIgnoreCase) >= 0) && IsValidComponent(p));
                // ChoosePreferredProxy returns null for an empty sequence, so execution falls
                // through when no nickname contains the query.
                var chosenNickname = ChoosePreferredProxy(nicknameMatches);
                if (chosenNickname != null) return chosenNickname;

                // Context-aware token-swap: try swapping tokens within the query and
                // look for proxies in the same category/subcategory that exactly match
                // the swapped query. This helps cases where generator emits queries
                // like "Wall Surface" while the intended proxy is "Surface Wall".
                try
                {
                    // Reverses the whole word order, not only two words: "Wall Surface" becomes
                    // "Surface Wall" and "A B C" becomes "C B A". A single word leaves nothing to
                    // swap.
                    var tokens = (componentName ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokens.Length >= 2)
                    {
                        var swapped = string.Join(" ", ((IEnumerable<string>)tokens).Reverse());
                        // Word orders that read the same reversed, such as "Add Add", are skipped
                        // because they would only repeat the exact-match stage.
                        if (!string.Equals(swapped, componentName, StringComparison.OrdinalIgnoreCase))
                        {
                            // The reversed query must equal a name, or a nickname longer than two
                            // characters, either as written or with whitespace stripped.
                            // Substrings do not count here.
                            var tokenSwapMatches = proxies.Where(p => IsValidComponent(p) && (
                                string.Equals(p.Desc.Name, swapped, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(StripWhitespace(p.Desc.Name), StripWhitespace(swapped), StringComparison.OrdinalIgnoreCase) ||
                                (!string.IsNullOrWhiteSpace(p.Desc.NickName) && p.Desc.NickName.Length > 2 && (
                                    string.Equals(p.Desc.NickName, swapped, StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(StripWhitespace(p.Desc.NickName), StripWhitespace(swapped), StringComparison.OrdinalIgnoreCase)
                                ))
                            ));
                            // When several proxies match the reversed words, for example a
                            // component and a parameter with the same name, ChoosePreferredProxy
                            // picks one.
                            var chosenSwap = ChoosePreferredProxy(tokenSwapMatches);
                            if (chosenSwap != null)
                            {
                                Log.Info($"[ComponentLocatorService] Tried token swap for '{componentName}' → '{swapped}'. Selected '{chosenSwap.Desc?.Name}'.");
                                return chosenSwap;
                            }
                        }
                    }
                }
                catch { }

                // Multi-word substring fallback within context:
                // If user provided a query that (contains) an installed component name/nickname as a substring,
                // and there's no exact match, choose the longest such name to bias toward specificity.
                if (IsMultiWordOrCamelCase(componentName))
                {
                    // Keeps proxies whose name, or whose nickname if longer than two characters,
                    // appears inside the query and covers at least half of its length. For the
                    // query "Fibonacci Number" (16 chars), "Fibonacci" (9 chars, 0.5625) is kept
                    // and "Number" (6 chars, 0.375) is not.
                    var candidates = proxies.Where(p => IsValidComponent(p)).Where(p =>
                    {
                        string name = p.Desc.Name ?? string.Empty;
                        string nick = p.Desc.NickName ?? string.Empty;
                        bool nameCovered = HasSufficientSubstringCoverage(name, componentName);
                        bool nickCovered = nick.Length > 2 ? HasSufficientSubstringCoverage(nick, componentName) : false;
                        bool nameMatches = nameCovered && (componentName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                            strippedComponentName.IndexOf(StripWhitespace(name), StringComparison.OrdinalIgnoreCase) >= 0);
                        bool nickMatches = nickCovered && (componentName.IndexOf(nick, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                             strippedComponentName.IndexOf(StripWhitespace(nick), StringComparison.OrdinalIgnoreCase) >= 0);
                        return nameMatches || nickMatches;
                    });

                    if (candidates.Any())
                    {
                        // Ranks each candidate by the longer of its name and its nickname, even
                        // when only one of them matched, and keeps only those at the maximum, so
                        // the most specific contained name wins.
                        int maxLen = candidates.Select(p => Math.Max(p.Desc.Name?.Length ?? 0, p.Desc.NickName?.Length ?? 0)).DefaultIfEmpty(0).Max();
                        var longest = candidates.Where(p => Math.Max(p.Desc.Name?.Length ?? 0, p.Desc.NickName?.Length ?? 0) == maxLen);
                        var chosenSubLong = ChoosePreferredProxy(longest);
                        if (chosenSubLong != null)
                        {
                            Log.Info($"[ComponentLocatorService] No exact match for '{componentName}' in context; chose '{chosenSubLong.Desc?.Name}' via substring of query.");
                            return chosenSubLong;
                        }
                    }
                }

                if (partial != null) return partial;
            }

            // Global search (no TOKEN-SWAP & no context filter)
            // 1) Strict name equality (case-insensitive)
            var allNameMatches = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p =>
                string.Equals(p.Desc.Name, componentName, StringComparison.OrdinalIgnoreCase) && IsValidComponent(p)).ToList();
            // Global exact-name stage. As in the context stage, components are preferred over
            // parameters with the same name.
            if (allNameMatches.Any())
            {
                var componentProxyMatches = allNameMatches
                    .Where(IsComponentProxy)
                    .ToList();
                var chosenName = ChoosePreferredProxy(componentProxyMatches.Any() ? componentProxyMatches : allNameMatches);
                if (chosenName != null) return chosenName;
            }

            // 2) Whitespace-insensitive name equality (e.g., "Series" vs "Se ries")
            var whitespaceInsensitive = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p =>
                string.Equals(StripWhitespace(p.Desc.Name), strippedComponentName, StringComparison.OrdinalIgnoreCase) && IsValidComponent(p)).ToList();
            // Whitespace-insensitive equality runs only after plain equality failed, so "Se ries"
            // resolves to "Series" when no proxy is literally named "Se ries".
            if (whitespaceInsensitive.Any())
            {
                var componentProxyMatches = whitespaceInsensitive
                    .Where(IsComponentProxy)
                    .ToList();
                var chosen = ChoosePreferredProxy(componentProxyMatches.Any() ? componentProxyMatches : whitespaceInsensitive);
                if (chosen != null) return chosen;
            }

            // 3) NickName equality
            var nickNameExact = ChoosePreferredProxy(Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p =>
                IsValidComponent(p) && 
                !string.IsNullOrWhiteSpace(p.Desc.NickName) && 
                p.Desc.NickName.Length > 2 && 
                string.Equals(StripWhitespace(p.Desc.NickName), strippedComponentName, StringComparison.OrdinalIgnoreCase)));
            // Compares stripped nicknames only. Nicknames of two characters or fewer are excluded,
            // so a query such as "A" cannot resolve through a one-letter nickname.
            if (nickNameExact != null)
            {
                return nickNameExact;
            }

            // 4) Partial name matches (strip whitespace helps: "Se ries" query → finds "Series")
            var nameCandidates = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p =>
                IsValidComponent(p) && 
                (p.Desc.Name?.IndexOf(componentName, StringComparison.OrdinalIgnoreCase) >= 0 || 
                 StripWhitespace(p.Desc.Name).IndexOf(strippedComponentName, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Among proxies whose names contain the query, the shortest name wins as the closest
            // fit: for "Seri", "Series" (6 chars) beats any longer name that contains it. Null
            // names count as int.MaxValue, so they never win over a real name.
            if (nameCandidates.Any())
            {
                int minLen = nameCandidates.Select(p => p.Desc.Name?.Length ?? int.MaxValue).DefaultIfEmpty(int.MaxValue).Min();
                var shortestName = nameCandidates.Where(p => (p.Desc.Name?.Length ?? int.MaxValue) == minLen);
                var chosen = ChoosePreferredProxy(shortestName);
                if (chosen != null) return chosen;
            }

            // 5) Partial nickname matches
            var nickCandidates = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p =>
                IsValidComponent(p) && 
                !string.IsNullOrWhiteSpace(p.Desc.NickName) && 
                p.Desc.NickName.Length > 2 &&
                (p.Desc.NickName.IndexOf(componentName, StringComparison.OrdinalIgnoreCase) >= 0 || 
                 StripWhitespace(p.Desc.NickName).IndexOf(strippedComponentName, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            // Applies the same shortest-first rule to nicknames longer than two characters.
            if (nickCandidates.Any())
            {
                int minLen = nickCandidates.Select(p => p.Desc.NickName?.Length ?? int.MaxValue).DefaultIfEmpty(int.MaxValue).Min();
                var shortestNick = nickCandidates.Where(p => (p.Desc.NickName?.Length ?? int.MaxValue) == minLen);
                var chosen = ChoosePreferredProxy(shortestNick);
                if (chosen != null) return chosen;
            }

            // Last-resort global token-swap: swap two tokens and retry exact-match logic
            try
            {
                // Uses the same full word reversal as the context stage, now checked against every
                // proxy.
                var tokens = (componentName ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length >= 2)
                {
                    var swapped = string.Join(" ", ((IEnumerable<string>)tokens).Reverse());
                    if (!string.Equals(swapped, componentName, StringComparison.OrdinalIgnoreCase))
                    {
                        // NickName?.Length > 2 is false for a null nickname, because a lifted
                        // comparison against null yields false.
                        var tokenSwapGlobal = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p => IsValidComponent(p) && (
                            string.Equals(p.Desc.Name, swapped, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(StripWhitespace(p.Desc.Name), StripWhitespace(swapped), StringComparison.OrdinalIgnoreCase) ||
                            (p.Desc.NickName?.Length > 2 && (
                                string.Equals(p.Desc.NickName, swapped, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(StripWhitespace(p.Desc.NickName), StripWhitespace(swapped), StringComparison.OrdinalIgnoreCase)
                            ))
                        ));
                        var chosenSwap = ChoosePreferredProxy(tokenSwapGlobal);
                        if (chosenSwap != null)
                        {
                            Log.Info($"[ComponentLocatorService] Tried token swap for '{componentName}' globally → '{swapped}'. Selected '{chosenSwap.Desc?.Name}'.");
                            return chosenSwap;
                        }
                    }
                }
            }
            catch { }

            // Global multi-word substring fallback: query contains underlying name/nickname as substring
            if (IsMultiWordOrCamelCase(componentName))
            {
                // Uses the same filter as the context substring stage, applied to all valid
                // proxies.
                var candidates = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p => IsValidComponent(p)).Where(p =>
                {
                    string name = p.Desc.Name ?? string.Empty;
                    string nick = p.Desc.NickName ?? string.Empty;
                    bool nameCovered = HasSufficientSubstringCoverage(name, componentName);
                    bool nickCovered = nick.Length > 2 ? HasSufficientSubstringCoverage(nick, componentName) : false;
                    bool nameMatches = nameCovered && (componentName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                        strippedComponentName.IndexOf(StripWhitespace(name), StringComparison.OrdinalIgnoreCase) >= 0);
                    bool nickMatches = nickCovered && (componentName.IndexOf(nick, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                         strippedComponentName.IndexOf(StripWhitespace(nick), StringComparison.OrdinalIgnoreCase) >= 0);
                    return nameMatches || nickMatches;
                });
                if (candidates.Any())
                {
                    int maxLen = candidates.Select(p => Math.Max(p.Desc.Name?.Length ?? 0, p.Desc.NickName?.Length ?? 0)).DefaultIfEmpty(0).Max();
                    var longest = candidates.Where(p => Math.Max(p.Desc.Name?.Length ?? 0, p.Desc.NickName?.Length ?? 0) == maxLen);
                    var chosenReverse = ChoosePreferredProxy(longest);
                    if (chosenReverse != null)
                    {
                        Log.Info($"[ComponentLocatorService] No exact match for '{componentName}' globally; chose '{chosenReverse.Desc?.Name}' via substring of query.");
                        return chosenReverse;
                    }
                }
            }

            // Null tells GetComponentGuid to continue with its own fallbacks.
            return null;
        }

        /// <summary>
        /// Gets all available Grasshopper component names within a specific category and subcategory.
        /// </summary>
        /// <param name="category">The category to search within.</param>
        /// <param name="subCategory">The subcategory to search within.</param>
        /// <returns>A list of distinct, valid component names, sorted alphabetically.</returns>
        public List<string> GetComponentNamesInContext(string category, string subCategory)
        {
            // A blank category or subcategory leaves that filter off, so two blanks list every
            // valid name. Names that differ only in case collapse to the first one seen.
            var componentNames = new List<string>();
            var filteredProxies = GetFilteredProxies(category, subCategory);

            foreach (var proxy in filteredProxies)
            {
                if (IsValidComponent(proxy))
                {
                    componentNames.Add(proxy.Desc.Name);
                }
            }
            return componentNames.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns dictionary of component name → GUID for components in a specific category/subcategory.
        /// Only proxies that instantiate as components are included; if instantiation fails, falls back to proxy GUID.
        /// </summary>
        /// <param name="category">The category to search within.</param>
        /// <param name="subCategory">The subcategory to search within.</param>
        /// <returns>Dictionary where keys are component names and values are their GUIDs.</returns>
        public Dictionary<string, Guid> GetComponentGuidsInContext(string category, string subCategory)
        {
            // Keys ignore case, so the first proxy seen for a name keeps its entry and later
            // proxies with the same name are ignored. Proxies that instantiate as something other
            // than IGH_Component are left out, and when CreateInstance throws, the proxy GUID is
            // recorded instead.
            var nameToGuid = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var filteredProxies = GetFilteredProxies(category, subCategory);

            foreach (var proxy in filteredProxies)
            {
                if (IsValidComponent(proxy))
                {
                    IGH_DocumentObject docObj = null;
                    try
                    {
                        docObj = proxy.CreateInstance();
                        if (docObj is IGH_Component comp)
                        {
                            Guid runtimeGuid = comp.ComponentGuid;
                            Guid runtime = proxy.Guid != runtimeGuid ? proxy.Guid : runtimeGuid;

                            if (!nameToGuid.ContainsKey(proxy.Desc.Name))
                                nameToGuid[proxy.Desc.Name] = runtime;

                            (docObj as IDisposable)?.Dispose();
                        }
                    }
                    catch
                    {
                        if (!nameToGuid.ContainsKey(proxy.Desc.Name))
                            nameToGuid[proxy.Desc.Name] = proxy.Guid;
                    }
                }
            }
            return nameToGuid;
        }

        // --- PRIVATE HELPER METHODS ---

         
 
        /// <summary>
        /// Loads the component whitelist from the embedded whiteListed.json resource.
        /// </summary>
        private Dictionary<string, Guid> LoadWhitelist()
        {
            // whitelist holds names as written and strippedWhitelist their whitespace-free forms.
            // The stripped forms are merged at the end only where they add a new key, so a name as
            // written always takes precedence over a stripped collision.
            var whitelist = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var strippedWhitelist = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var assembly = Assembly.GetExecutingAssembly();
            // Manifest resource names carry namespace prefixes, so the resource is found by
            // suffix, and the first match is used.
            string resourceName = assembly.GetManifestResourceNames()
                                          .FirstOrDefault(name => name.EndsWith("whiteListed.json", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(resourceName))
            {
                // Log critical error: resource not found
                string availableResources = string.Join(", ", assembly.GetManifestResourceNames());
                Console.Error.WriteLine($"Critical Error: Embedded whitelist resource 'whiteListed.json' not found in assembly '{assembly.FullName}'. " +
                                        $"Available resources: [{availableResources}]. Whitelist will be empty.");
                return whitelist; // Return empty whitelist
            }

            try
            {
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        // Log critical error: stream is null
                        Console.Error.WriteLine($"Critical Error: Could not get stream for embedded resource '{resourceName}'. Whitelist will be empty.");
                        return whitelist;
                    }
                    using (var reader = new StreamReader(stream))
                    {
                        string json = reader.ReadToEnd();
                        // The expected JSON is an object whose keys are categories and whose
                        // values are arrays of {"Name", "GUID"}. Category keys are used only in
                        // log messages, so a name listed under two categories keeps the first
                        // GUID.
                        var jsonData = JsonConvert.DeserializeObject<Dictionary<string, List<WhitelistComponentEntry>>>(json);

                        if (jsonData != null)
                        {
                            foreach (var categoryEntry in jsonData)
                            {
                                if (categoryEntry.Value == null)
                                {
                                    continue;
                                }
                                foreach (var componentEntry in categoryEntry.Value)
                                {
                                    // Basic validation for component entry
                                    if (componentEntry == null || string.IsNullOrEmpty(componentEntry.Name) || string.IsNullOrEmpty(componentEntry.GUID))
                                    {
                                        // Log a warning about an invalid component entry
                                        Console.Error.WriteLine($"Warning: Component entry in category '{categoryEntry.Key}' in embedded whitelist '{resourceName}' is null, or missing 'Name' or 'GUID'. This entry will be skipped.");
                                        continue;
                                    }

                                    // Entries whose GUID does not parse are dropped from both
                                    // maps. The first entry for a name wins both its plain key and
                                    // its stripped key.
                                    if (Guid.TryParse(componentEntry.GUID, out Guid guid))
                                    {
                                        if (!whitelist.ContainsKey(componentEntry.Name))
                                        {
                                            whitelist[componentEntry.Name] = guid;
                                        }
                                        else
                                        {
                                            Console.Error.WriteLine($"Warning: Duplicate component name '{componentEntry.Name}' found in embedded whitelist '{resourceName}' (category '{categoryEntry.Key}', GUID: {componentEntry.GUID}). Using first encountered GUID. Ensure names are unique or manage duplicates if they represent distinct components with the same display name.");
                                        }
                                        // Also add a version with whitespace stripped as a secondary key to improve matching
                                        string stripped = StripWhitespace(componentEntry.Name);
                                        // A name made only of whitespace strips to "" and is not
                                        // added as a key.
                                        if (!string.IsNullOrEmpty(stripped) && !strippedWhitelist.ContainsKey(stripped))
                                        {
                                            strippedWhitelist[stripped] = guid;
                                        }
                                    }
                                    else
                                    {
                                        Console.Error.WriteLine($"Warning: Could not parse GUID '{componentEntry.GUID}' for component '{componentEntry.Name}' in category '{categoryEntry.Key}' in embedded whitelist '{resourceName}'. This entry will be skipped.");
                                    }
                                }
                            }
                        }
                        else
                        {
                            Console.Error.WriteLine($"Warning: Deserializing embedded whitelist JSON resource '{resourceName}' resulted in a null dictionary. Whitelist will be empty.");
                        }
                    }
                }
            }
            catch (JsonException jsonEx)
            {
                Console.Error.WriteLine($"Error deserializing embedded whitelist JSON from resource '{resourceName}': {jsonEx.Message}. Whitelist will be empty.");
            }
            catch (IOException ioEx)
            {
                Console.Error.WriteLine($"Error reading embedded whitelist resource '{resourceName}': {ioEx.Message}. Whitelist will be empty.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Unexpected error loading embedded whitelist from resource '{resourceName}': {ex.Message}. Whitelist will be empty.");
            }

            // These branches only report. The whitelist is returned as collected, possibly empty,
            // and lookups still run; they simply miss at the whitelist steps.
            if (!whitelist.Any() && !string.IsNullOrEmpty(resourceName))
            {
                // This state might be reached if the JSON was empty, or all entries were invalid/skipped.
                // Specific errors/warnings should have been logged already if the file was found but content was an issue.
                Console.Error.WriteLine($"Warning: Whitelist is empty after attempting to load from embedded resource '{resourceName}'. Ensure the JSON is valid, contains entries, and GUIDs are correctly formatted within the embedded file.");
            }
            else if (!whitelist.Any() && string.IsNullOrEmpty(resourceName)) // Resource not found case
            {
                 Console.Error.WriteLine("Warning: Whitelist is empty because the embedded resource 'whiteListed.json' was not found or not processed successfully.");
            }
            else if (!whitelist.Any()) { // Catch-all for empty whitelist if resourceName was found but still empty whitelist
                Console.Error.WriteLine("Warning: Whitelist is empty after all attempts. Component location will be severely limited or fail.");
            }

            // Add stripped-name entries as a fallback to whitelist lookup (don't override existing keys)
            foreach (var kv in strippedWhitelist)
            {
                // Existing keys win. If the JSON lists "Se ries" before "Series", the stripped
                // copy of "Se ries" loses to the real "Series" entry, which keeps its own GUID.
                if (!whitelist.ContainsKey(kv.Key))
                {
                    whitelist[kv.Key] = kv.Value;
                }
            }

            return whitelist;
        }

        /// <summary>
        /// Loads the set of component names that appear in more than one category.
        /// </summary>
        private Dictionary<string, List<string>> LoadAmbiguousComponents()
        {
            // ambiguous is the result. componentToCategories collects the distinct categories seen
            // for each name, ignoring case in both names and categories.
            var ambiguous = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var componentToCategories = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            // Iterate over all loaded proxies from the Grasshopper component server
            foreach (var proxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
            {
                if (!IsValidComponent(proxy)) continue;

                string componentName = proxy.Desc.Name;
                string category = proxy.Desc.Category;

                // Proxies with a blank name or category are left out of the map.
                if (string.IsNullOrWhiteSpace(componentName) || string.IsNullOrWhiteSpace(category))
                    continue;

                if (!componentToCategories.ContainsKey(componentName))
                {
                    componentToCategories[componentName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                componentToCategories[componentName].Add(category);
            }

            foreach (var kv in componentToCategories)
            {
                // A name seen only under one category is not ambiguous, even if several proxies
                // there share it.
                if (kv.Value.Count > 1)
                {
                    // Categories are stored in case-insensitive sorted order, so
                    // GetComponentCategories returns them in a stable order.
                    ambiguous[kv.Key] = kv.Value.OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
                }
            }

            return ambiguous;
        }

        /// <summary>
        /// Determines whether a component call with the specified name and category should include
        /// the category as a prefix (for example: \"Curve.Polyline\") when writing the script.
        /// This is used for ambiguous components that exist in multiple categories.
        /// </summary>
        public bool ShouldWriteWithCategoryPrefix(string componentName, string category)
        {
            if (string.IsNullOrWhiteSpace(componentName) || string.IsNullOrWhiteSpace(category))
                return false;

            // True only when the name is ambiguous and the given category is one of those recorded
            // for it. A non-ambiguous name or an unrecorded category gives false.
            return _ambiguousComponents.TryGetValue(componentName, out var categories) &&
                   categories.Contains(category, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the canonical component name to write for a given component name + category.
        /// For ambiguous components this is \"Category.Name\"; otherwise it simply returns the component name.
        /// </summary>
        public string GetDisambiguatedComponentName(string componentName, string category)
        {
            // If "Polyline" is recorded under two categories that include "Curve", then
            // ("Polyline", "Curve") returns "Curve.Polyline", which ParseComponentName later reads
            // back as a Category and a Name.
            if (ShouldWriteWithCategoryPrefix(componentName, category))
            {
                return $"{category}.{componentName}";
            }
            return componentName;
        }

        /// <summary>
        /// Returns the list of all categories in which the given component name exists, or an empty
        /// list if the name is unknown or not ambiguous.
        /// </summary>
        public List<string> GetComponentCategories(string componentName)
        {
            if (string.IsNullOrWhiteSpace(componentName))
                return new List<string>();

            // Names found under a single category are not in the map, so they return an empty list
            // here just like unknown names.
            if (!_ambiguousComponents.TryGetValue(componentName, out var categories))
                return new List<string>();

            return categories.ToList();
        }

        /// <summary>
        /// Returns all component names that are known to be ambiguous across multiple categories.
        /// </summary>
        public List<string> GetAmbiguousComponentNames()
        {
            // Sorted case-insensitively.
            return _ambiguousComponents.Keys
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }


        /// <summary>
        /// Validates if a Grasshopper component proxy is a valid, usable component.
        /// Filters out obsolete and invalid components.
        /// </summary>
        /// <param name="proxy">The component proxy to validate.</param>
        /// <returns>True if the component is valid and usable; false otherwise.</returns>
        private bool IsValidComponent(IGH_ObjectProxy proxy)
        {
            // Makes only two checks: a descriptor must exist, and its name must not contain
            // "OBSOLETE" in any case. Obsolete flags on the instance are checked separately by
            // IsObsoleteProxy, and only during tie-breaking.
            if (proxy?.Desc == null) return false;
            // Skip obsolete components (name contains "OBSOLETE")
            if (proxy.Desc.Name?.IndexOf("OBSOLETE", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }


        // Return component GUID (and optional user-friendly message when falling back to a different component)
        public (Guid? Guid, string UserMessage) GetComponentGuid(string componentType)
        {
            // Diagnostic entry logging to trace inputs during development
            Log.Debug($"[ComponentLocatorService] GetComponentGuid called for: '{componentType}'");
            // Returns a GUID with a null message for exact and heuristic hits, a GUID with a
            // message only for an accepted fuzzy match, or null with a reason. The steps run in a
            // fixed order and the first hit returns: slash alternatives, the Cluster case,
            // FindComponentInContext, a global exact-name pass, the multi-word substring pass,
            // three whitelist keys, then fuzzy scoring.
            if (string.IsNullOrWhiteSpace(componentType))
                return (null, "Component type name was null or empty.");

            ParsedComponentName parsedName = ParseComponentName(componentType);
            if (string.IsNullOrWhiteSpace(parsedName.ComponentName))
                return (null, $"Could not parse a component name from '{componentType}'.");

            string canonicalComponentName = parsedName.ComponentName;

            // Check user-provided slash alternatives first. For "AB Formula / Expression",
            // this preserves the requested component instead of letting an earlier alias win.
            var alternatives = SplitSlashAlternatives(canonicalComponentName);
            // Each alternative is resolved by a recursive call with the original context.
            // Alternatives contain no '/', so the recursion goes one level deep.
            if (alternatives.Count > 1)
            {
                (Guid? Guid, string UserMessage) bestResult = (null, null);
                int bestRank = -1;
                int bestPosition = int.MaxValue;

                for (int i = 0; i < alternatives.Count; i++)
                {
                    string alternative = alternatives[i];
                    string wrappedComponentType = BuildComponentType(parsedName, alternative);
                    if (string.Equals(wrappedComponentType, componentType, StringComparison.OrdinalIgnoreCase))
                        continue;

                    var candidateResult = GetComponentGuid(wrappedComponentType);
                    // The first alternative that yields a non-fuzzy hit returns at once, so in
                    // "Formula / Expression" a direct hit on "Formula" is used even if
                    // "Expression" would also resolve.
                    int rank = GetMatchRank(candidateResult.Guid, candidateResult.UserMessage);

                    // A non-fuzzy result for an exact request is terminal.
                    if (rank >= 10000)
                    {
                        Log.Debug($"[ComponentLocatorService] Slash alternative '{alternative}' (position {i}) is exact match — returning immediately.");
                        return candidateResult;
                    }

                    // Otherwise the higher rank wins. Equal ranks keep the earlier alternative,
                    // because positions only increase.
                    if (rank > bestRank || (rank == bestRank && i < bestPosition))
                    {
                        bestRank = rank;
                        bestPosition = i;
                        bestResult = candidateResult;
                    }
                }

                // bestRank stays -1 when no alternative produced a GUID, and the full
                // slash-containing name then goes through the normal steps below.
                if (bestRank >= 0)
                {
                    Log.Debug($"[ComponentLocatorService] Slash alternatives best: '{alternatives[bestPosition]}' (position {bestPosition}, rank {bestRank})");
                    return bestResult;
                }
            }


            // "Cluster" is matched with whitespace removed and case ignored, and its GUID comes
            // from a fresh GH_Cluster instance. If constructing it throws, the normal lookup runs.
            if (string.Equals(StripWhitespace(canonicalComponentName), "Cluster", StringComparison.OrdinalIgnoreCase))
            {
                try { return (new GH_Cluster().ComponentGuid, null); }
                catch { /* fall through to normal lookup */ }
            }

            // 1. Context-aware lookup first (when category/subCategory are provided)
            IGH_ObjectProxy contextProxy = FindComponentInContext(canonicalComponentName,
                                                                  parsedName.Category,
                                                                  parsedName.SubCategory);
            // FindComponentInContext already widens to a global search when the context fails, so
            // null here means no proxy matched by name, nickname, word reversal or substring at
            // all.
            if (contextProxy != null && IsValidComponent(contextProxy))
            {
                Log.Debug($"[ComponentLocatorService] Found proxy in context for '{canonicalComponentName}'. Proxy name: '{contextProxy.Desc?.Name}', Proxy GUID: {contextProxy.Guid}");
                return (contextProxy.Guid, null);
            }
            else if (contextProxy == null)
            {
                Log.Debug($"[ComponentLocatorService] No proxy found in context for '{canonicalComponentName}'");
                // Retry the context lookup once more before the broader fallbacks.
                if (!string.IsNullOrWhiteSpace(parsedName.Category) || !string.IsNullOrWhiteSpace(parsedName.SubCategory))
                {
                    IGH_ObjectProxy fallbackProxy = FindComponentInContext(canonicalComponentName, parsedName.Category, parsedName.SubCategory);
                    if (fallbackProxy != null && IsValidComponent(fallbackProxy))
                    {
                        Log.Info($"[ComponentLocatorService] No exact match for '{canonicalComponentName}' in context; chose '{fallbackProxy.Desc?.Name}' via substring of query.");
                        return (fallbackProxy.Guid, null);
                    }
                }
            }

            // 2. Try an exact name match across all categories
            if (string.IsNullOrWhiteSpace(parsedName.Category) && string.IsNullOrWhiteSpace(parsedName.SubCategory))
            {
                // Runs only for unqualified requests. Unlike the equality stage in
                // FindComponentInContext, it does not narrow to component proxies first, though
                // ChoosePreferredProxy still ranks native components ahead.
                var allNamesExact = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p =>
                    string.Equals(p.Desc.Name, canonicalComponentName, StringComparison.OrdinalIgnoreCase) && IsValidComponent(p)).ToList();
                if (allNamesExact.Any())
                {
                    contextProxy = ChoosePreferredProxy(allNamesExact);
                    if (contextProxy != null)
                    {
                        Log.Debug($"[ComponentLocatorService] Found proxy in global search for '{canonicalComponentName}'. Proxy GUID: {contextProxy.Guid}");
                        return (contextProxy.Guid, null);
                    }
                }
            }
            
            // 3. Multi-word substring heuristic (context-free): if the query includes an underlying
            // component name/nickname as a substring, prefer the longest matching name.
            if (IsMultiWordOrCamelCase(canonicalComponentName) && string.IsNullOrWhiteSpace(parsedName.Category) && string.IsNullOrWhiteSpace(parsedName.SubCategory))
            {
                // Runs only for unqualified multi-word or camel-case requests, using the same
                // candidate filter and longest-name rule as the substring stages of
                // FindComponentInContext.
                string strippedQuery = StripWhitespace(canonicalComponentName);
                var candidatesReverse = Grasshopper.Instances.ComponentServer.ObjectProxies.Where(p => IsValidComponent(p)).Where(p =>
                {
                    string name = p.Desc.Name ?? string.Empty;
                    string nick = p.Desc.NickName ?? string.Empty;
                    bool nameCovered = HasSufficientSubstringCoverage(name, canonicalComponentName);
                    bool nickCovered = nick.Length > 2 ? HasSufficientSubstringCoverage(nick, canonicalComponentName) : false;
                    bool nameMatches = nameCovered && (canonicalComponentName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                        strippedQuery.IndexOf(StripWhitespace(name), StringComparison.OrdinalIgnoreCase) >= 0);
                    bool nickMatches = nickCovered && (canonicalComponentName.IndexOf(nick, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                         strippedQuery.IndexOf(StripWhitespace(nick), StringComparison.OrdinalIgnoreCase) >= 0);
                    return nameMatches || nickMatches;
                });
                if (candidatesReverse.Any())
                {
                    // Diagnostics to understand why a particular proxy was chosen (helps tune matching heuristics)
                    var diag = new List<(Guid guid, string name, string nick, string matchedBy, int matchedLen, int nameLen, int nickLen)>();
                    try
                    {
                        // The diagnostic list exists only for logging and sits in its own try, so
                        // a failure while filling it does not stop the selection below. It records
                        // whether the name or the nickname matched, and the length of that match.
                        foreach (var p in candidatesReverse)
                        {
                            string nameStr = p.Desc.Name ?? string.Empty;
                            string nickStr = p.Desc.NickName ?? string.Empty;
                            bool nameMatch = canonicalComponentName.IndexOf(nameStr, StringComparison.OrdinalIgnoreCase) >= 0 || strippedQuery.IndexOf(StripWhitespace(nameStr), StringComparison.OrdinalIgnoreCase) >= 0;
                            bool nickMatch = nickStr.Length > 2 && (canonicalComponentName.IndexOf(nickStr, StringComparison.OrdinalIgnoreCase) >= 0 || strippedQuery.IndexOf(StripWhitespace(nickStr), StringComparison.OrdinalIgnoreCase) >= 0);
                            string matchedBy = nameMatch ? "name" : (nickMatch ? "nick" : "unknown");
                            int matchedLen = nameMatch ? nameStr.Length : (nickMatch ? nickStr.Length : 0);
                            diag.Add((p.Guid, nameStr, nickStr, matchedBy, matchedLen, nameStr.Length, nickStr.Length));
                        }
                    }
                    catch { }

                    // Selection uses the longer of name and nickname for each candidate, while the
                    // logged matchedLen reflects only the part that matched.
                    int maxLen = candidatesReverse.Select(p => Math.Max(p.Desc.Name?.Length ?? 0, p.Desc.NickName?.Length ?? 0)).DefaultIfEmpty(0).Max();
                    var topCandidates = candidatesReverse.Where(p => Math.Max(p.Desc.Name?.Length ?? 0, p.Desc.NickName?.Length ?? 0) == maxLen);
                    var chosenReverse = ChoosePreferredProxy(topCandidates);

                    if (chosenReverse != null)
                    {
                        try
                        {
                            // Entries are looked up by GUID. The default tuple has a null name, so
                            // nothing is logged when the chosen proxy has no entry.
                            var chosenInfo = diag.FirstOrDefault(d => d.guid == chosenReverse.Guid);
                            if (!string.IsNullOrEmpty(chosenInfo.name))
                            {
                                Log.Debug($"[ComponentLocatorService] Reverse-substring global diagnostics for query '{canonicalComponentName}': CHOSEN name='{chosenInfo.name}', nick='{chosenInfo.nick}', matchedBy={chosenInfo.matchedBy}, matchedLen={chosenInfo.matchedLen}, nameLen={chosenInfo.nameLen}, nickLen={chosenInfo.nickLen}");
                                bool chosenCoveredByName = canonicalComponentName.IndexOf(chosenInfo.name, StringComparison.OrdinalIgnoreCase) >= 0 || strippedQuery.IndexOf(StripWhitespace(chosenInfo.name), StringComparison.OrdinalIgnoreCase) >= 0;
                                // Flags a choice won through a nickname of two characters or fewer
                                // while the proxy's name, ten or more characters long, does not
                                // occur in the query.
                                if (chosenInfo.matchedBy == "nick" && chosenInfo.matchedLen <= 2 && !chosenCoveredByName && chosenInfo.nameLen >= 10)
                                {
                                    Log.Debug($"[ComponentLocatorService] Reverse-substring global: short nickname match (len={chosenInfo.matchedLen}) promoted by long Name ('{chosenInfo.name}', len={chosenInfo.nameLen}). This can bias selection towards components like Natural logarithm (E).");
                                }
                                var top = diag.OrderByDescending(d => d.matchedLen).ThenBy(d => d.name, StringComparer.OrdinalIgnoreCase).Take(5).Select(d => $"{d.name} (nick='{d.nick}', matchedBy={d.matchedBy}, matchedLen={d.matchedLen}, nameLen={d.nameLen}, nickLen={d.nickLen})");
                                Log.Debug($"[ComponentLocatorService] Reverse-substring global top candidates by matchedLen: {string.Join(" | ", top)}");
                            }
                        }
                        catch { }

                        Log.Info($"[ComponentLocatorService] No exact match for '{canonicalComponentName}'; chose '{chosenReverse.Desc?.Name}' via substring of query.");
                        try
                        {
                            // The chosen proxy is instantiated to read ComponentGuid. If
                            // instantiation throws, the empty catch swallows it and the lookup
                            // continues to the whitelist steps instead of returning the proxy
                            // GUID.
                            var instance = chosenReverse.CreateInstance();
                            if (instance is IGH_Component gh) { var runtimeGuid = gh.ComponentGuid; if (chosenReverse.Guid != runtimeGuid) { (instance as IDisposable)?.Dispose(); return (chosenReverse.Guid, null); } (instance as IDisposable)?.Dispose(); return (runtimeGuid, null); }
                            (instance as IDisposable)?.Dispose(); return (chosenReverse.Guid, null);
                        }
                        catch { }
                    }
                }
            }

            // 4. Fallback to whitelist if not found via proxies or context search
            if (_componentWhitelist.TryGetValue(componentType, out Guid whitelistGuid))
            {
                // The first whitelist key tried is the full request text, so "Maths.Addition" hits
                // only if that dotted string is itself a whitelist name.
                Log.Debug($"[ComponentLocatorService] Found '{componentType}' in whitelist with GUID: {whitelistGuid}");
                // For whitelisted components, still prefer runtime GUID if instantiation succeeds
                try
                {
                    // EmitObject builds an instance from the GUID. When its ComponentGuid differs,
                    // the whitelist GUID is returned unchanged, and the whitelist GUID is also
                    // returned when instantiation throws or yields a non-component.
                    var docObj = Grasshopper.Instances.ComponentServer.EmitObject(whitelistGuid);
                    if (docObj is IGH_Component comp)
                    {
                        var runtimeGuid = comp.ComponentGuid;
                        if (whitelistGuid != runtimeGuid)
                        {
                            Log.Debug($"[ComponentLocatorService] Whitelist: USER OBJECT detected. Proxy: {whitelistGuid}, Runtime: {runtimeGuid}. Returning proxy GUID.");
                            (docObj as IDisposable)?.Dispose();
                            return (whitelistGuid, null);
                        }
                        else
                        {
                            Log.Debug($"[ComponentLocatorService] Whitelist: Normal component. Returning runtime GUID: {runtimeGuid}");
                            (docObj as IDisposable)?.Dispose();
                            return (runtimeGuid, null);
                        }
                    }
                    (docObj as IDisposable)?.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Debug($"[ComponentLocatorService] Whitelist instantiation failed: {ex.Message}. Returning proxy GUID.");
                    // Fall through to proxy GUID
                }
                return (whitelistGuid, null);
            }
            // The second key is the parsed name without its category, such as "Addition" from
            // "Maths.Addition".
            if (_componentWhitelist.TryGetValue(canonicalComponentName, out Guid nameOnlyWhitelistGuid))
            {
                Log.Debug($"[ComponentLocatorService] Found '{canonicalComponentName}' in whitelist (canonical name) with GUID: {nameOnlyWhitelistGuid}");
                try
                {
                    var docObj = Grasshopper.Instances.ComponentServer.EmitObject(nameOnlyWhitelistGuid);
                    if (docObj is IGH_Component comp)
                    {
                        var runtimeGuid = comp.ComponentGuid;
                        if (nameOnlyWhitelistGuid != runtimeGuid)
                        {
                            Log.Debug($"[ComponentLocatorService] Whitelist (canonical): USER OBJECT. Returning proxy GUID: {nameOnlyWhitelistGuid}");
                            (docObj as IDisposable)?.Dispose();
                            return (nameOnlyWhitelistGuid, null);
                        }
                        Log.Debug($"[ComponentLocatorService] Whitelist (canonical): Normal component. Returning runtime GUID: {runtimeGuid}");
                        (docObj as IDisposable)?.Dispose();
                        return (runtimeGuid, null);
                    }
                    (docObj as IDisposable)?.Dispose();
                }
                catch { /* fall through to proxy GUID */ }
                return (nameOnlyWhitelistGuid, null);
            }

            // 3b. Whitespace-insensitive whitelist match: e.g. "Se ries" → try "Series"
            string strippedQueryKey = StripWhitespace(canonicalComponentName);
            // The third key is the query with whitespace removed. It can hit names as written or
            // the stripped keys LoadWhitelist added, so "Se ries" finds "Series".
            if (!string.IsNullOrEmpty(strippedQueryKey) && _componentWhitelist.TryGetValue(strippedQueryKey, out Guid strippedGuid))
            {
                Log.Debug($"[ComponentLocatorService] Found '{strippedQueryKey}' in whitelist (stripped name) with GUID: {strippedGuid}");
                try
                {
                    var docObj = Grasshopper.Instances.ComponentServer.EmitObject(strippedGuid);
                    if (docObj is IGH_Component comp)
                    {
                        var runtimeGuid = comp.ComponentGuid;
                        if (strippedGuid != runtimeGuid)
                        {
                            Log.Debug($"[ComponentLocatorService] Whitelist (stripped): USER OBJECT. Returning proxy GUID: {strippedGuid}");
                            (docObj as IDisposable)?.Dispose();
                            return (strippedGuid, null);
                        }
                        Log.Debug($"[ComponentLocatorService] Whitelist (stripped): Normal component. Returning runtime GUID: {runtimeGuid}");
                        (docObj as IDisposable)?.Dispose();
                        return (runtimeGuid, null);
                    }
                    (docObj as IDisposable)?.Dispose();
                }
                catch { /* fall through to proxy GUID */ }
                return (strippedGuid, null);
            }

            // 4. Final fallback: high-confidence fuzzy match across all installed component proxies.
            try
            {
                // canonicalComponentName cannot be null here, because blank parsed names returned
                // earlier, so the query is always the parsed name.
                string query = canonicalComponentName ?? componentType;
                string normalizedQuery = (query ?? string.Empty).ToLowerInvariant();

                // Per-proxy scores are kept only for the debug log written after a winner is
                // chosen.
                var diag = new List<(int score, string name, string nick, int s1, int s2, int s3, int s4, Guid guid)>();
                IGH_ObjectProxy best = null;
                int bestScore = -1;

                foreach (var p in Grasshopper.Instances.ComponentServer.ObjectProxies)
                {
                    if (!IsValidComponent(p)) continue;
                    string name = p.Desc.Name ?? string.Empty;
                    string nick = p.Desc.NickName ?? string.Empty;
                    string normName = name.ToLowerInvariant();
                    string normNick = nick.ToLowerInvariant();

                    // Compute multiple similarity variants and combine to be tolerant of spacing/concatenation
                    // 1) direct token-sort ratio
                    int s1 = FuzzySharp.Fuzz.TokenSortRatio(normalizedQuery, normName);
                    // 2) partial ratio on full strings (prefers substring alignment)
                    int s2 = normalizedQuery.Length < 4 ? 0 : FuzzySharp.Fuzz.PartialRatio(normalizedQuery, normName);
                    // 3) nickname-based token-sort
                    int s3 = string.IsNullOrEmpty(normNick) ? 0 : FuzzySharp.Fuzz.TokenSortRatio(normalizedQuery, normNick);
                    // 4) nickname-based partial ratio
                    int s4 = normalizedQuery.Length < 4 || string.IsNullOrEmpty(normNick) ? 0 : FuzzySharp.Fuzz.PartialRatio(normalizedQuery, normNick);

                    // FuzzySharp ratios range from 0 to 100, and the score is the best of the
                    // four, so a strong name match or nickname match by either method is enough.
                    // Queries shorter than four characters get no partial ratios, since a short
                    // query finds a near-perfect alignment inside many longer names.
                    int score = Math.Max(Math.Max(s1, s2), Math.Max(s3, s4));

                    // Guardrail: avoid promoting odd/very-short names (like Natural Logarithm (E)) via PartialRatio-only matches.
                    if (score >= 90)
                    {
                        // Caps the score at 65, below the 92 threshold, when only a partial ratio
                        // is high (s2 or s4 at least 90 while s1 and s3 are under 70) and neither
                        // name nor nickname is at least half the query's length. For "addition of
                        // numbers" (19 chars) against name "Add" (3 chars) the coverage is 0.16,
                        // so a partial score of 100 drops to 65.
                        bool nameCovered = HasSufficientSubstringCoverage(name, query);
                        bool nickCovered = string.IsNullOrEmpty(nick) ? false : HasSufficientSubstringCoverage(nick, query);
                        bool driverComesFromPartialOnly = ((s2 >= 90 || s4 >= 90) && Math.Max(s1, s3) < 70);
                        if (driverComesFromPartialOnly && !nameCovered && !nickCovered)
                        {
                            score = Math.Min(score, 65);
                        }
                    }

                    // Extra guard for very short nicknames (<= 2 chars) unless exact
                    if (score >= 95 && !string.IsNullOrEmpty(nick) && nick.Length <= 2)
                    {
                        // This second cap applies to nicknames of one or two characters. A score
                        // of 95 or more where s1, s2 and s3 are all under 70 can only come from
                        // s4, and it is lowered to 75, again below the threshold.
                        bool nickDrivenByPartialOrTokenSort = (Math.Max(s1, s2) < 70) && (s3 < 70); // full-name and token-sort ratios not strong
                        if (nickDrivenByPartialOrTokenSort) score = Math.Min(score, 75);
                    }

                    try
                    {
                        diag.Add((score, name, nick, s1, s2, s3, s4, p.Guid));
                    }
                    catch { }

                    // Only a strictly greater score replaces the leader, so among equal scores the
                    // earliest proxy is kept unless a later one has a lower GetProxyPriority
                    // number (native component 1 through non-native non-component 4).
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = p;
                    }
                    else if (score == bestScore && best != null)
                    {
                        int candidatePriority = GetProxyPriority(p);
                        int bestPriority = GetProxyPriority(best);
                        if (candidatePriority < bestPriority)
                        {
                            best = p;
                        }
                    }
                }

                // 92 is the acceptance threshold. A best score of 91 or lower returns null with
                // the rejection message, and GetMatchRank reads the accepted score back from the
                // message built below.
                if (best != null && bestScore >= 92)
                {
                    string fallbackMessage;
                    try
                    {
                        // Log diagnostics
                        Guid bestGuid = best.Guid;
                        // Diagnostics are found by the winner's GUID, and the top five by score
                        // are logged with their four ratios.
                        var chosenDiag = diag.FirstOrDefault(c => c.guid == bestGuid);
                        var topDiag = diag.OrderByDescending(c => c.score)
                            .ThenBy(c => c.name, StringComparer.OrdinalIgnoreCase)
                            .Take(5)
                            .ToList();
                        Log.Debug($"[ComponentLocatorService] Fuzzy fallback diagnostics for query '{query}': BEST name='{chosenDiag.name}', nick='{chosenDiag.nick}', s1={chosenDiag.s1}, s2={chosenDiag.s2}, s3={chosenDiag.s3}, s4={chosenDiag.s4}, score={chosenDiag.score}");
                        if (!string.IsNullOrEmpty(chosenDiag.nick) && chosenDiag.nick.Length <= 2 && (Math.Max(chosenDiag.s3, chosenDiag.s4) >= 90))
                        {
                            Log.Debug($"[ComponentLocatorService] Short nickname '{chosenDiag.nick}' strongly influenced fuzzy score via PartialRatio/TokenSort (>=90). This can bias selection toward components like Natural Logarithm (E).");
                        }
                        if (topDiag.Count > 0)
                        {
                            var names = string.Join(" | ", topDiag.Select(c => $"{c.name} (nick='{c.nick}', s1={c.s1}, s2={c.s2}, s3={c.s3}, s4={c.s4}, score={c.score})"));
                            Log.Debug($"[ComponentLocatorService] Fuzzy fallback top candidates: {names}");
                        }
                    }
                    catch { }

                    // TryExtractFuzzyScore parses this exact format. Changing the "Fuzzy match
                    // (score " text would make slash alternatives rank fuzzy results as 0.
                    fallbackMessage = $"Component fallback: Fuzzy match (score {bestScore}): '{componentType}' -> '{best.Desc?.Name}'.";
                    Log.Info($"[ComponentLocatorService] {fallbackMessage}");

                    // Try to get runtime GUID, but fall back to proxy GUID if instantiation fails
                    try
                    {
                        // Same instantiation check as the whitelist steps, but every return
                        // carries the fallback message, so callers can tell a fuzzy substitution
                        // from an exact hit.
                        var docObj = best.CreateInstance();
                        if (docObj is IGH_Component comp)
                        {
                            Guid runtimeGuid = comp.ComponentGuid;
                            if (best.Guid != runtimeGuid)
                            {
                                (docObj as IDisposable)?.Dispose();
                                return (best.Guid, fallbackMessage);
                            }
                            (docObj as IDisposable)?.Dispose();
                            return (runtimeGuid, fallbackMessage);
                        }
                        (docObj as IDisposable)?.Dispose();
                        return (best.Guid, fallbackMessage);
                    }
                    catch { }
                    return (best.Guid, fallbackMessage);
                }
                else if (best != null)
                {
                    // Reached when at least one valid proxy exists but none scored 92. best is
                    // null only when no valid proxy was seen, and then the final failure message
                    // below is returned.
                    string rejectionMessage = $"Fuzzy fallback candidate '{best.Desc?.Name}' for query '{componentType}' was rejected. Best score {bestScore} is below threshold 92.";
                    Log.Info($"[ComponentLocatorService] {rejectionMessage}");
                    return (null, rejectionMessage);
                }
            }
            catch (Exception ex)
            {
                // Any exception during scoring is logged and ends in the same final failure
                // result.
                Log.Debug($"[ComponentLocatorService] Fuzzy fallback failed: {ex.Message}");
            }

            string finalFailureMessage = $"Forced fallback could not find any candidate for '{componentType}'.";
            Log.Info($"[ComponentLocatorService] {finalFailureMessage}");
            return (null, finalFailureMessage);
        }

        /// <summary>
        /// Decides by instantiating the proxy: true only when CreateInstance yields an
        /// IGH_Component. Parameters and other objects, a null instance or a throwing constructor
        /// give false. Each call creates and disposes an object, and ChoosePreferredProxy calls it
        /// for candidates in each tier it checks.
        /// </summary>
        private bool IsComponentProxy(IGH_ObjectProxy proxy)
        {
            if (proxy == null) return false;
            try
            {
                var instance = proxy.CreateInstance();
                bool isComponent = instance is IGH_Component;
                (instance as IDisposable)?.Dispose();
                return isComponent;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Instantiates the proxy and reports it obsolete when the first property found by the name
        /// "Obsolete", or failing that "IsObsolete", is a bool set to true, or when the instance's
        /// name or nickname contains "obsolete". Instances that are neither components nor
        /// parameters have no name to check, and any exception gives false.
        /// </summary>
        private bool IsObsoleteProxy(IGH_ObjectProxy proxy)
        {
            if (proxy == null)
                return false;

            try
            {
                var instance = proxy.CreateInstance();
                if (instance == null)
                    return false;

                var type = instance.GetType();

                // Direct obsolete flag from SDK: component.Obsolete or component.IsObsolete
                var prop = type.GetProperty("Obsolete") ?? type.GetProperty("IsObsolete");
                if (prop != null && prop.PropertyType == typeof(bool))
                {
                    object value = prop.GetValue(instance);
                    bool isObsolete = false;
                    if (value is bool b)
                    {
                        isObsolete = b;
                    }
                    if (isObsolete)
                    {
                        (instance as IDisposable)?.Dispose();
                        return true;
                    }
                }

                // Fallback: nickname or name containing 'obsolete'
                string compName = string.Empty;
                string compNick = string.Empty;

                if (instance is IGH_Component comp)
                {
                    compName = comp.Name ?? string.Empty;
                    compNick = comp.NickName ?? string.Empty;
                }
                else if (instance is IGH_Param param)
                {
                    compName = param.Name ?? string.Empty;
                    compNick = param.NickName ?? string.Empty;
                }

                bool obsoleteByName = compName.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      compNick.IndexOf("obsolete", StringComparison.OrdinalIgnoreCase) >= 0;

                (instance as IDisposable)?.Dispose();
                return obsoleteByName;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first candidate of the best tier, keeping input order within each tier:
        /// native components, then native non-components, then non-native components, then whatever
        /// is left. candidates may be a deferred query, and each pass over it re-evaluates its
        /// filter.
        /// </summary>
        private IGH_ObjectProxy ChoosePreferredProxy(IEnumerable<IGH_ObjectProxy> candidates)
        {
            if (candidates == null || !candidates.Any())
                return null;

            // Filter out obsolete components when possible.
            var nonObsolete = candidates.Where(p => !IsObsoleteProxy(p)).ToList();
            // Falls back to the full list when every candidate is obsolete, so the request still
            // resolves instead of returning null.
            var scope = nonObsolete.Any() ? nonObsolete : (IEnumerable<IGH_ObjectProxy>)candidates;

            // Prefer native instantiable components first.
            var nativeComponents = scope
                .Where(p => IsNativeProxy(p) && IsComponentProxy(p))
                .ToList();

            if (nativeComponents.Any())
            {
                return nativeComponents.First();
            }

            // Native non-component objects (params, managers, analysis nodes) next.
            var nativeNonComponents = scope
                .Where(p => IsNativeProxy(p) && !IsComponentProxy(p))
                .ToList();

            if (nativeNonComponents.Any())
            {
                return nativeNonComponents.First();
            }

            // Non-native components before non-native, non-component proxies.
            var nonNativeComponents = scope
                .Where(p => !IsNativeProxy(p) && IsComponentProxy(p))
                .ToList();

            if (nonNativeComponents.Any())
            {
                return nonNativeComponents.First();
            }

            return scope.First();
        }

        /// <summary>
        /// Native means the proxy's LibraryGuid belongs to a loaded library flagged IsCoreLibrary.
        /// An unknown library or an exception counts as non-native.
        /// </summary>
        private bool IsNativeProxy(IGH_ObjectProxy proxy)
        {
            if (proxy == null) return false;
            try
            {
                var library = Grasshopper.Instances.ComponentServer.Libraries
                    .FirstOrDefault(lib => lib.Id == proxy.LibraryGuid);

                return library?.IsCoreLibrary == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Numeric form of ChoosePreferredProxy's tiers, used for the fuzzy tie-break. Lower is
        /// preferred, and null sorts last with 4.
        /// </summary>
        private int GetProxyPriority(IGH_ObjectProxy proxy)
        {
            if (proxy == null) return 4;

            bool native = IsNativeProxy(proxy);
            bool component = IsComponentProxy(proxy);

            if (native && component) return 1;
            if (native && !component) return 2;
            if (!native && component) return 3;
            return 4;
        }

        /// <summary>
        /// Helper method to detect if a query looks like a multi-word method name or camelCase.
        /// Used to determine when to prefer substring matches.
        /// </summary>
        /// <param name="query">The query to check.</param>
        /// <returns>True if the query appears to be a multi-word method name or camelCase.</returns>
        private bool IsMultiWordOrCamelCase(string query)
        {
            // "Fibonacci Number" is true because of its space, and "DivideCurve" and "xY" because
            // they have an uppercase letter after the first character alongside a lowercase one.
            // "Area", "divide" and "XY" are false. Only the ' ' character counts as a word break
            // here.
            if (string.IsNullOrWhiteSpace(query)) return false;

            // Check for spaces (multi-word)
            if (query.Contains(" ")) return true;

            // Check for mixed case with an uppercase letter after the first character
            bool hasUpper = query.Any(char.IsUpper);
            bool hasLower = query.Any(char.IsLower);
            bool hasUpperAfterFirst = query.Skip(1).Any(char.IsUpper);

            // camelCase: contains both upper and lower case, with uppercase after first char
            return hasUpper && hasLower && hasUpperAfterFirst;
        }

        /// <summary>
        /// Helper method to check if a candidate name is a substantial part of the query,
        /// not just a tiny prefix or suffix of a much longer query.
        /// </summary>
        private bool HasSufficientSubstringCoverage(string candidateName, string query)
        {
            // Compares lengths only. Whether the candidate actually occurs in the query is tested
            // separately by the callers. An empty candidate or query gives false, which also
            // avoids dividing by zero; "Area" (4) against "Area Centroid" (13) gives 0.31 and
            // fails.
            if (string.IsNullOrEmpty(candidateName) || string.IsNullOrEmpty(query)) return false;
            double coverage = (double)candidateName.Length / query.Length;
            return coverage >= MIN_SUBSTRING_COVERAGE_RATIO;
        }
    }
}
