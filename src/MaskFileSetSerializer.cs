using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Agilent.SA.Application;
using Agilent.SA.Data;
using Agilent.SA.EmoDataDriven;
using Agilent.SA.InstInterfaces;
using Agilent.SA.Markers;
using Agilent.SA.Measurement;
using Agilent.SA.Serialize;
using Agilent.SA.Shared;
using Agilent.SA.UI.Interfaces;
using Agilent.Sa.Studio.MeasCore;
using Agilent.Sa.SystemBase;
using Keysight.Ccl.Api;
using Keysight.SA.UICommon;
using Key = Agilent.SA.Shared.KeyNames;
using Keysight.Ccl.Licensing.Interfaces;

namespace Agilent.SA.SequenceAnalyzer
{
    /// <summary>
    /// This DataSerializer is used for saving/recall the complete mask file set.
    /// </summary>
    public class MaskFileSetSerializer : DataSerializerBase
    {
        /// <summary>
        /// Status posted when the recalled data lacks the application section or a measurement
        /// section.
        /// </summary>
        private const ScpiStatusNumber RecallDataError = (ScpiStatusNumber)(-230);

        private ApplicationFinder _af;
        private IApplicationContainer _iac;
        string _validFileExtensions;
        private string DefaultFolder = @"LTEATDD\data";
        private List<string> _measurementNames = new List<string>();

        #region constructor and property

        /// <summary>
        /// constructor
        /// </summary>
        public MaskFileSetSerializer()
        {
            // Must run first. It fills _validFileExtensions for CheckFileExtension, the dialog
            // filter, and the measurement list read by SetStateData.
            SetConfiguration();
            FileExtension = "mask";
            LastFilePath = null;
            // Relative path; yields "LTEATDD\data\masks".
            InitialDirectory = Path.Combine(DefaultFolder, @"masks");

            _af = InstrumentServiceProvider.GetService<IApplicationFinder>() as ApplicationFinder;
            _iac = InstrumentServiceProvider.GetService<IApplicationContainer>();
        }


        #endregion

