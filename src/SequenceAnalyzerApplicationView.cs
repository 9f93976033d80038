/*
 * Hosts the flexible capture measurement's display and sends the instrument's Save, Recall and
 * Mode Setup keys to their panels. The constructor stores the application and builds the designer
 * components. It then registers data import and export panels with the save/recall service under
 * the application's name, and adds a view container for the current measurement.
 */
using System.Windows.Forms;

using Agilent.SA.Application;
using Agilent.SA.Application.Controls;
using Agilent.SA.Application.Data;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Measurements.FlexibleCaptureMeasurement;

namespace Agilent.SA.SequenceAnalyzer
{
	public class SequenceAnalyzerApplicationView : ApplicationView
	{
		private IApplication m_theApp;
		private System.ComponentModel.IContainer components;

		public SequenceAnalyzerApplicationView(InstrumentStyle theStyle, IApplication theApp)
			: base( theStyle, theApp)
		{
			m_theApp = theApp;
			InitializeComponent();
			RegisterSaveRecallPanel();
            AddView(theApp.CurrentMeasurement, typeof(FlexibleCaptureMeasViewContainer), null);
        }
        
        private void RegisterSaveRecallPanel()
		{
			// The as cast gives null when the service does not implement ISaveRecallUI, so the
			// Register calls below depend on it doing so.
			var iUI = InstrumentServiceProvider.GetService<ISaveRecallService>() as ISaveRecallUI;
			// Both panels get this view's DataDictionary, so recall and save work on the same data
			// store.
			iUI.Register(SaveRecallPanelType.Recall, _application.Name, new FlexCapImportDataPanel(this.DataDictionary));
            iUI.Register(SaveRecallPanelType.Save, _application.Name, new FlexCapExportDataPanel(this.DataDictionary));
        }

		public override void ShowRecall()
		{
			PanelBase.SetContext(typeof(FlexCapRecallPanel));
		}

        public override void ShowSave()
		{
			PanelBase.SetContext(typeof(FlexCapSavePanelInfo));			
		}
        /// <summary>
        /// Makes the Mode Setup panel appear when the Mode Setup key is pressed.
        /// </summary>
        protected override void ProcessModeSetup()
        {
            PanelBase.SetContext(new SoftPanelActivationInfo(typeof(ModeSetupPanelBaseInfo), new object[0]));
        }

		protected override void Dispose(bool disposing)
		{
			// Components are released only on explicit disposal, not from the finalizer path.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		}
		#endregion
	}
}
