using System.Collections.Generic;

namespace MitaVel
{
    /// <summary>
    /// Wraps one value so that two wrappers are equal when their values are (used by Except).
    /// </summary>
    public class Anonym<T>
    {
        public Anonym(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }

        public override bool Equals(object obj)
        {
            Anonym<T> other = obj as Anonym<T>;
            return other != null && EqualityComparer<T>.Default.Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            return Value == null ? 0 : EqualityComparer<T>.Default.GetHashCode(Value);
        }
    }
}