        #region Data Serialize
        /// <summary>
        /// Checks that the file specification by "path" has
        /// an appropriate file extension for "this" serializer.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override bool CheckFileExtension(string path)
        {
            string extension = null;


            // Path.GetExtension throws ArgumentException for paths with invalid characters; such a
            // path is treated as not matching.
            try
            {
                extension = Path.GetExtension(path);
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (string.IsNullOrEmpty(extension)) return false;

            extension = extension.ToLower();

            string[] exts = GetValidFileExtensions(0, true).Split(';');

            foreach (string ex in exts)
            {
                // Entries have the form "*.mask"; trimming '*' leaves ".mask", which matches
                // GetExtension output. Only the path side is lowered, so "A.MASK" matches but list
                // entries must already be lower case.
                if (extension == ex.Trim('*'))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get a ";" delimeted list of file extensions that this serializer can operate on. Such as: "*.bmp;*.png"
        /// </summary>
        /// <param name="index"> </param>
        /// <param name="isImport"></param>
        /// <returns> return file extensions such as: "*.bmp;*.png" </returns>
        protected override string GetValidFileExtensions(int index, bool isImport)
        {
            return _validFileExtensions;
        }
        /// <summary>
        /// Sets the configuration base on the active Application
        /// </summary>
        public void SetConfiguration()
        {
            _validFileExtensions = "*.mask";

            StringBuilder filter = new StringBuilder();
            filter.Append("All Supported Files (");
            filter.Append(_validFileExtensions);
            filter.Append(")|");
            filter.Append(_validFileExtensions);
            filter.Append("|Mask Preset File (*.mask)|*.mask");
            // Filter entries are "label|pattern" pairs: "All Supported Files (*.mask)|*.mask|Mask
            // Preset File (*.mask)|*.mask".
            FileNameFilter = filter.ToString();

            // Cleared so that calling SetConfiguration again does not repeat ACP and SEM.
            _measurementNames.Clear();
            _measurementNames.Add("ACP");
            _measurementNames.Add("SEM");
        }


        /// <summary>
        /// Recall mask-file-set from mask-file using the specified file name.
        /// </summary>
        /// <param name="recallIndex"></param>
        /// <param name="fileName">if null, the common file-dialog box to select file-name is used.</param>
        /// <param name="containerType"></param>
        /// <returns></returns>
        public bool RecallMaskFile(int recallIndex, string fileName = null, DataContainerType containerType = DataContainerType.OTHER)
        {
            ISaveRecallService srv = InstrumentServiceProvider.GetService<ISaveRecallService>();
            // A null file name goes through the service's file-dialog import instead of a direct
            // one.
            if (fileName == null)
            {
                return srv.ImportDataFromFile(containerType, recallIndex);
            }
            else
            {
                return srv.DoImportDataFromFile(fileName, containerType, recallIndex);
            }
        }

        /// <summary>
        /// performs the import.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="index"></param>
        protected override bool DoImport(string path, int index, List<IRecallWarning> warnings = null)
        {
            string extension = Path.GetExtension(path).ToLower();

            if (File.Exists(path))
            {
                // SetStateData returns at once on null data, so calling it before the check is
                // harmless. The result reports only whether the file yielded a table; problems
                // applying it are posted as errors, not returned.
                Hashtable data = SerializeService.Recall(path);
                SetStateData(data);
                if (data == null)
                {
                    return false;
                }
                return true;
            }
            else
            {
                // A missing file is reported by exception, not by a false result.
                throw new FileNotFoundException();
            }
        }

        /// <summary>
        /// performs the export.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="index"></param>
        protected override bool DoExport(string path, int index)
        {
            // this exporter supports the DataExporter UI
            // The actual save is performed by ApplicationBase
            return true;
        }

        /// <summary>
        /// Set the data(SystemApplication and MaskPresetFile) recall from a mask file
        /// </summary>
        /// <param name="data"></param>
        private void SetStateData(Hashtable data)
        {
            if (data == null) return;

            string applicationKey = "SystemApplication";
            Hashtable table = data[applicationKey] as Hashtable;

            string scpiName = table["Active Application"] as string;
            string appName = GetApplicationName(scpiName);
            IApplication currentApp = _iac.CurrentApplication as IApplication;
            // An unknown SCPI name falls back to the current application, but only if the data has
            // a section under that application's name. Otherwise the recall is dropped without
            // posting an error.
            if (appName == null)
            {
                if(!string.IsNullOrEmpty(currentApp.Name) && data.ContainsKey(currentApp.Name))
                {
                    appName = currentApp.Name;
                    // An empty recalled SCPI name is filled in from the installed application and
                    // written back into the SystemApplication table.
                    if ((string.IsNullOrEmpty(scpiName)) && (_af.InstalledApplications.ContainsKey(appName)))
                    {
                        scpiName = _af.InstalledApplications[appName].ScpiName;
                        table["Active Application"] = scpiName;
                    }
                }
                else
                {
                    return;
                }
            }

            Hashtable appTable = data[appName] as Hashtable;
            if (appTable == null)
            {
                PostError(RecallDataError);
                return;
            }

            // Each name in _measurementNames (ACP, SEM) needs its own table. The first missing one
            // posts RecallDataError and stops, leaving measurements already applied in place.
            foreach (var measurementName in _measurementNames)
            {
                Hashtable measurementTable = appTable[measurementName] as Hashtable;
                if (measurementTable == null)
                {
                    PostError(RecallDataError);
                    return;
                }
                // Copies application-level scalar settings into each measurement table without
                // overwriting keys the measurement already has, so measurement values win. Nested
                // tables, such as other measurements' sections, are never copied.
                foreach (DictionaryEntry c in appTable)
                {
                    if (!measurementTable.ContainsKey(c.Key) && ! (c.Value is Hashtable) )
                    {
                        measurementTable[c.Key] = c.Value;
                    }                 
                }

                IApplication app = _iac.GetApplication(appName) as IApplication;

                IDataDictionary dataDict = ((IDataContainer) app.GetMeasurement(measurementName)).DataDictionary;
                dataDict.SetDataCollection(measurementTable);
            }  
        
          
        }
        /// <summary>
        /// Gets the name of the application by the scpi name.
        /// </summary>
        /// <param name="scpiName">Name of the SCPI.</param>
        /// <returns></returns>
        public string GetApplicationName(string scpiName)
        {
            ApplicationFinder appFinder = InstrumentServiceProvider.GetService<IApplicationFinder>() as ApplicationFinder;
            // Only an empty string short-circuits. Only built-in applications are searched, and
            // the first match wins.
            if (scpiName == String.Empty) return null;
            foreach (IApplicationInfo info in appFinder.InstalledApplications.Values)
            {
                if (info.BuiltIn && info.HasScpiName(scpiName))
                {
                    return info.Name;
                }
            }

            return null;
        }


        #endregion

        #region Error handling

        private static void PostError(ScpiStatusNumber statusNumber)
        {
            // Posted with no extra message text.
            GetMessageService().PostErrorMsg(statusNumber, string.Empty);
        }

        private static IMessageService GetMessageService()
        {
            return InstrumentServiceProvider.GetService<IMessageService>();
        }

        #endregion

    }
}
