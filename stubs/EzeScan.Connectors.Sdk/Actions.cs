// Stand-in for the host's connector SDK (EzeScan.Connectors.Sdk.Client.Actions): the actions a connector
// registers, written from their implementations in src/.
using System;
using System.Collections.Generic;
using EzeScan.Connectors.Sdk.Client.Actions.Upload;
using EzeScan.Connectors.Sdk.Core;

namespace EzeScan.Connectors.Sdk.Client.Actions
{
    public enum ActionType { Routing_ImportDocuments }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActionDescriptorAttribute : Attribute
    {
        public ActionDescriptorAttribute(string id, string name) { Id = id; Name = name; }
        public ActionDescriptorAttribute(ActionType type) : this(type.ToString(), type.ToString()) { }
        public string Id { get; }
        public string Name { get; }
        public string Description { get; set; }
    }

    public interface IActionProvider
    {
        bool SettingDefinitions(IContext context, ISettings setting_definitions);
    }

    public interface IJobImportDocuments : IActionProvider
    {
        ActionResult ImportDocuments(IContext context, ISettings connection_settings, ISettings import_documents_settings, IEnumerable<string> files_to_import, IEnumerable<string> files_to_delete, string target_folder, out string returned_document_path, IDocumentReferenceCollection document_references);
    }

    public interface IJobOutputDocument : IActionProvider
    {
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }

    public interface IRoutingOutputDocument : IJobOutputDocument { }

    public interface IRoutingImportDocuments : IJobImportDocuments
    {
        ActionResult OutputDocument(IContext context, ISettings connection_settings, ISettings output_settings, string document_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
        bool OutputDocumentSettings(IContext context, ISettings output_settings);
    }

    public interface IUploadDocument : IActionProvider
    {
        ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set);
        ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields);
        ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value);
        ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info);
    }
}

namespace EzeScan.Connectors.Sdk.Client.Actions.Upload
{
    public interface IFieldSetDefinition
    {
        void AddField(string name, string description, bool required, string[] field_types, string field_type);
    }

    public interface IField
    {
        string Value { get; set; }
    }

    public interface IFieldSet
    {
        IReadOnlyDictionary<string, IField> Fields { get; }
    }

    // Handed on by the host only.
    public interface ICustomFields { }
}
