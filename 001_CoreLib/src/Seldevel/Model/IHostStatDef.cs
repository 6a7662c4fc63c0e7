namespace Seldevel.Model
{
    using System;
    using Remoting;

    [Contract(1)]
    public interface IHostStatDef
    {
        [Member(1)]
        int StatDefID { get; set; }

        [Member(2)]
        string Name { get; set; }

        [Member(3)]
        TypeCode TypeCode { get; set; }

        [Member(4)]
        object DefaultValue { get; set; }

        [Member(5)]
        int RelativePosition { get; set; }
    }
}
