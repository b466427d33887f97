using System;
using System.Buffers;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace QuaviLin.Detections
{
    internal static partial class Analyse
    {
        private static partial Regex RegexVidPid() => System.Text.RegularExpressions.Generated.UsbIdRegex.Instance;
    }
}

namespace System.Text.RegularExpressions.Generated
{
    using P = RegexRuntime;

    /// <summary>Regex extracting the vendor id and the optional product id of a USB device.</summary>
    [GeneratedCode("System.Text.RegularExpressions.Generator", "10.0.15.3008")]
    internal sealed class UsbIdRegex : Regex
    {
        /// <summary>
        /// Cached, thread-safe singleton instance.
        /// </summary>
        internal static readonly UsbIdRegex Instance = new UsbIdRegex();

        /// <summary>Initializes the instance.</summary>
        private UsbIdRegex()
        {
            pattern = "VID_([0-9A-F]{4})(?:&PID_([0-9A-F]{4}))?";
            roptions = RegexOptions.None;
            Regex.ValidateMatchTimeout(P.s_defaultTimeout);
            internalMatchTimeout = P.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 3;
            InitializeReferences();
        }

        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();
            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>net48 : le moteur appelle FindFirstChar puis Go depuis base.runtextpos.</summary>
                protected override bool FindFirstChar() => TryFindNextPossibleStartingPosition(runtext.AsSpan(0, runtextend));

                protected override void Go()
                {
                    TryMatchAtCurrentPosition(runtext.AsSpan(0, runtextend));
                    if (P.s_hasTimeout)
                    {
                        CheckTimeout();
                    }
                }

                // La pile de retour arrière grandit à la demande (StackPush).
                protected override void InitTrackCount() => runtrackcount = 2;

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if (pos <= inputSpan.Length - 8)
                    {
                        // The pattern is anchored by a literal string. Find the next occurrence.
                        int i = inputSpan.Slice(pos).IndexOf("VID_".AsSpan());

                        // If we find the literal, we're done.  Otherwise, this input doesn't contain a possible match.
                        if (i >= 0)
                        {
                            runtextpos = pos + i;
                            return true;
                        }
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at <c>base.runtextpos</c> is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int stackpos = 0;
                    int startingPos = pos;
                    int capture_starting_pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);
                    if (!slice.StartsWith("VID_")) { UncaptureUntil(0); return false; }
                    pos += 4;
                    slice = inputSpan.Slice(pos);
                    capture_starting_pos = pos;
                    if ((uint)slice.Length < 4 ||
                        !char.IsAsciiHexDigitUpper(slice[0]) ||
                        !char.IsAsciiHexDigitUpper(slice[1]) ||
                        !char.IsAsciiHexDigitUpper(slice[2]) ||
                        !char.IsAsciiHexDigitUpper(slice[3]))
                    {
                        UncaptureUntil(0);
                        return false;
                    }
                    pos += 4;
                    slice = inputSpan.Slice(pos);
                    Capture(1, capture_starting_pos, pos);
                    int stackBeforeLoop = stackpos;
                    int iteration = 0;
                    bool pidMatched = false;
                    while (true)
                    {
                        P.StackPush(ref runstack!, ref stackpos, Crawlpos(), pos);
                        iteration++;
                        if (!slice.StartsWith("&PID_")) { break; }
                        pos += 5;
                        slice = inputSpan.Slice(pos);
                        capture_starting_pos = pos;
                        if ((uint)slice.Length < 4 ||
                            !char.IsAsciiHexDigitUpper(slice[0]) ||
                            !char.IsAsciiHexDigitUpper(slice[1]) ||
                            !char.IsAsciiHexDigitUpper(slice[2]) ||
                            !char.IsAsciiHexDigitUpper(slice[3]))
                        {
                            break;
                        }
                        pos += 4;
                        slice = inputSpan.Slice(pos);
                        Capture(2, capture_starting_pos, pos);
                        pidMatched = true;
                        break;
                    }
                    if (!pidMatched)
                    {
                        // The optional PID group did not match: backtrack to the state before it.
                        if (--iteration < 0) { UncaptureUntil(0); return false; }
                        pos = runstack![--stackpos];
                        UncaptureUntil(runstack[--stackpos]);
                        slice = inputSpan.Slice(pos);
                    }
                    stackpos = stackBeforeLoop;
                    runtextpos = pos;
                    Capture(0, startingPos, pos);
                    return true;
                }

                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                private void UncaptureUntil(int capturePosition)
                {
                    while (Crawlpos() > capturePosition) Uncapture();
                }
            }
        }
    }
}
