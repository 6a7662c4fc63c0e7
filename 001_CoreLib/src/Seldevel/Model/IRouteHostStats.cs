namespace Seldevel.Model
{
    using System;
    using CoreLib;
    using Remoting;

    [Contract(1)]
    public interface IRouteHostStats
    {
        [Member(1)]
        int[] RouteHosts { get; set; }

        [Member(2)]
        IRouteHostStat[] Stats { get; set; }

        void SetStatDefs(StoreSite statDefs);
    }

    [Contract(1)]
    public interface IRouteHostStat
    {
        [Member(1)]
        int HostID { get; set; }

        [Member(2)]
        WindowTable HostStatusMode { get; set; }

        [Member(3)]
        DateTime RangeStart { get; set; }

        [Member(4)]
        DateTime RangeEnd { get; set; }

        [Member(5)]
        byte[] StatValues { get; set; }

        /// <summary>
        /// Not sent: the receiver sets its own definitions.
        /// </summary>
        StoreSite StatDefs { get; set; }

        T GetValue<T>(DeploymentDictionary<T> columnType, T defaultValue = default(T));
        T GetValue<T>(IHostStatDef columnType, T defaultValue = default(T));
        void SetValue<T>(DeploymentDictionary<T> columnType, T value);
        void SetValue(IHostStatDef columnType, object value);
        object this[IHostStatDef ColumnType] { get; set; }
        void ClearStats();
        object LoadPackage();
    }
}
