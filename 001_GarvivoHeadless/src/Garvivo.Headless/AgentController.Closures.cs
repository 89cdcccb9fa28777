/*
 * Resolves text references to Guids through lookup tables with a literal-GUID fallback, maps
 * category references to stored ids, caps path operations per turn during onboarding, and matches
 * capability modules to a name regardless of case.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Garvivo.Headless;

public sealed partial class AgentController : IDisposable
{
    private sealed partial class ew
    {
        /// <summary>
        /// Lookup order sets precedence: an entry in refMap beats one in groupRefMap, which beats
        /// parsing the string as a GUID; empty or unparseable input yields null.
        /// </summary>
        internal System.Guid? ResolveRef(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            System.Guid value;
            if (this.refMap.TryGetValue(s, out value))
            {
                return value;
            }

            System.Guid value2;
            if (this.groupRefMap.TryGetValue(s, out value2))
            {
                return value2;
            }

            if (!System.Guid.TryParse(s, out var result))
            {
                return null;
            }

            return result;
        }

        internal string ResolveCategory(System.Text.Json.JsonElement a)
        {
            string text = Garvivo.Headless.AgentController.Str(a, "category") ?? Garvivo.Headless.AgentController.Str(a, "categoryId");
            System.Guid value;
            // Text with no category mapping passes through unchanged, so a raw id still works.
            return (text == null || !this.categoryRefMap.TryGetValue(text, out value)) ? text : value.ToString();
        }

        internal bool TryTakePathOp()
        {
            int num;
            // While onboarding, calls succeed while the counter is 0 or 1, so the third call is
            // refused; otherwise every call succeeds and still counts.
            if (!this.onboarding || this.pathOpsThisTurn < 2)
            {
                num = this.pathOpsThisTurn;
                this.pathOpsThisTurn = num + 1;
                return true;
            }

            System.Action<string> action = this.ahh._log;
            string text = "agent: onboarding — path cap (";
            num = 2;
            action(text + num.ToString() + ") reached; skipping further connections this turn");
            return false;
        }
    }

    private sealed class CapabilityNameMatcher
    {
        public string cap;

        internal bool Matches(Garvivo.Headless.AgentController.CapabilityModule m)
        {
            // Ordinal and case-insensitive, so "Search" matches "search".
            return string.Equals(m.Name, this.cap, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
