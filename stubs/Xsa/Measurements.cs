// Stand-in for the instrument firmware (xSA.exe and its framework assemblies), which is not here:
// the measurements of the other modes and the flexible capture measurement, written from what src/ and
// the start call. The instrument's measurement science is not rebuilt: nothing is acquired.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Agilent.SA.Application;
using Agilent.SA.Data;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Serialize;
using Keysight.SA.Data;
using Xsa.Measurement.Core;

namespace Agilent.SA.Measurements
{
    public interface IMeasurement : IDataContainer
    {
        string Name { get; }
        string ScpiName { get; }
        ApplicationBase ParentApplication { get; }
        void AbortAndRestart();
        void Preset();
    }

    public class MeasurementBase : IMeasurement
    {
        public MeasurementBase(string name, string scpiName, ApplicationBase parentApplication)
        {
            Name = name;
            ScpiName = scpiName;
            ParentApplication = parentApplication;
        }

        public string Name { get; }
        public string ScpiName { get; }
        public string[] ScpiAliasNames { get; set; }
        public ApplicationBase ParentApplication { get; }
        public DataDictionary DataDictionary { get; } = new DataDictionary("Measurement");

        /// <summary>Each restart, by the sweep mode it ran in: true continuous, false single.</summary>
        public List<bool> Restarts { get; } = new List<bool>();

        public void AbortAndRestart() => Restarts.Add(ParentApplication.ContinuousMode.Value);

        public virtual void Preset() => DataDictionary.Preset();
    }
}

namespace Agilent.SA.Measurements.FlexibleCaptureMeasurement
{
    public interface IFlexCaptureMeasurement
    {
        List<string> Sequence { get; }
    }

    /// <summary>Runs a sequence of steps with the leased measurements connected to it.</summary>
    public class FlexibleCaptureMeasurement : MeasurementBase, IFlexCaptureMeasurement
    {
        public FlexibleCaptureMeasurement(string name, ApplicationBase app, MeasConfig config) : base(name, "FCAPture", app) { }

        public List<string> Sequence { get; } = new List<string>();
        public List<IMeasurement> LeasedMeasurements { get; } = new List<IMeasurement>();

        /// <summary>Relates the measurement to the instrument's measurement science, which is not here.</summary>
        public void ConstructRelationWithMac(string assemblyName, Assembly partnerAssembly) { }

        /// <summary>Sets up the instrument's legacy mode interface, which is not here.</summary>
        public void InitialLegacyModeInterface() { }

        public void ConnectLeasedMeas(List<IMeasurement> measurements) =>
            LeasedMeasurements.AddRange(measurements.Except(LeasedMeasurements).ToList());

        public void DisconnectLeasedMeas(List<IMeasurement> measurements) => LeasedMeasurements.RemoveAll(measurements.Contains);

        public override void Preset()
        {
            base.Preset();
            Sequence.Clear();
        }
    }

    public static class FlexCapConstants
    {
        public static int AcquisitionCount { get; private set; }
        public static int AnalysisStepCount { get; private set; }
        public static bool OptimizedMemory { get; private set; }

        public static void UpdateFlexCaptureCapability(int acqCount, int stepCount, bool optimizedMemory)
        {
            AcquisitionCount = acqCount;
            AnalysisStepCount = stepCount;
            OptimizedMemory = optimizedMemory;
        }
    }

    public static class FlexCapCommonFunctions
    {
        /// <summary>Instrument conditions: the modes that the sequences use are preloaded, the RF input port is supported.</summary>
        public static bool ApplicationPreloaded { get; set; } = true;
        public static bool RfInputPortSupported { get; set; } = true;

        static List<string> Sequence => InstrumentServiceProvider.GetService<IFlexCaptureMeasurement>().Sequence;

        public static void DoImportSequence(List<string> sequenceList)
        {
            Sequence.Clear();
            Sequence.AddRange(sequenceList);
        }

        public static void DoExportSequence(StreamWriter sw) => Sequence.ForEach(sw.WriteLine);

        public static bool CheckApplicationPreloaded() => ApplicationPreloaded;

        public static bool CheckAcqRfInputPort() => RfInputPortSupported;
    }
}

namespace Xsa.Measurement.Core
{
    public class MeasConfig { }
}

namespace Agilent.SA.Measurements.LteAdvCevm
{
    public enum LteAdvExtendedCarrier { CC1, All }

    public abstract class LteAdvCevmMeasurement : MeasurementBase
    {
        protected LteAdvCevmMeasurement(string name, string scpiName, ApplicationBase app) : base(name, scpiName, app)
        {
            FormatParameterSetSerializer = new FormatParameterSetSerializer(this);
            DataDictionary.Add("NumComponentCarriers", new IntParameter { Value = 1, DefaultValue = 1 });
        }

        public FormatParameterSetSerializer FormatParameterSetSerializer { get; }
    }

    public class LteAdvCevmMeasurementFdd : LteAdvCevmMeasurement
    {
        public LteAdvCevmMeasurementFdd(string name, string scpiName, ApplicationBase app) : base(name, scpiName, app) { }
    }

    public class LteAdvCevmMeasurementTdd : LteAdvCevmMeasurement
    {
        public LteAdvCevmMeasurementTdd(string name, string scpiName, ApplicationBase app) : base(name, scpiName, app) { }
    }

    public class FormatParameterSetSerializer : SetupFileSerializer
    {
        public FormatParameterSetSerializer(IDataContainer owner) : base(owner) { }

        public void SetConfiguration() => FileExtension = "setx";

        public bool RecallComponentCarriersSetupFileForLS(int numberComponentCarriers, int carrier, string path, DataContainerType type) =>
            Import(path, carrier);
    }
}

namespace Agilent.SA.Measurements.WlanEvm
{
    public class WlanEvmMeasurement : MeasurementBase
    {
        public Wlan11axConfigSerializer m_Wlan11axConfigSerializer;

        public WlanEvmMeasurement(string name, string scpiName, ApplicationBase app) : base(name, scpiName, app)
        {
            m_Wlan11axConfigSerializer = new Wlan11axConfigSerializer(this);
        }
    }

    public class Wlan11axConfigSerializer : SetupFileSerializer
    {
        public Wlan11axConfigSerializer(IDataContainer owner) : base(owner) { }

        public bool RecallWlan11axSetupFile(string path) => Import(path, 0);
    }
}
