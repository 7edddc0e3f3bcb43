/*
 * Expands <<Email:X>> and <<Attachment:X>> placeholders in a template string using a Chilkat Email
 * and the current attachment's name and position. Replace runs two regex passes, email
 * placeholders first, and hands each match to its evaluator. Names match case-insensitively. A
 * recognised token with an unsupported name throws rather than being left in place.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Chilkat;

namespace ImapConnector.Imap
{
    internal static class EmailPlaceholderReplacer
    {
        /// <summary>
        /// Only letters are captured, so a token such as &lt;&lt;Email:FROM_NAME&gt;&gt; never
        /// matches the pattern and stays as literal text.
        /// </summary>
        private const string EMAIL_PLACEHOLDER_REGEX = "<<Email:(?<arg>[A-Z]+)>>";
        private const string ATTACHMENT_PLACEHOLDER_REGEX = "<<Attachment:(?<arg>[A-Z]+)>>";
        /// <summary>
        /// Four-digit year, month and day, an underscore, then 24-hour hours, minutes and seconds.
        /// The invariant culture keeps the digits independent of the machine locale.
        /// </summary>
        public const string DATETIME_FORMAT = "yyyyMMdd_HHmmss";

        /// <summary>
        /// A null input gives an empty result. Because the email pass runs first, any text it
        /// inserts is then scanned by the attachment pass. For example, a subject containing
        /// &lt;&lt;Attachment:NAME&gt;&gt; gets expanded too.
        /// </summary>
        internal static string Replace(string input_string, Email email, string email_uid, string attachment_filename, int attachment_index)
        {
            return Regex.Replace(
                        Regex.Replace(input_string ?? "",
                                        EMAIL_PLACEHOLDER_REGEX,
                                        (match) => { return EmailMatchEvaluator(email, email_uid, match); },
                                        RegexOptions.IgnoreCase
                                     ),
                        ATTACHMENT_PLACEHOLDER_REGEX,
                        (match) => { return AttachmentMatchEvaluator(email, attachment_filename, attachment_index, match); },
                        RegexOptions.IgnoreCase
                    );
        }

        static string EmailMatchEvaluator(Email email, string email_uid, Match match)
        {
            if (match.Groups["arg"].Success)
            {
                switch ((match.Groups["arg"].Value ?? "").ToUpperInvariant())
                {
                    case "LOCALDATE": return email.LocalDate.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);
                    case "UTCDATE": return email.EmailDate.ToString(DATETIME_FORMAT, CultureInfo.InvariantCulture);
                    case "SUBJECT": return email.Subject;
                    // Only the first To recipient (index 0) is used, for both address and name.
                    case "TOADDRESS": return email.GetToAddr(0);
                    case "TONAME": return email.GetToName(0);
                    case "FROMADDRESS": return email.FromAddress;
                    case "FROMNAME": return email.FromName;
                    case "UID": return email_uid;
                }
                // Reached for a letter-only name outside the list, e.g. <<Email:DATE>>.
                throw new Exception("Email placeholder argument not supported: " + match.Groups["arg"].Value);
            }
            throw new Exception("Email placeholder argument is missing");
        }

        static string AttachmentMatchEvaluator(Email email, string attachment_filename, int attachment_index, Match match)
        {
            if (match.Groups["arg"].Success)
            {
                switch ((match.Groups["arg"].Value ?? "").ToUpperInvariant())
                {
                    case "NAME": return attachment_filename;
                    // BASE strips only the last extension: report.final.pdf gives report.final. A
                    // name without a dot is returned whole, and a null or empty name gives an
                    // empty string.
                    case "BASE":
                        if (!string.IsNullOrEmpty(attachment_filename))
                        {
                            var index = attachment_filename.LastIndexOf('.');
                            if (index > -1)
                                return attachment_filename.Substring(0, index);
                            return attachment_filename;
                        }
                        return "";
                    // COUNT is the message's total number of attachments, not the current
                    // attachment's position.
                    case "COUNT": return email.NumAttachments.ToString();
                    // EXT keeps the dot: report.final.pdf gives .pdf. No dot, null or empty gives
                    // an empty string.
                    case "EXT":
                        if (!string.IsNullOrEmpty(attachment_filename))
                        {
                            var index = attachment_filename.LastIndexOf('.');
                            if (index > -1)
                                return attachment_filename.Substring(index);
                        }
                        return "";
                    // INDEX is zero-based; NUMBER adds one, so attachment_index 2 gives "2" and
                    // "3" respectively.
                    case "INDEX": return attachment_index.ToString();
                    case "NUMBER": return (attachment_index + 1).ToString();
                }
                throw new Exception("Attachment placeholder argument not supported: " + match.Groups["arg"].Value);
            }
            throw new Exception("Attachment placeholder argument is missing");
        }
    }
}
