using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions.Generated
{
    /// <summary>Helper methods and fields used by the generated regular expression implementation.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal static class RegexRuntime
    {
        /// <summary>Default timeout value set in the regular expression matching attribute, or InfiniteMatchTimeout if none was set.</summary>
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;
        /// <summary>Whether a match timeout was set in the regular expression matching attribute.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;

        /// <summary>Push <paramref name="arg0"/> and <paramref name="arg1"/> onto <paramref name="stack"/>.</summary>
        /// <param name="stack">Backtracking stack.</param>
        /// <param name="pos">Backtracking position in the stack.</param>
        /// <param name="arg0">First value to push onto the stack.</param>
        /// <param name="arg1">Second value to push onto the stack.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void StackPush(ref int[] stack, ref int pos, int arg0, int arg1)
        {
            int[] a = stack;
            int p = pos;
            if ((uint)(p + 1) < (uint)a.Length)
            {
                (a[p], a[p + 1]) = (arg0, arg1);
                pos = p + 2;
            }
            else
            {
                ResizeAndPushStackPair(ref stack, ref pos, arg0, arg1);
            }
        }

        /// <summary>
        /// A helper for <see cref="StackPush(ref int[], ref int, int, int)"/> that handles pushes requiring resizing the stack array.
        /// This is explicitly separated out to maximize influence on inlining decisions.
        /// </summary>
        /// <param name="stack">Backtracking stack.</param>
        /// <param name="pos">Backtracking position in the stack.</param>
        /// <param name="arg0">First value to push onto the stack.</param>
        /// <param name="arg1">Second value to push onto the stack.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ResizeAndPushStackPair(ref int[] stack, ref int pos, int arg0, int arg1)
        {
            Array.Resize(ref stack, (pos + 1) * 2);
            StackPush(ref stack, ref pos, arg0, arg1);
        }
    }
}
