namespace Seldevel.Common
{
    using System;

    /// <summary>
    /// 表示可序列化的属性。
    /// </summary>
    public class SerializableSetting : Attribute
    {
        /// <summary>
        /// 默认的 <see cref="string"/> 类型的值
        /// </summary>
        public string DefaultValue;

        /// <summary>
        /// 使用默认值初始化序列化属性。
        /// </summary>
        /// <param name="defaultValue">属性的默认值。</param>
        public SerializableSetting(string defaultValue) { DefaultValue = defaultValue; }

        /// <summary>
        /// Leaves DefaultValue null.
        /// </summary>
        public SerializableSetting() { }
    }
}
