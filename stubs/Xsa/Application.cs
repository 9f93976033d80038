// Stand-in for the instrument firmware (xSA.exe and its framework assemblies), which is not here:
// its application (mode) model, with leasing, the preset mode list and sequences, written from what
// src/ and the start call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.SA.EmoDataDriven;
using Agilent.SA.FileSystem;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Measurements;
using Agilent.SA.Serialize;
using Agilent.Sa.Studio.MeasCore;
using Agilent.Sa.SystemBase;
using Common.DR;
using Keysight.Ccl.Api.UI.Scpi;
using Keysight.SA.Data;
using Keysight.SA.UICommon;

namespace Agilent.SA.Application
{
    public interface IApplication
    {
        string Name { get; }
        IMeasurement CurrentMeasurement { get; }
        IMeasurement GetMeasurement(string name);
    }

    public interface IApplicationInfo
    {
        string Name { get; }
        string ScpiName { get; }
        bool BuiltIn { get; }
        bool HasScpiName(string scpiName);
    }

    public class ApplicationInfo : IApplicationInfo
    {
        public ApplicationInfo(string name, string scpiName)
        {
            Name = name;
            ScpiName = scpiName;
        }

        public string Name { get; }
        public string ScpiName { get; }
        public bool BuiltIn => true;
        public bool HasScpiName(string scpiName) => string.Equals(ScpiName, scpiName, StringComparison.OrdinalIgnoreCase);
    }

    public class ApplicationBase : IApplication, IDisposable
    {
        protected ScpiTree _scpiTree = new ScpiTree();
        readonly List<IMeasurement> _measurements = new List<IMeasurement>();

        public ApplicationBase()
        {
            DataDictionary.Add("AmpcorApplyCorrections", new BooleanParameter());
            DataDictionary.Add("MPAdapterAmpcorApplyCorrections", new BooleanParameter());
            DataDictionary.Add("MPAdapterAmpcorState", new BooleanParameterArray(4));
        }

        public string ApplicationName { get; set; }
        public string Name => ApplicationName;
        public IApplicationInfo ApplicationInfo { get; private set; }
        public string ScpiName => ApplicationInfo.ScpiName;
        public ScpiTree ApplicationTree => _scpiTree;
        public DataDictionary DataDictionary { get; } = new DataDictionary("Application");
        public IMeasurement CurrentMeasurement { get; private set; }
        public BooleanParameter ContinuousMode { get; } = new BooleanParameter { Value = true };
        public int HelpContext { get; set; }
        public Dictionary<DataContainerType, DataSerializerBase> DataSerializers { get; } = new Dictionary<DataContainerType, DataSerializerBase>();
        public DependencyResolver DependencyResolver { get; } = new DependencyResolver();
        public event EventHandler StateRecalled;

        public IMeasurement GetMeasurement(string name) => _measurements.Find(m => m.Name == name);

        public void AddMeasurement(IMeasurement measurement) => _measurements.Add(measurement);

        public void SetDefaultOrSelectedMeasurement(IMeasurement measurement, string measName) =>
            CurrentMeasurement = GetMeasurement(measName) ?? measurement;

        public virtual void Initialize(IApplicationInfo appInfo, string measName) => ApplicationInfo = appInfo;

        public virtual void PrepareMeasurement() { }

        public virtual void ReleaseMeasurement() { }

        /// <summary>Builds the mode's SCPI tree, as the firmware does when it loads the mode.</summary>
        public virtual void BuildScpiTree() => AddScpi(_scpiTree);

        protected virtual void AddScpi(ScpiTree theTree)
        {
            ScpiUtil.FindOrCreateChildNode(theTree, "MMEMory:STORe");
            ScpiUtil.FindOrCreateChildNode(theTree, "MMEMory:LOAD");
        }

        public virtual void Preset(bool ieee) => _measurements.ForEach(m => m.Preset());

        /// <summary>Saves the mode's values, and each measurement's in a table of its own, to a state file.</summary>
        public virtual bool SaveState(int flag, string path, FileType ftype)
        {
            Hashtable mode = DataDictionary.GetDataCollection();
            _measurements.ForEach(m => mode[m.Name] = m.DataDictionary.GetDataCollection());
            SerializeService.Save(path, new Hashtable
            {
                { "SystemApplication", new Hashtable { { "Active Application", ScpiName } } },
                { Name, mode },
            });
            return true;
        }

        public virtual void RecallState(Hashtable data)
        {
            if (data[Name] is Hashtable mode)
            {
                DataDictionary.SetDataCollection(mode);
                foreach (IMeasurement m in _measurements)
                {
                    if (mode[m.Name] is Hashtable values) m.DataDictionary.SetDataCollection(values);
                }
            }
            StateRecalled?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing) { }
    }

