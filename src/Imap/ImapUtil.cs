/*
 * Static helpers that drive an IMAP download and write each email to disk. Both entry points
 * connect the shared session first. One downloads the available emails directly; the other lets
 * the user pick emails in a form, disconnects, reconnects and downloads only the picked items.
 * CanProcessEmail decides from the attachment filter whether an email qualifies. ProcessEmail
 * saves either a whole .eml file or each allowed attachment, optionally beside an XML index built
 * by EmailFieldsToXml and serialized through SerializeXmlObject. Errors are logged through the
 * context and returned as ActionResult.Failed or false.
 */
namespace ImapConnector.Imap
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Text;
	using System.Windows.Forms;
	using System.Xml;
	using System.Xml.Serialization;
	using Forms;
	using EzeScan.Connectors.Sdk.Client;
	using EzeScan.Connectors.Sdk.Common;
	using EzeScan.Connectors.Sdk.Core;
	using EzeScan.Connectors.Sdk.Data;
	using Chilkat;
	using Types;

	internal static class ImapUtil
	{
		/// <summary>
		/// Format for the local sent time and the download time in the XML index.
		/// </summary>
		private const string SYSTEM_DATETIME_FORMAT = "yyyy/MM/dd HH:mm:ss";
		/// <summary>
		/// The quoted literals keep the separators fixed whatever the culture; the trailing Z is
		/// literal text added to EmailDate, not a time zone conversion.
		/// </summary>
		private const string UTC_DATETIME_FORMAT = "yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'";
		/// <summary>
		/// 52428800 bytes is 50 × 1024 × 1024; attachments larger than this trigger a forced
		/// garbage collection after they are written.
		/// </summary>
		private const int LARGE_FILE_SIZE = 52428800;

		/// <summary>
		/// Connects with the given options, then hands the download options, target folder and both
		/// path lists to the session. A failed connect or download logs the out error text twice,
		/// once to the debug log and once to the user, and returns Failed. The session is not
		/// disconnected here.
		/// </summary>
		internal static ActionResult DownloadAvailableEmails(IContext context, ImapSession imap_session, EmailConnectionOptions connect_options, EmailDownloadOptions download_options, string save_to_folder, List<string> output_file_paths, List<string> index_file_paths)
		{
			try
			{
				// open connection to IMAP server
				string error_text;
				var operation_okay = imap_session.Connect(connect_options, out error_text);
				if (!operation_okay)
				{
					context.LogDebugMessage(LogLevel.Error, "Unable to connect to IMAP server - " + error_text);
					context.LogUserErrorMessage("Unable to connect to IMAP server - " + error_text);
					return ActionResult.Failed;
				}

				// download available, non-empty, non-seen emails from IMAP server
				operation_okay = imap_session.DownloadAvailableEmails(download_options, save_to_folder, output_file_paths, index_file_paths, context, context.OwnerWindow, out error_text);
				if (!operation_okay)
				{
					context.LogDebugMessage(LogLevel.Error, "Failed to download emails from IMAP server - " + error_text);
					context.LogUserErrorMessage("Failed to download emails from IMAP server - " + error_text);
					return ActionResult.Failed;
				}

				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				context.LogDebugMessage(LogLevel.Error, "Select emails to download error - " + ex.Message);
				context.LogUserErrorMessage("Select emails to download error - " + ex.Message);
				return ActionResult.Failed;
			}
		}

		/// <summary>
		/// The form receives the session and returns the chosen items through a ref argument. Any
		/// result other than OK returns NotSuccessful before anything is downloaded.
		/// </summary>
		internal static ActionResult SelectAndDownloadEmails(IContext context, ImapSession imap_session, EmailConnectionOptions connection_options, EmailDownloadOptions download_options, SelectEmailsFormSettings form_settings, string save_to_folder, List<string> output_file_paths, List<string> index_file_paths)
		{
			try
			{
				// Stays null until the form assigns it through the ref parameter.
				EmailItem[] items = null;
				try
				{
					using (var frm = new SelectEmails_Form())
					{
						if (frm.ShowSelectEmailsForm(context, connection_options, download_options, form_settings, imap_session, ref items) != DialogResult.OK)
						{
							return ActionResult.NotSuccessful;
						}
					}
				}
				finally
				{
					// Runs whether the dialog was confirmed, cancelled or threw, so the download
					// below always starts from the fresh connection opened at the next step.
					imap_session.Disconnect();
				}

				// open connection to IMAP server
				string error_text;
				var operation_okay = imap_session.Connect(connection_options, out error_text);
				if (!operation_okay)
				{
					context.LogDebugMessage(LogLevel.Error, "Unable to connect to IMAP server - " + error_text);
					context.LogUserErrorMessage("Unable to connect to IMAP server - " + error_text);
					return ActionResult.Failed;
				}

				// download emails from IMAP server to local document folders
				operation_okay = imap_session.DownloadEmails(items, download_options, save_to_folder, output_file_paths, index_file_paths, context, context.OwnerWindow, out error_text);
				if (!operation_okay)
				{
					context.LogDebugMessage(LogLevel.Error, "Failed to download emails from IMAP server - " + error_text);
					context.LogUserErrorMessage("Failed to download emails from IMAP server - " + error_text);
					return ActionResult.Failed;
				}

				return ActionResult.Success;
			}
			catch (Exception ex)
			{
				context.LogDebugMessage(LogLevel.Error, "Select emails to download error - " + ex.Message);
				context.LogUserErrorMessage("Select emails to download error - " + ex.Message);
				return ActionResult.Failed;
			}
		}

		/// <summary>
		/// HasAttachments passes when at least one attachment has an allowed extension, or any
		/// attachment at all when AllowedAttachments is null. For example, with allowed {"pdf"},
		/// "scan.PDF" gives ".PDF", trimmed to "PDF", which matches case-insensitively. Filter
		/// values without a case, and any exception, fall through to false.
		/// </summary>
		internal static bool CanProcessEmail(IContext context, Chilkat.Imap imap, Chilkat.Email email, EmailDownloadOptions download_options)
		{
			try
			{
				switch (download_options.SearchResultFilter)
				{
					case EmailSearchFilter.None:
						return true;

					case EmailSearchFilter.NoAttachments:
						return imap.GetMailNumAttach(email) == 0;

					case EmailSearchFilter.HasAttachments:
						var count = imap.GetMailNumAttach(email);
						for (int i = 0; i < count; i++)
						{
							var filename = imap.GetMailAttachFilename(email, i);
							// An unreadable attachment name is logged and skipped, so the
							// remaining attachments are still checked.
							if (filename == null)
							{
								context.LogDebugMessage(LogLevel.Error, string.Format("Get attachment {0} filename failed - ", i + 1) + imap.LastErrorText);
								continue;
							}

							var file_ext = Path.GetExtension(filename);
							if (download_options.AllowedAttachments == null || download_options.AllowedAttachments.Contains(file_ext.TrimStart('.'), StringComparison.CurrentCultureIgnoreCase))
							{
								return true;
							}
						}

						// No attachment matched, so control reaches the final return false.
						break;
				}
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Warning, ex, false);
			}

			return false;
		}

		/// <summary>
		/// The out lists are created before any check, so callers get empty, non-null lists even
		/// when the email is null or processing fails. GenerateEmlFile picks between saving the
		/// whole message and saving its filtered attachments.
		/// </summary>
		internal static bool ProcessEmail(IContext context, Chilkat.Email email_message, string email_uid, string output_folder_path, EmailDownloadOptions download_options, out List<string> output_file_paths, out List<string> index_file_paths)
		{
			output_file_paths = new List<string>();
			index_file_paths = new List<string>();

			if (email_message == null)
			{
				context.LogDebugMessage(LogLevel.Error, "Email message is null");
				return false;
			}

			try
			{
				// Add a subfolder to the save path if one has been configured
				if (!String.IsNullOrEmpty(output_folder_path))
				{
					// Forward slashes in the configured subfolder become backslashes, so either
					// separator gives a valid Windows path.
					var subfolder = download_options.FilesystemSubfolder.Replace('/', '\\');
					output_folder_path = Path.Combine(output_folder_path, subfolder);
					if (!Directory.Exists(output_folder_path))
					{
						context.LogDebugMessage(LogLevel.Debug, "Creating folder '" + output_folder_path + "'");
						Directory.CreateDirectory(output_folder_path);
					}
				}

				if (download_options.GenerateEmlFile)
				{
					// Get the email basename from document base name template (or use a default name if not specified)
					var basename = download_options.DocumentBaseName;
					if (string.IsNullOrWhiteSpace(basename))
					{
						basename = "Email_<<S3(YYYYMMDD)>>_<<S4(HHMMSS)>>";
					}

					// Email placeholders are replaced first, then context placeholders, and
					// invalid characters are stripped last, so text brought in by either
					// substitution is cleaned too.
					basename = EmailPlaceholderReplacer.Replace(basename, email_message, email_uid, "", 0);
					basename = context.ReplacePlaceholders(basename);
					basename = FileSystemUtil.ReplaceInvalidFilenameChars(basename, "", context, LogLevel.Debug);

					// Fallback if the file name is empty
					if (string.IsNullOrEmpty(basename))
					{
						context.LogDebugMessage(LogLevel.Error, "Email has no basename after removing invalid characters, using generated name instead");
						// Uses the replacer's own date-time format so the fallback name is still
						// unique to the moment of download.
						basename = string.Format("Email_{0}", DateTime.Now.ToString(EmailPlaceholderReplacer.DATETIME_FORMAT));
					}

					var target_file_path = Path.Combine(output_folder_path, basename + ".eml");
					// The numeric suffix is applied before the length check, so the long-path
					// handling sees the final file name.
					target_file_path = target_file_path.AddNumericSuffix("_{0}");
					if (target_file_path.IsPathTooLong())
					{
						context.LogDebugMessage(LogLevel.Debug, "Adding long path prefix to target file path '" + target_file_path + "'");
						FileSystemUtil.ShortenLongFilePath(context, ref target_file_path, true);
					}

					// Set the X-Unsent: 0 email header for opening saved Eml file in Microsoft Outlook. It is case insensitive.
					email_message.AddHeaderField("X-Unsent", "0");

					context.LogDebugMessage(LogLevel.Debug, string.Format("Generating .eml file from email: {0}", target_file_path));
					email_message.SaveEml(target_file_path);
					output_file_paths.Add(target_file_path);

					// Create an index file for each imported Eml file
					// NOTE: This is an optional configuration item
					if (download_options.CreateEmailIndexFile)
					{
						// The index shares the .eml path and changes only the extension.
						var xml_target_path = Path.ChangeExtension(target_file_path, ".xml");

						EmailFieldsToXml(context, email_message, email_uid, xml_target_path, download_options);
						index_file_paths.Add(xml_target_path);
					}
				}
				else
				{
					// An email without attachments counts as processed and returns true with both
					// lists empty.
					if (email_message.NumAttachments == 0)
					{
						context.LogDebugMessage(LogLevel.Error, "Email has no attachments to download");
						return true;
					}

					for (int index = 0; index < email_message.NumAttachments; index++)
					{
						var attachment_filename = email_message.GetAttachmentFilename(index);
						// The empty-string fallback keeps the TrimStart call below from running on
						// null.
						var file_extension = Path.GetExtension(attachment_filename) ?? "";

						// Save the attachment if no extensions have been configured to be downloaded or the current file extension matches any of the configured allowed file extensions
						// NOTE: this is a case-insensitive comparison
						if (download_options.AllowedAttachments == null || download_options.AllowedAttachments.Contains(file_extension.TrimStart('.'), StringComparison.CurrentCultureIgnoreCase))
						{
							// The attachment name is cleaned before placeholder replacement, so
							// placeholders built from it receive the cleaned name.
							attachment_filename = FileSystemUtil.ReplaceInvalidFilenameChars(attachment_filename, "", context, LogLevel.Debug);

							// Get the user configured base name
							var basename = download_options.DocumentBaseName;
							if (string.IsNullOrEmpty(basename))
							{
								basename = "<<S3(YYYYMMDD)>><<S4(HHMMSS)>> - <<Attachment:Base>>";
							}

							basename = EmailPlaceholderReplacer.Replace(basename, email_message, email_uid, attachment_filename, index);
							basename = context.ReplacePlaceholders(basename);
							basename = FileSystemUtil.ReplaceInvalidFilenameChars(basename, "", context, LogLevel.Debug);

							// Fallback if the file name is empty
							if (string.IsNullOrEmpty(basename))
							{
								context.LogDebugMessage(LogLevel.Error, "Attachment has no basename after removing invalid characters, using generated name instead");
								// Fallback name is the current time down to the second.
								basename = string.Format("{0:yyyyMMddHHmmss}", DateTime.Now);
							}

							// The original extension is appended after all template processing, so
							// the template cannot change or drop it.
							var new_filename = basename + file_extension;
							var target_file_path = Path.Combine(output_folder_path, new_filename);

							target_file_path = FileSystemUtil.GenerateVersionedFilePath(target_file_path);
							if (target_file_path.IsPathTooLong())
							{
								context.LogDebugMessage(LogLevel.Debug, "Adding long path prefix to target file path '" + target_file_path + "'");
								FileSystemUtil.ShortenLongFilePath(context, ref target_file_path, true);
							}

							// Create XML files per document name
							// NOTE: xml files do not have xml files
							if (download_options.CreateEmailIndexFile && string.Compare(file_extension, ".xml", true) != 0)
							{
								// The index is written before the attachment data is saved.
								var xml_target_path = Path.ChangeExtension(target_file_path, ".xml");

								EmailFieldsToXml(context, email_message, email_uid, xml_target_path, download_options);
								index_file_paths.Add(xml_target_path);
							}

							context.LogDebugMessage(LogLevel.Debug, string.Format("Saving attachment to '{0}'", target_file_path));

							var attachment_data = email_message.GetAttachmentData(index);
							// The size is read while the buffer is still referenced, because the
							// reference is cleared right after the write.
							bool is_large_file = attachment_data.Length > LARGE_FILE_SIZE;
							File.WriteAllBytes(target_file_path, attachment_data);

							/* Release our 50 MB buffer */
							attachment_data = null;
							// Collecting only after large writes returns big attachment buffers to
							// the system before the next attachment is loaded.
							if (is_large_file)
							{
								GC.Collect();
								GC.WaitForPendingFinalizers();
							}

							// A path is recorded only after its write succeeds. An exception later
							// in the loop returns false, but paths already recorded stay in the
							// out lists.
							output_file_paths.Add(target_file_path);
						}
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Warning, ex, false);
				return false;
			}
		}

		/// <summary>
		/// Builds an index object from the message headers, body and attachments, serializes it and
		/// writes it to xml_target_path. Returns true on success; exceptions are logged and turned
		/// into false.
		/// </summary>
		private static bool EmailFieldsToXml(IContextBase context, Chilkat.Email email_message, string email_uid, string xml_target_path, EmailDownloadOptions download_options)
		{
			var return_status = false;

			try
			{
				// Each recipient list is read by index so it can be joined with "; " into a single
				// field.
				var email_to = Enumerable.Range(0, email_message.NumTo).Select(x => email_message.GetToAddr(x)).ToList();
				var email_cc = Enumerable.Range(0, email_message.NumCC).Select(x => email_message.GetCcAddr(x)).ToList();
				var email_bcc = Enumerable.Range(0, email_message.NumBcc).Select(x => email_message.GetBccAddr(x)).ToList();
				var email_reply_to = email_message.ReplyTo;

				// Lists every attachment with a 1-based number and its size as text.
				var attachments = Enumerable.Range(0, email_message.NumAttachments)
					.Select(x => new Types.Index.Attachment()
					{
						Number = string.Format("{0}", x + 1),
						FileName = email_message.GetAttachmentFilename(x),
						BaseName = Path.GetFileNameWithoutExtension(email_message.GetAttachmentFilename(x)),
						Extension = Path.GetExtension(email_message.GetAttachmentFilename(x)),
						Size = string.Format("{0}", email_message.GetAttachmentSize(x))
					}).ToArray();
				var attachment_names = attachments?.Select(x => x.FileName).ToList();

				// Numbers come from the position after filtering. With a.doc, b.pdf and c.pdf and
				// allowed {"pdf"}, b.pdf is 1 and c.pdf is 2, although they are 2 and 3 in the
				// full list.
				var restricted_attachments = Enumerable.Range(0, email_message.NumAttachments)
					.Where(x => download_options.AllowedAttachments == null || download_options.AllowedAttachments.Contains((Path.GetExtension(email_message.GetAttachmentFilename(x)) ?? "").TrimStart('.'), StringComparison.InvariantCultureIgnoreCase))
					.Select((x, i) => new Types.Index.Attachment()
					{
						Number = string.Format("{0}", i + 1),
						FileName = email_message.GetAttachmentFilename(x),
						BaseName = Path.GetFileNameWithoutExtension(email_message.GetAttachmentFilename(x)),
						Extension = Path.GetExtension(email_message.GetAttachmentFilename(x)),
						Size = string.Format("{0}", email_message.GetAttachmentSize(x))
					}).ToArray();
				var restricted_attachment_names = restricted_attachments?.Select(x => x.FileName).ToList();

				var body = "";
				if (download_options.ConvertHtmlBodyToXml && email_message.HasHtmlBody())
				{
					context.LogDebugMessage(LogLevel.Debug, "Loading HTML document from text");
					body = SimpleXmlDocument.SanitizeXmlString(email_message.GetHtmlBody());
					// The HTML is parsed, converted to an XML document, has the configured tags
					// removed by name, and its document node text becomes the body.
					var html = HtmlReader.FromText(email_message.GetHtmlBody(), false, context);

					context.LogDebugMessage(LogLevel.Debug, "Converting HTML document to XML");
					var html_document = html.ToXmlDocument();

					if (download_options.HtmlTagsToRemove != null && download_options.HtmlTagsToRemove.Any())
					{
						context.LogDebugMessage(LogLevel.Debug, "Removing HTML tags: " + string.Join(";", download_options.HtmlTagsToRemove));
						download_options.HtmlTagsToRemove.ToList().ForEach(tag_name => html_document.DocumentNode.RemoveChild(tag_name, true));
					}

					context.LogDebugMessage(LogLevel.Debug, "Appending copy of XML to index file");
					body = html_document.DocumentNode.ToString();
				}
				else
				{
					// Without HTML conversion, the body is the plain Body property passed through
					// the XML sanitizer.
					body = SimpleXmlDocument.SanitizeXmlString(email_message.Body);
				}

				// ReplyTo falls back to the sender address when blank, and the uid fills both Uid
				// and MessageId. ImportAttachments is left null when no attachment passes the
				// extension filter.
				var email_xml = new Types.Index.Email()
				{
					Uid = email_uid,
					To = string.Join("; ", email_to),
					Cc = string.Join("; ", email_cc),
					Bcc = string.Join("; ", email_bcc),
					From = new Types.Index.Party()
					{
						Name = email_message.FromName,
						Address = email_message.FromAddress,
						FullName = email_message.FromName,
						ReplyTo = string.IsNullOrWhiteSpace(email_reply_to) ? email_message.FromAddress : email_reply_to
					},
					Subject = email_message.Subject,
					SentTime = new Types.Index.Sent()
					{
						Utc = email_message.EmailDate.ToString(UTC_DATETIME_FORMAT),
						Local = email_message.LocalDate.ToString(SYSTEM_DATETIME_FORMAT)
					},
					Downloaded = DateTime.Now.ToString(SYSTEM_DATETIME_FORMAT),
					MessageId = email_uid,
					Body = body,
					Attachments = new Types.Index.Attachments()
					{
						Names = string.Join("; ", attachment_names),
						Count = string.Format("{0}", email_message.NumAttachments),
						Items = attachments
					},
					ImportAttachments = (restricted_attachments != null && restricted_attachments.Any()) ? new Types.Index.Attachments()
					{
						Names = string.Join("; ", restricted_attachment_names),
						Count = string.Format("{0}", restricted_attachments?.Count() ?? 0),
						Items = restricted_attachments
					} : null
				};

				// FileMode.Create replaces any existing file at the index path.
				using (var fs = new FileStream(xml_target_path, FileMode.Create, FileAccess.ReadWrite))
				using (var sw = new StreamWriter(fs))
				{
					var serialized_xml = SerializeXmlObject(email_xml);
					sw.Write(serialized_xml);
				}

				return_status = true;
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Warning, ex, false);
				return_status = false;
			}

			return return_status;
		}

		/// <summary>
		/// Replacement runs only when the input contains both "&lt;&lt;" and "&gt;&gt;", and tags
		/// match case-insensitively. For "INBOX/Projects/Alpha" with delimiter "\", MAILBOX becomes
		/// INBOX, MAILBOXPATH becomes INBOX\Projects\Alpha, and MAILBOXRELATIVEPATH becomes
		/// Projects\Alpha. A top-level "INBOX" gives an empty relative path.
		/// </summary>
		internal static string ReplaceMailboxPlaceholders(IContext context, string input_value, string mailbox_path, string path_delimiter)
		{
			if (!string.IsNullOrEmpty(input_value) && input_value.Contains("<<") && input_value.Contains(">>"))
			{
				var mailbox_path_parts = mailbox_path.Split('/');
				input_value = input_value.Replace("<<MAILBOX>>", mailbox_path_parts[0], StringComparison.CurrentCultureIgnoreCase);
				input_value = input_value.Replace("<<MAILBOXPATH>>", string.Join(path_delimiter, mailbox_path_parts), StringComparison.CurrentCultureIgnoreCase);
				input_value = input_value.Replace("<<MAILBOXRELATIVEPATH>>", string.Join(path_delimiter, mailbox_path_parts.Skip(1)), StringComparison.CurrentCultureIgnoreCase);
			}
			
			return input_value;
		}

		/// <summary>
		/// Serializes any object to a tab-indented XML string built in memory.
		/// </summary>
		private static string SerializeXmlObject<T>(T obj, XmlAttributeOverrides overrides = null)
		{
			var settings = new XmlWriterSettings()
			{
				CloseOutput = true,
				Encoding = Encoding.UTF8,
				Indent = true,
				IndentChars = "\t",
			};

			var sb = new StringBuilder();
			using (var sw = new Utf8StringWriter(sb))
			using (var xw = XmlWriter.Create(sw, settings))
			{
				var ns = new XmlSerializerNamespaces();
				// Mapping the empty prefix to an empty namespace stops XmlSerializer from emitting
				// its default xsi and xsd namespace declarations.
				ns.Add("", "");

				// If no override has been provided, use empty defaults
				overrides = overrides ?? new XmlAttributeOverrides();

				var serializer = new XmlSerializer(typeof(T), overrides);
				serializer.Serialize(xw, obj, ns);
			}

			// The buffer is read only after both writers are disposed, so all XML has been flushed
			// into it.
			return sb.ToString();
		}
	}
}
