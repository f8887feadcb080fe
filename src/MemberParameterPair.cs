/*
 * Immutable generic pair of a member and a parameter with value equality, so it can serve as a
 * dictionary or set key. Equality and hashing both go through the default comparers of T0 and T1,
 * so the two always agree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

#region MemberParameterPair

internal sealed class MemberParameterPair<T0, T1> {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 member;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 parameter;

    [DebuggerHidden]
    public MemberParameterPair(T0 member, T1 parameter) {
        this.member = member;
        this.parameter = parameter;
    }

    public T0 Member {
        get { return this.member; }
    }

    public T1 Parameter {
        get { return this.parameter; }
    }

    [DebuggerHidden]
    public override bool Equals(object obj) {
        var item = obj as MemberParameterPair<T0, T1>;
        // With no operator overloaded, this is a reference check, so the same instance returns
        // true at once. Otherwise a null obj, or one of another type that fails the cast, yields
        // false.
        if(this != item) {
            if(item != null && EqualityComparer<T0>.Default.Equals(this.member, item.member) && EqualityComparer<T1>.Default.Equals(this.parameter, item.parameter))
                return true;
            return false;
        }
        return true;
    }

    [DebuggerHidden]
    public override int GetHashCode() {
        // Seed and multiplier are fixed constants. Unchecked lets the products wrap on overflow
        // instead of throwing, and a null component hashes to 0 through the default comparer.
        int hash = unchecked((-8220683) * -1521134295 + EqualityComparer<T0>.Default.GetHashCode(this.member));
        return unchecked(hash * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(this.parameter));
    }

    [DebuggerHidden]
    public override string ToString() {
        return string.Format(null, "{{ member = {0}, parameter = {1} }}", new object[2] { this.member == null ? null : this.member.ToString(), this.parameter == null ? null : this.parameter.ToString() });
    }
}

#endregion
