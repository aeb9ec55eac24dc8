/*
 * Holds the static serial settings that HostConsole applies to each port it opens, and two helpers
 * that run a delegate with a time limit. Each helper runs the delegate asynchronously and waits on
 * its handle. It returns the delegate's result or rethrows its exception through EndInvoke. If the
 * wait runs out, it aborts the worker thread and throws TimeoutException.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Ralmevik.Host.HostSerialPort
{
    public class HostPort
    {
        /// <summary>
        /// threadToKill is set only once the delegate starts; if the time runs out before that,
        /// only the TimeoutException is thrown.
        /// </summary>
        public static T CallWithTimeout<T>(Func<T> func, int timeoutMilliseconds)
        {
            Thread threadToKill = null;
            Func<T> wrappedAction = () =>
            {
                threadToKill = Thread.CurrentThread;
                // A background thread does not keep the process alive if the call is still running
                // after the timeout.
                threadToKill.IsBackground = true;
                return func();
            };

            var result = wrappedAction.BeginInvoke(null, null);
            if (result.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
            {
                return wrappedAction.EndInvoke(result);
            }

            threadToKill?.Abort();
            throw new TimeoutException();
        }
        /// <summary>
        /// This is the same wait-and-abort logic for delegates that return nothing.
        /// </summary>
        public static void CallWithTimeout(Action action, int timeoutMilliseconds)
        {
            Thread threadToKill = null;
            Action wrappedAction = () =>
            {
                threadToKill = Thread.CurrentThread;
                threadToKill.IsBackground = true;
                action();
            };

            var result = wrappedAction.BeginInvoke(null, null);
            if (result.AsyncWaitHandle.WaitOne(timeoutMilliseconds))
            {
                wrappedAction.EndInvoke(result);
            }
            else
            {
                threadToKill?.Abort();
                throw new TimeoutException();
            }
        }
        
        public static StopBits StopBits { get; private set; } = StopBits.One;
        public static Parity Parity { get; private set; } = Parity.None;
        /// <summary>
        /// These give 921600 baud, 8 data bits, no parity and one stop bit; the private setters fix
        /// them.
        /// </summary>
        public static int BaudRate { get; private set; } = 921600;
        
        public static int DataBits { get; private set; } = 8;
        /// <summary>
        /// Wait a maximum this milliseconds for serial port to return result.
        /// </summary>
        public static int WaitMiniSecs { get; set; } = 210;      
        /// <summary>
        /// XOn/XOff handshaking is why HostWrite escapes the 0x11 and 0x13 bytes.
        /// </summary>
        public static Handshake Handshake { get; set; } = Handshake.XOnXOff;
        public static int ReadBufferSize { get; set; } = 100;
        public static int WriteBufferSize { get; set; } = 100;
    }
}
