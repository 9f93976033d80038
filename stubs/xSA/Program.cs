// Stand-in for xSA.exe, the instrument firmware that hosts the mode, which is not here: it registers the
// firmware's services, installs stand-ins of the other modes, starts the Sequence Analyzer mode as the
// firmware does, then runs SCPI lines from standard input, or shows the mode's view (--view).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Agilent.SA.Application;
using Agilent.SA.Application.Controls;
using Agilent.SA.EmoDataDriven;
using Agilent.SA.FileSystem;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Measurements;
using Agilent.SA.Measurements.FlexibleCaptureMeasurement;
using Agilent.SA.Measurements.LteAdvCevm;
using Agilent.SA.Measurements.WlanEvm;
using Agilent.SA.SequenceAnalyzer;
using Agilent.Sa.Studio.MeasCore;
using Agilent.Sa.SystemBase;
using Keysight.Ccl.Api;
using Keysight.Ccl.Api.UI.Scpi;
using Keysight.Ccl.Api.UI.UIAdapters;
using Keysight.CC.Core.UI;
using Keysight.SA.Data;
using Keysight.SA.InstConfInterfaces;
using Keysight.SA.UICommon;

namespace Xsa.Host
{
    public class Firmware
    {
        /// <summary>The installed modes: name, ScpiName, the mode's own SENSe nodes, then each measurement as name[:ScpiName].</summary>
        static readonly string[] InstalledModes =
        {
            "GSM EDGEGSM RADio,CHANnel,SYNC PFER:PFERror EPVT:EPVTime EEVM EORF:EORFspectr",
            "Cdma2k CDMA2K RADio,CHANnel ACP:ACPower SEM:SEMask OBW:OBWidth RHO EVMQ:EVMQpsk",
            "Cdma1xev CDMA1XEV RADio,CHANnel ACP:ACPower SEM:SEMask OBW:OBWidth TRHO",
            "WCDMA WCDMA RADio,CHANnel ACP:ACPower SEM:SEMask OBW:OBWidth CDP:CDPower RHO EVMQ:EVMQpsk PCON:PCONtrol",
            "LTEADVFDD LTEAFDD RADio,CHANnel ACP:ACPower CEVM OBW:OBWidth SEM:SEMask",
            "LTEADVTDD LTEATDD RADio,CHANnel ACP:ACPower CEVM OBW:OBWidth SEM:SEMask PVT:PVTime",
            "TD-SCDMA TDSCDMA RADio,CHANnel,TDEMod,SLOT EVM ACP:ACPower OBW:OBWidth SEM:SEMask LBER Power_vs_time:PVTime CDP CDPower",
            "WLAN WLAN RADio,CHANnel,DEMod SEM:SEMask OBW:OBWidth EVM EVMM",
            "Bluetooth BT RADio,CHANnel TX ACP:ACPower OBW:OBWidth IBEM IBSP",
        };

        public Firmware()
        {
            InstrumentServiceProvider.AddService<IMessageService>(Messages);
            InstrumentServiceProvider.AddService<IApplicationFinder>(Modes);
            InstrumentServiceProvider.AddService<IApplicationContainer>(Modes);
            InstrumentServiceProvider.AddService<ISaveRecallService>(SaveRecall);
            InstrumentServiceProvider.AddService<IxSAConfiguration>(Configuration);
            foreach (string row in InstalledModes) Install(row.Split(' '));
        }

        public MessageLog Messages { get; } = new MessageLog();
        public ApplicationFinder Modes { get; } = new ApplicationFinder();
        public SaveRecallService SaveRecall { get; } = new SaveRecallService();
        public XsaConfiguration Configuration { get; } = new XsaConfiguration();
        public SequenceAnalyzerApplication Mode { get; private set; }

        void Install(string[] row)
        {
            var mode = new ApplicationBase { ApplicationName = row[0] };
            var info = new ApplicationInfo(row[0], row[1]);
            mode.Initialize(info, null);
            Modes.Install(mode, info);
            foreach (string node in row[2].Split(',')) AddValue(mode.ApplicationTree, "SENSe:" + node, mode.DataDictionary);
            foreach (string[] names in row.Skip(3).Select(m => m.Split(':')))
            {
                string name = names[0].Replace('_', ' '), scpiName = names.Last();
                MeasurementBase measurement =
                    name == "CEVM" && row[0] == "LTEADVFDD" ? new LteAdvCevmMeasurementFdd(name, scpiName, mode)
                    : name == "CEVM" ? new LteAdvCevmMeasurementTdd(name, scpiName, mode)
                    : name == "EVM" && row[0] == "WLAN" ? new WlanEvmMeasurement(name, scpiName, mode)
                    : new MeasurementBase(name, scpiName, mode);
                mode.AddMeasurement(measurement);
                AddValue(mode.ApplicationTree, "SENSe:" + scpiName, measurement.DataDictionary);
                AddValue(mode.ApplicationTree, "CALCulate:" + scpiName, measurement.DataDictionary);
            }
        }

