// Stand-in for the game's dictionary whose keys and values are also indexable lists (walked as Values[i]).
using System.Collections.Generic;

/// <summary>A dictionary whose keys and values are also kept as lists, in insertion order.</summary>
public class DictionaryExt<TKey, TValue>
{
    readonly Dictionary<TKey, TValue> m_dictionary = new Dictionary<TKey, TValue>();
    readonly List<TKey> m_keys = new List<TKey>();
    readonly List<TValue> m_values = new List<TValue>();

    /// <summary>Number of entries.</summary>
    public int Count => m_keys.Count;

    /// <summary>The values, in insertion order.</summary>
    public List<TValue> Values => m_values;

    /// <summary>The value under a key; setting adds or replaces.</summary>
    public TValue this[TKey _key]
    {
        get { return m_dictionary[_key]; }
        set
        {
            if (m_dictionary.ContainsKey(_key))
            {
                m_values[IndexOf(_key)] = value;
            }
            else
            {
                m_keys.Add(_key);
                m_values.Add(value);
            }
            m_dictionary[_key] = value;
        }
    }

    /// <summary>Adds an entry; throws when the key is present.</summary>
    public void Add(TKey _key, TValue _value)
    {
        m_dictionary.Add(_key, _value);
        m_keys.Add(_key);
        m_values.Add(_value);
    }

    /// <summary>Removes the entry under a key; false when there was none.</summary>
    public bool Remove(TKey _key)
    {
        if (!m_dictionary.ContainsKey(_key))
        {
            return false;
        }
        int index = IndexOf(_key);
        m_dictionary.Remove(_key);
        m_keys.RemoveAt(index);
        m_values.RemoveAt(index);
        return true;
    }

    public bool ContainsKey(TKey _key) => m_dictionary.ContainsKey(_key);

    public bool TryGetValue(TKey _key, out TValue _value) => m_dictionary.TryGetValue(_key, out _value);

    public void Clear()
    {
        m_dictionary.Clear();
        m_keys.Clear();
        m_values.Clear();
    }

    int IndexOf(TKey _key)
    {
        IEqualityComparer<TKey> comparer = m_dictionary.Comparer;
        for (int i = 0; i < m_keys.Count; i++)
        {
            if (comparer.Equals(m_keys[i], _key))
            {
                return i;
            }
        }
        return -1;
    }
}
