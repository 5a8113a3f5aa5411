using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;

namespace CybeBex
{
    internal static class RhinoReferenceNavigation
    {
        /// <summary>
        /// Counts every parameter, including request and additive, so a selector can receive at
        /// most eight arguments of its own.
        /// </summary>
        private const int MaxQueryParameters = 10;
        /// <summary>
        /// Applied to each decoded value in ParseQuery and again after trimming in
        /// TryNormalizeQueryText.
        /// </summary>
        private const int MaxQueryValueCharacters = 512;

        /// <summary>
        /// Parse a raven://rhino navigation URI that addresses either a document GUID with an optional component
        /// (type and index) or a "/select/" selector, together with the required request and additive query values.
        /// </summary>
        public static bool TryParse(Uri uri, out RhinoReferenceNavigationRequest request)
        {
            request = null;
            try
            {
                // A URI with user info, a fragment or an explicit non-default port is rejected
                // even when scheme and host match. The query must be parsed before
                // ParseSessionRequest, which removes request and additive from that same
                // dictionary.
                if (uri == null || !string.Equals(uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(uri.Host, "rhino", StringComparison.OrdinalIgnoreCase) ||
                    !string.IsNullOrEmpty(uri.UserInfo) ||
                    !string.IsNullOrEmpty(uri.Fragment) ||
                    !uri.IsDefaultPort ||
                    !ParseQuery(uri.Query, out var query) ||
                    !ParseSessionRequest(query, out var requestId, out var additive))
                {
                    return false;
                }
                // The path is unescaped before it is split, so an encoded slash in it acts as a
                // separator.
                var path = Uri.UnescapeDataString(uri.AbsolutePath);
                RhinoReferenceTarget target;
                // The component parser goes first; "/select/..." paths fail its GUID check and
                // fall through to the selector parser.
                if (TryParseComponentPath(path, query, out RhinoEntityReferenceTarget entityTarget))
                {
                    target = entityTarget;
                }
                else if (TryParseSelectorPath(path, query, out RhinoSelectorReferenceTarget selectorTarget))
                {
                    target = selectorTarget;
                }
                else
                {
                    return false;
                }

                request = new RhinoReferenceNavigationRequest(target, requestId, additive);
                return true;
            }
            catch
            {
                // Any exception from the URI members or the parsers becomes a plain false, with
                // request left null.
                return false;
            }
        }

        /// <summary>
        /// Checks only scheme and host, so a URI can count as Rhino navigation while TryParse still
        /// rejects it.
        /// </summary>
        public static bool IsRhinoNavigation(Uri uri)
        {
            return uri != null &&
                   string.Equals(uri.Scheme, "raven", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(uri.Host, "rhino", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the request GUID (32 hex digits, no hyphens) without checking additive or the
        /// path, so it can succeed for a URI that TryParse rejects.
        /// </summary>
        public static bool TryGetRequestId(Uri uri, out Guid requestId)
        {
            requestId = Guid.Empty;
            try
            {
                return IsRhinoNavigation(uri) &&
                       ParseQuery(uri.Query, out var query) &&
                       query.TryGetValue("request", out var id) &&
                       Guid.TryParseExact(id, "N", out requestId);
            }
            catch
            {
                return false;
            }
        }

        private static bool TryParseComponentPath(string path, IReadOnlyDictionary<string, string> query, out RhinoEntityReferenceTarget target)
        {
            target = null;
            // Object paths take no arguments, so anything left after request and additive were
            // removed rejects the path.
            if (query.Count != 0)
            {
                return false;
            }

            // "/{guid}" splits into two segments and "/{guid}/Type/Index" into four; a trailing
            // slash gives three or five and is rejected. The GUID must be in the hyphenated D
            // form.
            var segments = path.Split('/');
            if ((segments.Length != 2 && segments.Length != 4) ||
                segments[0].Length != 0 || !Guid.TryParseExact(segments[1], "D", out var referenceId))
            {
                return false;
            }

            // Stays Unset when only the GUID is given.
            var component = ComponentIndex.Unset;
            if (segments.Length == 4)
            {
                // The round trip through ToString keeps only the member's own name as written, so
                // the numeric value of a defined member, for example, does not match.
                var isCanonicalType = Enum.TryParse(segments[2], out ComponentIndexType parsedType) &&
                    string.Equals(parsedType.ToString(), segments[2], StringComparison.Ordinal);
                // Index text must equal its own invariant formatting, so "-2" passes but "+2" and
                // "02" fail.
                if (!isCanonicalType ||
                    parsedType == ComponentIndexType.InvalidType || parsedType == ComponentIndexType.NoType ||
                    !int.TryParse(segments[3], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var componentIndex) ||
                    !string.Equals(componentIndex.ToString(CultureInfo.InvariantCulture), segments[3], StringComparison.Ordinal))
                {
                    return false;
                }

                component = new ComponentIndex(parsedType, componentIndex);
            }

            target = new RhinoEntityReferenceTarget(referenceId, component);

            return true;
        }

        private static bool TryParseSelectorPath(string path, IReadOnlyDictionary<string, string> query, out RhinoSelectorReferenceTarget target)
        {
            target = null;
            const string prefix = "/select/";
            // "/select/" with nothing after it is rejected.
            if (!path.StartsWith(prefix, StringComparison.Ordinal) || path.Length == prefix.Length)
            {
                return false;
            }

            var selector = path.Substring(prefix.Length);
            // The selector must pass the length, Sel prefix and per-character checks in
            // IsKnownSafeSelector before any lookup.
            if (!IsKnownSafeSelector(selector))
            {
                return false;
            }

            // HashSet.TryGetValue returns the stored spelling, so "/select/selcrv" becomes SelCrv
            // with the command "_-SelCrv". These selectors take no arguments.
            if (CommandOnlySelectors.TryGetValue(selector, out var canonicalSelector))
            {
                if (query.Count != 0)
                {
                    return false;
                }

                target = new RhinoSelectorReferenceTarget(canonicalSelector, "_-" + canonicalSelector);
                return true;
            }

            // Every other selector goes through TryBuildSelectorCommand, which validates its
            // arguments and rejects unknown names.
            if (!TryBuildSelectorCommand(selector, query, out canonicalSelector, out var selectorCommand))
            {
                return false;
            }

            target = new RhinoSelectorReferenceTarget(canonicalSelector, selectorCommand);

            return true;
        }

        /// <summary>
        /// Matches the selector, ignoring case, against the commands that take arguments and
        /// returns both the canonical name and the full command line. Each branch demands exactly
        /// the query names it reads, so an extra name makes it fail.
        /// </summary>
        private static bool TryBuildSelectorCommand(string selector, IReadOnlyDictionary<string, string> query,
            out string canonicalSelector, out string selectorCommand)
        {
            canonicalSelector = string.Empty;
            selectorCommand = string.Empty;

            if (string.Equals(selector, "SelColor", StringComparison.OrdinalIgnoreCase))
            {
                // RGB=255,0,010 normalizes to 255,0,10 and gives "_-SelColor _RGB 255 0 10".
                if (!TryGetOnlyQueryValue(query, "RGB", out var rgbValue) ||
                    !TryNormalizeRgb(rgbValue, out var normalizedRgb))
                {
                    return false;
                }

                canonicalSelector = "SelColor";
                selectorCommand = "_-SelColor _RGB " + normalizedRgb.Replace(',', ' ');
                return true;
            }

            if (string.Equals(selector, "SelRenderColor", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryGetOnlyQueryValue(query, "RGB", out var rgbValue) ||
                    !TryNormalizeRgb(rgbValue, out var normalizedRgb))
                {
                    return false;
                }

                canonicalSelector = "SelRenderColor";
                // Unlike SelColor, this keeps the comma form and ends the command with _Enter, for
                // example "_-SelRenderColor _RGB 255,0,10 _Enter".
                selectorCommand = "_-SelRenderColor _RGB " + normalizedRgb + " _Enter";
                return true;
            }

            if (string.Equals(selector, "SelKeyValue", StringComparison.OrdinalIgnoreCase))
            {
                // Key and Value must be the only two names; each is trimmed, must be non-empty and
                // is quoted separately.
                if (!TryGetExactQueryValues(query, new[] { "Key", "Value" }) ||
                    !TryNormalizeQueryText(query["Key"], out var key) ||
                    !TryNormalizeQueryText(query["Value"], out var valueText))
                {
                    return false;
                }

                canonicalSelector = "SelKeyValue";
                selectorCommand = $"_-SelKeyValue {QuoteArgument(key)} {QuoteArgument(valueText)} _Enter";
                return true;
            }

            if (string.Equals(selector, "SelID", StringComparison.OrdinalIgnoreCase))
            {
                // The ID is written from the parsed GUID in D form and is not quoted.
                if (!TryGetOnlyQueryValue(query, "ID", out var id) ||
                    !Guid.TryParseExact(id, "D", out var objectId))
                {
                    return false;
                }

                canonicalSelector = "SelID";
                selectorCommand = $"_-SelID {objectId:D}";
                return true;
            }

            // SelKey, SelValue and the names in the legacy lookup take one argument; its name
            // defaults to Name and is switched for SelKey and SelValue.
            var singleValueName = "Name";
            if (string.Equals(selector, "SelKey", StringComparison.OrdinalIgnoreCase))
            {
                singleValueName = "Key";
            } else if (string.Equals(selector, "SelValue", StringComparison.OrdinalIgnoreCase)) {
                singleValueName = "Value";
            } else if (!TryNormalizeLegacyQuerySelector(selector, out canonicalSelector)) {
                return false;
            }

            // Fills in the spelling for SelKey and SelValue, which skipped the legacy lookup.
            if (canonicalSelector.Length == 0)
            {
                canonicalSelector = string.Equals(selector, "SelKey", StringComparison.OrdinalIgnoreCase)
                    ? "SelKey" : "SelValue";
            }

            if (!TryGetOnlyQueryValue(query, singleValueName, out var value) ||
                !TryNormalizeQueryText(value, out value))
            {
                return false;
            }

            // For example, /select/sellayer?Name=%20Walls%20 yields _-SelLayer "Walls" _Enter
            // after trimming and quoting.
            selectorCommand = $"_-{canonicalSelector} {QuoteArgument(value)} _Enter";
            return true;
        }

        /// <summary>
        /// Maps the selector, lower-cased with the invariant culture, to its canonical spelling;
        /// any other name gives an empty string and false.
        /// </summary>
        private static bool TryNormalizeLegacyQuerySelector(string selector, out string canonicalSelector)
        {
            switch (selector.ToLowerInvariant())
            {
                case "selannotationstyle":
                    canonicalSelector = "SelAnnotationStyle";
                    break;
                case "selblockinstancenamed":
                    canonicalSelector = "SelBlockInstanceNamed";
                    break;
                case "selgroup":
                    canonicalSelector = "SelGroup";
                    break;
                case "sellayer":
                    canonicalSelector = "SelLayer";
                    break;
                case "sellinetype":
                    canonicalSelector = "SelLinetype";
                    break;
                case "selmaterialname":
                    canonicalSelector = "SelMaterialName";
                    break;
                case "selname":
                    canonicalSelector = "SelName";
                    break;
                default:
                    canonicalSelector = string.Empty;
                    break;
            }

            return canonicalSelector.Length > 0;
        }

        /// <summary>
        /// Both request (N form: 32 hex digits) and additive must be present. Additive accepts 1,
        /// 0, true or false, the words in any case; anything else fails.
        /// </summary>
        private static bool ParseSessionRequest(Dictionary<string, string> query, out Guid requestId, out bool additive)
        {
            requestId = Guid.Empty;
            additive = false;
            if (!query.TryGetValue("request", out var requestValue) ||
                !Guid.TryParseExact(requestValue, "N", out requestId) ||
                !query.TryGetValue("additive", out var additiveValue))
            {
                return false;
            }

            if (additiveValue == "1" || string.Equals(additiveValue, "true", StringComparison.OrdinalIgnoreCase))
            {
                additive = true;
            }
            else if (additiveValue != "0" && !string.Equals(additiveValue, "false", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Removing the two session values leaves only the path's own arguments, which the path
            // parsers count.
            query.Remove("request");
            query.Remove("additive");
            return true;
        }

        /// <summary>
        /// Accept unique query parameters only; names must be short and alphanumeric, and values with control characters fail closed.
        /// </summary>
        private static bool ParseQuery(string rawQuery, out Dictionary<string, string> query)
        {
            // Names are compared without regard to case, so "RGB" and "rgb" count as one name and
            // the second one rejects the query through add_new.
            query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // TrimStart drops every leading question mark. An empty query returns an empty
            // dictionary, which then fails in ParseSessionRequest for lacking request.
            var trimmedQuery = rawQuery.TrimStart('?');
            if (trimmedQuery.Length == 0)
            {
                return true;
            }

            // Empty pieces, as from a trailing or doubled ampersand, have no '=' and fail at the
            // separator check.
            var parameters = trimmedQuery.Split('&');
            if (parameters.Length > MaxQueryParameters)
            {
                return false;
            }

            foreach (var parameter in parameters)
            {
                var separator = parameter.IndexOf('=');
                // A name needs at least one character before the first '='; any later '=' stays in
                // the value.
                if (separator <= 0)
                {
                    return false;
                }

                // Decoding runs before the checks, so percent-encoded control characters are seen
                // and rejected.
                var name = DecodeStrictQueryComponent(parameter.Substring(0, separator));
                var value = DecodeStrictQueryComponent(parameter.Substring(separator + 1));
                if (!IsSafeQueryName(name) || value.Length > MaxQueryValueCharacters ||
                    ContainsUnexpectedControl(value) || !FrameworkCompatibility.add_new(query, name, value))
                {
                    return false;
                }
            }

            return true;
        }

        private static string DecodeStrictQueryComponent(string value)
        {
            // Plus becomes a space before percent decoding, so "a+b" and "a%20b" give the same
            // text, while "%2B" stays a plus.
            return Uri.UnescapeDataString(value.Replace("+", " "));
        }

        private static bool IsKnownSafeSelector(string value)
        {
            // Length 4 to 64 with a Sel prefix in any case, so bare "Sel" fails.
            if (value.Length <= 3 || value.Length > 64 ||
                !value.StartsWith("Sel", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (var ch in value)
            {
                if (!FrameworkCompatibility.IsAsciiLetterOrDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsSafeQueryName(string value)
        {
            // Names are 1 to 32 characters and start with a letter.
            if (value.Length == 0 || value.Length > 32 || !FrameworkCompatibility.IsAsciiLetter(value[0]))
            {
                return false;
            }

            foreach (var ch in value)
            {
                if (!FrameworkCompatibility.IsAsciiLetterOrDigit(ch))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool ContainsUnexpectedControl(string value)
        {
            foreach (var ch in value)
            {
                // char.IsControl includes tab, carriage return and line feed, so multi-line values
                // are rejected.
                if (char.IsControl(ch))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetOnlyQueryValue(IReadOnlyDictionary<string, string> query, string name, out string value)
        {
            value = string.Empty;
            // A count of 1 means the named value is the only argument left; the lookup ignores
            // case because of the dictionary's comparer.
            return query.Count == 1 && query.TryGetValue(name, out value);
        }

        private static bool TryGetExactQueryValues(IReadOnlyDictionary<string, string> query, params string[] names)
        {
            // Equal counts plus presence of each name means the query holds exactly these names
            // when they are distinct.
            if (query.Count != names.Length)
            {
                return false;
            }

            foreach (var name in names)
            {
                if (!query.ContainsKey(name))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryNormalizeQueryText(string value, out string normalized)
        {
            // Trim runs before the checks, so a value of only spaces is rejected as empty.
            normalized = value.Trim();
            return normalized.Length > 0 &&
                   normalized.Length <= MaxQueryValueCharacters &&
                   !ContainsUnexpectedControl(normalized);
        }

        private static bool TryNormalizeRgb(string rawValue, out string normalized)
        {
            normalized = string.Empty;
            // Exactly three comma-separated parts are required, so "1,2" or "1,2,3,4" fails.
            var parts = rawValue.Split(',');
            if (parts.Length != 3)
            {
                return false;
            }

            var values = new byte[3];
            for (var i = 0; i < parts.Length; i++)
            {
                // NumberStyles.None allows digits only, with no sign or spaces, and byte limits
                // each part to 0 to 255. "256" or " 5" fails, while "007" reads as 7.
                if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }

            // Rejoining the parsed bytes removes leading zeros.
            normalized = string.Join(",", values);
            return true;
        }

        internal static string QuoteArgument(string value)
        {
            // Throws instead of returning false; inside TryParse, the catch turns such a throw
            // into a rejected URI.
            if (ContainsUnexpectedControl(value))
            {
                throw new ArgumentException("Rhino command arguments cannot contain control characters.", nameof(value));
            }

            // Embedded quotes are doubled, so a"b becomes "a""b".
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Selectors that run with no arguments; the case-insensitive comparer lets TryGetValue
        /// return the spelling stored here.
        /// </summary>
        private static readonly HashSet<string> CommandOnlySelectors = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SelAll",
            "SelBadObjects",
            "SelDim",
            "SelDimOverride",
            "SelDimTextOverride",
            "SelDot",
            "SelLeader",
            "SelText",
            "SelDimAngular",
            "SelDimCentermark",
            "SelDimLinear",
            "SelDimOrdinate",
            "SelDimRadial",
            "SelClippingPlane",
            "SelDetail",
            "SelExtrusion",
            "SelHatch",
            "SelLight",
            "SelMappingWidget",
            "SelNamedViewWidget",
            "SelPicture",
            "SelCrv",
            "SelOpenCrv",
            "SelPlanarCrv",
            "SelClosedCrv",
            "SelLine",
            "SelPolyline",
            "SelSelfIntersectingCrv",
            "SelClosedMesh",
            "SelMesh",
            "SelNakedMeshEdgePt",
            "SelOpenMesh",
            "SelClosedSubD",
            "SelOpenSubD",
            "SelSubD",
            "SelSubDFriendlyCrv",
            "SelPt",
            "SelPtCloud",
            "SelPolysrf",
            "SelClosedPolysrf",
            "SelOpenPolysrf",
            "SelNonManifold",
            "SelSrf",
            "SelClosedSrf",
            "SelOpenSrf",
            "SelPlanarSrf",
            "SelTrimmedSrf",
            "SelUntrimmedSrf",
            "SelBlockInstance",
            "SelMirroredBlocks",
            "SelCaptives",
            "SelControls",
            "SelObjectsWithHistory",
            "SelLast",
            "SelPrev",
            "SelDup",
            "SelDupAll"
        };
    }
}
