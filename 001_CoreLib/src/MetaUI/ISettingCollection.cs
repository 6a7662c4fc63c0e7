namespace MetaUI
{
    using System.Collections;

    /// <summary>
    /// Settings collections allow a user to define a setting has multiple settings, but each of these settings is an object that could represent anything.
    /// </summary>
    public interface ISettingCollection
    {
        /// <summary>
        /// The name of the root element. Typically (here) has no usage.
        /// </summary>
        string ElementName { get; }

        /// <summary>
        /// Deletes all items in this collection
        /// </summary>
        void Clear();

        /// <summary>
        /// Creates a new object, and inserts it (as a clone) into the collection.
        /// </summary>
        void Insert(object item);

        /// <summary>
        /// Creates a new empty object and returns it. For serialization/deserialization purposes. It does not need to be inserted into the collection. It doesn't need to be used either.
        /// </summary>
        object CreateElement();

        /// <summary>
        /// A standard IEnumerator which allows foreach calls to enumerate this collection.
        /// </summary>
        IEnumerator GetEnumerator();
    }
}
