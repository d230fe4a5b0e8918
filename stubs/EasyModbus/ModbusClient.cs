/*
 * Replacement for the EasyModbus client library, which no registry here serves. It holds only the
 * members that src/s19FileUpgrade.cs calls: a Modbus TCP client that writes multiple registers
 * (function 16) and reads holding registers (function 3) with real MBAP framing.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace EasyModbus
{
    public class ModbusClient
    {
        private string mIpAddress;
        private int mPort;
        private TcpClient mClient;
        private NetworkStream mStream;
        private ushort mTransactionId;

        /// <summary>
        /// Sent as the unit id of every request.
        /// </summary>
        public byte UnitIdentifier { get; set; } = 1;

        public ModbusClient(string ipAddress, int port)
        {
            mIpAddress = ipAddress;
            mPort = port;
        }

        /// <summary>
        /// Throws a SocketException when nothing listens at the address and port.
        /// </summary>
        public void Connect()
        {
            mClient = new TcpClient();
            mClient.Connect(mIpAddress, mPort);
            mStream = mClient.GetStream();
            mStream.ReadTimeout = 5000;
        }

        public void Disconnect()
        {
            if (mClient != null)
            {
                mClient.Close();
                mClient = null;
                mStream = null;
            }
        }

        /// <summary>
        /// Function 16; each value goes out as its low 16 bits, high byte first.
        /// </summary>
        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            byte[] pdu = new byte[6 + values.Length * 2];
            pdu[0] = 16;
            pdu[1] = (byte)(startingAddress >> 8);
            pdu[2] = (byte)startingAddress;
            pdu[3] = (byte)(values.Length >> 8);
            pdu[4] = (byte)values.Length;
            pdu[5] = (byte)(values.Length * 2);
            for (int k = 0; k < values.Length; k++)
            {
                pdu[6 + k * 2] = (byte)(values[k] >> 8);
                pdu[7 + k * 2] = (byte)values[k];
            }
            SendRequest(pdu);
        }

        /// <summary>
        /// Function 3; each register comes back as a signed 16-bit value widened to int.
        /// </summary>
        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {
            byte[] pdu = new byte[] { 3, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity };
            byte[] reply = SendRequest(pdu);
            int[] values = new int[quantity];
            for (int k = 0; k < quantity; k++)
            {
                values[k] = (short)((reply[2 + k * 2] << 8) | reply[3 + k * 2]);
            }
            return values;
        }

        /// <summary>
        /// Frames the PDU with the MBAP header, sends it and returns the reply PDU. An exception
        /// reply (function code with bit 0x80) throws.
        /// </summary>
        private byte[] SendRequest(byte[] pdu)
        {
            mTransactionId++;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(mTransactionId >> 8);
            frame[1] = (byte)mTransactionId;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = UnitIdentifier;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            mStream.Write(frame, 0, frame.Length);

            byte[] header = new byte[7];
            mStream.ReadExactly(header, 0, 7);
            byte[] reply = new byte[((header[4] << 8) | header[5]) - 1];
            mStream.ReadExactly(reply, 0, reply.Length);
            if ((reply[0] & 0x80) != 0)
            {
                throw new IOException("Modbus exception code " + reply[1] + " for function " + (reply[0] & 0x7F));
            }
            return reply;
        }
    }
}
