/*
 * Hosts a sequence-analyzer application that leases measurements from other radio modes, drives
 * them through one flexible capture measurement, and exposes their settings in its own SCPI tree.
 * Initialize reads acquisition and step limits from assembly settings, registers the leased
 * measurements, builds a map from mode SCPI names to LSEQuencer subtree names, and creates the
 * capture measurement. PrepareMeasurement and ReleaseMeasurement then connect and disconnect the
 * leased measurements. The leased-mode and leased-measurement hooks copy each mode's SENSe,
 * CALCulate and UNIT branches under LSEQuencer nodes named through that map. AddScpi adds sequence
 * store/load, setup recall and preset-mask commands. A bitmask of SeqAnPresetModeMask flags is
 * kept beside the base class's list of preset mode names, which is widened to ALL around preset,
 * save and recall and then rebuilt from the bitmask.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Agilent.SA.Application;
using Agilent.SA.FileSystem;
using Agilent.SA.InstInterfaces;
using Agilent.SA.LogicalLicenseInterfaces;
using Agilent.SA.Measurements;
using Agilent.SA.Measurements.FlexibleCaptureMeasurement;
using Agilent.SA.Measurements.LteAdvCevm;
using Agilent.SA.Measurements.WlanEvm;
using Agilent.SA.SequenceAnalyzer.Properties;
using Agilent.SA.Serialize;
using Agilent.SA.SystemInternal;
using Agilent.SA.Utils;
using Common.DR;
using Keysight.Ccl.Api.UI;
using Keysight.Ccl.Api.UI.Scpi;
using Keysight.Ccl.Api.UI.UIAdapters;
using Keysight.CC.Core.UI;
using Keysight.SA.Data;
using Keysight.SA.Data.CdfExtensions;
using Keysight.SA.InstConfInterfaces;
using Kncs.SA.ClrFramework;
using Xsa.Measurement.Core;

namespace Agilent.SA.SequenceAnalyzer
{
    /// <summary>
    /// Extends the application base with leased-mode SCPI mirroring, preset-mode masking and lazily
    /// registered file serializers; most overrides call the base implementation and add steps
    /// before or after it.
    /// </summary>
    public class SequenceAnalyzerApplication : ApplicationBaseEx
    {
        /// <summary>
        /// Bit flags for the modes a preset can cover; each value is a distinct power of two, so a
        /// set of modes is stored as their sum in m_PresetModeMask. GuiName is the text exchanged
        /// with the base class's preset mode list, and ScpiName is the token accepted and returned
        /// by the SERVice LSEQuencer PRESet commands.
        /// </summary>
        public enum SeqAnPresetModeMask
        {
            /// <summary>
            /// SEQAN carries no GuiName; RefreshPresetModeMask and DoAddPresetModeMask both skip it
            /// when talking to the base list, and DoGetPresetModeMask always reports it first.
            /// </summary>
            [ScpiName("SEQAN")]
            SEQAN = 1,
            [GuiName("InternalSourceCtrl")]
            [ScpiName("SOURCE")]
            SOURCE = 2,
            [GuiName("GSM")]
            [ScpiName("EDGEGSM")]
            EDGEGSM = 4,
            [GuiName("Cdma2k")]
            [ScpiName("CDMA2K")]
            CDMA2K = 8,
            [GuiName("Cdma1xev")]
            [ScpiName("CDMA1XEV")]
            CDMA1XEV = 16,
            [GuiName("WCDMA")]
            [ScpiName("WCDMA")]
            WCDMA = 32,
            [GuiName("LTEADVFDD")]
            [ScpiName("LTE")]
            LTEAFDD = 64,
            [GuiName("LTEADVTDD")]
            [ScpiName("LTETDD")]
            LTEATDD = 128,
            [GuiName("TD-SCDMA")]
            [ScpiName("TDSCDMA")]
            TDSCDMA = 256,
            [GuiName("WLAN")]
            [ScpiName("WLAN")]
            WLAN = 512,
            [GuiName("Bluetooth")]
            [ScpiName("BTooth")]
            BT = 1024,
            /// <summary>
            /// The OR of all eleven flags, 1 + 2 + 4 + ... + 1024 = 2047, which is also the
            /// parameter maximum and default set in InitializeDataObjects.
            /// </summary>
            [GuiName("ALL")]
            [ScpiName("ALL")]
            All = SEQAN | SOURCE | EDGEGSM | CDMA2K | CDMA1XEV | WCDMA | LTEAFDD | LTEATDD | TDSCDMA | WLAN | BT,
        }

        private const int ACQ_COUNT_UPPER_LIMIT = 3000; // AcqCount is limited to 3000.
        private const int STEP_COUNT_UPPER_LIMIT = 5000; // AnalysisStepCount is limited to 5000.

        // LTE Adv Cevm TDD measurement
        private LteAdvCevmMeasurementTdd m_cevmMeasurementTdd;

        // LTE Adv Cevm FDD measurement
        private LteAdvCevmMeasurementFdd m_cevmMeasurementFdd;

        // WLAN Evm measurement
        private WlanEvmMeasurement m_evmWlanMeasurement;

        // Mask file serializer
        private MaskFileSetSerializer m_MaskFileParameterSetSerializer;
        /// <summary>
        /// Set once the mask serializer has been added to DataSerializers, so repeated
        /// InitializeSerializers calls do not add it a second time.
        /// </summary>
        private bool m_MaskFileDataContainerTypeAdded;

        /// <summary>
        /// Child node names deleted, at every depth, from each SENSe subtree copied in from a
        /// leased measurement.
        /// </summary>
        private readonly string[] USELESS_SENSE_NODE_NAME = new string[] { "TRIGger", "IF", "DETector" };
        /// <summary>
        /// Child node names deleted, at every depth, from each CALCulate subtree copied in from a
        /// leased measurement.
        /// </summary>
        private readonly string[] USELESS_CALCULATE_NODE_NAME = new string[] { "MBTS", "PBTS", "AXIS", "MARKer", "LLINe" };
        /// <summary>
        /// Signature the MMEMory STORe SEQuences handlers are wrapped in when bound to a
        /// CommandUIAction.
        /// </summary>
        private delegate void MmemStorSequenceDelegate(string path);
        private delegate void MmemLoadSequenceDelegate(string path);
        /// <summary>
        /// Key given to the preset mask parameter.
        /// </summary>
        private readonly string SEQAN_PRESET_MASK = "Sequence Analyzer Preset Mask";
        /// <summary>
        /// Log base 2 of 2048 is 11, the number of single-bit flags from 1 to 1024;
        /// RefreshPresetModeMask shifts a one-bit mask this many times. The cast to int truncates
        /// toward zero.
        /// </summary>
        private readonly int MAX_NUM_OF_PRESET_MODES = (int)(Math.Log(2048, 2));

        /// <summary>
        /// Delegate types for the SERVice LSEQuencer PRESet ADD, CLEar and query handlers.
        /// </summary>
        private delegate void ClearPresetModeMaskDelegate();
        private delegate ListValue GetPresetModeMaskDelegate();
        private delegate void AddPresetModeMaskDelegate(SeqAnPresetModeMask appName);

        /// <summary>
        /// Created in Initialize; later calls such as PrepareMeasurement, ReleaseMeasurement and
        /// OnSeqAnStateRecalled dereference it.
        /// </summary>
        private FlexibleCaptureMeasurement m_flexibleCaptureMeasurement = null;
        /// <summary>
        /// Maps a leased mode's application SCPI name to the child name used under the LSEQuencer
        /// nodes, for example EDGEGSM to EDGE.
        /// </summary>
        private DataDictionary m_ScpiNameConverter;
        /// <summary>
        /// Both fetched from the data dictionary in PrepareMeasurement and enabled there when the
        /// adapter license is present.
        /// </summary>
        private IBooleanParameter m_applyMPAdapterCorrections;
        private IBooleanParameterArray m_mpAdaptercorrStates;
        /// <summary>
        /// Bitmask of SeqAnPresetModeMask flags; bit 1 (SEQAN) is treated as always present and is
        /// never forwarded to the base preset list.
        /// </summary>
        private IIntParameter m_PresetModeMask;
        /// <summary>
        /// Constructor
        /// </summary>
        public SequenceAnalyzerApplication()
        {
            // The mask serializer is built here so it exists before InitializeSerializers
            // registers it.
            ApplicationName = Resources.AppName;
            m_MaskFileParameterSetSerializer = new MaskFileSetSerializer();
            m_MaskFileDataContainerTypeAdded = false;

            // Set the help context ID.
            HelpContext = 30033;
        }

        /// <summary>
        /// dispose
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The StateRecalled handler added in Initialize is removed only on managed disposal.
            if (disposing)
            {
                StateRecalled -= OnSeqAnStateRecalled;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Initialize Phase
        /// </summary>
        /// <param name="appInfo"></param>
        /// <param name="measName"></param>
        public override void Initialize(IApplicationInfo appInfo, string measName)
        {
            // Creates the preset mask parameter before base initialization, so every later
            // override here that reads or writes it finds the object in place.
            InitializeDataObjects();
            base.Initialize(appInfo, measName);

            //get assembly setting
            AssemblySettings settings = new AssemblySettings();
            // version is only used to build the assembly name handed to the capture measurement
            // further down.
            string version = settings["ApplicationVersion"];
            // Defaults used when the settings have no readable entry; temp receives each parsed
            // value and is copied only when TryGetInt succeeds.
            int acqCount = 1000;
            int stepCount = 1000;
            int temp = -1;
            if (settings.TryGetInt("AcquisitionCount", out temp))
            {
                acqCount = temp;
            }
            if (settings.TryGetInt("AnalysisStepCount", out temp))
            {
                stepCount = temp;
            }
            IxSAConfiguration iconfig = InstrumentServiceProvider.GetService<IxSAConfiguration>();
            // With multiple instances allowed, keys prefixed by the current process configuration
            // name override the plain keys; for a configuration named A, "A_AcquisitionCount" wins
            // over "AcquisitionCount".
            if (iconfig != null && iconfig.AllowMultiInstance)
            {
                string configName = iconfig.CurrentProcessConfigName;
                if (settings.TryGetInt(configName + "_AcquisitionCount", out temp))
                {
                    acqCount = temp;
                }
                if (settings.TryGetInt(configName + "_AnalysisStepCount", out temp))
                {
                    stepCount = temp;
                }
            }

            // Values are clamped into [1, ACQ_COUNT_UPPER_LIMIT] and [1, STEP_COUNT_UPPER_LIMIT];
            // for example an AcquisitionCount of 0 becomes 1 and one of 4500 becomes 3000, while a
            // step count of 6000 becomes 5000.
            if (acqCount <= 0)
            {
                acqCount = 1;
            }
            if (stepCount <= 0)
            {
                stepCount = 1;
            }

            if (acqCount > ACQ_COUNT_UPPER_LIMIT)
            {
                acqCount = ACQ_COUNT_UPPER_LIMIT;
            }

            if (stepCount > STEP_COUNT_UPPER_LIMIT)
            {
                stepCount = STEP_COUNT_UPPER_LIMIT;
            }

            // Memory optimization stays on unless the setting is literally "false" in any letter
            // case; a missing value or any other text leaves it on.
            bool optimizedMemory = true;
            string optimizeString = settings["OptimizedMemory"];
            if (optimizeString != null && optimizeString.ToUpper() == "FALSE")
            {
                optimizedMemory = false;
            }

            // Each call records a mode name and measurement name pair; PrepareMeasurement and
            // ReleaseMeasurement later connect and disconnect whichever of these
            // GetAvailableLeasedMeasurement returns, and InitializeSerializers fetches the CEVM
            // and WLAN EVM entries by the same pairs.
            AddLeasedMeasurements("GSM", "PFER");
            AddLeasedMeasurements("GSM", "EPVT");
            AddLeasedMeasurements("GSM", "EEVM");
            AddLeasedMeasurements("GSM", "EORF");

            AddLeasedMeasurements("WCDMA", "ACP");
            AddLeasedMeasurements("WCDMA", "SEM");
            AddLeasedMeasurements("WCDMA", "OBW");
            AddLeasedMeasurements("WCDMA", "CDP");
            AddLeasedMeasurements("WCDMA", "RHO");
            AddLeasedMeasurements("WCDMA", "EVMQ");
            AddLeasedMeasurements("WCDMA", "PCON");

            AddLeasedMeasurements("Cdma2k", "ACP");
            AddLeasedMeasurements("Cdma2k", "SEM");
            AddLeasedMeasurements("Cdma2k", "OBW");
            AddLeasedMeasurements("Cdma2k", "RHO");
            AddLeasedMeasurements("Cdma2k", "EVMQ");

            AddLeasedMeasurements("Cdma1xev", "ACP");
            AddLeasedMeasurements("Cdma1xev", "SEM");
            AddLeasedMeasurements("Cdma1xev", "OBW");
            AddLeasedMeasurements("Cdma1xev", "TRHO");

            AddLeasedMeasurements(NameStrings.ModeLTE, "ACP");
            AddLeasedMeasurements(NameStrings.ModeLTE, "CEVM");
            AddLeasedMeasurements(NameStrings.ModeLTE, "OBW");
            AddLeasedMeasurements(NameStrings.ModeLTE, "SEM");

            AddLeasedMeasurements(NameStrings.ModeLTE_TDD, "ACP");
            AddLeasedMeasurements(NameStrings.ModeLTE_TDD, "CEVM");
            AddLeasedMeasurements(NameStrings.ModeLTE_TDD, "OBW");
            AddLeasedMeasurements(NameStrings.ModeLTE_TDD, "SEM");
            AddLeasedMeasurements(NameStrings.ModeLTE_TDD, "PVT");

            AddLeasedMeasurements("TD-SCDMA", "EVM");
            AddLeasedMeasurements("TD-SCDMA", "ACP");
            AddLeasedMeasurements("TD-SCDMA", "OBW");
            AddLeasedMeasurements("TD-SCDMA", "SEM");
            AddLeasedMeasurements("TD-SCDMA", "LBER");
            AddLeasedMeasurements("TD-SCDMA", "Power vs time");
            AddLeasedMeasurements("TD-SCDMA", "CDP");

            AddLeasedMeasurements("WLAN", "SEM");
            AddLeasedMeasurements("WLAN", "OBW");
            AddLeasedMeasurements("WLAN", "EVM");
            AddLeasedMeasurements("WLAN", "EVMM");

            AddLeasedMeasurements("TD-SCDMA", "CDPower");

            AddLeasedMeasurements("Bluetooth", "TX");
            AddLeasedMeasurements("Bluetooth", "ACP");
            AddLeasedMeasurements("Bluetooth", "OBW");
            AddLeasedMeasurements("Bluetooth", "IBEM");
            AddLeasedMeasurements("Bluetooth", "IBSP");

            // Starts the base preset list covering all modes, matching the All default of
            // m_PresetModeMask.
            AddPresetModeMask("ALL");

            // Keys are application SCPI names of leased modes and values are the child names
            // created under SENSe, CALCulate and UNIT LSEQuencer. The LTE keys depend on
            // licensing: with the LTEVSA feature the FDD mode is looked up as LTE, otherwise as
            // LTEAFDD, and the TDD key switches between LTETDD and LTEATDD the same way; both
            // choices map to LTE and LTETdd.
            m_ScpiNameConverter = new DataDictionary("EXT Scpi Converter");
            m_ScpiNameConverter.Add("EDGEGSM", "EDGE");
            m_ScpiNameConverter.Add("CDMA2K", "C2K");
            m_ScpiNameConverter.Add("WCDMA", "WCDMa");
            m_ScpiNameConverter.Add("CDMA1XEV", "EVDO");
            if (LicenseUtil.IsFeatureLicensed("LTEVSA"))
            {
                m_ScpiNameConverter.Add("LTE", "LTE");
            }
            else
            {
                m_ScpiNameConverter.Add("LTEAFDD", "LTE");
            }
            if (LicenseUtil.IsFeatureLicensed("TDDLTEVSA"))
            {
                m_ScpiNameConverter.Add("LTETDD", "LTETdd");
            }
            else
            {
                m_ScpiNameConverter.Add("LTEATDD", "LTETdd");
            }

            m_ScpiNameConverter.Add("TDSCDMA", "TDSCdma");
            m_ScpiNameConverter.Add("WLAN", "WLAN");
            m_ScpiNameConverter.Add("BT", "BTooth");

            // The capture measurement links itself to the "SAnalyzer." assembly name plus version
            // and to the loaded MeasScience assembly; the capture limits are updated before the
            // measurement object is constructed.
            string assemblyName = "SAnalyzer." + version;
            Assembly partnerAssembly = Assembly.Load("MeasScience");
            FlexCapConstants.UpdateFlexCaptureCapability(acqCount, stepCount, optimizedMemory);

            m_flexibleCaptureMeasurement = new FlexibleCaptureMeasurement(Resources.FlexibleCaptureMeasurementName, this, new MeasConfig());
            m_flexibleCaptureMeasurement.ConstructRelationWithMac(assemblyName, partnerAssembly);
            m_flexibleCaptureMeasurement.InitialLegacyModeInterface();

            // The measurement is added, made default or selected according to measName, and
            // published as IFlexCaptureMeasurement for other components to find.
            AddMeasurement(m_flexibleCaptureMeasurement);
            SetDefaultOrSelectedMeasurement(m_flexibleCaptureMeasurement, measName);
            InstrumentServiceProvider.AddService<IFlexCaptureMeasurement>(m_flexibleCaptureMeasurement);

            // Validates the instrument state after each recall; see OnSeqAnStateRecalled.
            StateRecalled += OnSeqAnStateRecalled;

            // Add Dependency objects.
            AddDependencyInfos();

            // Help context is set again at the end of initialization, after the base class and
            // measurement setup have run.
            HelpContext = 30033;
        }

        /// <summary>
        /// preparing for measurement
        /// </summary>
        public override void PrepareMeasurement()
        {
            // Base preparation runs first, then the leased measurements are attached to the
            // capture measurement and amplitude corrections are switched on; ReleaseMeasurement
            // undoes these in reverse order.
            base.PrepareMeasurement();

            this.m_flexibleCaptureMeasurement.ConnectLeasedMeas(GetAvailableLeasedMeasurement());

            SetAmplitudeCorrectionStates(true);

            // The user may install the license for the MP Adapter after the firmware has been upgraded and activated.
            // At this point, the iMpAdapter_Present may be wrong (not updated). Now check the license:
            bool hasLicense = IoUtils.MPAdapterIsLicensed;
            // The adapter license is read at preparation time rather than cached, so a license
            // installed after startup takes effect on the next preparation. Without it the SCPI
            // objects' Enabled state is left as it was.
            m_applyMPAdapterCorrections = DataDictionary["MPAdapterAmpcorApplyCorrections"] as IBooleanParameter;
            m_mpAdaptercorrStates = DataDictionary["MPAdapterAmpcorState"] as IBooleanParameterArray;
            if (hasLicense)
            {
                ((IScpiFactoryObject)m_applyMPAdapterCorrections).Enabled = true;
                // Enables the SCPI object behind each element of the per-path correction state
                // array.
                for (int i = 0; i < m_mpAdaptercorrStates.Size; ++i)
                {
                    ((IScpiFactoryObject)m_mpAdaptercorrStates[i]).Enabled = true;
                }
            }

            // Leased measurements are connected by now, so lookups that failed earlier in AddScpi
            // can succeed here.
            InitializeSerializers();
        }

        /// <summary>
        /// releasing the measurement
        /// </summary>
        public override void ReleaseMeasurement()
        {
            // Reverse of PrepareMeasurement: corrections off, leased measurements detached, then
            // base release.
            SetAmplitudeCorrectionStates(false);
            this.m_flexibleCaptureMeasurement.DisconnectLeasedMeas(GetAvailableLeasedMeasurement());
            base.ReleaseMeasurement();
        }

        /// <summary>
        /// Add DependencyInfos to DepedencyResolver.
        /// </summary>
        protected virtual void AddDependencyInfos()
        {
            // Registers the correction dependency rules for the amplitude correction table editor
            // and the adapter table editor; Init is called only after all four rules have been
            // added.
            this.DependencyResolver.Add(new PureSuperiorDepInfo(
                this.DataDictionary, "AmpcorTableEditorState", false));

            this.DependencyResolver.Add(new CorrectionStateDepInfo(this.DataDictionary));

            this.DependencyResolver.Add(new PureSuperiorDepInfo(
                this.DataDictionary, "MPAdapterAmpcorTableEditorState", false));

            this.DependencyResolver.Add(new MPAdapterCorrectionStateDepInfo(this.DataDictionary));

            this.DependencyResolver.Init();
        }

        /// <summary>
        /// Initialize special serializers
        /// </summary>
        private void InitializeSerializers()
        {
            // Each leased measurement is looked up once; if GetLeasedMeasurement returns null the
            // field stays null and the lookup is retried on the next call, so this method can be
            // called repeatedly without adding a serializer twice.
            if (m_cevmMeasurementTdd == null)
            {
                m_cevmMeasurementTdd = (LteAdvCevmMeasurementTdd)GetLeasedMeasurement(NameStrings.ModeLTE_TDD, "CEVM");
                if (m_cevmMeasurementTdd != null)
                {
                    this.DataSerializers.Add(DataContainerType.FormatParameterSetInfoFileLTETDDScpi,
                        m_cevmMeasurementTdd.FormatParameterSetSerializer);
                }
            }

            if (m_cevmMeasurementFdd == null)
            {
                m_cevmMeasurementFdd = (LteAdvCevmMeasurementFdd)GetLeasedMeasurement(NameStrings.ModeLTE, "CEVM");
                if (m_cevmMeasurementFdd != null)
                {
                    this.DataSerializers.Add(DataContainerType.FormatParameterSetInfoFileLTEScpi,
                        m_cevmMeasurementFdd.FormatParameterSetSerializer);
                }
            }

            // The mask serializer always exists, so the flag, not a null check, guards against a
            // second registration.
            if (!this.m_MaskFileDataContainerTypeAdded)
            {
                this.DataSerializers.Add(DataContainerType.DataContainerType_Mask, m_MaskFileParameterSetSerializer);
                this.m_MaskFileDataContainerTypeAdded = true;
            }

            if (m_evmWlanMeasurement == null)
            {
                m_evmWlanMeasurement = (WlanEvmMeasurement)GetLeasedMeasurement("WLAN", "EVM");
                if (m_evmWlanMeasurement != null)
                {
                    // The WLAN measurement's 802.11ax configuration serializer is registered under
                    // its own container type.
                    this.DataSerializers.Add(DataContainerType.FormatParameterSetInfoFileWLAN11ax, m_evmWlanMeasurement.m_Wlan11axConfigSerializer);
                }
            }
        }

        /// <summary>
        /// Add scpi commands
        /// </summary>
        /// <param name="theTree"></param>
        protected override void AddScpi(ScpiTree theTree)
        {
            // Finds or creates UNIT:LSEQuencer before base registration, so the leased-measurement
            // hook finds a UNIT parent for copied unit subtrees.
            ScpiNode unit = theTree.FindNode("UNIT");
            if (unit == null)
            {
                unit = theTree.AddNodeToRoot("UNIT");
            }
            ScpiNode lseq = unit.FindChild("LSEQuencer");
            if (lseq == null)
            {
                lseq = unit.AddChild("LSEQuencer");
            }

            // Add Sense Commands
            base.AddScpi(theTree);

            IScpiAction action;
            // Fetches the CEVM and WLAN measurements before the recall commands that use them are
            // registered; the handlers still check for null when invoked.
            InitializeSerializers();

            // File store and recall commands are only registered when disk access is permitted by
            // licensing.
            if (LicenseUtil.IsDiskAccessAllowed)
            {
                ScpiNode mmem = theTree.FindNode("MMEMory");
                ScpiNode mmemStor = mmem.FindChild("STORe");
                ScpiNode mmemLoad = mmem.FindChild("LOAD");

                // SEQuences children are found or created under the existing MMEMory STORe and
                // LOAD nodes.
                ScpiNode mmemStorSequences = ScpiUtil.FindOrCreateChildNode(mmemStor, "SEQuences");
                ScpiNode mmemLoadSequences = ScpiUtil.FindOrCreateChildNode(mmemLoad, "SEQuences");

                // One file name element backs all four sequence commands; each CommandUIAction
                // reads the path that the parsed StringParameter writes into it, and the parameter
                // is mandatory.
                StringDataElement fileName = new StringDataElement("");
                StringParameter pFileName = new StringParameter(fileName);
                pFileName.IsOptional = false;
                //Add "MMEMory:STORe:SEQuences:ALISt <file_name>" command
                MmemStorSequenceDelegate curMmemStorListAnalyzerDelegate = new MmemStorSequenceDelegate(DoMmemStorAnalyzerSequences);
                // ALISt stores or loads the analyzer sequence only: the handlers pass false then
                // true as the two flags, whereas the SAAList handlers pass true, true.
                action = new CommandUIAction(curMmemStorListAnalyzerDelegate, null, fileName);
                ScpiCommand storeSeqListCommand = new ScpiCommand(new ScpiParameter[] { pFileName }, action);
                mmemStorSequences.AddChild(new ScpiNode("ALISt", storeSeqListCommand));

                //Add "MMEMory:LOAD:SEQuences:ALISt <file_name>" command
                MmemLoadSequenceDelegate curMmemLoadListDelegate = new MmemLoadSequenceDelegate(DoMmemLoadAnalyzerSequences);
                action = new CommandUIAction(curMmemLoadListDelegate, null, fileName);
                ScpiCommand loadSeqListCommand = new ScpiCommand(new ScpiParameter[] { pFileName }, action);
                mmemLoadSequences.AddChild(new ScpiNode("ALISt", loadSeqListCommand));

                //If Source is installed, Add "MMEMory:STORe:SEQuences:SAAList <file_name>" command
                if (LicenseUtil.InstrumentProductFamily == ProductFamilyEnum.UXC_Family || LicenseUtil.InstrumentProductFamily == ProductFamilyEnum.CXA_X_Series)
                {
                    curMmemStorListAnalyzerDelegate = new MmemStorSequenceDelegate(DoMmemStorAnalyzerAndSourceSequences);
                    action = new CommandUIAction(curMmemStorListAnalyzerDelegate, null, fileName);
                    storeSeqListCommand = new ScpiCommand(new ScpiParameter[] { pFileName }, action);
                    mmemStorSequences.AddChild(new ScpiNode("SAAList", storeSeqListCommand));

                    // Add "MMEMory:LOAD:SEQuences:SAAList <file_name>" command
                    curMmemLoadListDelegate = new MmemLoadSequenceDelegate(DoMmemLoadSourceAndAnalyzerSequences);
                    action = new CommandUIAction(curMmemLoadListDelegate, null, fileName);
                    loadSeqListCommand = new ScpiCommand(new ScpiParameter[] { pFileName }, action);
                    mmemLoadSequences.AddChild(new ScpiNode("SAAList", loadSeqListCommand));
                }

                //Add "MMEMory:LOAD:[MASK|SETup|EVMSetup] <file_name>" command
                ScpiNode mmemLoadRoot = theTree.FindNode("MMEMory:LOAD");

                // hasSeqANLicense is true only when the license property exists and reports the
                // SequenceAnalyzer type as licensed; a failed lookup leaves it false.
                bool hasSeqANLicense = false;
                ILicenseState<SequenceAnalyzerType> seqanLicenseState = null;
                if (LicenseUtil.TryGetLicenseProperty("SequenceAnalyzer", out seqanLicenseState, true))
                    hasSeqANLicense = seqanLicenseState.IsLicensed(SequenceAnalyzerType.SequenceAnalyzer);
                if (hasSeqANLicense)
                {
                    // SETup and EVMSetup nodes are created ahead of the AddRecallScpi calls that
                    // attach LTETdd, LTEFdd and WLAN children to them.
                    ScpiNode mmemLoadObjectsSetup = ScpiUtil.FindOrCreateChildNode(mmemLoadRoot, "SETup");
                    ScpiNode mmemLoadObjectsEvmSetup = ScpiUtil.FindOrCreateChildNode(mmemLoad, "EVMSetup");

                    // Add preconfigured mask recall
                    AddRecallScpi("MMEMory:LOAD", "MASK", DoLoadPresetMask);

                    // Add CC mode setup recall
                    AddRecallScpi("MMEMory:LOAD:SETup", "LTETdd", LoadCCSetupParamsTdd);
                    // SETup commands take a carrier index and a file name; EVMSetup commands take
                    // only a file name and always recall into CC1.
                    AddRecallScpi("MMEMory:LOAD:EVMSetup", "LTETdd", LoadCCSetupParamsBwccTdd);
                    AddRecallScpi("MMEMory:LOAD:SETup", "LTEFdd", LoadCCSetupParamsFdd);
                    AddRecallScpi("MMEMory:LOAD:EVMSetup", "LTEFdd", LoadCCSetupParamsBwccFdd);
                }

                bool hasWLANLicense = false;
                ILicenseState<WLANType> wlanLicenseState = null;
                // The WLAN setup recall is registered only when the 802.11ax variant is licensed.
                if (LicenseUtil.TryGetLicenseProperty("WLAN", out wlanLicenseState, true))
                    hasWLANLicense = wlanLicenseState.IsLicensed(WLANType.WIFI_802_11_AX);
                if (hasWLANLicense)
                {
                    AddRecallScpi("MMEMory:LOAD:SETup", "WLAN", LoadWlan11axSetupParams);
                }
            }


            // ADD takes one SeqAnPresetModeMask token, defaulting to All, and hands it to
            // DoAddPresetModeMask.
            SeqAnPresetModeMask seqAnModeMask = SeqAnPresetModeMask.All;
            EnumDataElement presetMask = new EnumDataElement(seqAnModeMask);
            EnumParameter pPresetMask = new EnumParameter(presetMask);
            AddPresetModeMaskDelegate curAddPresetModeMaskDelegate = new AddPresetModeMaskDelegate(DoAddPresetModeMask);
            action = new CommandUIAction(curAddPresetModeMaskDelegate, null, presetMask);
            ScpiCommand addPresetModeMaskCommand = new ScpiCommand(new ScpiParameter[] { pPresetMask }, action);
            ScpiUtil.CreateOrUpdateNode(theTree, ":SERVice[:PRODuction]:LSEQuencer:PRESet:ADD", addPresetModeMaskCommand, null);
            // CLEar takes no parameters and resets the mask to SEQAN only.
            ClearPresetModeMaskDelegate curClearPresetModeMaskDelegate = new ClearPresetModeMaskDelegate(DoClearPresetModeMask);
            action = new CommandUIAction(curClearPresetModeMaskDelegate);
            ScpiCommand clearPresetModeMaskCommand = new ScpiCommand(null, action);
            ScpiUtil.CreateOrUpdateNode(theTree, ":SERVice[:PRODuction]:LSEQuencer:PRESet:CLEar", clearPresetModeMaskCommand, null);
            // A separate enum element serves as the per-item output format of the query's list,
            // apart from the one bound to ADD.
            presetMask = new EnumDataElement(seqAnModeMask);
            pPresetMask = new EnumParameter(presetMask);
            ListDataElement presetModeMasks = new ListDataElement(new SeqAnPresetModeMask[0]);
            ListParameter plPresetModeMasks = new ListParameter(presetModeMasks);

            // The query answers with an ASCII, comma-style list of enum SCPI names built by
            // DoGetPresetModeMask, for example SEQAN,WLAN,BTooth; ASCII list input is also
            // enabled.
            plPresetModeMasks.EnableAsciiListInput = true;
            plPresetModeMasks.OutputFormat = ListResponseFormat.Ascii;
            plPresetModeMasks.OutputParameter = pPresetMask;
            plPresetModeMasks.DoLittleEndian = false;
            plPresetModeMasks.UseSadSingleDoublePatch = true;
            GetPresetModeMaskDelegate curGetPresetModeMaskDelegate = new GetPresetModeMaskDelegate(DoGetPresetModeMask);
            action = new QueryUIAction(curGetPresetModeMaskDelegate, presetModeMasks, null);
            ScpiQuery getPresetModeMaskQuery = new ScpiQuery(null, (QueryUIAction)action, plPresetModeMasks);
            // Only a query is attached at the PRESet node itself; the command side is null.
            ScpiUtil.CreateOrUpdateNode(theTree, ":SERVice[:PRODuction]:LSEQuencer:PRESet", null, getPresetModeMaskQuery);
        }

        /// <summary>
        /// Registers a command under parent_mnemonic, found or created from the application SCPI
        /// tree, that takes one mandatory file name string and passes it to action. Nothing is
        /// registered without disk access.
        /// </summary>
        private void AddRecallScpi(string parent_mnemonic, string mnemonic, Action<string> action)
        {
            if (LicenseUtil.IsDiskAccessAllowed)
            {
                ScpiNode parent = ScpiUtil.FindOrCreateChildNode(_scpiTree, parent_mnemonic);
                StringDataElement fileName = new StringDataElement(String.Empty);
                CommandUIAction curAction = new CommandUIAction(action, null, fileName);
                StringParameter pFileName = new StringParameter(fileName);
                pFileName.IsOptional = false;
                ScpiCommand command = new ScpiCommand(new ScpiParameter[] { pFileName }, curAction);
                parent.AddChild(new ScpiNode(mnemonic, command));
            }
        }

        /// <summary>
        /// Variant for handlers that also need a component carrier: the command takes an
        /// LteAdvExtendedCarrier index, defaulting to All, followed by the file name, and both
        /// reach action in that order.
        /// </summary>
        private void AddRecallScpi(string parent_mnemonic, string mnemonic, Action<LteAdvExtendedCarrier, string> action)
        {
            if (LicenseUtil.IsDiskAccessAllowed)
            {
                ScpiNode parent = ScpiUtil.FindOrCreateChildNode(_scpiTree, parent_mnemonic);
                StringDataElement fileName = new StringDataElement(String.Empty);
                EnumDataElement idx = new EnumDataElement(LteAdvExtendedCarrier.All);
                CommandUIAction curAction = new CommandUIAction(action, null, idx, fileName);
                StringParameter pFileName = new StringParameter(fileName);
                EnumParameter pIdx = new EnumParameter(idx);
                ScpiCommand command = new ScpiCommand(new ScpiParameter[] { pIdx, pFileName }, curAction);
                parent.AddChild(new ScpiNode(mnemonic, command));
            }
        }

        /// <summary>
        /// Recalls a preset mask file into record 0 with the mask container type. The name is
        /// joined to a "masks" folder under this application's default data directory; Path.Combine
        /// returns the second argument unchanged when it is rooted, so an absolute path bypasses
        /// that folder. Nothing happens when no save/recall service is registered.
        /// </summary>
        private void DoLoadPresetMask(string fileName)
        {
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();
            if (iSaveRecall != null)
            {
                string fullPath = Path.Combine(SaveRecallHelper.GetDataDefaultDirectory(ScpiName), @"masks");
                fileName = Path.Combine(fullPath, fileName);
                this.m_MaskFileParameterSetSerializer.RecallMaskFile(0, fileName,
                    DataContainerType.DataContainerType_Mask);
            }
        }

        /// <summary>
        /// Recalls a TDD component-carrier setup file from the "evmsetup" data folder. It requires
        /// both the save/recall service and the leased TDD CEVM measurement; otherwise the command
        /// does nothing. The current NumComponentCarriers value and the carrier index as an int are
        /// passed to the serializer, so the recall is sized by the measurement's present carrier
        /// count.
        /// </summary>
        private void LoadCCSetupParamsTdd(LteAdvExtendedCarrier ccSetupParamsIndex, string fileName)
        {
            // Recall the Component Carrier setup parameters file (CCSetupParamsTdd)
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();
            if (iSaveRecall != null && m_cevmMeasurementTdd != null)
            {
                // Make sure FormatParameterSetSerializer has the right configuration
                this.m_cevmMeasurementTdd.FormatParameterSetSerializer.SetConfiguration();

                string fullPath = Path.Combine(SaveRecallHelper.GetDataDefaultDirectory(ScpiName), @"evmsetup");
                fileName = Path.Combine(fullPath, fileName);

                int numberComponentCarriers =
                    m_cevmMeasurementTdd.DataDictionary.SafeGet<IIntParameter>("NumComponentCarriers").Value;

                this.m_cevmMeasurementTdd.FormatParameterSetSerializer.RecallComponentCarriersSetupFileForLS(
                    numberComponentCarriers, (int)ccSetupParamsIndex, fileName, DataContainerType.FormatParameterSetInfoFileLTETDDScpi);
            }
        }

        /// <summary>
        /// FDD counterpart of LoadCCSetupParamsTdd, using the FDD CEVM measurement and the LTE FDD
        /// container type; the same conditions and path rules apply.
        /// </summary>
        private void LoadCCSetupParamsFdd(LteAdvExtendedCarrier ccSetupParamsIndex, string fileName)
        {
            // Recall the Component Carrier setup parameters file (CCSetupParamsFdd)
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();
            if (iSaveRecall != null && m_cevmMeasurementFdd != null)
            {
                // Make sure FormatParameterSetSerializer has the right configuration
                this.m_cevmMeasurementFdd.FormatParameterSetSerializer.SetConfiguration();

                string fullPath = Path.Combine(SaveRecallHelper.GetDataDefaultDirectory(ScpiName), @"evmsetup");
                fileName = Path.Combine(fullPath, fileName);

                int numberComponentCarriers =
                    m_cevmMeasurementFdd.DataDictionary.SafeGet<IIntParameter>("NumComponentCarriers").Value;

                this.m_cevmMeasurementFdd.FormatParameterSetSerializer.RecallComponentCarriersSetupFileForLS(
                    numberComponentCarriers, (int)ccSetupParamsIndex, fileName, DataContainerType.FormatParameterSetInfoFileLTEScpi);
            }
        }

        /// <summary>
        /// Backs EVMSetup:LTETdd: the file is always applied to the first component carrier.
        /// </summary>
        private void LoadCCSetupParamsBwccTdd(string fileName)
        {
            // Recall the primary carrier setup parameters file
            LoadCCSetupParamsTdd(LteAdvExtendedCarrier.CC1, fileName);
        }

        /// <summary>
        /// Backs EVMSetup:LTEFdd: the file is always applied to the first component carrier.
        /// </summary>
        private void LoadCCSetupParamsBwccFdd(string fileName)
        {
            // Recall the primary carrier setup parameters file
            LoadCCSetupParamsFdd(LteAdvExtendedCarrier.CC1, fileName);
        }

        /// <summary>
        /// Unlike the LTE recalls, the file name is passed to the WLAN serializer unchanged, with
        /// no data folder joined in front. Requires the service and the leased WLAN EVM
        /// measurement.
        /// </summary>
        private void LoadWlan11axSetupParams(string fileName)
        {
            // Recall the WLAN(802.11ax) setup parameters file
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();
            if (iSaveRecall != null && m_evmWlanMeasurement != null)
            {
                this.m_evmWlanMeasurement.m_Wlan11axConfigSerializer.RecallWlan11axSetupFile(fileName);
            }
        }

        #region DoExportSequence
        /// <summary>
        /// do when export sequence to file.
        /// </summary>
        /// <param name="sw"></param>
        protected override void DoExportSequence(StreamWriter sw)
        {
            // Sequence export and import are delegated entirely to the shared capture helpers.
            FlexCapCommonFunctions.DoExportSequence(sw);
        }
        #endregion

        /// <summary>
        /// Do import sequence
        /// </summary>
        /// <param name="sequenceList"></param>
        protected override void DoImportSequence(List<string> sequenceList)
        {
            FlexCapCommonFunctions.DoImportSequence(sequenceList);
        }

        //[API]
        public override void ImportSequence(string path, bool hasSource, bool hasAnalyzer)
        {
            // Without analyzer content the base import runs as is. With it, continuous mode is
            // forced off during the import, the current measurement is aborted and restarted so it
            // runs with the imported sequence, and the previous continuous setting is then written
            // back.
            if (!hasAnalyzer)
            {
                base.ImportSequence(path, hasSource, hasAnalyzer);
            }
            else
            {
                bool rememberedContinuousMode = ContinuousMode.Value;
                ContinuousMode.Value = false;

                base.ImportSequence(path, hasSource, hasAnalyzer);
                this.CurrentMeasurement.AbortAndRestart();

                ContinuousMode.Value = rememberedContinuousMode;
            }
        }

        #region SCPI commands

        /// <summary>
        /// Add specific SCPI subtrees right after adding the leased measurement SCPI subtree
        /// </summary>
        /// <param name="iMeas"></param>
        protected override void AddLeasedMeasurementScpiCommands(IMeasurement iMeas)
        {
            // Mirrors one leased measurement's SENSe, CALCulate and UNIT branches under LSEQuencer
            // nodes of this application. The subtree name comes from m_ScpiNameConverter keyed by
            // the owning mode's SCPI name; for an EDGEGSM measurement the copies land under
            // [:SENSe]:LSEQuencer:EDGE and the matching CALCulate and UNIT nodes. The mode nodes
            // looked up here are the ones AddLeasedModeScpiCommands creates, so that hook must
            // have run for the same mode first.
            ScpiTree currentTree = ApplicationTree;
            ScpiNode sense_lseq = currentTree.FindNode("[:SENSe]:LSEQuencer");
            ScpiNode calc_lseq = currentTree.FindNode(":CALCulate:LSEQuencer");
            ScpiNode unit_lseq = currentTree.FindNode(":UNIT:LSEQuencer");
            ScpiTree subTree = iMeas.ParentApplication.ApplicationTree;
            ScpiNode sense_meas = subTree.FindNode("SENSe:");
            ScpiNode calc_meas = subTree.FindNode("CALCulate:");
            ScpiNode unit_meas = subTree.FindNode("UNIT:");
            string subTreeName = m_ScpiNameConverter[iMeas.ParentApplication.ApplicationInfo.ScpiName] as string;

            ScpiNode mode = sense_lseq.FindChild(subTreeName);
            ScpiNode ccalc = calc_lseq.FindChild(subTreeName);
            ScpiNode cunit = unit_lseq.FindChild(subTreeName);
            ScpiNode sense = sense_meas.FindChild(iMeas.ScpiName);
            ScpiNode calc = calc_meas.FindChild(iMeas.ScpiName);
            // Not every leased mode has a UNIT branch, so the unit lookup is guarded.
            ScpiNode unit = null;
            if (unit_meas != null)
            {
                unit = unit_meas.FindChild(iMeas.ScpiName);
            }
            ScpiNode senseTree = null;
            ScpiNode calcTree = null;
            ScpiNode unitTree = null;
            ScpiNode senseTree2 = null;
            ScpiNode calcTree2 = null;
            ScpiNode unitTree2 = null;

            // Each branch is deep-copied so the leased mode's own tree is left untouched; the copy
            // is attached first and then stripped of the listed node names at every depth.
            if (sense != null)
            {
                senseTree = sense.DeepCopy();
                mode.AddChild(senseTree);
                RemoveScpiNode(USELESS_SENSE_NODE_NAME, mode, senseTree, true);
            }
            if (calc != null)
            {
                calcTree = calc.DeepCopy();
                ccalc.AddChild(calcTree);
                RemoveScpiNode(USELESS_CALCULATE_NODE_NAME, ccalc, calcTree, true);
            }
            if (unit != null)
            {
                unitTree = unit.DeepCopy();
                cunit.AddChild(unitTree);
            }
            MeasurementBase aMeas = iMeas as MeasurementBase;

            // For every alias name, the node is found by its full path under SENSe or CALCulate
            // and walked up until its parent is the root branch node, so the whole top-level
            // branch holding the alias is copied. For example an alias of X:Y resolves to node Y,
            // climbs to X, and X is copied.
            if (aMeas.ScpiAliasNames != null)
            {
                foreach (string meas in aMeas.ScpiAliasNames)
                {
                    sense = subTree.FindNode("SENSe:" + meas);
                    calc = subTree.FindNode("CALCulate:" + meas);
                    if (sense != null)
                    {
                        while (sense.Parent != sense_meas)
                        {
                            sense = sense.Parent;
                        }
                        senseTree2 = sense.DeepCopy();
                        mode.AddChild(senseTree2);
                        RemoveScpiNode(USELESS_SENSE_NODE_NAME, mode, senseTree2, true);
                    }
                    if (calc != null)
                    {
                        while (calc.Parent != calc_meas)
                        {
                            calc = calc.Parent;
                        }
                        calcTree2 = calc.DeepCopy();
                        ccalc.AddChild(calcTree2);
                        RemoveScpiNode(USELESS_CALCULATE_NODE_NAME, ccalc, calcTree2, true);
                    }
                    // The unit branch is not looked up per alias; the node found earlier is
                    // climbed to its top-level branch and copied again for each alias.
                    if (unit != null)
                    {
                        while (unit.Parent != unit_meas)
                        {
                            unit = unit.Parent;
                        }
                        unitTree2 = unit.DeepCopy();
                        cunit.AddChild(unitTree2);
                    }
                }
            }
        }

        /// <summary>
        /// Add specific SCPI subtrees right after adding the leased mode specific SCPI subtree
        /// </summary>
        /// <param name="app"></param>
        protected override void AddLeasedModeScpiCommands(ApplicationBase app)
        {
            // Creates the LSEQuencer child named for this mode under SENSe, CALCulate and UNIT if
            // missing, and copies mode-wide SENSe settings into the SENSe child. RADio and CHANnel
            // are copied for every mode when present.
            ScpiTree currentTree = ApplicationTree;
            ScpiNode sense_lseq = currentTree.FindNode("[:SENSe]:LSEQuencer");
            ScpiNode calc_lseq = currentTree.FindNode(":CALCulate:LSEQuencer");
            ScpiNode unit_lseq = currentTree.FindNode(":UNIT:LSEQuencer");
            ScpiTree subTree = app.ApplicationTree;
            ScpiNode sense_mode = subTree.FindNode("SENSe:");
            ScpiNode calc_mode = subTree.FindNode("CALCulate:");
            ScpiNode unit_mode = subTree.FindNode("UNIT:");
            string subTreeName = m_ScpiNameConverter[app.ApplicationInfo.ScpiName] as string;
            ScpiNode mode = sense_lseq.FindChild(subTreeName);
            if (mode == null)
            {
                mode = sense_lseq.AddChild(subTreeName);
            }

            ScpiNode sense_mode_radio = sense_mode.FindChild("RADio");
            ScpiNode sense_mode_channel = sense_mode.FindChild("CHANnel");
            ScpiNode senseTree1 = null;
            ScpiNode senseTree2 = null;

            if (sense_mode_radio != null)
            {
                senseTree1 = sense_mode_radio.DeepCopy();
            }
            if (sense_mode_channel != null)
            {
                senseTree2 = sense_mode_channel.DeepCopy();
            }
            if (senseTree1 != null)
            {
                mode.AddChild(senseTree1);
            }
            if (senseTree2 != null)
            {
                mode.AddChild(senseTree2);
            }
            // Names compared here are converter output values, not application SCPI names: EDGE
            // adds SYNC, TDSCdma adds TDEMod and SLOT, WLAN adds DEMod.
            if (subTreeName == "EDGE")
            {
                ScpiNode senseTree3 = null;
                ScpiNode sense_mode_others = sense_mode.FindChild("SYNC");
                if (sense_mode_others != null)
                {
                    senseTree3 = sense_mode_others.DeepCopy();
                    mode.AddChild(senseTree3);
                }
            }

            //Add specialized TDSCDMA sense Children for selecting the TDS-CDMA tuning support sense node and the Demodulation Section sense node
            if (subTreeName == "TDSCdma")
            {
                ScpiNode senseTdsSenseTree = null;
                ScpiNode sense_mode_tdsSenseTree = sense_mode.FindChild("TDEMod");
                if (sense_mode_tdsSenseTree != null)
                {
                    senseTdsSenseTree = sense_mode_tdsSenseTree.DeepCopy();
                    mode.AddChild(senseTdsSenseTree);
                }

                ScpiNode senseSlotSenseTree = null;
                ScpiNode sense_mode_slotSenseTree = sense_mode.FindChild("SLOT");
                if (sense_mode_slotSenseTree != null)
                {
                    senseSlotSenseTree = sense_mode_slotSenseTree.DeepCopy();
                    mode.AddChild(senseSlotSenseTree);
                }
            }

            // Add specialized WLAN sense Children for selecting the Demodulation Subsystem sense node
            if (subTreeName == "WLAN")
            {
                ScpiNode wlanSenseTree = sense_mode.FindChild("DEMod");
                if (wlanSenseTree != null)
                {
                    ScpiNode wlanDemodSenseTree = wlanSenseTree.DeepCopy();
                    mode.AddChild(wlanDemodSenseTree);
                }
            }

            // CALCulate and UNIT children are only created here, left empty for the leased
            // measurement subtrees that AddLeasedMeasurementScpiCommands attaches later.
            ScpiNode ccalc = calc_lseq.FindChild(subTreeName);
            if (ccalc == null)
            {
                ccalc = calc_lseq.AddChild(subTreeName);
            }

            ScpiNode cunit = unit_lseq.FindChild(subTreeName);
            if (cunit == null)
            {
                cunit = unit_lseq.AddChild(subTreeName);
            }
        }

        #endregion

        /// <summary>
        /// Used for initializing data objects
        /// </summary>
        private void InitializeDataObjects()
        {
            // The mask is an int limited to [1, 2047]: the minimum means SEQAN alone and the
            // maximum and default mean every flag set.
            this.m_PresetModeMask = new IntParameter();
            this.m_PresetModeMask.CustomerVisible = true;
            this.m_PresetModeMask.DisabledErrorMessage = string.Empty;
            this.m_PresetModeMask.Enabled = true;
            this.m_PresetModeMask.Key = SEQAN_PRESET_MASK;
            this.m_PresetModeMask.SaveRecallType = 20;
            this.m_PresetModeMask.MaxValue = (int)SeqAnPresetModeMask.All;
            this.m_PresetModeMask.MinValue = (int)SeqAnPresetModeMask.SEQAN;
            this.m_PresetModeMask.DefaultValue = (int)SeqAnPresetModeMask.All;
            this.m_PresetModeMask.Value = this.m_PresetModeMask.DefaultValue;
        }

        /// <summary>
        /// Get Leased meas params from the scpi tree.
        /// </summary>
        /// <param name="srcTree"></param>
        /// <param name="anchor"></param>
        /// <param name="measParamList"></param>
        private void GetLeasedMeasParamsFromTree(ScpiTree srcTree, string anchor, List<IParameter> measParamList)
        {
            // Collects parameters from the subtree at anchor; a path that is not found adds
            // nothing.
            ScpiNode childNode = srcTree.FindNode(anchor);
            if (childNode != null)
            {
                GetLeasedMeasParams(childNode, measParamList);
            }
        }

        /// <summary>
        /// Get leased measurement parameters from the specified scpi node.
        /// Recursively done until no child node exists.
        /// </summary>
        /// <param name="parentNode">parent node. Search starts from here. Must not be null.</param>
        /// <param name="measParamList">list on which the parameters found are added</param>
        private void GetLeasedMeasParams(ScpiNode parentNode, List<IParameter> measParamList)
        {
            // Visits nodes depth-first, parent before children. An SAScpiCommand whose factory
            // object is a parameter array contributes every element; a single parameter
            // contributes itself; other nodes contribute nothing, but their children are still
            // searched.
            SAScpiCommand command = parentNode.Command as SAScpiCommand;
            if (command != null)
            {
                if (command.ScpiFactoryObject is IParameterArray)
                {
                    foreach (IParameter param in command.ScpiFactoryObject as IParameterArray)
                    {
                        measParamList.Add(param);
                    }
                }
                else if (command.ScpiFactoryObject is IParameter)
                {
                    measParamList.Add(command.ScpiFactoryObject as IParameter);
                }
            }

            for (int i = 0; i < parentNode.Children.Count; i++)
            {
                GetLeasedMeasParams(parentNode.Children[i], measParamList);
            }
        }

        /// <summary>
        /// Remove specified scpi nodes.
        /// </summary>
        /// <param name="pathArray">array of the path of the scpi nodes to remove</param>
        /// <param name="srcTree">destination scpi tree on which the nodes are removed</param>
        private void RemoveSpecificScpiNodes(string[] pathArray, ScpiTree srcTree)
        {
            // Each entry is a full node path removed from srcTree.
            foreach (string path in pathArray)
            {
                srcTree.RemoveNode(path);
            }
        }

        /// <summary>
        /// Recursively remove useless sense or calculate nodes in a scpi node.
        /// </summary>
        /// <param name="nodeNameList">string array of node names to be removed.</param>
        /// <param name="srcScpiNode">the scpi node from which the specified nodes are removed.</param>
        /// <param name="refScpiNode">the scpi node to examine.</param>
        /// <param name="deepRemove">remove the specified nodes at all levels</param>
        private void RemoveScpiNode(string[] nodeNameList, ScpiNode srcScpiNode, ScpiNode refScpiNode, bool deepRemove)
        {
            // For each listed name, the direct child of refScpiNode with that name is deleted
            // through srcScpiNode, the copy's parent. With deepRemove the same names are then
            // searched under each child of refScpiNode in turn, which reaches matching nodes at
            // any depth.
            foreach (string nodeName in nodeNameList)
            {
                ScpiNode theNode = refScpiNode.FindChild(nodeName);
                if (theNode != null) srcScpiNode.DeleteGrandchild(theNode);
            }

            if (deepRemove)
            {
                for (int i = 0; i < refScpiNode.Children.Count; ++i)
                    RemoveScpiNode(nodeNameList, srcScpiNode, refScpiNode.Children[i], deepRemove);
            }
        }

        /// <summary>
        /// Handler for STORe:SEQuences:ALISt: exports the analyzer sequence only, flags false then
        /// true.
        /// </summary>
        private void DoMmemStorAnalyzerSequences(string filename)
        {
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();

            iSaveRecall.ExportSequenceToFileByScpi(filename, false, true);
        }

        /// <summary>
        /// Handler for STORe:SEQuences:SAAList: exports with both flags true.
        /// </summary>
        private void DoMmemStorAnalyzerAndSourceSequences(string filename)
        {
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();

            iSaveRecall.ExportSequenceToFileByScpi(filename, true, true);
        }

        /// <summary>
        /// Handler for LOAD:SEQuences:ALISt: imports with flags false then true.
        /// </summary>
        private void DoMmemLoadAnalyzerSequences(string filename)
        {
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();

            iSaveRecall.ImportSequenceFromFileByScpi(filename, false, true);
        }

        /// <summary>
        /// Handler for LOAD:SEQuences:SAAList: imports with both flags true.
        /// </summary>
        private void DoMmemLoadSourceAndAnalyzerSequences(string filename)
        {
            ISaveRecallService iSaveRecall = InstrumentServiceProvider.GetService<ISaveRecallService>();

            iSaveRecall.ImportSequenceFromFileByScpi(filename, true, true);
        }

        /// <summary>
        /// Runs after a state recall. If the application was not preloaded, or the recalled RF
        /// input port is unsupported, the capture measurement is preset first and an
        /// InvalidOperationException is then thrown to the caller.
        /// </summary>
        void OnSeqAnStateRecalled(object sender, EventArgs e)
        {
            if (!FlexCapCommonFunctions.CheckApplicationPreloaded())
            {
                string errMessage = "Unable to Load State, Application is not Preloaded";
                m_flexibleCaptureMeasurement.Preset();
                throw new InvalidOperationException(errMessage);
            }

            if (!FlexCapCommonFunctions.CheckAcqRfInputPort())
            {
                string errMessage = "Unable to Load State, unsupported Rf Input Port is set";
                m_flexibleCaptureMeasurement.Preset();
                throw new InvalidOperationException(errMessage);
            }
        }

        public override void Preset(bool ieee)
        {
            // Only a non-IEEE preset restores the base list to ALL and the mask to its default of
            // 2047; an IEEE preset leaves both as they are.
            if (!ieee)
            {
                base.AddPresetModeMask("ALL");
                this.m_PresetModeMask.Value = this.m_PresetModeMask.DefaultValue;
            }
            base.Preset(ieee);
        }

        public override void RecallState(Hashtable data)
        {
            // The base list is widened to ALL before the base recall runs. Afterwards the mask is
            // set to All whatever the recalled state held, and the base list is rebuilt from it,
            // giving one entry per flag except SEQAN.
            base.AddPresetModeMask("ALL");

            base.RecallState(data);

            this.m_PresetModeMask.Value = (int)(SeqAnPresetModeMask.All);
            RefreshPresetModeMask();
        }

        public override bool SaveState(int flag, string path, FileType ftype)
        {
            bool result = true;

            // The base list is widened to ALL only for the duration of the base save, then rebuilt
            // from the unchanged mask, so the live list matches m_PresetModeMask again. The base
            // save result is returned as is.
            base.AddPresetModeMask("ALL");
            result = base.SaveState(flag, path, ftype);
            RefreshPresetModeMask();

            return result;
        }

        /// <summary>
        /// Rebuilds the base list from the bitmask: the list is cleared, then a one-bit mask walks
        /// 1, 2, 4 ... 1024 and the GUI name of each set bit other than SEQAN is added. For a mask
        /// of 1537 (SEQAN + WLAN + BT) the list becomes WLAN and Bluetooth.
        /// </summary>
        private void RefreshPresetModeMask()
        {
            base.ClearPresetModeMask();

            int presetModeMask = this.m_PresetModeMask.Value;
            int mask = (int)SeqAnPresetModeMask.SEQAN;
            for (int j = 0; j < MAX_NUM_OF_PRESET_MODES; ++j)
            {
                if (((presetModeMask & mask) == mask) && (mask != (int)SeqAnPresetModeMask.SEQAN))
                {
                    base.AddPresetModeMask(EnumUtils.GetGuiName((SeqAnPresetModeMask)mask));
                }
                mask <<= 1;
            }
        }

        private void DoAddPresetModeMask(SeqAnPresetModeMask appName)
        {
            // SEQAN is ignored because it is implied. Otherwise the flag is ORed in and its GUI
            // name added; from a mask of 1, adding WCDMA gives 33 and the base list gains "WCDMA".
            // Adding All ORs in 2047 and adds "ALL".
            if (appName != SeqAnPresetModeMask.SEQAN)
            {
                this.m_PresetModeMask.Value = this.m_PresetModeMask.Value | (int)appName;
                base.AddPresetModeMask(EnumUtils.GetGuiName(appName));
            }
        }

        private void DoClearPresetModeMask()
        {
            // Clearing leaves only the SEQAN bit, value 1, and empties the base list.
            this.m_PresetModeMask.Value = (int)SeqAnPresetModeMask.SEQAN;
            base.ClearPresetModeMask();
        }

        private ListValue DoGetPresetModeMask()
        {
            // Builds the query answer from the base list, not from the bitmask: SEQAN first, then
            // one flag per base entry, mapped back by GUI name or, failing that, parsed as an enum
            // name. Base entries "GSM" and "LTEADVFDD" give SEQAN, EDGEGSM, LTEAFDD, whose OR is 1
            // + 4 + 64 = 69.
            int returnModeMask = this.m_PresetModeMask.Value;
            int seqanModeMask = (int)SeqAnPresetModeMask.SEQAN;
            List<string> curPresetModeMask = base.GetPresetModeMask();
            SeqAnPresetModeMask[] modeMask = new SeqAnPresetModeMask[1 + curPresetModeMask.Count];
            modeMask[0] = SeqAnPresetModeMask.SEQAN;

            for (int i = 0, j = 1; i < curPresetModeMask.Count; ++i)
            {
                if (curPresetModeMask[i] == "InternalSourceCtrl")
                {
                    modeMask[j] = SeqAnPresetModeMask.SOURCE;
                }
                else
                {
                    string modeName = curPresetModeMask[i];
                    // Scans every enum value for a GuiName equal to the entry; without a match the
                    // entry text itself is handed to Enum.Parse.
                    foreach (SeqAnPresetModeMask mode in Enum.GetValues(typeof(SeqAnPresetModeMask)))
                    {
                        if (EnumUtils.GetGuiName(mode) == curPresetModeMask[i])
                        {
                            modeName = mode.ToString();
                        }
                    }
                    modeMask[j] = (SeqAnPresetModeMask)Enum.Parse(typeof(SeqAnPresetModeMask), modeName);
                }
                seqanModeMask |= (int)(modeMask[j]);
                j++;
            }
            // Debug check that every bit reported from the base list is also set in
            // m_PresetModeMask; for the example above, 69 must be a subset of the stored mask.
            AssertUtil.DebugAssert("mode mask is not synced-up", (seqanModeMask == (seqanModeMask & returnModeMask)));

            ListValue lv = new SAListValue(modeMask);
            return lv;
        }

        /// <summary>
        /// Error message if started from incorrect exe
        /// </summary>
        private static void Main()
        {
            // Only logs an informational message; the application is not meant to run from its own
            // entry point.
            MessageLogger.Instance.Publish("Main", EventLogEntryType.Information,
                "SequenceAnalyzer Application must be launched from xSA.exe");
        }

    }
}
