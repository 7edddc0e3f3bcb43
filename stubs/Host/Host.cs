// Host example: a stand-in for the document-capture host's own part (it is not to be had). It loads the
// connector by reflection, keeps its settings and registered actions, and gives it a console context.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EzeScan.Connectors.Sdk.Client;
using EzeScan.Connectors.Sdk.Client.Actions;
using EzeScan.Connectors.Sdk.Client.Actions.Upload;
using EzeScan.Connectors.Sdk.Core;

namespace ImapConnector.Host
{
    public class Host
    {
        public static readonly Dictionary<string, Type> ACTIONS = new Dictionary<string, Type>
        {
            { "job-import", typeof(IJobImportDocuments) },
            { "route-import", typeof(IRoutingImportDocuments) },
            { "job-output", typeof(IJobOutputDocument) },
            { "route-output", typeof(IRoutingOutputDocument) },
            { "upload", typeof(IUploadDocument) },
        };

        public Context Context { get; } = new Context();
        public IConnector Connector { get; }
        public Settings ConnectionSettings { get; } = new Settings();
        public ConnectorActions Actions { get; } = new ConnectorActions();
        /// <summary>Setting values by id, and "ImportTypes" (e.g. "*.pdf;*.txt"); what an action changes is written back.</summary>
        public IDictionary<string, string> Values { get; }

        public Host(string connector_path, IDictionary<string, string> values)
        {
            Values = values;
            var type = Assembly.LoadFrom(connector_path).GetTypes().First(t => typeof(IConnector).IsAssignableFrom(t) && !t.IsAbstract);
            Connector = (IConnector)Activator.CreateInstance(type, true);
            Connector.Load(Context);
            Connector.SettingDefinitions(Context, ConnectionSettings);
            ConnectionSettings.Fill(values);
            Connector.RegisterActions(Context, Actions);
        }

        /// <summary>Runs job-import/route-import FOLDER, job-output/route-output/upload DOCUMENT, or browse ACTION SETTING_ID.</summary>
        public ActionResult Run(string action_name, string argument, string setting_id, out string result_value)
        {
            result_value = null;
            var action = (IActionProvider)Actions.Create(ACTIONS[action_name]);
            var settings = new Settings();
            action.SettingDefinitions(Context, settings);
            settings.Fill(Values);
            var before = settings.All.ToDictionary(s => s.Id, s => s.Value);
            var fields = new FieldSet();
            (action as IUploadDocument)?.GetBuiltinUploadFields(Context, ConnectionSettings, settings, fields);
            fields.Fill(Values);

            ActionResult result;
            if (setting_id != null && action is IUploadDocument browse_upload)
            {
                result_value = fields.Fields[setting_id].Value;
                result = browse_upload.BrowseStaticFieldValue(Context, ConnectionSettings, settings, fields, setting_id, ref result_value);
            }
            else if (setting_id != null)
            {
                var e = settings.Browse(Context, ConnectionSettings, setting_id);
                result = e.Cancel ? ActionResult.Cancel : ActionResult.Success;
                result_value = e.Cancel ? null : e.NewValue;
            }
            else if (action is IJobImportDocuments import)
            {
                var import_types = Values.TryGetValue("ImportTypes", out var types) ? types.Split(';') : new string[0];
                result = import.ImportDocuments(Context, ConnectionSettings, settings, import_types, new string[0], argument, out result_value, null);
            }
            else if (action is IJobOutputDocument output)
                result = output.OutputDocument(Context, ConnectionSettings, settings, argument, null, null);
            else
                result = ((IUploadDocument)action).UploadDocument(Context, ConnectionSettings, settings, fields, argument, null, null, null);

            foreach (var setting in settings.All.Where(s => s.Value != before[s.Id]))
                Values[setting.Id] = setting.Value;
            return result;
        }
    }

    public class ConnectorActions : IConnectorActions
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        public IEnumerable<Type> Types => _factories.Keys;

        public void RegsiterType<TInterface, TClass>(Func<TClass> create) where TClass : TInterface => _factories[typeof(TInterface)] = () => create();