        /// <summary>A node whose command sets a value of the dictionary, and whose query reads it.</summary>
        static void AddValue(ScpiTree tree, string path, DataDictionary values)
        {
            var parameter = new IntParameter();
            values.Add(path, parameter);
            ScpiUtil.CreateOrUpdateNode(tree, path, new SAScpiCommand(parameter), null);
        }

        /// <summary>Starts the mode as the firmware does, and says with which flexible capture capability.</summary>
        public string Start()
        {
            Mode = new SequenceAnalyzerApplication();
            var info = new ApplicationInfo(Mode.Name, "SEQAN");
            Modes.Install(Mode, info);
            Mode.Initialize(info, null);
            Mode.BuildScpiTree();
            AddCommand(":SYSTem:PRESet", () => Mode.Preset(false));
            AddCommand("*RST", () => Mode.Preset(true));
            AddFileCommand(":MMEMory:STORe:STATe", path => Mode.SaveState(0, path, FileType.State));
            AddFileCommand(":MMEMory:LOAD:STATe", path => Mode.RecallState(SerializeService.Recall(path)));
            Modes.CurrentApplication = Mode;
            Mode.PrepareMeasurement();
            return $"{Mode.Name} started: flexible capture of up to {FlexCapConstants.AcquisitionCount} acquisitions, "
                + $"{FlexCapConstants.AnalysisStepCount} analysis steps, optimized memory {FlexCapConstants.OptimizedMemory}";
        }

        void AddCommand(string path, Action action) =>
            ScpiUtil.CreateOrUpdateNode(Mode.ApplicationTree, path, new ScpiCommand(null, new CommandUIAction(action)), null);

        void AddFileCommand(string path, Action<string> action)
        {
            var file = new StringDataElement("");
            var command = new ScpiCommand(new ScpiParameter[] { new StringParameter(file) }, new CommandUIAction(action, null, file));
            ScpiUtil.CreateOrUpdateNode(Mode.ApplicationTree, path, command, null);
        }

        /// <summary>Runs one SCPI line; returns what it prints: the answer of a query, then each error.</summary>
        public List<string> Run(string line)
        {
            var output = new List<string>();
            try
            {
                string answer = Mode.ApplicationTree.Execute(line);
                if (answer != null) output.Add(answer);
            }
            catch (Exception e)
            {
                Messages.PostErrorMsg(ScpiStatusNumber.ExecutionError, e.Message);
            }
            output.AddRange(Messages.Errors);
            Messages.Errors.Clear();
            return output;
        }

        /// <summary>The window of the instrument: the mode's view, the soft panel area and the Save, Recall and Mode Setup keys.</summary>
        public Form CreateWindow(out SequenceAnalyzerApplicationView view)
        {
            view = new SequenceAnalyzerApplicationView(new InstrumentStyle(), Mode) { Dock = DockStyle.Fill };
            var panelArea = new Panel { Dock = DockStyle.Right, Width = 240, BorderStyle = BorderStyle.FixedSingle };
            PanelBase.ContextChanged += (sender, e) =>
            {
                panelArea.Controls.Clear();
                panelArea.Controls.Add(PanelBase.Current);
            };
            var keys = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            keys.Controls.Add(Key("Save", view.ShowSave));
            keys.Controls.Add(Key("Recall", view.ShowRecall));
            keys.Controls.Add(Key("Mode Setup", view.PressModeSetup));
            var window = new Form { Text = "xSA stand-in: " + Mode.Name, Width = 800, Height = 480 };
            window.Controls.AddRange(new Control[] { view, panelArea, keys });
            return window;
        }

        static Button Key(string text, Action press)
        {
            var key = new Button { Text = text, AutoSize = true };
            key.Click += (sender, e) => press();
            return key;
        }

        static void Main(string[] args)
        {
            var firmware = new Firmware();
            Console.WriteLine(firmware.Start());
            if (args.Contains("--view"))
            {
                Application.Run(firmware.CreateWindow(out _));
            }
            else
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim() == "") continue;
                    firmware.Run(line).ForEach(Console.WriteLine);
                }
            }
            firmware.Mode.ReleaseMeasurement();
        }
    }
}
