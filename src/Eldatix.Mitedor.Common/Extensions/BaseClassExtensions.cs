/*
 * Copies the writable public properties declared on a base type from one object onto another by
 * reflection, either into a newly constructed derived instance or into one that already exists.
 * Values are assigned as they are, so reference-typed properties end up shared between source and
 * target rather than cloned.
 */
using System.Reflection;

namespace Eldatix.Mitedor.Common.Extensions;

public static class BaseClassExtensions
{
    /// <summary>
    /// Initialize a derived class with the values from a base class
    /// </summary>
    public static T GetDerivedWithProperties<TBase, T>(this TBase baseClass) where T : TBase, new()
    {
        var subClass = new T();

	    // Only properties visible on TBase are copied, so members added by T keep whatever its
	    // parameterless constructor gave them, and properties without a setter are skipped.
	    foreach (var propertyInfo in typeof(TBase).GetProperties())
        {
            if (propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(subClass, propertyInfo.GetValue(baseClass));
            }
        }

        return subClass;
    }

    public static void CopyBaseProperties<T, TBase>(this T subclass, TBase baseClass) where T: TBase
    {
        foreach (var propertyInfo in typeof(TBase).GetProperties())
        {
            if (propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(subclass, propertyInfo.GetValue(baseClass));
            }
        }
    }
}
