// Stand-in for the host's connector SDK (EzeScan.Connectors.Sdk.Core): the result and logging types,
// and the context the host hands to every call, written from their callers in src/.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EzeScan.Connectors.Sdk.Core
{
    public enum ActionResult { Success, Failed, Failure, Error, Cancel, NotSuccessful, NotImplemented }

    public enum LogLevel { Error, Warning, Information, Debug, DebugDetail, Trace, Dump }

    public interface IContextBase
    {
        void LogDebugMessage(LogLevel level, string message);
        void LogException(LogLevel level, Exception exception, bool notify_user = true);
    }

    public interface IContext : IContextBase
    {
        IWin32Window OwnerWindow { get; }
        IFormTools FormTools { get; }
        IProgressItems ProgressItems { get; }
        void LogUserErrorMessage(string message);
        string ReplacePlaceholders(string text, ReplacePlaceholderOptions options = null);
    }

    public class ReplacePlaceholderOptions
    {
        public bool IncludeSecurePlaceholders { get; set; }
    }

    public interface IFormTools
    {
        ActionResult ShowChooseFromListForm(string title, string prompt, IEnumerable<string> items, string current_value, out string selected_value, string help_text, IWin32Window owner);
    }

    public interface IProgressItems
    {
        IProgressItem CreateItem(string title, string status_message, int status_max, int status_value, IWin32Window owner);
    }

    public interface IProgressItem : IDisposable
    {
        string StatusMessage { get; set; }
        int StatusValue { get; set; }
        int StatusMax { get; set; }
        void Update(string status_message, int status_value);
        void Complete(string status_message);
    }

    // Handed on by the host only; the connector never looks inside them.
    public interface IDocumentReferenceCollection { }
    public interface IDocumentInfo { }
    public interface IExtendedParameters { }
}
