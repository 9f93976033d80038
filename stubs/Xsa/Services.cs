// Stand-in for the instrument firmware (xSA.exe and its framework assemblies), which is not here:
// its services (error queue, save/recall, files), written from what src/ and the start call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Agilent.SA.Application;
using Agilent.SA.Application.Data;
using Agilent.SA.Data;
using Agilent.SA.Serialize;
using Agilent.SA.UI.Interfaces;
using Agilent.Sa.SystemBase;
using Keysight.Ccl.Api;
using Keysight.SA.UICommon;

namespace Agilent.SA.InstInterfaces
{
    public static class InstrumentServiceProvider
    {
        static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();

        public static void AddService<T>(T service) => Services[typeof(T)] = service;

        public static T GetService<T>() where T : class => Services.TryGetValue(typeof(T), out object service) ? (T)service : null;
    }

    public interface IMessageService
    {
        void PostErrorMsg(ScpiStatusNumber number, string message);
    }

    public interface ISaveRecallService
    {
        bool ImportDataFromFile(DataContainerType containerType, int index);
        bool DoImportDataFromFile(string path, DataContainerType containerType, int index);
        void ExportSequenceToFileByScpi(string path, bool hasSource, bool hasAnalyzer);
        void ImportSequenceFromFileByScpi(string path, bool hasSource, bool hasAnalyzer);
    }

    public interface ISaveRecallUI
    {
        void Register(SaveRecallPanelType type, string appName, Control panel);
    }

    /// <summary>The save/recall service of the current mode, and the registry of its Save and Recall panels.</summary>
    public class SaveRecallService : ISaveRecallService, ISaveRecallUI
    {
        static ApplicationBaseEx Mode => (ApplicationBaseEx)InstrumentServiceProvider.GetService<IApplicationContainer>().CurrentApplication;

        public Dictionary<(SaveRecallPanelType, string), Control> Panels { get; } = new Dictionary<(SaveRecallPanelType, string), Control>();

        public void Register(SaveRecallPanelType type, string appName, Control panel) => Panels[(type, appName)] = panel;

        /// <summary>The firmware asks for the file in a dialog; the stand-in has none, so nothing is imported.</summary>
        public bool ImportDataFromFile(DataContainerType containerType, int index) => false;

        /// <summary>Imports a file through the serializer that the current mode registered for the container type.</summary>
        public bool DoImportDataFromFile(string path, DataContainerType containerType, int index) =>
            Mode.DataSerializers[containerType].Import(path, index);

        public void ExportSequenceToFileByScpi(string path, bool hasSource, bool hasAnalyzer) => Mode.ExportSequence(path, hasSource, hasAnalyzer);

        public void ImportSequenceFromFileByScpi(string path, bool hasSource, bool hasAnalyzer) => Mode.ImportSequence(path, hasSource, hasAnalyzer);
    }
}

namespace Keysight.Ccl.Api
{
    public enum ScpiStatusNumber
    {
        UndefinedHeader = -113,
        ExecutionError = -200,
        IllegalParameterValue = -224,
    }

    /// <summary>The error queue: each posted error as it is printed, number,"message".</summary>
    public class MessageLog : Agilent.SA.InstInterfaces.IMessageService
    {
        public List<string> Errors { get; } = new List<string>();

        public void PostErrorMsg(ScpiStatusNumber number, string message) => Errors.Add($"{(int)number},\"{message}\"");
    }
}

namespace Agilent.SA.Serialize
{
    public enum DataContainerType
    {
        OTHER,
        DataContainerType_Mask,
        FormatParameterSetInfoFileLTEScpi,
        FormatParameterSetInfoFileLTETDDScpi,
        FormatParameterSetInfoFileWLAN11ax,
    }

    public abstract class DataSerializerBase
    {
        public string FileExtension { get; set; }
        public string LastFilePath { get; set; }
        public string InitialDirectory { get; set; }
        public string FileNameFilter { get; set; }

        public virtual bool CheckFileExtension(string path) =>
            string.Equals(Path.GetExtension(path), "." + FileExtension, StringComparison.OrdinalIgnoreCase);

        protected virtual string GetValidFileExtensions(int index, bool isImport) => "*." + FileExtension;

        /// <summary>Imports a file of this serializer's type; any other is refused.</summary>
        public bool Import(string path, int index)
        {
            if (!CheckFileExtension(path)) return false;
            LastFilePath = path;
            return DoImport(path, index);
        }

        protected abstract bool DoImport(string path, int index, List<IRecallWarning> warnings = null);

        protected abstract bool DoExport(string path, int index);
    }

    /// <summary>The other modes' setup files: a file's table holds values of the measurement that owns the serializer.</summary>
    public class SetupFileSerializer : DataSerializerBase
    {
        readonly IDataContainer _owner;

        public SetupFileSerializer(IDataContainer owner) { _owner = owner; FileExtension = "setx"; }

        protected override bool DoImport(string path, int index, List<IRecallWarning> warnings = null)
        {
            _owner.DataDictionary.SetDataCollection(SerializeService.Recall(path));
            return true;
        }

        protected override bool DoExport(string path, int index)
        {
            SerializeService.Save(path, _owner.DataDictionary.GetDataCollection());
            return true;
        }
    }
}

namespace Agilent.Sa.SystemBase
{
    /// <summary>State and mask files: a table of values, nested tables for modes and measurements.</summary>
    public static class SerializeService
    {
        public static Hashtable Recall(string path)
        {
            using (FileStream file = File.OpenRead(path)) return (Hashtable)new BinaryFormatter().Deserialize(file);
        }

        public static void Save(string path, Hashtable data)
        {
            using (FileStream file = File.Create(path)) new BinaryFormatter().Serialize(file, data);
        }
    }
}

namespace Agilent.SA.FileSystem
{
    public static class SaveRecallHelper
    {
        /// <summary>The folder of a mode's data files, below the current folder.</summary>
        public static string GetDataDefaultDirectory(string scpiName) => Path.Combine(scpiName, "data");
    }

    public enum FileType { State }
}

namespace Agilent.SA.UI.Interfaces
{
    public interface IRecallWarning { }
}
