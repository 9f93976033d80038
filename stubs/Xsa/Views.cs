// Stand-in for the instrument firmware (xSA.exe and its framework assemblies), which is not here:
// its front-panel views and soft panels, plain Windows Forms controls that show what they are.
using System;
using System.Windows.Forms;
using Agilent.SA.Application.Controls;
using Agilent.SA.Measurements;
using Keysight.SA.Data;

namespace Agilent.SA.Application
{
    public class InstrumentStyle { }

    /// <summary>A mode's front-panel view: it shows the measurement views added to it.</summary>
    public class ApplicationView : UserControl
    {
        protected IApplication _application;

        public ApplicationView(InstrumentStyle theStyle, IApplication theApp)
        {
            _application = theApp;
            DataDictionary = ((ApplicationBase)theApp).DataDictionary;
        }

        public DataDictionary DataDictionary { get; }

        public void AddView(IMeasurement measurement, Type viewType, object state)
        {
            var view = (Control)Activator.CreateInstance(viewType, measurement);
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
        }

        public virtual void ShowSave() { }

        public virtual void ShowRecall() { }

        protected virtual void ProcessModeSetup() { }

        /// <summary>The front panel's Mode Setup key.</summary>
        public void PressModeSetup() => ProcessModeSetup();
    }
}

namespace Agilent.SA.Application.Controls
{
    /// <summary>A soft panel; SetContext shows the one that a key asks for.</summary>
    public class PanelBase : UserControl
    {
        public PanelBase()
        {
            Dock = DockStyle.Fill;
            Controls.Add(new Label { Text = GetType().Name, Dock = DockStyle.Fill });
        }

        public static PanelBase Current { get; private set; }
        public static event EventHandler ContextChanged;

        public static void SetContext(Type panelType) => SetContext(new SoftPanelActivationInfo(panelType, new object[0]));

        public static void SetContext(SoftPanelActivationInfo info)
        {
            Current = (PanelBase)Activator.CreateInstance(info.PanelType, info.Arguments);
            ContextChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public class SoftPanelActivationInfo
    {
        public SoftPanelActivationInfo(Type panelType, object[] arguments)
        {
            PanelType = panelType;
            Arguments = arguments;
        }

        public Type PanelType { get; }
        public object[] Arguments { get; }
    }

    public class ModeSetupPanelBaseInfo : PanelBase { }
}

namespace Agilent.SA.Application.Data
{
    public enum SaveRecallPanelType { Save, Recall }
}

namespace Agilent.SA.Measurements.FlexibleCaptureMeasurement
{
    public class FlexibleCaptureMeasViewContainer : PanelBase
    {
        public FlexibleCaptureMeasViewContainer(IMeasurement measurement) { Controls[0].Text += ": " + measurement.Name; }
    }

    public class FlexCapRecallPanel : PanelBase { }

    public class FlexCapSavePanelInfo : PanelBase { }

    public class FlexCapImportDataPanel : PanelBase
    {
        public FlexCapImportDataPanel(DataDictionary dictionary) { }
    }

    public class FlexCapExportDataPanel : PanelBase
    {
        public FlexCapExportDataPanel(DataDictionary dictionary) { }
    }
}