    /// <summary>A mode that leases other modes' measurements and runs sequences of them.</summary>
    public class ApplicationBaseEx : ApplicationBase
    {
        readonly List<IMeasurement> _leasedMeasurements = new List<IMeasurement>();
        readonly List<string> _presetModes = new List<string>();

        static ApplicationFinder Modes => (ApplicationFinder)InstrumentServiceProvider.GetService<IApplicationFinder>();

        /// <summary>Leases a measurement of an installed mode; one of a mode that is not installed is left out.</summary>
        public void AddLeasedMeasurements(string appName, string measName)
        {
            IMeasurement measurement = Modes.GetApplication(appName)?.GetMeasurement(measName);
            if (measurement != null) _leasedMeasurements.Add(measurement);
        }

        public IMeasurement GetLeasedMeasurement(string appName, string measName) =>
            _leasedMeasurements.Find(m => m.ParentApplication.Name == appName && m.Name == measName);

        public List<IMeasurement> GetAvailableLeasedMeasurement() => _leasedMeasurements;

        /// <summary>After the mode's own commands, grafts each leased mode, then each leased measurement.</summary>
        public override void BuildScpiTree()
        {
            base.BuildScpiTree();
            foreach (ApplicationBase app in _leasedMeasurements.Select(m => m.ParentApplication).Distinct())
            {
                AddLeasedModeScpiCommands(app);
            }
            _leasedMeasurements.ForEach(AddLeasedMeasurementScpiCommands);
        }

        protected override void AddScpi(ScpiTree theTree)
        {
            base.AddScpi(theTree);
            ScpiUtil.FindOrCreateChildNode(theTree, "[:SENSe]:LSEQuencer");
            ScpiUtil.FindOrCreateChildNode(theTree, ":CALCulate:LSEQuencer");
        }

        protected virtual void AddLeasedModeScpiCommands(ApplicationBase app) { }

        protected virtual void AddLeasedMeasurementScpiCommands(IMeasurement iMeas) { }

        /// <summary>Adds a mode by name to the preset mode list; "ALL" adds every installed mode but this one.</summary>
        public void AddPresetModeMask(string appName)
        {
            IEnumerable<string> names = appName == "ALL" ? Modes.InstalledApplications.Keys.Where(n => n != Name) : new[] { appName };
            _presetModes.AddRange(names.Except(_presetModes).ToList());
        }

        public void ClearPresetModeMask() => _presetModes.Clear();

        /// <summary>The preset mode list: each installed mode by its ScpiName, any other by the name itself.</summary>
        public List<string> GetPresetModeMask() =>
            _presetModes.Select(n => Modes.InstalledApplications.TryGetValue(n, out IApplicationInfo info) ? info.ScpiName : n).ToList();

        /// <summary>Reads a sequence file; the stand-in has no source, so only the analyzer steps are used.</summary>
        public virtual void ImportSequence(string path, bool hasSource, bool hasAnalyzer)
        {
            List<string> steps = File.ReadAllLines(path).ToList();
            if (hasAnalyzer) DoImportSequence(steps);
        }

        public virtual void ExportSequence(string path, bool hasSource, bool hasAnalyzer)
        {
            using (var writer = new StreamWriter(path))
            {
                if (hasAnalyzer) DoExportSequence(writer);
            }
        }

        protected virtual void DoImportSequence(List<string> sequenceList) { }

        protected virtual void DoExportSequence(StreamWriter sw) { }

        public void SetAmplitudeCorrectionStates(bool on) => ((BooleanParameter)DataDictionary["AmpcorApplyCorrections"]).Value = on;
    }
}

namespace Agilent.SA.EmoDataDriven
{
    public interface IApplicationFinder { }
}

namespace Keysight.SA.UICommon
{
    public interface IApplicationContainer
    {
        Agilent.SA.Application.IApplication CurrentApplication { get; }
        Agilent.SA.Application.IApplication GetApplication(string name);
    }
}

namespace Agilent.Sa.Studio.MeasCore
{
    using Agilent.SA.Application;

    /// <summary>The installed modes by name, with their instances: the finder and the container of modes.</summary>
    public class ApplicationFinder : IApplicationFinder, IApplicationContainer
    {
        readonly Dictionary<string, IApplication> _applications = new Dictionary<string, IApplication>();

        public Dictionary<string, IApplicationInfo> InstalledApplications { get; } = new Dictionary<string, IApplicationInfo>();
        public IApplication CurrentApplication { get; set; }

        public IApplication GetApplication(string name) => _applications.TryGetValue(name, out IApplication app) ? app : null;

        public void Install(IApplication app, IApplicationInfo info)
        {
            InstalledApplications.Add(info.Name, info);
            _applications.Add(info.Name, app);
        }
    }
}

namespace Kncs.SA.ClrFramework
{
    public static class NameStrings
    {
        public const string ModeLTE = "LTEADVFDD";
        public const string ModeLTE_TDD = "LTEADVTDD";
    }
}
