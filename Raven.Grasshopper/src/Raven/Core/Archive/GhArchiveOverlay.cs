/*
 * Merges an authored overlay tree onto a baseline archive tree and returns a newly built tree.
 * Apply enters at the root, and MergeChunk then recurses through MergeItems and MergeChunks. Each
 * authored entry is located in the baseline by Name, Index and an optional Occurrence through
 * Resolve. A match is merged, Delete removes the match, and an entry with no match is validated
 * and added as new. A Replace flag on an entry makes its attributes, and for chunks its child
 * lists too, contain only what the overlay states. Every failure throws GhArchiveException with a
 * dotted address such as "State.chunks[1].items[0]".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Raven.Core.Archive
{
    internal static class GhArchiveOverlay
    {
        /// <summary>
        /// The root may not carry Delete, because the caller needs a tree back. The optional path
        /// only prefixes error addresses.
        /// </summary>
        public static GhArchiveChunk Apply(GhArchiveChunk baseline, GhArchiveChunk authored, string path = "State")
        {
            if (authored.Delete)
            {
                throw new GhArchiveException(path, "the archive root cannot be deleted.");
            }
            return MergeChunk(baseline, authored, path);
        }

        private static GhArchiveChunk MergeChunk(GhArchiveChunk baseline, GhArchiveChunk authored, string path)
        {
            // A null authored Name or Index means "keep the baseline value". Only a non-null value
            // that differs, compared ordinally, is rejected.
            ValidateIdentity(baseline.Name, baseline.Index, authored.Name, authored.Index, path);
            var result = baseline.Clone();
            // With Replace the baseline attributes are dropped in favour of the authored set.
            // Otherwise authored keys overwrite or add to them and untouched baseline keys stay.
            if (authored.Replace)
            {
                result.Attributes = new Dictionary<string, string>(authored.Attributes, StringComparer.Ordinal);
            }
            else
            {
                foreach (var item in authored.Attributes)
                {
                    result.Attributes[item.Key] = item.Value;
                }
            }
            // The chunk's Replace flag also governs its child lists: baseline children that the
            // overlay does not restate are dropped.
            result.Items = MergeItems(baseline.Items, authored.Items, authored.Replace, path + ".items");
            result.Chunks = MergeChunks(baseline.Chunks, authored.Chunks, authored.Replace, path + ".chunks");
            // The overlay markers are cleared so the merged tree carries no Replace or Delete
            // flags forward.
            result.Replace = false;
            result.Delete = false;
            return result;
        }

        private static List<GhArchiveItem> MergeItems(
            List<GhArchiveItem> baseline,
            List<GhArchiveItem> authored,
            bool replace,
            string path)
        {
            // With replace the list starts empty, so the output holds only authored entries in
            // authored order. Otherwise it starts as clones of the baseline, keeps baseline order,
            // and appends new items at the end.
            var result = replace ? new List<GhArchiveItem>() : baseline.Select(value => value.Clone()).ToList();
            // Records which baseline items have already been claimed, so two authored entries that
            // resolve to the same baseline item fail instead of the later one silently winning.
            var consumed = new HashSet<GhArchiveItem>();
            for (var index = 0; index < authored.Count; index++)
            {
                var current = authored[index];
                var itemPath = path + "[" + index + "]";
                // The lookup runs against the untouched baseline list, not against result. Earlier
                // deletions or replacements in this loop therefore never change how later entries
                // are addressed.
                var match = Resolve(baseline, current.Name, current.Index, current.Occurrence,
                    value => value.Name, value => value.Index, value => value.Occurrence, itemPath);
                if (match != null && !consumed.Add(match))
                {
                    throw new GhArchiveException(itemPath, "targets an archive item more than once.");
                }
                if (current.Delete)
                {
                    if (match == null)
                    {
                        throw new GhArchiveException(itemPath, "cannot delete an item that is absent from the baseline.");
                    }
                    // With replace, result never received the baseline copy, so omitting it is the
                    // deletion. The match check above still requires the deleted item to exist in
                    // the baseline.
                    if (!replace)
                    {
                        RemoveMatch(result, match, value => value.Name, value => value.Index, value => value.Occurrence);
                    }
                }
                else
                {
                    // No match means a brand-new item, which must be complete. A match is overlaid
                    // field by field. For example, authored {Name "X", Value 5} on baseline {Name
                    // "X", TypeCode t, Value 3} keeps t and sets Value 5.
                    var merged = match == null ? CreateItem(current, itemPath) : MergeItem(match, current);
                    if (replace)
                    {
                        result.Add(merged);
                    }
                    else if (match == null)
                    {
                        result.Add(merged);
                    }
                    else
                    {
                        // Result holds clones, not match itself, so the slot is found again by
                        // identity key. MergeItem keeps Name, Index and Occurrence, so the merged
                        // item replaces the clone in the same position.
                        ReplaceMatch(result, match, merged, value => value.Name, value => value.Index, value => value.Occurrence);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A new item has no baseline to inherit from, so it must supply both a non-blank TypeCode
        /// and an explicitly specified value.
        /// </summary>
        private static GhArchiveItem CreateItem(GhArchiveItem authored, string path)
        {
            if (string.IsNullOrWhiteSpace(authored.TypeCode))
            {
                throw new GhArchiveException(path + ".type_code", "is required for a new archive item.");
            }
            if (!authored.ValueSpecified)
            {
                throw new GhArchiveException(path + ".value", "is required for a new archive item.");
            }
            var result = authored.Clone();
            result.Replace = false;
            result.Delete = false;
            return result;
        }

        private static GhArchiveItem MergeItem(GhArchiveItem baseline, GhArchiveItem authored)
        {
            var result = baseline.Clone();
            // A changed TypeCode drops the baseline TypeName, because that name described the old
            // type. An authored TypeName, if present, is applied next.
            if (authored.TypeCode != null && authored.TypeCode != baseline.TypeCode)
            {
                result.TypeName = null;
            }
            if (authored.TypeName != null)
            {
                result.TypeName = authored.TypeName;
            }
            if (authored.TypeCode != null)
            {
                result.TypeCode = authored.TypeCode;
            }
            if (authored.Replace)
            {
                result.Attributes = new Dictionary<string, string>(authored.Attributes, StringComparer.Ordinal);
            }
            else
            {
                foreach (var item in authored.Attributes)
                {
                    result.Attributes[item.Key] = item.Value;
                }
            }
            // ValueSpecified separates "omitted" from "explicitly null". A specified null value
            // clears the baseline value, while an omitted one leaves it.
            if (authored.ValueSpecified)
            {
                // The authored value is deep-cloned so the result does not share it with the
                // overlay.
                result.Value = authored.Value?.DeepClone();
                result.ValueSpecified = true;
            }
            result.Replace = false;
            result.Delete = false;
            return result;
        }

        private static List<GhArchiveChunk> MergeChunks(
            List<GhArchiveChunk> baseline,
            List<GhArchiveChunk> authored,
            bool replace,
            string path)
        {
            // Follows the same rules as MergeItems: an empty start under replace, baseline clones
            // otherwise, and a reference check against duplicate targets.
            var result = replace ? new List<GhArchiveChunk>() : baseline.Select(value => value.Clone()).ToList();
            var consumed = new HashSet<GhArchiveChunk>();
            for (var index = 0; index < authored.Count; index++)
            {
                var current = authored[index];
                var chunkPath = path + "[" + index + "]";
                var match = Resolve(baseline, current.Name, current.Index, current.Occurrence,
                    value => value.Name, value => value.Index, value => value.Occurrence, chunkPath);
                if (match != null && !consumed.Add(match))
                {
                    throw new GhArchiveException(chunkPath, "targets an archive chunk more than once.");
                }
                if (current.Delete)
                {
                    if (match == null)
                    {
                        throw new GhArchiveException(chunkPath, "cannot delete a chunk that is absent from the baseline.");
                    }
                    if (!replace)
                    {
                        RemoveMatch(result, match, value => value.Name, value => value.Index, value => value.Occurrence);
                    }
                }
                else
                {
                    GhArchiveChunk merged;
                    if (match == null)
                    {
                        // The authored chunk is cloned before validation because ValidateNewChunk
                        // rewrites flags and item entries in place.
                        merged = current.Clone();
                        ValidateNewChunk(merged, chunkPath);
                        merged.Replace = false;
                    }
                    else
                    {
                        // A matched chunk recurses through MergeChunk, so its own Replace flag
                        // applies at its level independently of this list's replace.
                        merged = MergeChunk(match, current, chunkPath);
                    }
                    if (replace)
                    {
                        result.Add(merged);
                    }
                    else if (match == null)
                    {
                        result.Add(merged);
                    }
                    else
                    {
                        ReplaceMatch(result, match, merged, value => value.Name, value => value.Index, value => value.Occurrence);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Checks a whole new subtree recursively. Every chunk in it needs a non-blank Name and may
        /// not carry Delete, and every item must pass CreateItem, which replaces it with its clone.
        /// The attributes of a new chunk are taken as given.
        /// </summary>
        private static void ValidateNewChunk(GhArchiveChunk chunk, string path)
        {
            if (string.IsNullOrWhiteSpace(chunk.Name))
            {
                throw new GhArchiveException(path + ".name", "is required for a new archive chunk.");
            }
            if (chunk.Delete)
            {
                throw new GhArchiveException(path, "cannot delete a chunk that is absent from the baseline.");
            }
            chunk.Replace = false;
            chunk.Delete = false;
            for (var index = 0; index < chunk.Items.Count; index++)
            {
                chunk.Items[index] = CreateItem(chunk.Items[index], path + ".items[" + index + "]");
            }
            for (var index = 0; index < chunk.Chunks.Count; index++)
            {
                ValidateNewChunk(chunk.Chunks[index], path + ".chunks[" + index + "]");
            }
        }

        /// <summary>
        /// Matches Name and Index ordinally, with null matching only null, and filters by
        /// Occurrence only when one is supplied. For example, with baseline items ("X", null, occ
        /// 0) and ("X", null, occ 1), an address without occurrence throws as ambiguous, while
        /// occurrence 1 picks the second. No match returns null, which callers treat as a new
        /// entry.
        /// </summary>
        private static T Resolve<T>(
            IEnumerable<T> values,
            string name,
            string index,
            int? occurrence,
            Func<T, string> getName,
            Func<T, string> getIndex,
            Func<T, int?> getOccurrence,
            string path)
            where T : class
        {
            var found = values.Where(value =>
                string.Equals(getName(value), name, StringComparison.Ordinal)
                && string.Equals(getIndex(value), index, StringComparison.Ordinal)).ToList();
            if (occurrence != null)
            {
                found = found.Where(value => getOccurrence(value) == occurrence).ToList();
            }
            if (found.Count > 1)
            {
                throw new GhArchiveException(path, "has an ambiguous address; supply occurrence.");
            }
            return found.SingleOrDefault();
        }

        private static void ValidateIdentity(
            string baselineName,
            string baselineIndex,
            string authoredName,
            string authoredIndex,
            string path)
        {
            if (authoredName != null && !string.Equals(authoredName, baselineName, StringComparison.Ordinal))
            {
                throw new GhArchiveException(path + ".name", "does not match the baseline chunk.");
            }
            if (authoredIndex != null && !string.Equals(authoredIndex, baselineIndex, StringComparison.Ordinal))
            {
                throw new GhArchiveException(path + ".index", "does not match the baseline chunk.");
            }
        }

        private static void RemoveMatch<T>(
            List<T> values,
            T match,
            Func<T, string> name,
            Func<T, string> index,
            Func<T, int?> occurrence)
        {
            // Finds the first entry in the working list with the same Name, Index and Occurrence
            // as the baseline match. Resolve has already rejected ambiguous keys, and when nothing
            // is found the call does nothing.
            var position = values.FindIndex(value =>
                string.Equals(name(value), name(match), StringComparison.Ordinal)
                && string.Equals(index(value), index(match), StringComparison.Ordinal)
                && occurrence(value) == occurrence(match));
            if (position >= 0)
            {
                values.RemoveAt(position);
            }
        }

        private static void ReplaceMatch<T>(
            List<T> values,
            T match,
            T replacement,
            Func<T, string> name,
            Func<T, string> index,
            Func<T, int?> occurrence)
        {
            // Uses the same key search as RemoveMatch, overwriting the slot so the entry keeps its
            // original position in the list.
            var position = values.FindIndex(value =>
                string.Equals(name(value), name(match), StringComparison.Ordinal)
                && string.Equals(index(value), index(match), StringComparison.Ordinal)
                && occurrence(value) == occurrence(match));
            if (position >= 0)
            {
                values[position] = replacement;
            }
        }
    }
}
