/*
 * Keeps key/value pairs in a Dictionary for lookup and a parallel List of keys for order, so
 * enumeration, Keys, Values and index access all follow the order entries were added or inserted.
 * Each value is wrapped in a SatalliteData that also holds its current position in the list, which
 * lets IndexOf and Remove find a key's slot without searching. Insert and Remove renumber the
 * entries after the changed slot so each stored number stays equal to that key's index in the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace Agilent.CommandExpert.Common.Collections
{
    // Maintains a list of items in the order it’s given us
    public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        // private sub class for collection use only
        private class SatalliteData<T> : IEquatable<SatalliteData<T>>
        {
            public SatalliteData(T value, int number)
            {
                Value = value;
                Number = number;
            }

            public T Value { get; private set; }
            /// <summary>
            /// Number is the key's current index in _list and the only part that changes later;
            /// Insert and Remove rewrite it when entries shift.
            /// </summary>
            public int Number { get; set; }

            public override bool Equals(object obj)
            {
                var other = obj as SatalliteData<T>;
                if (other != null)
                {
                    return this.Equals(other);
                }
                // Any object that is not a SatalliteData of the same type falls back to reference
                // equality.
                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                // Combines position and value hash, so two entries that are equal (same Number and
                // value) hash alike.
                return Number + Value.GetHashCode();
            }

            public bool Equals(SatalliteData<T> other)
            {
                // Equal only when both position and value match; the outer Contains relies on this
                // by copying the stored number into its probe.
                if (this.Number == other.Number)
                {
                    return EqualityComparer<T>.Default.Equals(this.Value, other.Value);
                }
                return false;
            }
        }

        // use this in place of underlying enumerator of dictionary
        private class OrderedDictionaryEnumerator : IEnumerator<KeyValuePair<TKey, TValue>>
        {
            /// <summary>
            /// Starts before the first key, so the first MoveNext lands on index 0.
            /// </summary>
            private int index = -1;
            private List<TKey> _list;
            private Dictionary<TKey, SatalliteData<TValue>> _dictionary;
            public OrderedDictionaryEnumerator(List<TKey> list,Dictionary<TKey,SatalliteData<TValue>> dictionary)
            {
                _list = list;
                _dictionary = dictionary;
            }

            public KeyValuePair<TKey, TValue> Current
            {
                // Reads keys and values from the live collections passed in, not from a snapshot.
                get { return new KeyValuePair<TKey, TValue>(_list[index], _dictionary[_list[index]].Value);}
            }

            public void Dispose()
            {
                
            }

            object System.Collections.IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                // With two keys, calls return true at index 0 and 1, then false at 2.
                if (++index < _list.Count)
                {
                    return true;
                }
                return false;
            }

            public void Reset()
            {
                index = -1;
            }
        }

        /// <summary>
        /// Maps each key to its value plus its position in _list.
        /// </summary>
        private Dictionary<TKey, SatalliteData<TValue>> _dictionary = new Dictionary<TKey, SatalliteData<TValue>>();
        /// <summary>
        /// Holds keys in order; a key's index here must equal its stored Number.
        /// </summary>
        private List<TKey> _list = new List<TKey>();

        #region IDictionary<TKey,TValue> Members expanded

        public void Insert(int index, TKey key, TValue value)
        {
            // insert the new thing
            _dictionary.Add(key, new SatalliteData<TValue>(value, index));
            // The dictionary add comes first, so a duplicate key throws before the list changes.
            _list.Insert(index, key);
            // increment all the ints beyond that
            for (int i = index + 1; i < _list.Count; i++)
            {
                // Starts after index because the new entry already holds it; inserting x at 1 into
                // [a,b,c] gives [a,x,b,c] and renumbers b to 2 and c to 3.
                _dictionary[_list[i]].Number = i;
            }
        }

        public IList<TKey> Keys
        {
            get { return _list; }
        }

        public int IndexOf(TKey key)
        {
            // Reads the stored position instead of searching the list; a missing key throws from
            // the dictionary lookup.
            return _dictionary[key].Number;
        }
        #endregion

        #region IDictionary<TKey,TValue> Members

        public void Add(TKey key, TValue value)
        {
            // The position is the current count, which is the end of the list.
            var sat = new SatalliteData<TValue>(value, _list.Count);
            _dictionary.Add(key, sat);
            _list.Add(key);
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }

        ICollection<TKey> IDictionary<TKey, TValue>.Keys
        {
            get { return _list ; }
        }

        public bool Remove(TKey key)
        {
            if (ContainsKey(key))
            {
                // Read before removal so the list slot can be dropped directly.
                int number = _dictionary[key].Number;
                _dictionary.Remove(key);

                _list.RemoveAt(number);
                // decrement all the ints beyond that
                for (int i = number; i < _list.Count; i++)
                {
                    // Starts at the removed slot because the next key has moved into it; removing
                    // b from [a,b,c] renumbers c from 2 to 1.
                    _dictionary[_list[i]].Number = i;
                }
                return true;
            }
            return false;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if(ContainsKey(key))
            {
                value = _dictionary[key].Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        public ICollection<TValue> Values
        {
            get
            {
                // Builds a new list on each call, with values in key order.
                List<TValue> vals = new List<TValue>();
                for (int i = 0; i < _list.Count; i++)
                {
                    vals.Add(_dictionary[_list[i]].Value);
                }
                return vals;
            }
        }
        /// <summary>
        /// Specialized method to retrieve based on item.
        /// Not in interface because it may be ambiguous with an int-based key
        /// </summary>
        public TValue GetValue(int index)
        {
            // Index is a list position, so an out-of-range value throws from the list.
            return _dictionary[_list[index]].Value;
        }

        public TKey GetKey(int index)
        {
            return _list[index];
        }

        public TValue this[TKey key]
        {
            get { return _dictionary[key].Value; }
            set
            {
                if (_dictionary.ContainsKey(key))
                {
                    // Replacing an existing key keeps its stored position, so order does not
                    // change; a new key is appended through Add.
                    _dictionary[key] = new SatalliteData<TValue>(value, _dictionary[key].Number);
                }
                else
                {
                    Add(key, value);
                }
            }
        }
        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> Members

        void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
        {
            this.Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _dictionary.Clear();
            _list.Clear();
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
        {
            if (ContainsKey(item.Key))
            {
                int number = _dictionary[item.Key].Number;
                // The probe copies the stored number, so the match depends only on whether the
                // stored value equals item.Value.
                return _dictionary.Contains(new KeyValuePair<TKey, SatalliteData<TValue>>(item.Key,
                    new SatalliteData<TValue>(item.Value, number)));
            }
            return false;
        }

        void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            for (int i = 0; i < _list.Count; i++)
            {
                // Writes pairs in list order starting at arrayIndex.
                array[arrayIndex + i] = new KeyValuePair<TKey, TValue>(_list[i], _dictionary[_list[i]].Value);
            }
        }

        public int Count
        {
            // Uses the list count, which matches the dictionary while both are changed together.
            get { return _list.Count; }
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only when the stored value also equals item.Value.
            if (_dictionary.ContainsKey(item.Key) && 
                EqualityComparer<TValue>.Default.Equals(_dictionary[item.Key].Value, item.Value))
            {
                return Remove(item.Key);
            }
            return false;
        }
        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            // Returns the ordered enumerator instead of the dictionary's own, whose order does not
            // follow the list.
            return new OrderedDictionaryEnumerator(_list, _dictionary);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new OrderedDictionaryEnumerator(_list,_dictionary);
        }

        #endregion
    }
}
