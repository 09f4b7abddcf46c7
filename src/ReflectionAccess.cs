/*
 * Reads a named instance field, public or not, via reflection, and yields null if the target is
 * null, the runtime type lacks the field, or the value isn't a T.
 */
using System.Reflection;

namespace NDIRSensorUpgradeHost
{
    internal static class ReflectionAccess
    {
        public static T GetField<T>(object target, string name) where T : class
        {
            if (target == null)
            {
                return default(T);
            }

            FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
            {
                return default(T);
            }

            return field.GetValue(target) as T;
        }
    }
}
