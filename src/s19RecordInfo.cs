/*
 * Parses Motorola S-records (S0 header, S1/S2/S3 data, S5/S6 count, S7/S8/S9 termination) and
 * groups the data records by the mapping block whose address range holds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace fwupgrade
{
    /// <summary>
    /// One entry of the header's address mapping: a block of BlockSize bytes at BlockStartAddress.
    /// </summary>
    public class MappingData
    {
        public UInt32 BlockStartAddress;
        public UInt32 BlockSize;

        public MappingData(UInt32 _start, UInt32 _size)
        {
            BlockStartAddress = _start;
            BlockSize = _size;
        }
    }

    public class s19Record
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(s19Record).Name);
        public REC_TYPE RecordType = REC_TYPE.TYPE_ERR;
        public UInt32 Address;
        public byte[] Data;

        /// <summary>
        /// Reads every non-blank line from the stream when one is given (leaving it open), else
        /// from the path. A malformed line or a bad checksum throws with the line number.
        /// </summary>
        public static List<s19Record> ReadRecords(string _path, Stream _stream)
        {
            TextReader reader = _stream != null ? new StreamReader(_stream, Encoding.ASCII, false, 4096, true) : new StreamReader(_path, Encoding.ASCII);
            List<s19Record> records = new List<s19Record>();
            using (reader)
            {
                int nLine = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    nLine++;
                    line = line.Trim();
                    if (line == string.Empty)
                    {
                        continue;
                    }
                    s19Record rec = new s19Record();
                    if (rec.Parse(line) != REC_STATUS.REC_COMPLETED)
                    {
                        log.Error("Invalid S19 record at line " + nLine.ToString());
                        throw new InvalidDataException("Invalid S19 record (format or checksum) at line " + nLine.ToString() + ".");
                    }
                    records.Add(rec);
                }
            }
            return records;
        }

        /// <summary>
        /// Parses "S", the type digit, the byte count, the address, the data and the checksum,
        /// which is the ones' complement of the sum of the count, address and data bytes.
        /// </summary>
        public REC_STATUS Parse(string _line)
        {
            if (_line.Length < 4 || _line[0] != 'S' || _line[1] < '0' || _line[1] > '9' || _line[1] == '4' || _line.Length % 2 != 0)
            {
                return REC_STATUS.REC_ERROR;
            }
            RecordType = (REC_TYPE)(_line[1] - '0');
            byte[] bytes;
            try
            {
                bytes = Convert.FromHexString(_line.Substring(2));
            }
            catch (FormatException)
            {
                return REC_STATUS.REC_ERROR;
            }
            int addrLength = AddressLength(RecordType);
            if (bytes[0] != bytes.Length - 1 || bytes.Length < addrLength + 2)
            {
                return REC_STATUS.REC_ERROR;
            }
            int sum = 0;
            for (int k = 0; k < bytes.Length - 1; k++)
            {
                sum += bytes[k];
            }
            if ((byte)~sum != bytes[bytes.Length - 1])
            {
                return REC_STATUS.REC_ERROR;
            }
            Address = 0;
            for (int k = 1; k <= addrLength; k++)
            {
                Address = (Address << 8) | bytes[k];
            }
            Data = bytes[(1 + addrLength)..(bytes.Length - 1)];
            return REC_STATUS.REC_COMPLETED;
        }

        private static int AddressLength(REC_TYPE _type)
        {
            switch (_type)
            {
                case REC_TYPE.DATA_24:
                case REC_TYPE.COUNT_24:
                case REC_TYPE.TERMINATION_24:
                    return 3;
                case REC_TYPE.DATA_32:
                case REC_TYPE.TERMINATION_32:
                    return 4;
                default:
                    return 2;
            }
        }
    }

    public class s19RecordInfo
    {
        private Dictionary<UInt32, List<s19Record>> mBlocks = new Dictionary<UInt32, List<s19Record>>();
        private Int64 mDataSize;

        /// <summary>
        /// Keeps each S1/S2/S3 record under the block whose range [start, start + size) holds its
        /// address; records outside every block are left out.
        /// </summary>
        public void Parses19Records(string _path, List<MappingData> _blocks, Stream _stream)
        {
            mBlocks.Clear();
            mDataSize = 0;
            foreach (s19Record rec in s19Record.ReadRecords(_path, _stream))
            {
                if (rec.RecordType < REC_TYPE.DATA_16 || rec.RecordType > REC_TYPE.DATA_32)
                {
                    continue;
                }
                foreach (MappingData m in _blocks)
                {
                    if (rec.Address >= m.BlockStartAddress && rec.Address - m.BlockStartAddress < m.BlockSize)
                    {
                        if (!mBlocks.ContainsKey(m.BlockStartAddress))
                        {
                            mBlocks[m.BlockStartAddress] = new List<s19Record>();
                        }
                        mBlocks[m.BlockStartAddress].Add(rec);
                        mDataSize += rec.Data.Length;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// The number of mapping blocks that received records.
        /// </summary>
        public int GetTotalRecords()
        {
            return mBlocks.Count;
        }
        public Int64 GetDataSize()
        {
            return mDataSize;
        }
        /// <summary>
        /// The block's records in file order, or an empty list.
        /// </summary>
        public List<s19Record> Gets19Records(UInt32 _blockStart)
        {
            List<s19Record> recs;
            if (mBlocks.TryGetValue(_blockStart, out recs))
            {
                return recs;
            }
            return new List<s19Record>();
        }
    }
}
