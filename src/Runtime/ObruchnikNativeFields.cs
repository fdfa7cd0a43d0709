/*
 * Builds typed delegates that read or write a named instance field, or call a parameterless void
 * method, including non-public members. Each factory looks the member up once and checks its exact
 * signature. It then emits a tiny dynamic method and returns a delegate to keep, so per-call
 * reflection is avoided. Lookup failures throw when the delegate is created, not when it is
 * invoked.
 */
using System.Security.Cryptography;
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Obruchnik.Runtime
{
    public static class ObruchnikNativeFields
    {
        /// <summary>
        /// The field type must equal V exactly; a base or derived type still throws
        /// MissingFieldException.
        /// </summary>
        static FieldInfo Field<T, V>(string name)
        {
            var f = typeof(T).GetField(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(V))
                throw new MissingFieldException(typeof(T).FullName, name);
            return f;
        }
        public static Func<T, V> Reader<T, V>(string name)
        {
            var f = Field<T, V>(name);
            // Owning the method by this type with skipVisibility set lets the IL touch private
            // members of T.
            var method = new DynamicMethod("Obruchnik.Read." + name, typeof(V),
                new Type[] { typeof(T) }, typeof(ObruchnikNativeFields), true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, f);
            il.Emit(OpCodes.Ret);
            return (Func<T, V>)method.CreateDelegate(typeof(Func<T, V>));
        }
        public static Action<T, V> Writer<T, V>(string name)
        {
            var f = Field<T, V>(name);
            var method = new DynamicMethod("Obruchnik.Write." + name, typeof(void),
                new Type[] { typeof(T), typeof(V) }, typeof(ObruchnikNativeFields), true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, f);
            il.Emit(OpCodes.Ret);
            return (Action<T, V>)method.CreateDelegate(typeof(Action<T, V>));
        }
        /// <summary>
        /// Accepts only instance methods with no parameters and a void return. The emitted call
        /// opcode invokes exactly the method found on T, without virtual dispatch.
        /// </summary>
        public static Action<T> Method<T>(string name)
        {
            var m = typeof(T).GetMethod(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (m == null || m.ReturnType != typeof(void))
                throw new MissingMethodException(typeof(T).FullName, name);
            var method = new DynamicMethod("Obruchnik.Call." + name, typeof(void),
                new Type[] { typeof(T) }, typeof(ObruchnikNativeFields), true);
            var il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, m);
            il.Emit(OpCodes.Ret);
            return (Action<T>)method.CreateDelegate(typeof(Action<T>));
        }
    }
}
