/*
 * Maps DownloadAttachmentTypes values to and from their display names, and lists one name per enum
 * value.
 */
using System;
using System.Linq;

namespace ImapConnector.Types
{
    internal static class DownloadAttachmentTypesConverter
    {
        const string ImportTypesOnly = "Import Types Only";
        const string All = "All";

        /// <summary>
        /// Matching is exact and case-sensitive. Any other string, including null, falls to the
        /// default branch and throws.
        /// </summary>
        internal static DownloadAttachmentTypes FromName(string value) {
            switch (value) {
                case ImportTypesOnly: return DownloadAttachmentTypes.ImportTypesOnly;
                case All: return DownloadAttachmentTypes.All;
                default: throw new Exception("Invalid download attachment type name - " + value);
            }
        }

        internal static string ToName(DownloadAttachmentTypes value) {
            switch (value) {
                case DownloadAttachmentTypes.ImportTypesOnly: return ImportTypesOnly;
                case DownloadAttachmentTypes.All: return All;
                // Unlisted enum values fall back to the Import Types Only name instead of
                // throwing.
                default: return ImportTypesOnly;
            }
        }

        /// <summary>
        /// Yields one name per enum value, in the order Enum.GetValues returns them, which is
        /// sorted by value.
        /// </summary>
        internal static string[] GetNames() {
            return Enum.GetValues(typeof(DownloadAttachmentTypes))
                        .Cast<DownloadAttachmentTypes>()
                        .Select(v => ToName(v))
                        .ToArray<string>();
        }
    }
}
