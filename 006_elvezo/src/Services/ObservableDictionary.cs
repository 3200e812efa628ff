/*
 * Wraps a Dictionary so that adding, replacing, removing and clearing entries through this type
 * raise CollectionChanged and, when the entry count changes, a PropertyChanged for Count. It also
 * lets XmlSerializer read and write the contents as a flat list of item elements. The mutating
 * members use new rather than override, so the events fire only when the object is used through an
 * ObservableDictionary reference; calls made through Dictionary or IDictionary change the contents
 * silently. ReadXml rebuilds entries through Add, so loading raises one Add event per item.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml;
using System.Linq;
using System;

namespace elvezo.Services
{
    public class ObservableDictionary<TKey, TValue> :
        Dictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged, IXmlSerializable
    {
        public ObservableDictionary() { }
        public ObservableDictionary(int capacity) : base(capacity) { }
        public ObservableDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
        public ObservableDictionary(IDictionary<TKey, TValue> dictionary) : base(dictionary) { }
        public ObservableDictionary(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer) { }
        public ObservableDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) : base(dictionary, comparer) { }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Hides the base indexer; reading is unchanged, and writing decides between a Replace and
        /// an Add notification.
        /// </summary>
        new public TValue this[TKey key]
        {
            get => base[key];
            set
            {
                // The lookup must run before the assignment, otherwise the old value is lost and
                // every write would look like an add. When the key is absent, oldValue is
                // default(TValue) and oldItem is built but never sent.
                var oldExists = TryGetValue(key, out var oldValue);
                var oldItem = new KeyValuePair<TKey, TValue>(key, oldValue);

                base[key] = value;

                var newItem = new KeyValuePair<TKey, TValue>(key, value);

                // Replacing a value leaves Count unchanged, so only the Add branch also raises
                // PropertyChanged. The index is the key's position in the current key enumeration,
                // found by copying all keys to a list on each write.
                if (oldExists)
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Replace, newItem, oldItem, Keys.ToList().IndexOf(key)));
                else
                {
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add, newItem, Keys.ToList().IndexOf(key)));
                    OnPropertyChanged(new PropertyChangedEventArgs("Count"));
                }
            }
        }

        /// <summary>
        /// Unlike Dictionary.Add, a key that is already present is ignored without an exception and
        /// without any event, so the first value wins; ReadXml goes through here, so duplicate keys
        /// in XML keep their first value.
        /// </summary>
        new public void Add(TKey key, TValue value)
        {
            if (!ContainsKey(key))
            {
                var newItem = new KeyValuePair<TKey, TValue>(key, value);
                base.Add(key, value);
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add, newItem, Keys.ToList().IndexOf(key)));
                OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            }
        }

        /// <summary>
        /// Returns false and raises nothing for a missing key; otherwise the removed pair is
        /// captured before base.Remove so the Remove event can carry it.
        /// </summary>
        new public bool Remove(TKey key)
        {
            if (!TryGetValue(key, out var value))
                return false;

            var oldItem = new KeyValuePair<TKey, TValue>(key, this[key]);
            var result = base.Remove(key);
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(
                NotifyCollectionChangedAction.Remove, oldItem, Keys.ToList().IndexOf(key)));
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));

            return result;
        }

        /// <summary>
        /// Always raises Reset and a Count change, even when the dictionary was already empty.
        /// </summary>
        new public void Clear()
        {
            base.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        }

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e) =>
            CollectionChanged?.Invoke(this, e);

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e) =>
            PropertyChanged?.Invoke(this, e);

        #region IXmlSerializable Members
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Expects the reader at the wrapper element. Item elements are read while the next node is
        /// an item start tag, each holding a key element and a value element whose content the two
        /// XmlSerializers decode; the wrapper's end tag is consumed after the loop.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader.IsEmptyElement) return;

            var keySerializer = new XmlSerializer(typeof(TKey), typeof(TKey).GetNestedTypes());
            var valueSerializer = new XmlSerializer(typeof(TValue), typeof(TKey).GetNestedTypes());

            reader.ReadStartElement();

            while (reader.IsStartElement(itemTag))
            {
                reader.ReadStartElement(itemTag);

                reader.ReadStartElement(keyTag);
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement(valueTag);
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadEndElement();

                this.Add(key, value);
            }

            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes one item element per entry in enumeration order, each with key and value
        /// children; unlike ReadXml, it emits no enclosing start or end tag of its own.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey), typeof(TKey).GetNestedTypes());
            var valueSerializer = new XmlSerializer(typeof(TValue), typeof(TKey).GetNestedTypes());
            
            foreach (var item in this)
            {
                writer.WriteStartElement(itemTag);

                writer.WriteStartElement(keyTag);
                keySerializer.Serialize(writer, item.Key);
                writer.WriteEndElement();

                writer.WriteStartElement(valueTag);
                valueSerializer.Serialize(writer, item.Value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// These public static fields are shared by all instances of the same closed generic type
        /// and read by both ReadXml and WriteXml, so changing one alters the element names for
        /// reading and writing alike.
        /// </summary>
        public static string itemTag = "item";
        public static string keyTag = "key";
        public static string valueTag = "value";

        #endregion
    }
}
