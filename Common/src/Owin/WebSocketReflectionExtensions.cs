/*
 * Reaches private members of a WebSocket's inner stream and of its read and write event-argument
 * objects by reflection. Callers use it to test for pending native operations, end them forcibly
 * and tear down the inner stream. Init looks up every field and method once, by name, from the
 * first WebSocket it is given. It caches them in static fields, and all later calls reuse those
 * fields for any socket. Each helper calls Init if needed, fetches the inner stream, picks the
 * read event args for 'r' or the write event args for any other char, then reads or invokes the
 * cached member. Only IsPendingOperation and IsDuplexStreamCleanedUp check for a missing inner
 * stream; the others expect a socket that has one.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Common.Owin
{
    internal static class WebSocketReflectionExtensions
    {
        /// <summary>
        /// Set once Init has run, whether or not the inner-stream field was found; while it is set,
        /// Init does nothing more.
        /// </summary>
        public static bool s_inited;

        public static FieldInfo s_innerStream;
        public static FieldInfo s_readEventArgs;
        public static FieldInfo s_writeEventArgs;

        public static MethodInfo s_freeOverlapped;
        public static MethodInfo s_initializeOverlapped;
        public static MethodInfo s_disposeDuplex;
        public static MethodInfo s_finishOperationFailure;

        public static FieldInfo s_dataChunks;
        public static FieldInfo s_operating;
        public static FieldInfo s_cleanedUp;
        public static FieldInfo s_overlapped;
        public static FieldInfo s_nativeOverlapped;

        public static void Init(WebSocket ws)
        {
            if (!s_inited)
            {
                // The field is looked up on the base type of the socket's runtime type; GetField
                // returns null when no field of that name exists there.
                s_innerStream = ws.GetType().BaseType.GetField("m_InnerStreamAsWebSocketStream", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (s_innerStream == null)
                {
                    // A managed WebSocket (not the HttpListener one) has no native operations to
                    // reach: none is ever pending, and Dispose cleans everything up.
                    s_inited = true;
                    return;
                }

                // The lookups below use the runtime types of objects read from this first socket,
                // so the cached members fit later sockets whose inner stream and event args have
                // those same types.
                object innerStream = s_innerStream.GetValue(ws);

                s_readEventArgs = innerStream.GetType().GetField("m_ReadEventArgs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                s_writeEventArgs = innerStream.GetType().GetField("m_WriteEventArgs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                s_cleanedUp = innerStream.GetType().GetField("m_CleanedUp", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                // Passing an empty parameter-type list selects the parameterless Dispose overload.
                s_disposeDuplex = innerStream.GetType().GetMethod("Dispose", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, Type.DefaultBinder, Type.EmptyTypes, Array.Empty<ParameterModifier>());

                // Every event-args member is found on the read args' type, and the write args
                // reuse the same cached members.
                object readEventArgs = s_readEventArgs.GetValue(innerStream);

                s_freeOverlapped = readEventArgs.GetType().GetMethod("FreeOverlapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, Type.DefaultBinder, new Type[] { typeof(bool) }, Array.Empty<ParameterModifier>());
                s_initializeOverlapped = readEventArgs.GetType().GetMethod("InitializeOverlapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, Type.DefaultBinder, Type.EmptyTypes, Array.Empty<ParameterModifier>());

                s_dataChunks = readEventArgs.GetType().GetField("m_DataChunks", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                s_operating = readEventArgs.GetType().GetField("m_Operating", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                s_overlapped = readEventArgs.GetType().GetField("m_Overlapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                s_nativeOverlapped = readEventArgs.GetType().GetField("m_PtrNativeOverlapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                s_finishOperationFailure = readEventArgs.GetType().GetMethod("FinishOperationFailure", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, Type.DefaultBinder, new Type[] { typeof(Exception), typeof(bool) }, Array.Empty<ParameterModifier>());

                s_inited = true;
            }
        }

        public static void FreeOverlappedRead(this WebSocket ws)
        {
            ws.FreeOverlapped('r');
        }

        public static void FreeOverlappedWrite(this WebSocket ws)
        {
            ws.FreeOverlapped('w');
        }

        /// <summary>
        /// Releases the chosen event args' overlapped state by invoking their
        /// FreeOverlapped(false), then sets the data-chunk, overlapped and native-overlapped fields
        /// to null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void FreeOverlapped(this WebSocket ws, char readWrite)
        {
            if (!s_inited)
            {
                Init(ws);
            }

            object innerStream = s_innerStream.GetValue(ws);
            object eventArgs = (readWrite == 'r' ? s_readEventArgs : s_writeEventArgs).GetValue(innerStream);
            s_freeOverlapped.Invoke(eventArgs, new object[] { false });

            // Nulling these after the free call leaves the event args with no reference to their
            // former chunk and overlapped objects.
            s_dataChunks.SetValue(eventArgs, null);
            s_overlapped.SetValue(eventArgs, null);
            s_nativeOverlapped.SetValue(eventArgs, null);
        }

        public static void InitializeOverlappedRead(this WebSocket ws)
        {
            ws.InitializeOverlapped('r');
        }

        public static void InitializeOverlappedWrite(this WebSocket ws)
        {
            ws.InitializeOverlapped('w');
        }

        /// <summary>
        /// Re-creates overlapped state on the chosen event args by invoking their parameterless
        /// InitializeOverlapped method.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitializeOverlapped(this WebSocket ws, char readWrite)
        {
            if (!s_inited)
            {
                Init(ws);
            }

            object innerStream = s_innerStream.GetValue(ws);
            object eventArgs = (readWrite == 'r' ? s_readEventArgs : s_writeEventArgs).GetValue(innerStream);

            s_initializeOverlapped.Invoke(eventArgs, null);
        }

        public static bool IsPendingOperationRead(this WebSocket ws)
        {
            return ws.IsPendingOperation('r');
        }

        public static bool IsPendingOperationWrite(this WebSocket ws)
        {
            return ws.IsPendingOperation('w');
        }

        /// <summary>
        /// Reports true only when the event args' operating field, unboxed as int, equals 1; any
        /// other value counts as no pending operation.
        /// </summary>
        public static bool IsPendingOperation(this WebSocket ws, char readWrite)
        {
            if (!s_inited)
            {
                Init(ws);
            }

            // Init leaves the inner-stream field null for a socket without one, so such a socket
            // never reports a pending operation.
            if (s_innerStream == null)
            {
                return false;
            }

            object innerStream = s_innerStream.GetValue(ws);
            object eventArgs = (readWrite == 'r' ? s_readEventArgs : s_writeEventArgs).GetValue(innerStream);

            return (int)s_operating.GetValue(eventArgs) == 1;
        }

        /// <summary>
        /// Returns true when the cleaned-up flag is nonzero, and also when the socket has no inner
        /// stream, so a caller that checks first never disposes an absent stream.
        /// </summary>
        public static bool IsDuplexStreamCleanedUp(this WebSocket ws)
        {
            if (!s_inited)
            {
                Init(ws);
            }

            if (s_innerStream == null)
            {
                return true;
            }

            object innerStream = s_innerStream.GetValue(ws);

            return (int)s_cleanedUp.GetValue(innerStream) != 0;
        }

        public static void DisposeDuplexStream(this WebSocket ws)
        {
            if (!s_inited)
            {
                Init(ws);
            }

            object innerStream = s_innerStream.GetValue(ws);

            // The Dispose call is skipped when the flag is already nonzero, so a stream marked as
            // cleaned up is not disposed again.
            if ((int)s_cleanedUp.GetValue(innerStream) == 0)
            {
                s_disposeDuplex.Invoke(innerStream, null);
            }
        }

        public static void FinishOperationRead(this WebSocket ws, int errorCode)
        {
            ws.FinishOperation('r', errorCode);
        }

        public static void FinishOperationWrite(this WebSocket ws, int errorCode)
        {
            ws.FinishOperation('w', errorCode);
        }

        /// <summary>
        /// Fails the chosen operation through FinishOperationFailure, passing an
        /// HttpListenerException built from errorCode and false as the second argument.
        /// </summary>
        private static void FinishOperation(this WebSocket ws, char readWrite, int errorCode)
        {
            if (!s_inited)
            {
                Init(ws);
            }

            object innerStream = s_innerStream.GetValue(ws);
            object eventArgs = (readWrite == 'r' ? s_readEventArgs : s_writeEventArgs).GetValue(innerStream);

            s_finishOperationFailure.Invoke(eventArgs, new object[] { new HttpListenerException(errorCode), false });
        }
    }
}
