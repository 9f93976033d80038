// Stand-in for the instrument firmware (xSA.exe and its framework assemblies), which is not here:
// its data dictionaries and parameters, written from what src/ and the start call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.SA.Measurement;

namespace Keysight.SA.Data
{
    public interface IScpiFactoryObject
    {
        bool Enabled { get; set; }
    }

    public interface IParameter : IScpiFactoryObject
    {
        /// <summary>The value, converted from and to its type.</summary>
        object Data { get; set; }
        void Preset();
    }

    public interface IIntParameter : IParameter
    {
        int Value { get; set; }
        int DefaultValue { get; set; }
        int MaxValue { get; set; }
        int MinValue { get; set; }
        bool CustomerVisible { get; set; }
        string DisabledErrorMessage { get; set; }
        string Key { get; set; }
        int SaveRecallType { get; set; }
    }

    public interface IBooleanParameter : IParameter { }

    public interface IParameterArray : IEnumerable
    {
        int Size { get; }
        IParameter this[int index] { get; }
    }

    public interface IBooleanParameterArray : IParameterArray { }

    public class Parameter<T> : IParameter
    {
        public bool Enabled { get; set; }
        public T Value { get; set; }
        public T DefaultValue { get; set; }

        public object Data
        {
            get => Value;
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void Preset() => Value = DefaultValue;
    }

    public class IntParameter : Parameter<int>, IIntParameter
    {
        public bool CustomerVisible { get; set; }
        public string DisabledErrorMessage { get; set; }
        public string Key { get; set; }
        public int SaveRecallType { get; set; }
        public int MaxValue { get; set; }
        public int MinValue { get; set; }
    }

    public class BooleanParameter : Parameter<bool>, IBooleanParameter { }

    public class BooleanParameterArray : IBooleanParameterArray
    {
        readonly BooleanParameter[] _items;

        public BooleanParameterArray(int size) { _items = Enumerable.Range(0, size).Select(i => new BooleanParameter()).ToArray(); }

        public int Size => _items.Length;
        public IParameter this[int index] => _items[index];
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Named values of a mode or a measurement: parameters, or plain values.</summary>
    public class DataDictionary : IDataDictionary
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>();

        public DataDictionary(string name) { }

        public object this[string key] => _items.TryGetValue(key, out object item) ? item : null;

        public void Add(string key, object item) => _items.Add(key, item);

        /// <summary>Sets the recalled values; a nested table is a measurement's, not this dictionary's.</summary>
        public void SetDataCollection(Hashtable data)
        {
            foreach (DictionaryEntry entry in data)
            {
                if (entry.Value is Hashtable) continue;
                if (this[(string)entry.Key] is IParameter parameter) parameter.Data = entry.Value;
                else _items[(string)entry.Key] = entry.Value;
            }
        }

        /// <summary>The values to save: each parameter's value, and the plain values.</summary>
        public Hashtable GetDataCollection()
        {
            var data = new Hashtable();
            foreach (KeyValuePair<string, object> item in _items)
            {
                if (item.Value is IParameter parameter) data[item.Key] = parameter.Data;
                else if (item.Value is string || item.Value is ValueType) data[item.Key] = item.Value;
            }
            return data;
        }

        public void Preset()
        {
            foreach (IParameter parameter in _items.Values.OfType<IParameter>()) parameter.Preset();
        }
    }
}

namespace Keysight.SA.Data.CdfExtensions
{
    public static class DataDictionaryExtensions
    {
        public static T SafeGet<T>(this DataDictionary dictionary, string key) where T : class =>
            dictionary[key] as T ?? throw new KeyNotFoundException(key);
    }
}

namespace Agilent.SA.Measurement
{
    public interface IDataDictionary
    {
        void SetDataCollection(Hashtable data);
    }
}

namespace Agilent.SA.Data
{
    public interface IDataContainer
    {
        Keysight.SA.Data.DataDictionary DataDictionary { get; }
    }
}
