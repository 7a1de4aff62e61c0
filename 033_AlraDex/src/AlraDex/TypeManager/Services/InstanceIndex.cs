using System.Collections.Generic;

namespace AlraDex.TypeManager.Services
{
    /// <summary>
    /// Which listed type each instance has, and so how many instances each listed type has.
    /// Instances of types that are not listed are not kept.
    /// </summary>
    public class InstanceIndex
    {
        private readonly Dictionary<long, int> _counts = new Dictionary<long, int>();
        private readonly Dictionary<long, long> _typeOf = new Dictionary<long, long>();

        /// <summary>Null lists no type.</summary>
        public InstanceIndex(IEnumerable<long> types)
        {
            if (types == null) return;
            foreach (long type in types) AddType(type);
        }

        public int Count(long type) => _counts.TryGetValue(type, out int n) ? n : 0;

        /// <summary>True for an instance counted under a listed type.</summary>
        public bool Knows(long instance) => _typeOf.ContainsKey(instance);

        /// <summary>Whether giving the instance this type would change a count.</summary>
        public bool Changes(long instance, long type)
        {
            long now;
            bool known = _typeOf.TryGetValue(instance, out now);
            return _counts.ContainsKey(type) ? !known || now != type : known;
        }

        /// <summary>Counts the instance under its type; a type that is not listed drops it.</summary>
        public void Set(long instance, long type)
        {
            Remove(instance);
            if (!_counts.ContainsKey(type)) return;
            _typeOf[instance] = type;
            _counts[type]++;
        }

        public void Remove(long instance)
        {
            long type;
            if (!_typeOf.TryGetValue(instance, out type)) return;
            _typeOf.Remove(instance);
            _counts[type]--;
        }

        /// <summary>Lists the type; one already listed keeps its count.</summary>
        public void AddType(long type)
        {
            if (!_counts.ContainsKey(type)) _counts[type] = 0;
        }

        /// <summary>Drops the type and the instances counted under it.</summary>
        public void RemoveType(long type)
        {
            if (!_counts.Remove(type)) return;
            var gone = new List<long>();
            foreach (KeyValuePair<long, long> pair in _typeOf)
                if (pair.Value == type) gone.Add(pair.Key);
            foreach (long instance in gone) _typeOf.Remove(instance);
        }
    }
}
