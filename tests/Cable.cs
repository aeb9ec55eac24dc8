using Ralmevik.Host.HostSerialPort;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

// HostIO is one shared instance and DUMP_BURST_SIZE is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralmevik.Host.Tests
{
    /// <summary>
    /// A virtual serial cable made by socat: Host is the end the library opens, Device the far
    /// end, served by the device stand-in once StartDevice is called.
    /// </summary>
    public sealed class Cable : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private Process device;

        public string Host => Path.Combine(this.folder, "host");
        public string Device => Path.Combine(this.folder, "device");

        public Cable()
        {
            Directory.CreateDirectory(this.folder);
            this.socat = Process.Start("socat", $"pty,raw,echo=0,link={this.Host} pty,raw,echo=0,link={this.Device}");

            while (!File.Exists(this.Host) || !File.Exists(this.Device))
            {
                Thread.Sleep(10);
            }
        }

        public void StartDevice()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Device.exe");
            this.device = Process.Start(new ProcessStartInfo("mono", $"{exe} {this.Device}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The stand-in prints a line once its end of the cable is open.
            this.device.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Opens an end of the cable with the HostPort timeouts and handshake.
        /// </summary>
        public static SerialPort Open(string path)
        {
            var serialPort = new SerialPort(path)
            {
                ReadTimeout = HostPort.WaitMiniSecs,
                WriteTimeout = HostPort.WaitMiniSecs,
                Handshake = HostPort.Handshake
            };
            serialPort.Open();
            return serialPort;
        }

        public void Dispose()
        {
            this.device?.Kill();
            this.device?.WaitForExit();
            this.socat.Kill();
            this.socat.WaitForExit();
            Directory.Delete(this.folder, true);
        }
    }
}
