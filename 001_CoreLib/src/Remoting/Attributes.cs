using System;

namespace Remoting
{
    /// <summary>
    /// How a [ConstructClass] type is built on the receiving side. The serializer treats every
    /// value alike; the names are kept because the contract classes are marked with them.
    /// </summary>
    public enum ConstructType
    {
        None, Default, Const, Surrogate, Mirror, KeepStringValue, Register, Property, Destructor, NewConstruct,
        currentData, RemotableType, Shared, Output, Singleton, RemotableForm, Passive, OneWay
    }

    /// <summary>Marks a class the deserializer may build (see ContractHelper.Init).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ConstructClassAttribute : Attribute
    {
        public ConstructClassAttribute(ConstructType type) { }
    }

    /// <summary>Marks an interface or enum that travels between the two processes.</summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Enum, Inherited = false)]
    public sealed class ContractAttribute : Attribute
    {
        public ContractAttribute(int version) { }
    }

    /// <summary>Numbers a contract property; the number is its key on the wire, never renumber.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MemberAttribute : Attribute
    {
        public MemberAttribute(int id) { }
    }

    /// <summary>A live server object of this class travels as an instance of the surrogate type,
    /// made by an implicit conversion declared on either type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HasSurrogateTypeAttribute : Attribute
    {
        public HasSurrogateTypeAttribute(Type surrogate) { Surrogate = surrogate; }
        public Type Surrogate { get; }
    }

    /// <summary>The marked parameterless method runs just before the object is serialized.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BeforeSerializeAttribute : Attribute { }

    /// <summary>The marked parameterless method runs just after the object is deserialized.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AfterDeserializeAttribute : Attribute { }
}

namespace Remoting.ComponentModel { internal static class Placeholder { } }
namespace Remoting.Data { internal static class Placeholder { } }
namespace Remoting.Collections { internal static class Placeholder { } }
