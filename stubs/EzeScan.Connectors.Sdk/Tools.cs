// Stand-in for the host's connector SDK (EzeScan.Connectors.Sdk.Client.Tools and .Extensions), written from
// their callers in src/.
using System;
using System.Drawing;
using System.Linq;
using EzeScan.Connectors.Sdk.Client;

namespace EzeScan.Connectors.Sdk.Client.Tools
{
    /// <summary>A form's position and size, kept as "left,top,width,height".</summary>
    public class WindowPosition
    {
        public Rectangle Bounds { get; set; }

        public void ReadFromString(string text)
        {
            var values = text.Split(',').Select(int.Parse).ToArray();
            Bounds = new Rectangle(values[0], values[1], values[2], values[3]);
        }

        public string WriteToString() => Bounds.IsEmpty ? "" : $"{Bounds.Left},{Bounds.Top},{Bounds.Width},{Bounds.Height}";
    }
}

namespace EzeScan.Connectors.Sdk.Extensions
{
    public static class SettingExtensions
    {
        public static int ValueAsInt32(this ISetting setting, int default_value)
        {
            return int.TryParse(setting.Value, out var value) ? value : default_value;
        }

        /// <summary>Splits a comma separated list of numbers; null when there is none.</summary>
        public static int[] SplitLongArray(this string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Split(',').Select(int.Parse).ToArray();
        }
    }
}
