// Host example: a stand-in for the document-capture host's console, running one action of the connector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImapConnector.Host
{
    public static class Program
    {
        private const string USAGE = @"Usage: ImapConnector.Host.exe SETTINGS_FILE ACTION ARGUMENT [SETTING_ID]
  job-import FOLDER | route-import FOLDER          download emails into FOLDER
  job-output DOCUMENT | route-output DOCUMENT | upload DOCUMENT   append an .eml document
  browse ACTION SETTING_ID                          press the Browse button of ACTION's setting (upload: its field)
SETTINGS_FILE holds key=value lines: setting ids (Server, Port, Username, Password, SecurityType, Mailbox, ...)
and ImportTypes (e.g. *.pdf;*.txt). Settings that the action changes are saved back into it.";

        public static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] == "browse" ? args.Length < 4 || !Host.ACTIONS.ContainsKey(args[2]) : !Host.ACTIONS.ContainsKey(args[1])))
            {
                Console.WriteLine(USAGE);
                return 2;
            }
            var lines = File.ReadAllLines(args[0]);
            var values = new Dictionary<string, string>();
            foreach (var line in lines.Where(l => l.Contains('=') && !l.TrimStart().StartsWith("#")))
                values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            var saved = values.ToDictionary(v => v.Key, v => v.Value);

            var host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImapConnector.dll"), values);
            Console.WriteLine($"Connector {host.Connector.Id} ({host.Connector.DisplayName}: {host.Connector.Description}), actions: {string.Join(", ", host.Actions.Types.Select(t => t.Name))}");

            var browse = args[1] == "browse";
            var result = host.Run(browse ? args[2] : args[1], browse ? null : args[2], browse ? args[3] : null, out var result_value);
            Console.WriteLine($"Result: {result}");
            if (browse || result_value != null)
                Console.WriteLine(browse ? $"Chosen value: {result_value ?? "(cancelled)"}" : $"Returned document path: {result_value}");

            var changed = values.Where(v => !saved.TryGetValue(v.Key, out var old) || old != v.Value).ToDictionary(v => v.Key, v => v.Value);
            if (changed.Any())
            {
                var kept = lines.Where(l => !changed.Keys.Any(k => l.StartsWith(k + "=")));
                File.WriteAllLines(args[0], kept.Concat(changed.Select(v => v.Key + "=" + v.Value)));
                Console.WriteLine("Saved back: " + string.Join(", ", changed.Keys));
            }
            return result == EzeScan.Connectors.Sdk.Core.ActionResult.Success ? 0 : 1;
        }
    }
}
