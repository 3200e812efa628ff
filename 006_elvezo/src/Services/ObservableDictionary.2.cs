/*
 * Dictionary that raises collection and Count change events when it is changed through its own
 * indexer, Add, Remove and Clear, and that reads and writes itself as XML. These members hide the
 * base ones with new, so a change made through a Dictionary or IDictionary reference goes to the
 * base class and raises no event. The XML format is a sequence of item elements, each holding a
 * key element and a value element. Each of these contains the output of an XmlSerializer for that
 * type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace elvezo.Services
{
    public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged, IXmlSerializable
    {
        public ObservableDictionary()
        {
        }

        public ObservableDictionary(int capacity) : base(capacity)
        {
        }

        public ObservableDictionary(IEqualityComparer<TKey> comparer) : base(comparer)
        {
        }

        public ObservableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public ObservableDictionary(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer)
        {
        }

        public ObservableDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) : base(dictionary, comparer)
        {
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A set on an existing key raises Replace with the old pair. A set on a new key raises Add
        /// and a Count change. The index given is the key's position in Keys, which is found by
        /// copying the keys to a list on every set.
        /// </summary>
        public new TValue this[TKey key]
        {
            get => base[key];
            set
            {
                bool exists = TryGetValue(key, out TValue oldValue);

                var oldItem = new KeyValuePair<TKey, TValue>(key, oldValue);
                base[key] = value;
                var newItem = new KeyValuePair<TKey, TValue>(key, value);

                if (exists)
                {
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Replace,
                        newItem,
                        oldItem,
                        Keys.ToList().IndexOf(key)));
                }
                else
                {
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add,
                        newItem,
                        Keys.ToList().IndexOf(key)));
                    OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                }
            }
        }

        /// <summary>
        /// Unlike Dictionary.Add, a duplicate key is ignored without an exception, and no event is
        /// raised for it.
        /// </summary>
        new public void Add(TKey key, TValue value)
        {
            if (!ContainsKey(key))
            {
                var item = new KeyValuePair<TKey, TValue>(key, value);
                base.Add(key, value);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add,
                    item,
                    Keys.ToList().IndexOf(key)));
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }

        /// <summary>
        /// Returns false with no events when the key is missing. Otherwise the events are raised
        /// after the base removal has finished.
        /// </summary>
        new public bool Remove(TKey key)
        {
            if (TryGetValue(key, out TValue value))
            {
                var item = new KeyValuePair<TKey, TValue>(key, this[key]);
                bool success = base.Remove(key);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Remove,
                    item,
                    Keys.ToList().IndexOf(key)));
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                return success;
            }
            return false;
        }

        /// <summary>
        /// Raises Reset instead of one event per item, so listeners have to reload the whole
        /// collection.
        /// </summary>
        new public void Clear()
        {
            base.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        #region IXmlSerializable Methods

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the wrapper element, then item/key/value groups, then the closing wrapper. An
        /// empty wrapper element returns at once. Entries are added through Add, so a repeated key
        /// keeps its first value, and each added entry raises events.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader.IsEmptyElement)
                return;

            var keySerializer = new XmlSerializer(typeof(TKey), typeof(TKey).GetNestedTypes());
            var valueSerializer = new XmlSerializer(typeof(TValue), typeof(TKey).GetNestedTypes());

            reader.ReadStartElement();
            while (reader.IsStartElement(itemTag))
            {
                reader.ReadStartElement(itemTag);
                reader.ReadStartElement(keyTag);
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement(valueTag);
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                Add(key, value);
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the item elements. The enclosing element is left to the caller, and the
        /// write matches the layout that ReadXml reads.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey), typeof(TKey).GetNestedTypes());
            var valueSerializer = new XmlSerializer(typeof(TValue), typeof(TKey).GetNestedTypes());

            foreach (var kvp in this)
            {
                writer.WriteStartElement(itemTag);
                writer.WriteStartElement(keyTag);
                keySerializer.Serialize(writer, kvp.Key);
                writer.WriteEndElement();
                writer.WriteStartElement(valueTag);
                valueSerializer.Serialize(writer, kvp.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// These tag names are used for both reading and writing, so changing one changes the XML
        /// format in both directions.
        /// </summary>
        public static string itemTag = "item";
        public static string keyTag = "key";
        public static string valueTag = "value";

        #endregion
    }
}
