using System;
using System.Diagnostics;

namespace TorreRel.Databases
{
    /// <summary>
    /// Stands in for System.Diagnostics.Contracts.Contract in this assembly with the runtime effect
    /// of Code Contracts' rewriter, which this build does not run: Requires&lt;TException&gt;
    /// throws TException when its condition is false. The other members do what they do in a
    /// build without the rewriter: they compile away, or return their argument or a default.
    /// </summary>
    internal static class Contract
    {
        public static void Requires<TException>(bool condition) where TException : Exception
        {
            Requires<TException>(condition, "Precondition failed");
        }

        public static void Requires<TException>(bool condition, string message) where TException : Exception
        {
            if(!condition)
                throw (TException)Activator.CreateInstance(typeof(TException), message);
        }

        [Conditional("CONTRACTS_FULL")]
        public static void Requires(bool condition) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Ensures(bool condition) { }

        [Conditional("DEBUG"), Conditional("CONTRACTS_FULL")]
        public static void Assert(bool condition)
        {
            Debug.Assert(condition);
        }

        [Conditional("DEBUG"), Conditional("CONTRACTS_FULL")]
        public static void Assume(bool condition)
        {
            Debug.Assert(condition);
        }

        public static T Result<T>()
        {
            return default(T);
        }

        public static T OldValue<T>(T value)
        {
            return value;
        }
    }
}
