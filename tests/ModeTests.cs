using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Agilent.SA.Application;
using Agilent.SA.Application.Controls;
using Agilent.SA.Application.Data;
using Agilent.SA.Measurements;
using Agilent.SA.Measurements.FlexibleCaptureMeasurement;
using Agilent.SA.Measurements.LteAdvCevm;
using Agilent.SA.Measurements.WlanEvm;
using Agilent.SA.SequenceAnalyzer;
using Agilent.SA.Serialize;
using Agilent.SA.Utils;
using Agilent.Sa.SystemBase;
using Keysight.Ccl.Api.UI.Scpi;
using Keysight.SA.Data;
using Xsa.Host;
using Xunit;

public class ModeTests
{
    const string AllModes = "SEQAN,EDGEGSM,CDMA2K,CDMA1XEV,WCDMA,LTE,LTETDD,TDSCDMA,WLAN,BTooth";
    const string AllModesAndSource = "SEQAN,SOURCE,EDGEGSM,CDMA2K,CDMA1XEV,WCDMA,LTE,LTETDD,TDSCDMA,WLAN,BTooth";
    const string UndefinedHeader = "-113,\"Undefined header\"";

    static Firmware Start()
    {
        var firmware = new Firmware();
        firmware.Start();
        return firmware;
    }

    static string Temp(string name) => Path.Combine(Path.GetTempPath(), "seqan-tests-" + name);

    static FlexibleCaptureMeasurement FlexibleCapture(Firmware firmware) => (FlexibleCaptureMeasurement)firmware.Mode.CurrentMeasurement;

    static object Value(DataDictionary dictionary, string key) => ((IParameter)dictionary[key]).Data;

    [Fact]
    public void Initialize_ClampsTheCapabilityAndTakesTheConfigurationsOwnSettingsWhenMultiInstance()
    {
        string config = typeof(SequenceAnalyzerApplication).Assembly.Location + ".config";
        string original = File.ReadAllText(config);
        try
        {
            File.WriteAllText(config, "<configuration><appSettings><add key='AcquisitionCount' value='5000'/>"
                + "<add key='AnalysisStepCount' value='0'/><add key='OptimizedMemory' value='false'/>"
                + "<add key='Bench_AcquisitionCount' value='20'/><add key='Bench_AnalysisStepCount' value='9000'/></appSettings></configuration>");
            Firmware firmware = Start();
            Assert.Equal((3000, 1, false), (FlexCapConstants.AcquisitionCount, FlexCapConstants.AnalysisStepCount, FlexCapConstants.OptimizedMemory));
            Assert.Equal("FlexibleCapture", firmware.Mode.CurrentMeasurement.Name);
            Assert.Same(firmware.Mode.CurrentMeasurement, Agilent.SA.InstInterfaces.InstrumentServiceProvider.GetService<IFlexCaptureMeasurement>());
            Assert.Equal(4, firmware.Mode.DependencyResolver.Count);

            firmware = new Firmware();
            firmware.Configuration.AllowMultiInstance = true;
            firmware.Configuration.CurrentProcessConfigName = "Bench";
            firmware.Start();
            Assert.Equal((20, 5000), (FlexCapConstants.AcquisitionCount, FlexCapConstants.AnalysisStepCount));
        }
        finally
        {
            File.WriteAllText(config, original);
        }
    }

    [Fact]
    public void PrepareMeasurement_ConnectsTheLeasedMeasurementsAndRegistersEachSerializerOnce_ReleaseUndoesIt()
    {
        Firmware firmware = Start();
        SequenceAnalyzerApplication mode = firmware.Mode;
        Assert.Contains(mode.GetLeasedMeasurement("WCDMA", "ACP"), FlexibleCapture(firmware).LeasedMeasurements);
        Assert.Equal(mode.GetAvailableLeasedMeasurement(), FlexibleCapture(firmware).LeasedMeasurements);
        Assert.Equal(true, Value(mode.DataDictionary, "AmpcorApplyCorrections"));
        Assert.IsType<MaskFileSetSerializer>(mode.DataSerializers[DataContainerType.DataContainerType_Mask]);
        Assert.Same(((LteAdvCevmMeasurementTdd)mode.GetLeasedMeasurement("LTEADVTDD", "CEVM")).FormatParameterSetSerializer,
            mode.DataSerializers[DataContainerType.FormatParameterSetInfoFileLTETDDScpi]);
        Assert.Same(((LteAdvCevmMeasurementFdd)mode.GetLeasedMeasurement("LTEADVFDD", "CEVM")).FormatParameterSetSerializer,
            mode.DataSerializers[DataContainerType.FormatParameterSetInfoFileLTEScpi]);
        Assert.Same(((WlanEvmMeasurement)mode.GetLeasedMeasurement("WLAN", "EVM")).m_Wlan11axConfigSerializer,
            mode.DataSerializers[DataContainerType.FormatParameterSetInfoFileWLAN11ax]);

        mode.PrepareMeasurement();
        Assert.False(((IScpiFactoryObject)mode.DataDictionary["MPAdapterAmpcorApplyCorrections"]).Enabled);
        Assert.DoesNotContain(((IParameterArray)mode.DataDictionary["MPAdapterAmpcorState"]).Cast<IParameter>(), state => state.Enabled);

        mode.ReleaseMeasurement();
        Assert.Empty(FlexibleCapture(firmware).LeasedMeasurements);
        Assert.Equal(false, Value(mode.DataDictionary, "AmpcorApplyCorrections"));
    }

    [Fact]
    public void ModeExe_LaunchedDirectly_SaysItMustBeLaunchedFromXsa()
    {
        var start = new ProcessStartInfo("mono", $"\"{typeof(SequenceAnalyzerApplication).Assembly.Location}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (Process process = Process.Start(start))
        {
            Assert.Contains("SequenceAnalyzer Application must be launched from xSA.exe", process.StandardOutput.ReadToEnd());
        }
    }
}
