/*
 * Defines the IMAP connector's identity, its connection settings and the actions it exposes.
 * RegisterActions maps the job and routing import interfaces to their providers, job and routing
 * output to AppendEmailFileToMailboxOutput, and upload to AppendEmailFileToMailboxUpload.
 * ParseConnectionSettings turns the saved connection settings into EmailConnectionOptions, and
 * both append actions call it before opening an ImapSession. The remaining IConnector members do
 * no work and report success.
 */
using EzeScan.Connectors.Sdk.Client;
using EzeScan.Connectors.Sdk.Client.Actions;
using EzeScan.Connectors.Sdk.Core;

using ImapConnector.Client.Actions;
using ImapConnector.Imap;
using ImapConnector.Types;


namespace ImapConnector.Client
{
	class Connector : IConnector
	{
        /// <summary>
        /// These ids link SettingDefinitions to ParseConnectionSettings: a setting defined under
        /// one id must be read back under the same id.
        /// </summary>
        private const string SERVER_PROPERTY_ID = "Server";
        private const string PORT_PROPERTY_ID = "Port";
        private const string USERNAME_PROPERTY_ID = "Username";
        private const string PASSWORD_PROPERTY_ID = "Password";
        private const string SECURITY_PROPERTY_ID = "SecurityType";


        public string Id { get; }  = "IMAP";
        public string DisplayName { get; } = "IMAP";
        public string Description { get; } = "IMAP v4 Connector";
        public string DocumentationPath => null;

        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<IJobImportDocuments, JobImportDocumentsProvider>(() => new JobImportDocumentsProvider());
            // The same output class is registered for both job and routing output, and each
            // factory lambda builds a new instance whenever it is invoked.
            actions.RegsiterType<IJobOutputDocument, AppendEmailFileToMailboxOutput>(() => new AppendEmailFileToMailboxOutput());

            actions.RegsiterType<IRoutingImportDocuments, RoutingImportDocumentsProvider>(() => new RoutingImportDocumentsProvider());
            actions.RegsiterType<IRoutingOutputDocument, AppendEmailFileToMailboxOutput>(() => new AppendEmailFileToMailboxOutput());
            actions.RegsiterType<IUploadDocument, AppendEmailFileToMailboxUpload>(() => new AppendEmailFileToMailboxUpload());
        }

        public bool SettingDefinitions(IContext context, ISettings connection_settings)
        {
            connection_settings.AddTextSetting(SERVER_PROPERTY_ID, SERVER_PROPERTY_ID, "Enter the IMAP server hostname or IP address");
            // ParseConnectionSettings calls int.Parse on this value and depends on it being an
            // integer, which is why this setting has Integer validation and a default of "143".
            connection_settings.AddTextSetting(PORT_PROPERTY_ID, PORT_PROPERTY_ID, "Enter the IMAP server's port (usually 143)", ConnectorTextBoxValidations.Integer, "143");
            connection_settings.AddTextSetting(USERNAME_PROPERTY_ID, USERNAME_PROPERTY_ID, "Enter the IMAP username");
            connection_settings.AddPasswordSetting(PASSWORD_PROPERTY_ID, PASSWORD_PROPERTY_ID, "Enter the IMAP user password", "");
            connection_settings.AddListSetting(SECURITY_PROPERTY_ID, "Security type", "Select the security type to use when connecting to the IMAP Server, default is None", ConnectorEditModes.ReadOnly, SecurityTypesConverter.ToName(SecurityTypes.NoSecurity), SecurityTypesConverter.GetNames());
            return true;
        }

        internal static EmailConnectionOptions ParseConnectionSettings(IContext context, ISettings connection_settings)
        {
            // Server and port are used as stored. Username and password go through placeholder
            // replacement, and the password's replacement also includes secure placeholders.
            // int.Parse turns "143" into 143 but throws on "" or "abc", and each calling action
            // catches that exception and reports it.
            return new EmailConnectionOptions
            {
                Server = connection_settings[SERVER_PROPERTY_ID].Value,
                Port = int.Parse(connection_settings[PORT_PROPERTY_ID].Value),
                Username = context.ReplacePlaceholders(connection_settings[USERNAME_PROPERTY_ID].Value),
                Password = context.ReplacePlaceholders(connection_settings[PASSWORD_PROPERTY_ID].Value, new ReplacePlaceholderOptions() {IncludeSecurePlaceholders = true}),
                SecurityType = SecurityTypesConverter.FromName(connection_settings[SECURITY_PROPERTY_ID].Value),
            };
        }

        /// <summary>
        /// This and the members below have no connector-specific work; each returns Success or true
        /// unchanged.
        /// </summary>
        public ActionResult ConnectorValue(IContext context, string value_name, string system_value)
        {
            return ActionResult.Success;
        }

        public ActionResult ConnectorValueEx(IContext context, IExtendedParameters parameters_in, IExtendedParameters values_out)
        {
            return ActionResult.Success;
        }

        public bool GlobalSettings(IContext context, ISettings global_settings)
        {
            return true;
        }

        public ActionResult Heartbeat(IContext context)
        {
            return ActionResult.Success;
        }

        public ActionResult RecentDocumentProperties(IContext context, IDocumentReferenceCollection document_references)
        {
            return ActionResult.Success;
        }

        public ActionResult Load(IContext context)
        {
            return ActionResult.Success;
        }

        public ActionResult Unload(IContext context)
        {
            return ActionResult.Success;
        }
    }
}
