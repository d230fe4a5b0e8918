/*
 * Stand-in for the device that s19FileUpgrade upgrades; it is not the device's firmware. A Modbus
 * TCP server on the loopback address (function 3 and 16) over one register table, with an
 * in-memory file system. A block written at register 7999 is decoded as a command in the layout
 * of src/Commands.cs (code, device address, payload byte count, payload high byte first) and the
 * reply is written from register 8019 on. Start: dotnet run --project stubs/DeviceStandIn [port]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class DeviceFile
    {
        /// <summary>
        /// Written bytes by address, so blocks written after a seek keep their addresses.
        /// </summary>
        public SortedDictionary<uint, byte> Data = new SortedDictionary<uint, byte>();
        public Dictionary<byte, string> Attributes = new Dictionary<byte, string>();
    }

    public class StandInDevice
    {
        private const byte LABEL_MAPPING = 0, LABEL_SANITY = 1, LABEL_INTEGRITY = 2, LABEL_VERSION = 12;
        private class Handle
        {
            public DeviceFile File;
            public uint Position;
        }

        public Dictionary<string, DeviceFile> Files = new Dictionary<string, DeviceFile>();
        public bool BootMode;
        public int Port;
        /// <summary>
        /// The status that a package reports once it has stopped executing; 0 is finished.
        /// </summary>
        public int PackageStatus;
        private Dictionary<int, Handle> mHandles = new Dictionary<int, Handle>();
        private int mNextId = 1;
        private int mPackagePolls = -1;
        private ushort[] mRegisters = new ushort[65536];
        private TcpListener mListener;
        private TcpClient mClient;

        public static void Main(string[] args)
        {
            StandInDevice device = new StandInDevice();
            device.Start(args.Length > 0 ? int.Parse(args[0]) : 1502);
            Console.WriteLine("Device stand-in listening on 127.0.0.1:" + device.Port + " (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Port 0 takes a free port, which Port then holds.
        /// </summary>
        public void Start(int port)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
            mClient?.Close();
        }

        public bool IsOpen(int fileId)
        {
            lock (this)
            {
                return mHandles.ContainsKey(fileId);
            }
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (mClient = mListener.AcceptTcpClient())
                    {
                        ServeClient(mClient.GetStream());
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void ServeClient(NetworkStream stream)
        {
            byte[] header = new byte[7];
            while (stream.ReadAtLeast(header, 7, false) == 7)
            {
                byte[] pdu = new byte[((header[4] << 8) | header[5]) - 1];
                stream.ReadExactly(pdu, 0, pdu.Length);
                byte[] reply;
                lock (this)
                {
                    reply = HandlePdu(pdu);
                }
                byte[] frame = new byte[7 + reply.Length];
                Array.Copy(header, frame, 4);
                frame[4] = (byte)((reply.Length + 1) >> 8);
                frame[5] = (byte)(reply.Length + 1);
                frame[6] = header[6];
                Array.Copy(reply, 0, frame, 7, reply.Length);
                stream.Write(frame, 0, frame.Length);
            }
        }

        private byte[] HandlePdu(byte[] pdu)
        {
            int start = (pdu[1] << 8) | pdu[2];
            int quantity = (pdu[3] << 8) | pdu[4];
            if (pdu[0] == 3)
            {
                byte[] reply = new byte[2 + quantity * 2];
                reply[0] = 3;
                reply[1] = (byte)(quantity * 2);
                for (int k = 0; k < quantity; k++)
                {
                    reply[2 + k * 2] = (byte)(mRegisters[start + k] >> 8);
                    reply[3 + k * 2] = (byte)mRegisters[start + k];
                }
                return reply;
            }
            if (pdu[0] == 16)
            {
                for (int k = 0; k < quantity; k++)
                {
                    mRegisters[start + k] = (ushort)((pdu[6 + k * 2] << 8) | pdu[7 + k * 2]);
                }
                if (start == 7999)
                {
                    HandleCommand();
                }
                return pdu.Take(5).ToArray();
            }
            return new byte[] { (byte)(pdu[0] | 0x80), 1 };
        }

        private void HandleCommand()
        {
            int code = mRegisters[7999];
            byte[] payload = new byte[mRegisters[8001]];
            for (int k = 0; k < payload.Length; k++)
            {
                ushort reg = mRegisters[8002 + k / 2];
                payload[k] = (byte)(k % 2 == 0 ? reg >> 8 : reg);
            }
            int fileId = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : -1;
            Handle handle;
            mHandles.TryGetValue(fileId, out handle);
            Array.Clear(mRegisters, 8019, 256);
            Console.WriteLine("Device: command 0x" + code.ToString("X4") + " with " + payload.Length + " payload bytes");
            switch (code)
            {
                case 0x0208:
                    Open(Rooted(Encoding.ASCII.GetString(payload, 1, payload.Length - 1)), payload[0]);
                    break;
                case 0x020A:
                    Files.Remove(Rooted(Encoding.ASCII.GetString(payload)));
                    Reply(0x020A, 9);
                    break;
                case 0x0205:
                case 0x0210:
                    string name = code == 0x0210 ? "/boot.exe" : Encoding.ASCII.GetString(payload);
                    BootMode = name == "/boot.exe" || (BootMode && name != "/reset.exe");
                    Console.WriteLine("Device: ran " + name + ", boot mode " + BootMode);
                    Reply(code, 0);
                    break;
                case 0x0203:
                    if (handle != null)
                    {
                        handle.Position = (uint)((payload[2] << 24) | (payload[3] << 16) | (payload[4] << 8) | payload[5]);
                    }
                    Reply(code, handle != null ? 0 : 1);
                    break;
                case 0x0209:
                    for (int k = 2; handle != null && k < payload.Length; k++)
                    {
                        handle.File.Data[handle.Position++] = payload[k];
                    }
                    Reply(code, handle != null ? 0 : 1);
                    break;
                case 0x0201:
                    Reply(code, handle != null && mHandles.Remove(fileId) ? 0 : 1);
                    break;
                case 0x020C:
                    if (handle != null)
                    {
                        handle.File.Attributes[payload[2]] = Encoding.ASCII.GetString(payload, 3, payload.Length - 3);
                    }
                    Reply(code, handle != null ? 0 : 1);
                    break;
                case 0x0207:
                    GetAttribute(handle, payload.Length > 2 ? payload[2] : (byte)0);
                    break;
                case 0xC4C9:
                    bool package = Files.Keys.Any(f => f.StartsWith("/FWS/"));
                    mPackagePolls = package ? 0 : -1;
                    Reply(code, package ? 0 : 1, 0);
                    break;
                case 0xC4C1:
                    int status = mPackagePolls < 0 ? 2 : (mPackagePolls++ == 0 ? 1 : PackageStatus);
                    Reply(code, 0, 1, status << 8);
                    break;
                default:
                    Reply(code, 1);
                    break;
            }
        }

        /// <summary>
        /// Mode 86 creates or empties a file in boot mode; mode 20 opens an existing file, and
        /// "/x.bin/target" the mapping entry of "/x.bin".
        /// </summary>
        private void Open(string name, byte mode)
        {
            DeviceFile file = null;
            if (mode == 86 && BootMode)
            {
                file = Files[name] = new DeviceFile();
            }
            else if (mode == 20)
            {
                int binEnd = name.IndexOf(".bin/");
                Files.TryGetValue(binEnd > 0 ? name.Substring(0, binEnd + 4) : name, out file);
            }
            if (file == null)
            {
                Reply(0x0208, 1);
                return;
            }
            mHandles[mNextId] = new Handle() { File = file };
            Reply(0x0208, 0, 1, mNextId++);
        }

        private void GetAttribute(Handle handle, byte label)
        {
            if (handle == null)
            {
                Reply(0x0207, 1);
                return;
            }
            string text;
            if (label == LABEL_SANITY)
            {
                text = Sane(handle.File) ? "Y\0" : "N\0";
            }
            else if (!handle.File.Attributes.TryGetValue(label, out text))
            {
                text = string.Empty;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            Reply(0x0207, 0, bytes.Length);
            for (int k = 0; k < bytes.Length; k++)
            {
                mRegisters[8022 + k / 2] |= (ushort)(k % 2 == 0 ? bytes[k] << 8 : bytes[k]);
            }
        }

        /// <summary>
        /// Sane when version and integrity key are set, the mapping "start/size,..." (hex) parses,
        /// and every block holds data at its start with none outside the blocks.
        /// </summary>
        private bool Sane(DeviceFile file)
        {
            string version, key, mapping;
            if (!file.Attributes.TryGetValue(LABEL_VERSION, out version) || version == string.Empty ||
                !file.Attributes.TryGetValue(LABEL_INTEGRITY, out key) || key == string.Empty ||
                !file.Attributes.TryGetValue(LABEL_MAPPING, out mapping))
            {
                return false;
            }
            List<uint[]> blocks = new List<uint[]>();
            try
            {
                foreach (string entry in mapping.Split(','))
                {
                    string[] parts = entry.Split('/');
                    blocks.Add(new uint[] { Convert.ToUInt32(parts[0], 16), Convert.ToUInt32(parts[1], 16) });
                }
            }
            catch (Exception)
            {
                return false;
            }
            return blocks.All(b => file.Data.ContainsKey(b[0])) &&
                file.Data.Keys.All(a => blocks.Any(b => a >= b[0] && a - b[0] < b[1]));
        }

        private void Reply(params int[] values)
        {
            for (int k = 0; k < values.Length; k++)
            {
                mRegisters[8019 + k] = (ushort)values[k];
            }
        }

        private static string Rooted(string name)
        {
            return name.StartsWith("/") ? name : "/" + name;
        }
    }
}