        public object Create(Type action_type) => _factories[action_type]();
    }

    public class Setting : ISetting
    {
        private readonly string _checkedValue;
        private readonly string _uncheckedValue;

        public Setting(string id, string value, string checked_value = null, string unchecked_value = null)
        {
            Id = id;
            Value = value;
            _checkedValue = checked_value;
            _uncheckedValue = unchecked_value;
        }

        public string Id { get; }
        public string Value { get; set; }
        public bool Visible { get; set; } = true;
        public bool Checked
        {
            get => _checkedValue != null && Value == _checkedValue;
            set => Value = value ? _checkedValue : _uncheckedValue;
        }
    }

    public class Settings : ISettings
    {
        private readonly Dictionary<string, Setting> _settings = new Dictionary<string, Setting>();

        public IEnumerable<Setting> All => _settings.Values;
        public ISetting this[string id] => _settings[id];
        public event EventHandler<SettingBrowsingEventArgs> SettingBrowsing;

        public void Fill(IDictionary<string, string> values)
        {
            foreach (var setting in All.Where(s => values.ContainsKey(s.Id)))
                setting.Value = values[setting.Id];
        }

        /// <summary>What the host does when the setting's Browse button is pressed.</summary>
        public SettingBrowsingEventArgs Browse(IContext context, ISettings connection_settings, string id)
        {
            var e = new SettingBrowsingEventArgs { Context = context, ConnectionSettings = connection_settings, CurrentSetting = this[id], NewValue = this[id].Value };
            SettingBrowsing?.Invoke(this, e);
            return e;
        }

        private void Add(string id, string value) => _settings[id] = new Setting(id, value);

        public void AddTextSetting(string id, string name, string description, ConnectorTextBoxValidations validation = ConnectorTextBoxValidations.None, string default_value = "", string parent_id = "", string parent_value = "") => Add(id, default_value);
        public void AddPasswordSetting(string id, string name, string description, string default_value) => Add(id, default_value);
        public void AddListSetting(string id, string name, string description, ConnectorEditModes edit_mode, string default_value, IEnumerable<string> items, string parent_id = "", string parent_value = "") => Add(id, default_value);
        public void AddBrowseSetting(string id, string name, string description, ConnectorBrowseButtons buttons = ConnectorBrowseButtons.Browse, ConnectorEditModes edit_mode = ConnectorEditModes.Editable, string default_value = "", string parent_id = "", string parent_value = "") => Add(id, default_value);
        public void AddCheckBoxSetting(string id, string name, string description, string checked_value, string unchecked_value, bool default_checked, string parent_id = "", string parent_value = "")
            => _settings[id] = new Setting(id, default_checked ? checked_value : unchecked_value, checked_value, unchecked_value);
    }

    public class FieldSet : IFieldSetDefinition, IFieldSet
    {
        private class Field : IField { public string Value { get; set; } = ""; }

        private readonly Dictionary<string, IField> _fields = new Dictionary<string, IField>();

        public IReadOnlyDictionary<string, IField> Fields => _fields;

        public void AddField(string name, string description, bool required, string[] field_types, string field_type) => _fields[name] = new Field();

        public void Fill(IDictionary<string, string> values)
        {
            foreach (var name in _fields.Keys.Where(values.ContainsKey))
                _fields[name].Value = values[name];
        }
    }

    /// <summary>The host's context: logs to the console, asks at the console, and replaces the host's date/time placeholders.</summary>
    public class Context : IContext, IFormTools, IProgressItems
    {
        public List<string> UserErrorMessages { get; } = new List<string>();
        public IWin32Window OwnerWindow => null;
        public IFormTools FormTools => this;
        public IProgressItems ProgressItems => this;

        public void LogDebugMessage(LogLevel level, string message) => Console.WriteLine($"[{level}] {message}");

        public void LogException(LogLevel level, Exception exception, bool notify_user = true) => Console.WriteLine($"[{level}] {exception}");

        public void LogUserErrorMessage(string message)
        {
            UserErrorMessages.Add(message);
            Console.WriteLine("User error: " + message);
        }

        /// <summary>&lt;&lt;S3(YYYYMMDD)&gt;&gt; is today's date, &lt;&lt;S4(HHMMSS)&gt;&gt; the time now, each in the format given.</summary>
        public string ReplacePlaceholders(string text, ReplacePlaceholderOptions options = null)
        {
            if (text == null)
                return null;
            text = Regex.Replace(text, @"<<S3\((.*?)\)>>", m => DateTime.Now.ToString(m.Groups[1].Value.Replace("YYYY", "yyyy").Replace("DD", "dd")));
            return Regex.Replace(text, @"<<S4\((.*?)\)>>", m => DateTime.Now.ToString(m.Groups[1].Value.Replace("MM", "mm").Replace("SS", "ss")));
        }

        public ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string current_value, out string selected_value, string help_text, IWin32Window owner)
        {
            var list = items.ToList();
            Console.WriteLine(title + (string.IsNullOrEmpty(current_value) ? "" : $" (now: {current_value})"));
            for (var i = 0; i < list.Count; i++)
                Console.WriteLine($"  {i + 1}. {list[i]}");
            Console.Write("Number (empty cancels): ");
            var answer = Console.ReadLine();
            selected_value = int.TryParse(answer, out var number) && number >= 1 && number <= list.Count ? list[number - 1] : null;
            return selected_value == null ? ActionResult.Cancel : ActionResult.Success;
        }

        public IProgressItem CreateItem(string title, string status_message, int status_max, int status_value, IWin32Window owner)
        {
            Console.WriteLine($"Progress: {title} {status_message}");
            return new ProgressItem { StatusMessage = status_message, StatusMax = status_max, StatusValue = status_value };
        }

        private class ProgressItem : IProgressItem
        {
            private string _statusMessage;
            public string StatusMessage { get => _statusMessage; set => Console.WriteLine("Progress: " + (_statusMessage = value)); }
            public int StatusValue { get; set; }
            public int StatusMax { get; set; }
            public void Update(string status_message, int status_value) { StatusMessage = status_message; StatusValue = status_value; }
            public void Complete(string status_message) => StatusMessage = status_message;
            public void Dispose() { }
        }
    }
}
