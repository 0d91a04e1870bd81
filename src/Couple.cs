/*
 * Holds two values of possibly different types as a read-only pair whose Equals, GetHashCode and
 * ToString are each computed from both fields.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Couple<T0, T1> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 first;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 second;

    [DebuggerHidden]
    public Couple(T0 first, T1 second) {
        this.first = first;
        this.second = second;
    }

    public T0 First() {
        return this.first;
    }

    public T1 Second() {
        return this.second;
    }

    [DebuggerHidden]
    public override bool Equals(object obj) {
        Couple<T0, T1> other = obj as Couple<T0, T1>;
        // True for the same instance, or for another Couple with identical type arguments whose
        // two fields match under the default comparers; null or any other type, including a
        // ValuePair, gives false.
        return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this.first, other.first) && EqualityComparer<T1>.Default.Equals(this.second, other.second));
    }

    [DebuggerHidden]
    public override int GetHashCode() {
        return (1548119916 + EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this.second);
    }

    [DebuggerHidden]
    public override string ToString() {
        string format = StringDecoder2.ResolveString(1901982245);
        T0 firstValue = this.first;
        // Null fields are passed on as null, which string.Format renders as empty text.
        object firstText = (firstValue != null) ? ((object)firstValue).ToString() : null;
        T1 secondValue = this.second;
        return string.Format((System.IFormatProvider)null, format, firstText, (secondValue != null) ? ((object)secondValue).ToString() : null);
    }
}
