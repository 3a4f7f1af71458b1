/*
 * Stand-in for the Windows Runtime metadata attributes and IStringable: plain attributes that
 * carry what they are given, so the components' declarations compile off Windows.
 */
using System;

namespace Windows.Foundation
{
    public interface IStringable
    {
        string ToString();
    }
}

namespace Windows.Foundation.Metadata
{
    public enum ThreadingModel { Both }
    public enum MarshalingType { Agile }

    public sealed class VersionAttribute(uint version) : Attribute { }
    public sealed class ActivatableAttribute(uint version) : Attribute { }
    public sealed class ThreadingAttribute(ThreadingModel model) : Attribute { }
    public sealed class MarshalingBehaviorAttribute(MarshalingType behavior) : Attribute { }
    public sealed class ExclusiveToAttribute(Type typeName) : Attribute { }
    public sealed class GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) : Attribute { }
}
