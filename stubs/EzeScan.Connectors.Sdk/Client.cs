// Stand-in for the host's connector SDK (EzeScan.Connectors.Sdk.Client): the connector's interface and
// its settings, written from their callers in src/.
using System;
using System.Collections.Generic;
using EzeScan.Connectors.Sdk.Core;

namespace EzeScan.Connectors.Sdk.Client
{
    public interface IConnector
    {
        string Id { get; }
        string DisplayName { get; }
        string Description { get; }
        ActionResult Load(IContext context);
        bool SettingDefinitions(IContext context, ISettings connection_settings);
        void RegisterActions(IContext context, IConnectorActions actions);
    }

    public interface IConnectorActions
    {
        void RegsiterType<TInterface, TClass>(Func<TClass> create) where TClass : TInterface;
    }

    public enum ConnectorTextBoxValidations { None, NoValidation, Integer, Numeric }

    public enum ConnectorEditModes { Editable, ReadOnly, NotEditable, SelectOnly }

    public enum ConnectorBrowseButtons { Browse, DefaultBrowse }

    public interface ISetting
    {
        string Id { get; }
        string Value { get; set; }
        bool Checked { get; set; }
        bool Visible { get; set; }
    }

    public interface ISettings
    {
        ISetting this[string id] { get; }
        event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;
        void AddTextSetting(string id, string name, string description, ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None, string default_value = "", string parent_id = "", string parent_value = "");
        void AddPasswordSetting(string id, string name, string description, string default_value);
        void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, IEnumerable<string> items, string parent_id = "", string parent_value = "");
        void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons = ConnectorBrowseButtons.Browse, ConnectorEditModes edit_mode = ConnectorEditModes.Editable, string default_value = "", string parent_id = "", string parent_value = "");
        void AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked, string parent_id = "", string parent_value = "");
    }

    public class SettingBrowsingEventArgs : EventArgs
    {
        public IContext Context { get; set; }
        public ISettings ConnectionSettings { get; set; }
        public ISetting CurrentSetting { get; set; }
        public string NewValue { get; set; }
        public bool Cancel { get; set; }
    }
}
