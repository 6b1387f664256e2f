/*
 * Gives the tests reflection access to the indicator's nested types by name. T resolves a nested
 * type, or the outer indicator type for an empty name. New picks a matching constructor, and Call
 * and CallStatic go through Invoke, which picks the one method overload that fits. Get and Set try
 * a field first and then a property.
 */
using System;
using System.Linq;
using System.Reflection;
using NinjaTrader.NinjaScript.Indicators;

namespace AKFlowBook.Tests
{
    // Reflection access to the indicator's private nested classes (they run here; the outer class does not: WPF).
    internal static class R
    {
        /// <summary>
        /// The flags cover instance and static members of any visibility, so private nested types,
        /// constructors, methods and fields all resolve through this one set.
        /// </summary>
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static Type T(string nestedName)
        {
            Type outer = typeof(AKTradeCoreSharedBus).Assembly.GetType("NinjaTrader.NinjaScript.Indicators.RENMETO_MBO_PRO_V5_6I_817_TRADE_CORE_CONNECTED", true);
            // An empty name returns the outer type, which CallStatic uses for the indicator's
            // static helpers. An unknown nested name throws ArgumentException carrying that name.
            return nestedName.Length == 0 ? outer : outer.GetNestedType(nestedName, All) ?? throw new ArgumentException(nestedName);
        }

        public static object New(string nestedName, params object[] ctorArgs)
        {
            return Activator.CreateInstance(T(nestedName), All, null, ctorArgs, null);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return Invoke(target.GetType(), target, method, args);
        }

        public static object CallStatic(string nestedOrEmptyForOuter, string method, params object[] args)
        {
            return Invoke(T(nestedOrEmptyForOuter), null, method, args);
        }

        private static object Invoke(Type type, object target, string method, object[] args)
        {
            // Single throws unless exactly one method matches by name, argument count and argument
            // types. A null argument matches any parameter, and by-ref parameters skip the check.
            // A boxed int does not match a double parameter, which is why tests pass literals such
            // as 10.0 or 5L.
            MethodInfo m = type.GetMethods(All).Single(x => x.Name == method && x.GetParameters().Length == args.Length
                && x.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a) || p.ParameterType.IsByRef).All(ok => ok));
            // Unwrapping TargetInvocationException lets assertions see the invoked method's own
            // exception type.
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static object Get(object target, string name)
        {
            Type t = target.GetType();
            FieldInfo f = t.GetField(name, All);
            // If the name is neither a field nor a property, GetProperty returns null and the call
            // throws NullReferenceException.
            return f != null ? f.GetValue(target) : t.GetProperty(name, All).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            Type t = target.GetType();
            FieldInfo f = t.GetField(name, All);
            if (f != null) f.SetValue(target, value); else t.GetProperty(name, All).SetValue(target, value);
        }
    }
}
