/*
 * Stores an immutable pair of values of two possibly different types, with equality, hashing and
 * text formatting derived from both stored fields.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class ValuePair<T0, T1> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 first;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 second;

    [DebuggerHidden]
    public ValuePair(T0 first, T1 second) {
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
        ValuePair<T0, T1> other = obj as ValuePair<T0, T1>;
        // Matches only itself or another ValuePair of the same type arguments with both fields
        // equal by their default comparers; a Couple holding the same values is a different type
        // and never matches.
        return this == other || (other != null && EqualityComparer<T0>.Default.Equals(this.first, other.first) && EqualityComparer<T1>.Default.Equals(this.second, other.second));
    }

    [DebuggerHidden]
    public override int GetHashCode() {
        // Equal pairs hash alike because both parts come from the same default comparers that
        // Equals uses.
        return (-443566003 + EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this.second);
    }

    [DebuggerHidden]
    public override string ToString() {
        string format = StringDecoder2.ResolveString(1901982351);
        T0 firstValue = this.first;
        object firstText = (firstValue != null) ? ((object)firstValue).ToString() : null;
        T1 secondValue = this.second;
        return string.Format((System.IFormatProvider)null, format, firstText, (secondValue != null) ? ((object)secondValue).ToString() : null);
    }
}
