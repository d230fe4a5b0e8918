/*
 * Builds the register block of every device command. The block is written at holding register
 * 7999: register 0 holds the command code, register 1 the device address and register 2 the
 * number of payload bytes, followed by the payload two bytes to a register, high byte first.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace fwupgrade
{
    /// <summary>
    /// Every builder returns the whole block, so a caller sends it as it is in one write and does
    /// no splitting or padding itself.
    /// </summary>
    public static class Commands
    {
        public static int[] TFS_Open_Cmd(string _name, byte _mode, TFS_DEVICE_ADDRESS _dev)
        {
            // The payload is the mode byte and then the name's ASCII bytes. For example, "/a.bin"
            // with mode 20 gives 7 payload bytes, so the block has 3 + 4 = 7 registers.
            List<byte> payload = new List<byte>();
            payload.Add(_mode);
            payload.AddRange(Encoding.ASCII.GetBytes(_name));
            return BuildBlock(0x0208, _dev, payload);
        }
        public static int[] TFS_Delete_Cmd(string _name, TFS_DEVICE_ADDRESS _dev)
        {
            // The payload is the bare name with no terminator. The byte count in register 2 tells
            // the receiver where the name ends.
            return BuildBlock(0x020A, _dev, new List<byte>(Encoding.ASCII.GetBytes(_name)));
        }
        public static int[] TFS_Execute_Cmd(TFS_DEVICE_ADDRESS _dev, string _name)
        {
            return BuildBlock(0x0205, _dev, new List<byte>(Encoding.ASCII.GetBytes(_name)));
        }
        public static int[] TFS_Close_Cmd(UInt32 _fileid, TFS_DEVICE_ADDRESS _dev)
        {
            return BuildBlock(0x0201, _dev, FileIdBytes(_fileid));
        }
        /// <summary>
        /// The address follows the file id as four bytes, high byte first.
        /// </summary>
        public static int[] TFS_Seek_Cmd(UInt32 _fileid, UInt32 _address, TFS_DEVICE_ADDRESS _dev)
        {
            // This payload is six bytes: two for the file id and four for the address. Address
            // 0x00012345 becomes 00 01 23 45, so the block is 3 + 3 = 6 registers.
            List<byte> payload = FileIdBytes(_fileid);
            payload.Add((byte)(_address >> 24));
            payload.Add((byte)(_address >> 16));
            payload.Add((byte)(_address >> 8));
            payload.Add((byte)_address);
            return BuildBlock(0x0203, _dev, payload);
        }
        /// <summary>
        /// Callers send at most 120 data bytes, so the block stays under the Modbus limit of 123
        /// registers.
        /// </summary>
        public static int[] TFS_Write_Cmd(UInt32 _fileid, byte[] _data, TFS_DEVICE_ADDRESS _dev)
        {
            // At the 120-byte maximum, the payload is 2 id bytes plus 120 data bytes, which is 122
            // bytes. That makes 61 payload registers and a 64-register block.
            List<byte> payload = FileIdBytes(_fileid);
            payload.AddRange(_data);
            return BuildBlock(0x0209, _dev, payload);
        }
        public static int[] TFS_Set_Attrib_Cmd(UInt32 _fileid, TFS_DEVICE_ADDRESS _dev, TFS_FILE_ATTRIBUTES _attr, string _value)
        {
            List<byte> payload = FileIdBytes(_fileid);
            // The attribute goes out as a single byte, cast from the enum value.
            payload.Add((byte)_attr);
            payload.AddRange(Encoding.ASCII.GetBytes(_value));
            return BuildBlock(0x020C, _dev, payload);
        }
        public static int[] TFS_Get_Attrib_Cmd(UInt32 _fileid, TFS_DEVICE_ADDRESS _dev, TFS_FILE_ATTRIBUTES _attr)
        {
            // This gives three payload bytes. The last register carries the attribute in its high
            // byte and zero in its low byte.
            List<byte> payload = FileIdBytes(_fileid);
            payload.Add((byte)_attr);
            return BuildBlock(0x0207, _dev, payload);
        }
        public static int[] TFS_IFE_IO_GoToBoot(TFS_DEVICE_ADDRESS _dev)
        {
            // A command with no payload still gets the three fixed registers, with 0 as its byte
            // count.
            return BuildBlock(0x0210, _dev, new List<byte>());
        }
        public static int[] TFS_Process_Delivery_Package(TFS_DEVICE_ADDRESS _dev)
        {
            return BuildBlock(0xC4C9, _dev, new List<byte>());
        }
        public static int[] TFS_Get_Package_Status(TFS_DEVICE_ADDRESS _dev)
        {
            return BuildBlock(0xC4C1, _dev, new List<byte>());
        }

        private static List<byte> FileIdBytes(UInt32 _fileid)
        {
            // The id goes out as two bytes, bits 8 to 15 first and then bits 0 to 7. Upper bits of
            // an id above 0xFFFF are not sent.
            return new List<byte>() { (byte)(_fileid >> 8), (byte)_fileid };
        }
        private static int[] BuildBlock(int _code, TFS_DEVICE_ADDRESS _dev, List<byte> _payload)
        {
            // Adding 1 before halving rounds up, so an odd byte count still gets a register for
            // its last byte.
            int[] block = new int[3 + (_payload.Count + 1) / 2];
            block[0] = _code;
            block[1] = (int)_dev;
            block[2] = _payload.Count;
            for (int k = 0; k < _payload.Count; k++)
            {
                if (k % 2 == 0)
                {
                    // The even byte sets the whole register as its high half. On an odd count the
                    // final register keeps 0 in its low half. For example, bytes 14 2F 61 give
                    // 0x142F and then 0x6100.
                    block[3 + k / 2] = _payload[k] << 8;
                }
                else
                {
                    // The odd byte fills the low half of the register that the previous byte
                    // started.
                    block[3 + k / 2] |= _payload[k];
                }
            }
            return block;
        }
    }
}
