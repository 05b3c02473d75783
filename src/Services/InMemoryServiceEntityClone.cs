using System.Reflection;

namespace MelriVel.Services
{
    /// <summary>
    /// Shallow clone of an in-memory entity.
    ///
    /// A new instance is created and every public instance property that can be both read and written
    /// is copied from the source. Reference-typed property values are shared with the source.
    /// </summary>
    internal static class InMemoryServiceEntityClone
    {
        /// <summary>
        /// Copies every readable and writable public instance property onto a new instance.
        /// </summary>
        public static T Clone<T>(T source) where T : class, new()
        {
            // The new() constraint creates the copy through the parameterless constructor, so any
            // field it sets stays unless a property overwrites it.
            T clone = new();

            foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Get-only and set-only properties are skipped; values held only in fields or
                // non-public setters are not copied.
                if (!property.CanRead || !property.CanWrite)
                {
                    continue;
                }

                // Reference values are assigned, not copied, so the clone and the source share the
                // same collections and objects.
                property.SetValue(clone, property.GetValue(source));
            }

            return clone;
        }
    }
}
