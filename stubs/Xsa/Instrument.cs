// Stand-in for the instrument firmware (xSA.exe and its framework assemblies), which is not here:
// licences (always refused), instrument settings, logging and utilities, written from what src/ and
// the start call.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Agilent.SA.LogicalLicenseInterfaces;
using Keysight.Ccl.Api.UI;
using Keysight.SA.Data;

namespace Agilent.SA.Utils
{
    /// <summary>The licence stand-in: it refuses every feature, and nothing unlocks one.</summary>
    public static class LicenseUtil
    {
        public static bool IsFeatureLicensed(string feature) => false;

        public static bool TryGetLicenseProperty<T>(string feature, out ILicenseState<T> state, bool refresh)
        {
            state = null;
            return false;
        }

        /// <summary>An instrument setting, not a licence: this instrument lets SCPI reach its disk.</summary>
        public static bool IsDiskAccessAllowed => true;

        /// <summary>An instrument setting: the family of the instrument the firmware runs on.</summary>
        public static ProductFamilyEnum InstrumentProductFamily { get; set; } = ProductFamilyEnum.MXA_X_Series;
    }

    public enum ProductFamilyEnum { MXA_X_Series, CXA_X_Series, UXC_Family }

    public static class IoUtils
    {
        public static bool MPAdapterIsLicensed => false;
    }

    /// <summary>The appSettings of the calling assembly's .config file.</summary>
    public class AssemblySettings
    {
        readonly KeyValueConfigurationCollection _settings;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AssemblySettings()
        {
            _settings = ConfigurationManager.OpenExeConfiguration(Assembly.GetCallingAssembly().Location).AppSettings.Settings;
        }

        public string this[string key] => _settings[key]?.Value;

        public bool TryGetInt(string key, out int value) => int.TryParse(this[key], out value);
    }

    public static class AssertUtil
    {
        public static void DebugAssert(string message, bool condition) => Debug.Assert(condition, message);
    }

    public static class EnumUtils
    {
        public static string GetGuiName(Enum value) => GetName<GuiNameAttribute>(value);

        public static string GetScpiName(Enum value) => GetName<ScpiNameAttribute>(value);

        static string GetName<T>(Enum value) where T : NameAttribute =>
            value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>()?.Name ?? value.ToString();
    }
}

namespace Agilent.SA.LogicalLicenseInterfaces
{
    public interface ILicenseState<T>
    {
        bool IsLicensed(T feature);
    }

    public enum SequenceAnalyzerType { SequenceAnalyzer }

    public enum WLANType { WIFI_802_11_AX }
}

namespace Keysight.SA.InstConfInterfaces
{
    public interface IxSAConfiguration
    {
        bool AllowMultiInstance { get; }
        string CurrentProcessConfigName { get; }
    }

    /// <summary>The instrument's configuration: whether several instances run, and the name of this one's.</summary>
    public class XsaConfiguration : IxSAConfiguration
    {
        public bool AllowMultiInstance { get; set; }
        public string CurrentProcessConfigName { get; set; } = "Default";
    }
}

namespace Agilent.SA.SystemInternal
{
    public class MessageLogger
    {
        public static MessageLogger Instance { get; } = new MessageLogger();

        public void Publish(string source, EventLogEntryType type, string message) => Console.WriteLine($"{type}: {source}: {message}");
    }
}

namespace Common.DR
{
    /// <summary>Keeps the mode's dependency infos; the firmware's engine that enforces them between parameters is not here.</summary>
    public class DependencyResolver : List<object>
    {
        public void Init() { }
    }

    public class PureSuperiorDepInfo
    {
        public PureSuperiorDepInfo(DataDictionary dictionary, string key, bool state) { }
    }

    public class CorrectionStateDepInfo
    {
        public CorrectionStateDepInfo(DataDictionary dictionary) { }
    }

    public class MPAdapterCorrectionStateDepInfo
    {
        public MPAdapterCorrectionStateDepInfo(DataDictionary dictionary) { }
    }
}

namespace Agilent.SA.Shared
{
    /// <summary>The firmware's key names: src/ aliases the type and uses none of them.</summary>
    public static class KeyNames { }
}

// Namespaces that src/ imports and uses nothing of: each holds one empty type so that it exists.
namespace Agilent.SA.Markers
{
    internal static class Namespace { }
}

namespace Keysight.Ccl.Licensing.Interfaces
{
    internal static class Namespace { }
}
