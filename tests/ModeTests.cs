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
    /// <summary>
    /// The preset list expected right after Start and after :SYSTem:PRESet; it is compared as one
    /// comma-joined string, so the order matters.
    /// </summary>
    const string AllModes = "SEQAN,EDGEGSM,CDMA2K,CDMA1XEV,WCDMA,LTE,LTETDD,TDSCDMA,WLAN,BTooth";
    /// <summary>
    /// The list expected after a state recall: AllModes with SOURCE placed after SEQAN.
    /// </summary>
    const string AllModesAndSource = "SEQAN,SOURCE,EDGEGSM,CDMA2K,CDMA1XEV,WCDMA,LTE,LTETDD,TDSCDMA,WLAN,BTooth";
    /// <summary>
    /// Printed as MessageLog formats it, number then quoted message; the tests expect it for a
    /// command that has no node in the tree.
    /// </summary>
    const string UndefinedHeader = "-113,\"Undefined header\"";

    /// <summary>
    /// Construction registers the services and installs the other modes, and Start then adds the
    /// mode. The LeasedScpi test runs these two steps separately so it can change a mode's tree in
    /// between.
    /// </summary>
    static Firmware Start()
    {
        var firmware = new Firmware();
        firmware.Start();
        return firmware;
    }

    /// <summary>
    /// Files get fixed names in the system temp folder and are never deleted; each write replaces
    /// what an earlier run left.
    /// </summary>
    static string Temp(string name) => Path.Combine(Path.GetTempPath(), "seqan-tests-" + name);

    /// <summary>
    /// The cast throws if any other measurement is current; the first test asserts that Start
    /// leaves the flexible capture current.
    /// </summary>
    static FlexibleCaptureMeasurement FlexibleCapture(Firmware firmware) => (FlexibleCaptureMeasurement)firmware.Mode.CurrentMeasurement;

    /// <summary>
    /// Returns the boxed Data, so Assert.Equal(7, ...) compares as object and a boxed int 7
    /// matches.
    /// </summary>
    static object Value(DataDictionary dictionary, string key) => ((IParameter)dictionary[key]).Data;

    [Fact]
    public void Initialize_ClampsTheCapabilityAndTakesTheConfigurationsOwnSettingsWhenMultiInstance()
    {
        // The appSettings file of the mode's assembly; it is overwritten for this test and written
        // back in finally.
        string config = typeof(SequenceAnalyzerApplication).Assembly.Location + ".config";
        string original = File.ReadAllText(config);
        try
        {
            // These values lie outside the accepted ranges. The Bench_ keys are read only for a
            // multi-instance process whose config name is Bench.
            File.WriteAllText(config, "<configuration><appSettings><add key='AcquisitionCount' value='5000'/>"
                + "<add key='AnalysisStepCount' value='0'/><add key='OptimizedMemory' value='false'/>"
                + "<add key='Bench_AcquisitionCount' value='20'/><add key='Bench_AnalysisStepCount' value='9000'/></appSettings></configuration>");
            Firmware firmware = Start();
            // Worked example: AcquisitionCount 5000 is clamped to 3000, AnalysisStepCount 0 is
            // raised to 1, and OptimizedMemory false passes through unchanged.
            Assert.Equal((3000, 1, false), (FlexCapConstants.AcquisitionCount, FlexCapConstants.AnalysisStepCount, FlexCapConstants.OptimizedMemory));
            Assert.Equal("FlexibleCapture", firmware.Mode.CurrentMeasurement.Name);
            Assert.Same(firmware.Mode.CurrentMeasurement, Agilent.SA.InstInterfaces.InstrumentServiceProvider.GetService<IFlexCaptureMeasurement>());
            Assert.Equal(4, firmware.Mode.DependencyResolver.Count);

            firmware = new Firmware();
            // The configuration must be set before Start, which is where the mode reads it.
            firmware.Configuration.AllowMultiInstance = true;
            firmware.Configuration.CurrentProcessConfigName = "Bench";
            firmware.Start();
            // Here the Bench_ keys replace the plain ones: an acquisition count of 20 is in range
            // and kept, and 9000 steps is clamped to 5000.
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
        // Assert.Equal on the whole list also checks the order against
        // GetAvailableLeasedMeasurement.
        Assert.Contains(mode.GetLeasedMeasurement("WCDMA", "ACP"), FlexibleCapture(firmware).LeasedMeasurements);
        Assert.Equal(mode.GetAvailableLeasedMeasurement(), FlexibleCapture(firmware).LeasedMeasurements);
        Assert.Equal(true, Value(mode.DataDictionary, "AmpcorApplyCorrections"));
        // Each serializer is expected to be the very instance its measurement owns (Assert.Same),
        // not a copy.
        Assert.IsType<MaskFileSetSerializer>(mode.DataSerializers[DataContainerType.DataContainerType_Mask]);
        Assert.Same(((LteAdvCevmMeasurementTdd)mode.GetLeasedMeasurement("LTEADVTDD", "CEVM")).FormatParameterSetSerializer,
            mode.DataSerializers[DataContainerType.FormatParameterSetInfoFileLTETDDScpi]);
        Assert.Same(((LteAdvCevmMeasurementFdd)mode.GetLeasedMeasurement("LTEADVFDD", "CEVM")).FormatParameterSetSerializer,
            mode.DataSerializers[DataContainerType.FormatParameterSetInfoFileLTEScpi]);
        Assert.Same(((WlanEvmMeasurement)mode.GetLeasedMeasurement("WLAN", "EVM")).m_Wlan11axConfigSerializer,
            mode.DataSerializers[DataContainerType.FormatParameterSetInfoFileWLAN11ax]);

        // PrepareMeasurement runs a second time, on top of the call made in Start. Afterwards
        // every MPAdapter correction parameter must be disabled, including each element of the
        // state array.
        mode.PrepareMeasurement();
        Assert.False(((IScpiFactoryObject)mode.DataDictionary["MPAdapterAmpcorApplyCorrections"]).Enabled);
        Assert.DoesNotContain(((IParameterArray)mode.DataDictionary["MPAdapterAmpcorState"]).Cast<IParameter>(), state => state.Enabled);

        // Release must empty the leased list and turn AmpcorApplyCorrections back to false.
        mode.ReleaseMeasurement();
        Assert.Empty(FlexibleCapture(firmware).LeasedMeasurements);
        Assert.Equal(false, Value(mode.DataDictionary, "AmpcorApplyCorrections"));
    }

    [Fact]
    public void PresetModeList_ListsTheInstalledModes_AddAndClearChangeIt_AnUnknownModeIsRefused()
    {
        Firmware firmware = Start();
        Assert.Equal(new[] { AllModes }, firmware.Run(":SERVice:LSEQuencer:PRESet?"));
        // The short form of CLEar; a command prints nothing when it succeeds.
        Assert.Empty(firmware.Run(":SERV:LSEQ:PRES:CLE"));
        // After a clear, the mode itself is still listed.
        Assert.Equal(new[] { "SEQAN" }, firmware.Run(":SERVice:PRODuction:LSEQuencer:PRESet?"));
        firmware.Run(":SERV:LSEQ:PRES:ADD WCDMA");
        firmware.Run(":SERV:LSEQ:PRES:ADD SOURCE");
        // SEQAN is already in the list, so it is not added again (see the answer below). SOURCE is
        // accepted even though no mode with that name was installed.
        firmware.Run(":SERV:LSEQ:PRES:ADD SEQAN");
        // An unknown mode posts -224 and leaves the list as it was.
        Assert.Equal(new[] { "-224,\"Illegal parameter value\"" }, firmware.Run(":SERV:LSEQ:PRES:ADD NOSUCHMODE"));
        Assert.Equal(new[] { "SEQAN,WCDMA,SOURCE" }, firmware.Run(":SERV:LSEQ:PRES?"));

        // A mode that is not installed stays in the list under its GuiName.
        firmware.Modes.InstalledApplications.Remove("GSM");
        firmware.Run(":SERV:LSEQ:PRES:ADD EDGEGSM");
        Assert.Equal(new[] { "SEQAN,WCDMA,SOURCE,EDGEGSM" }, firmware.Run(":SERV:LSEQ:PRES?"));
    }

    [Fact]
    public void SequenceFiles_LoadIntoTheFlexibleCaptureAndStoreBack_SaaListOnlyOnUxcAndCxa()
    {
        // Each line is one step, written as the mode name and then the measurement.
        string[] steps = { "WCDMA ACP", "LTEADVFDD SEM" };
        File.WriteAllLines(Temp("steps.seq"), steps);
        Firmware firmware = Start();
        Assert.Empty(firmware.Run($":MMEMory:LOAD:SEQuences:ALISt \"{Temp("steps.seq")}\""));
        Assert.Equal(steps, FlexibleCapture(firmware).Sequence);
        Assert.Empty(firmware.Run($":MMEM:STOR:SEQ:ALIS \"{Temp("copy.seq")}\""));
        Assert.Equal(steps, File.ReadAllLines(Temp("copy.seq")));
        // Run catches the exception and posts it as -200 with its message, here the .NET
        // file-not-found text.
        Assert.StartsWith("-200,\"Could not find file", Assert.Single(firmware.Run($":MMEM:LOAD:SEQ:ALIS \"{Temp("missing.seq")}\"")));
        // On the default product family the SAAL commands have no node, so they give -113.
        Assert.Equal(new[] { UndefinedHeader }, firmware.Run($":MMEM:STOR:SEQ:SAAL \"{Temp("both.seq")}\""));

        foreach (ProductFamilyEnum family in new[] { ProductFamilyEnum.UXC_Family, ProductFamilyEnum.CXA_X_Series })
        {
            // The family must be set before Start, because Start builds the SCPI tree.
            LicenseUtil.InstrumentProductFamily = family;
            try
            {
                firmware = Start();
                Assert.Empty(firmware.Run($":MMEM:LOAD:SEQ:SAAL \"{Temp("steps.seq")}\""));
                Assert.Empty(firmware.Run($":MMEM:STOR:SEQ:SAAL \"{Temp("both.seq")}\""));
                Assert.Equal(steps, File.ReadAllLines(Temp("both.seq")));
            }
            finally
            {
                // Resets the family to MXA so the following tests see the SAAL commands as
                // undefined again.
                LicenseUtil.InstrumentProductFamily = ProductFamilyEnum.MXA_X_Series;
            }
        }
    }

    [Fact]
    public void LeasedScpi_GraftsTheLeasedModesAndMeasurementsWithoutTheUselessNodes_TheGraftSetsTheLeasedValue()
    {
        // The mode is not started yet, so extra nodes and an alias can be added to the WCDMA tree
        // before the mode grafts it.
        var firmware = new Firmware();
        var wcdma = (ApplicationBase)firmware.Modes.GetApplication("WCDMA");
        var acp = (MeasurementBase)wcdma.GetMeasurement("ACP");
        acp.ScpiAliasNames = new[] { "ACPX:EXTRa" };
        // These extra nodes have no command. Some of them are expected to be grafted and the
        // others left out (see the two lists below).
        foreach (string path in new[] { "SENSe:SYNC", "SENSe:ACPower:TRIGger", "SENSe:ACPower:AVERage:DETector",
            "SENSe:ACPower:IF", "SENSe:ACPX:EXTRa:TRIGger", "CALCulate:ACPower:MARKer", "CALCulate:ACPower:LIMit:LLINe", "CALCulate:ACPX:EXTRa" })
        {
            ScpiUtil.FindOrCreateChildNode(wcdma.ApplicationTree, path);
        }
        firmware.Start();
        ScpiTree tree = firmware.Mode.ApplicationTree;

        // Leased modes appear under LSEQuencer with their own short names. EDGE's SYNC, which
        // Firmware installs with a command, is kept, while the WCDMA SYNC added above is expected
        // to be dropped.
        foreach (string path in new[] { "SENSe:LSEQuencer:WCDMa:RADio", "SENSe:LSEQuencer:WCDMa:CHANnel", "SENSe:LSEQuencer:EDGE:SYNC",
            "SENSe:LSEQuencer:TDSCdma:TDEMod", "SENSe:LSEQuencer:TDSCdma:SLOT", "SENSe:LSEQuencer:WLAN:DEMod", "SENSe:LSEQuencer:BTooth:IBEM",
            "SENSe:LSEQuencer:LTETdd:PVTime", "SENSe:LSEQuencer:WCDMa:ACPower:AVERage", "SENSe:LSEQuencer:WCDMa:ACPX:EXTRa",
            "CALCulate:LSEQuencer:WCDMa:ACPower:LIMit", "CALCulate:LSEQuencer:WCDMa:ACPX:EXTRa", "UNIT:LSEQuencer:WCDMa" })
        {
            Assert.True(tree.FindNode(path) != null, path + " is missing");
        }
        foreach (string path in new[] { "SENSe:LSEQuencer:WCDMa:SYNC", "SENSe:LSEQuencer:WCDMa:ACPower:TRIGger",
            "SENSe:LSEQuencer:WCDMa:ACPower:AVERage:DETector", "SENSe:LSEQuencer:WCDMa:ACPower:IF", "SENSe:LSEQuencer:WCDMa:ACPX:EXTRa:TRIGger",
            "CALCulate:LSEQuencer:WCDMa:ACPower:MARKer", "CALCulate:LSEQuencer:WCDMa:ACPower:LIMit:LLINe" })
        {
            Assert.True(tree.FindNode(path) == null, path + " is still there");
        }
        // Grafting leaves the leased mode's own tree untouched.
        Assert.NotNull(wcdma.ApplicationTree.FindNode("SENSe:ACPower:TRIGger"));

        // The short form reaches the ACP parameter, which is stored under its plain key
        // SENSe:ACPower without the LSEQuencer part.
        Assert.Empty(firmware.Run(":LSEQ:WCDM:ACP 7"));
        Assert.Equal(7, Value(acp.DataDictionary, "SENSe:ACPower"));
        Assert.Equal(new[] { "7" }, firmware.Run(":SENSe:LSEQuencer:WCDMa:ACPower?"));
    }

    [Fact]
    public void LicenceGatedLoads_AreNotThere()
    {
        Firmware firmware = Start();
        // Each command is undefined in this setup, including those that also take a carrier
        // argument.
        foreach (string command in new[] { ":MMEMory:LOAD:MASK \"a.mask\"", ":MMEM:LOAD:SET:LTET CC1,\"a\"", ":MMEM:LOAD:SET:LTEF CC1,\"a\"",
            ":MMEM:LOAD:EVMS:LTET \"a\"", ":MMEM:LOAD:EVMS:LTEF \"a\"", ":MMEM:LOAD:SET:WLAN \"a\"" })
        {
            Assert.Equal(new[] { UndefinedHeader }, firmware.Run(command));
        }
    }

    [Fact]
    public void PresetAndState_SystemPresetRestoresTheModeList_RecallRefreshesItFromTheMask()
    {
        Firmware firmware = Start();
        firmware.Run(":SERV:LSEQ:PRES:CLE");
        // *RST maps to Preset(true) and keeps the cleared list, while :SYSTem:PRESet maps to
        // Preset(false) and restores every mode.
        Assert.Empty(firmware.Run("*RST"));
        Assert.Equal(new[] { "SEQAN" }, firmware.Run(":SERV:LSEQ:PRES?"));
        Assert.Empty(firmware.Run(":SYSTem:PRESet"));
        Assert.Equal(new[] { AllModes }, firmware.Run(":SERV:LSEQ:PRES?"));

        firmware.Run(":SERV:LSEQ:PRES:CLE");
        // Storing the state leaves the list as it is.
        Assert.Empty(firmware.Run($":MMEMory:STORe:STATe \"{Temp("a.state")}\""));
        Assert.Equal(new[] { "SEQAN" }, firmware.Run(":SERV:LSEQ:PRES?"));
        // The state file is a serialized Hashtable. The active mode is recorded by its SCPI name,
        // and the measurement's table is nested under the mode's table.
        Hashtable state = SerializeService.Recall(Temp("a.state"));
        Assert.Equal("SEQAN", ((Hashtable)state["SystemApplication"])["Active Application"]);
        Assert.IsType<Hashtable>(((Hashtable)state["SequenceAnalyzer"])["FlexibleCapture"]);

        // The recall refreshes the list to every mode plus SOURCE, not to the single SEQAN that
        // was saved.
        Assert.Empty(firmware.Run($":MMEMory:LOAD:STATe \"{Temp("a.state")}\""));
        Assert.Equal(new[] { AllModesAndSource }, firmware.Run(":SERV:LSEQ:PRES?"));
    }

    [Fact]
    public void RecalledState_IsRefusedAndTheMeasurementPresetWhenAModeIsNotPreloadedOrTheRfInputPortUnsupported()
    {
        Firmware firmware = Start();
        // The state is saved while both flags are still true.
        firmware.Run($":MMEM:STOR:STAT \"{Temp("b.state")}\"");
        try
        {
            FlexCapCommonFunctions.ApplicationPreloaded = false;
            // The sequence is filled first, so the emptied sequence afterwards shows that the
            // refused recall preset the measurement.
            FlexibleCapture(firmware).Sequence.Add("WCDMA ACP");
            Assert.Equal(new[] { "-200,\"Unable to Load State, Application is not Preloaded\"" }, firmware.Run($":MMEM:LOAD:STAT \"{Temp("b.state")}\""));
            Assert.Empty(FlexibleCapture(firmware).Sequence);
            FlexCapCommonFunctions.ApplicationPreloaded = true;
            FlexCapCommonFunctions.RfInputPortSupported = false;
            Assert.Equal(new[] { "-200,\"Unable to Load State, unsupported Rf Input Port is set\"" }, firmware.Run($":MMEM:LOAD:STAT \"{Temp("b.state")}\""));
            // Even after a refused recall, the list is still refreshed.
            Assert.Equal(new[] { AllModesAndSource }, firmware.Run(":SERV:LSEQ:PRES?"));
        }
        finally
        {
            // Both flags are static, so they are set back for the other tests.
            FlexCapCommonFunctions.ApplicationPreloaded = FlexCapCommonFunctions.RfInputPortSupported = true;
        }
    }

    [Fact]
    public void MaskFileSet_SetsTheAcpAndSemValuesOfTheNamedMode_RefusesOtherFiles_PostsAnErrorForAMissingTable()
    {
        Firmware firmware = Start();
        // Layout of a mask file: the active mode by its SCPI name, and a table keyed by the mode's
        // name that holds mode values plus one table for each measurement name.
        var acpTable = new Hashtable { { "CALCulate:ACPower", 2 } };
        var modeTable = new Hashtable { { "SENSe:ACPower", 5 }, { "ACP", acpTable }, { "SEM", new Hashtable { { "SENSe:SEMask", 4 } } } };
        var mask = new Hashtable { { "SystemApplication", new Hashtable { { "Active Application", "LTEATDD" } } }, { "LTEADVTDD", modeTable } };
        SerializeService.Save(Temp("tdd.mask"), mask);
        // Worked example: SENSe:ACPower 5 from the mode table and CALCulate:ACPower 2 from the ACP
        // table both end up in the ACP measurement, giving (5, 2).
        Assert.True(firmware.SaveRecall.DoImportDataFromFile(Temp("tdd.mask"), DataContainerType.DataContainerType_Mask, 0));
        IApplication tdd = firmware.Modes.GetApplication("LTEADVTDD");
        Assert.Equal((5, 2), (Value(tdd.GetMeasurement("ACP").DataDictionary, "SENSe:ACPower"), Value(tdd.GetMeasurement("ACP").DataDictionary, "CALCulate:ACPower")));
        Assert.Equal(4, Value(tdd.GetMeasurement("SEM").DataDictionary, "SENSe:SEMask"));

        File.Copy(Temp("tdd.mask"), Temp("tdd.state"), true);
        // The contents are identical, so the file is refused for its .state name alone.
        Assert.False(firmware.SaveRecall.DoImportDataFromFile(Temp("tdd.state"), DataContainerType.DataContainerType_Mask, 0));

        modeTable.Remove("SEM");
        SerializeService.Save(Temp("tdd.mask"), mask);
        firmware.SaveRecall.DoImportDataFromFile(Temp("tdd.mask"), DataContainerType.DataContainerType_Mask, 0);
        // Without the SEM table, the import posts -230 with an empty message. The errors are read
        // directly, since no Run call has cleared them.
        Assert.Equal(new[] { "-230,\"\"" }, firmware.Messages.Errors);
    }

    [Fact]
    public void ImportSequence_HoldsContinuousModeOffAndRestartsTheMeasurement_OnlyWithTheAnalyzer()
    {
        Firmware firmware = Start();
        File.WriteAllLines(Temp("import.seq"), new[] { "WLAN EVM" });
        // With only the source, nothing restarts and no step is loaded.
        firmware.Mode.ImportSequence(Temp("import.seq"), true, false);
        Assert.Empty(FlexibleCapture(firmware).Restarts);
        Assert.Empty(FlexibleCapture(firmware).Sequence);

        firmware.Mode.ImportSequence(Temp("import.seq"), false, true);
        // With the analyzer there is exactly one restart, recorded as false. Continuous mode is on
        // again afterwards and the step is loaded.
        Assert.Equal(new[] { false }, FlexibleCapture(firmware).Restarts);
        Assert.True(firmware.Mode.ContinuousMode.Value);
        Assert.Equal(new[] { "WLAN EVM" }, FlexibleCapture(firmware).Sequence);
    }

    [Fact]
    public void View_RegistersTheSaveAndRecallPanels_ShowsTheMeasurementView_ItsKeysOpenTheirPanels()
    {
        Firmware firmware = Start();
        using (Form window = firmware.CreateWindow(out SequenceAnalyzerApplicationView view))
        {
            // The panels are already registered once CreateWindow has built the view. They are
            // keyed by panel type and the mode's name.
            Assert.IsType<FlexCapImportDataPanel>(firmware.SaveRecall.Panels[(SaveRecallPanelType.Recall, "SequenceAnalyzer")]);
            Assert.IsType<FlexCapExportDataPanel>(firmware.SaveRecall.Panels[(SaveRecallPanelType.Save, "SequenceAnalyzer")]);
            Assert.IsType<FlexibleCaptureMeasViewContainer>(Assert.Single(view.Controls.Cast<Control>()));
            view.ShowRecall();
            // Current is static and replaced by each key, so it is checked right after each press.
            Assert.IsType<FlexCapRecallPanel>(PanelBase.Current);
            view.ShowSave();
            Assert.IsType<FlexCapSavePanelInfo>(PanelBase.Current);
            view.PressModeSetup();
            Assert.IsType<ModeSetupPanelBaseInfo>(PanelBase.Current);
        }
    }

    [Fact]
    public void ModeExe_LaunchedDirectly_SaysItMustBeLaunchedFromXsa()
    {
        // Runs the mode's assembly by itself under mono, which must be on the PATH, with standard
        // output redirected.
        var start = new ProcessStartInfo("mono", $"\"{typeof(SequenceAnalyzerApplication).Assembly.Location}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        using (Process process = Process.Start(start))
        {
            // ReadToEnd returns only once the process has closed its output.
            Assert.Contains("SequenceAnalyzer Application must be launched from xSA.exe", process.StandardOutput.ReadToEnd());
        }
    }
}
