/*
 * Two data holders: BcdSection keeps titled key/value lines in order and answers case-insensitive
 * lookups under several key aliases, where the first matching item wins; BootScanResult gathers
 * what a scan found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinFixCleanPortable.Models;

namespace WinFixCleanPortable.Services
{
    public sealed class BcdSection
    {
        public string Title { get; set; } = string.Empty;
        public List<(string Key, List<string> Value)> Items { get; } = new();
        public string Identifier
            => Items.Count > 0 && Items[0].Value.Count > 0 ? Items[0].Value[0] : string.Empty;

        /// <summary>
        /// Matching items with no values are skipped, so a later alias can still answer; with no
        /// match the result is empty.
        /// </summary>
        public string Get(params string[] keys)
        {
            foreach (var (k, v) in Items)
                if (keys.Any(x => x.Equals(k, StringComparison.OrdinalIgnoreCase)) && v.Count > 0)
                    return v[0];
            return string.Empty;
        }

        /// <summary>
        /// Returns the first match's own list, even when empty, so changes by the caller alter the
        /// section.
        /// </summary>
        public List<string> GetAll(params string[] keys)
        {
            foreach (var (k, v) in Items)
                if (keys.Any(x => x.Equals(k, StringComparison.OrdinalIgnoreCase)))
                    return v;
            return new List<string>();
        }
    }

    public sealed class BootScanResult
    {
        public List<BootEntryItem> Entries { get; } = new();
        public bool IsUefi { get; set; }
        /// <summary>
        /// Stays -1 unless a scan sets it.
        /// </summary>
        public int TimeoutSeconds { get; set; } = -1;
        public string CurrentId { get; set; } = string.Empty;
        public string DefaultId { get; set; } = string.Empty;
        public string? Error { get; set; }
    }
}
