/*
 * Builds compiled delegates that read or write a member of T without reflection on each call.
 * Property accessors are built as expression trees that box the value to object and convert it
 * back, and field accessors are emitted as IL in a DynamicMethod, including one that returns a
 * reference to an instance field. Each call compiles or emits anew, so a delegate is worth
 * creating once and reusing.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;

namespace ZalvaNor.Serialization
{
    public static class GetSetUtil
    {
        /// <summary>
        /// The lambda parameter is typed as the property's declaring type, and the getter result is
        /// boxed to object.
        /// </summary>
        public static Func<T, object> CreateGetter<T>(PropertyInfo propertyInfo)
        {
            Type type = propertyInfo.DeclaringType;
            MethodInfo method = propertyInfo.GetGetMethod();

            ParameterExpression obj = Expression.Parameter(type, "t");

            return Expression.Lambda<Func<T, object>>(
                Expression.Convert(
                    Expression.Call(obj, method),
                    typeof(object)
                ),
                obj
            ).Compile();
        }

        /// <summary>
        /// The object argument is converted to the property type inside the delegate, so a value of
        /// another type throws InvalidCastException when the setter is called, and null for a
        /// value-type property throws NullReferenceException.
        /// </summary>
        public static Action<T, object> CreateSetter<T>(PropertyInfo propertyInfo)
        {
            Type type = propertyInfo.DeclaringType;
            MethodInfo method = propertyInfo.GetSetMethod();

            ParameterExpression obj = Expression.Parameter(type, "t");
            ParameterExpression param = Expression.Parameter(typeof(object), "p");

            return Expression.Lambda<Action<T, object>>(
                Expression.Call(
                    obj,
                    method,
                    Expression.Convert(param, propertyInfo.PropertyType)
                ),
                obj, param
            ).Compile();
        }

        public static Func<T, V> CreateGetter<T, V>(FieldInfo fieldInfo)
        {
            if (fieldInfo == null)
                throw new ArgumentNullException("fieldInfo");
            string methodName = fieldInfo.ReflectedType.FullName + ".get_" + fieldInfo.Name;
            // Passing true skips visibility checks, so non-public fields can be read as well; for
            // a static field the argument is never loaded.
            DynamicMethod getterMethod = new DynamicMethod(methodName, typeof(V), new Type[] { typeof(T) }, true);
            ILGenerator gen = getterMethod.GetILGenerator();
            if (fieldInfo.IsStatic)
            {
                gen.Emit(OpCodes.Ldsfld, fieldInfo);
            }
            else
            {
                gen.Emit(OpCodes.Ldarg_0);
                gen.Emit(OpCodes.Ldfld, fieldInfo);
            }
            gen.Emit(OpCodes.Ret);
            return (Func<T, V>)getterMethod.CreateDelegate(typeof(Func<T, V>));
        }

        public static Action<T, V> CreateSetter<T, V>(FieldInfo fieldInfo)
        {
            if (fieldInfo == null)
                throw new ArgumentNullException("fieldInfo");
            string methodName = fieldInfo.ReflectedType.FullName + ".set_" + fieldInfo.Name;
            // Argument 0 is the target object and argument 1 the new value; a static field uses
            // only the value.
            DynamicMethod setterMethod = new DynamicMethod(methodName, null, new Type[] { typeof(T), typeof(V) }, true);
            ILGenerator gen = setterMethod.GetILGenerator();
            if (fieldInfo.IsStatic)
            {
                gen.Emit(OpCodes.Ldarg_1);
                gen.Emit(OpCodes.Stsfld, fieldInfo);
            }
            else
            {
                gen.Emit(OpCodes.Ldarg_0);
                gen.Emit(OpCodes.Ldarg_1);
                gen.Emit(OpCodes.Stfld, fieldInfo);
            }
            gen.Emit(OpCodes.Ret);
            return (Action<T, V>)setterMethod.CreateDelegate(typeof(Action<T, V>));
        }

        public static RefGetter<T, V> CreateRefGetter<T, V>(FieldInfo fieldInfo)
        {
            if (fieldInfo == null)
                throw new ArgumentNullException("fieldInfo");
            // Using typeof(T) as the owner, together with skipped visibility checks, lets the
            // method reach T's non-public fields.
            DynamicMethod method = new DynamicMethod("__refget_" + typeof(T).Name + "_fi_" + fieldInfo.Name, typeof(V), new Type[] { typeof(T) }, typeof(T), true);
            // The constructor is given V as the return type, then its private _returnType field is
            // overwritten with V's by-ref type, so the address that Ldflda loads below is returned
            // as a ref to the field; writing through that ref changes the object's field.
            method.GetType().GetField("_returnType", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(method, typeof(V).MakeByRefType());

            ILGenerator gen = method.GetILGenerator();

            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldflda, fieldInfo);
            gen.Emit(OpCodes.Ret);

            return (RefGetter<T, V>)method.CreateDelegate(typeof(RefGetter<T, V>));
        }

        /// <summary>
        /// Delegate shape for CreateRefGetter: it returns a reference to storage inside obj rather
        /// than a copy.
        /// </summary>
        public delegate ref V RefGetter<T, V>(T obj);
    }
}
