/*
 * Produces a copy of a chunk without the shell-level data that belongs to the hosting object
 * rather than its content. It drops named items listed in the shared set or in the parameter or
 * node set, compared case-insensitively. It also drops any direct child chunk named "Attributes".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Raven.Core.Archive
{
    internal static class GhArchivePolicy
    {
        private static readonly HashSet<string> SharedShellItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Bounds", "Pivot", "ObjectFrame", "WireDisplay"
        };

        private static readonly HashSet<string> NodeShellItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Description", "InstanceGuid", "Name", "NickName"
        };

        private static readonly HashSet<string> ParamShellItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Description", "InstanceGuid", "Name", "NickName", "Optional",
            "Access", "Source", "Sources", "SourceCount",
            "Recipient", "Recipients", "RecipientCount",
            "ProxySource", "ProxySources", "ProxySourceCount"
        };

        /// <summary>
        /// The parameter flag picks which extra name set applies. Items with a null Name are always
        /// kept, and only the top-level items and direct children are filtered, not deeper chunks.
        /// </summary>
        public static GhArchiveChunk Filter(GhArchiveChunk source, bool parameter)
        {
            var result = source.Clone();
            result.Items = result.Items.Where(item => item.Name == null
                || (!SharedShellItems.Contains(item.Name)
                    && !(parameter ? ParamShellItems : NodeShellItems).Contains(item.Name))).ToList();
            result.Chunks = result.Chunks.Where(chunk => !string.Equals(
                chunk.Name,
                "Attributes",
                StringComparison.OrdinalIgnoreCase)).ToList();
            return result;
        }
    }
}
