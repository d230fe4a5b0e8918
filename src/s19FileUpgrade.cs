/*
 * Drives a firmware upload to one device over Modbus TCP and reports every step through a status
 * delegate. The public entry points each open their own ModbusClient, write a command block at
 * holding register 7999, wait, and then poll the reply registers starting at 8019. upgradefw picks
 * the S19 path or the CMS path from the file extension. Both paths switch the device to boot mode,
 * open a target file on the device, and write 120-byte chunks with a percentage report. The S19
 * path also seeks to each mapped block first, and afterwards writes version, integrity key and
 * mapping attributes and reads back a sanity flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using EasyModbus;
using System.Threading;

namespace fwupgrade
{
    /// <summary>
    /// Holds one device's connection settings and one firmware file, set once in the constructor.
    /// Each public operation connects, works and disconnects on its own, so the operations do not
    /// depend on one another's order. Progress, info and error messages go to the delegate added
    /// through SetCallback.
    /// </summary>
    public class s19FileUpgrade
    {
        /// <summary>
        /// Subscribers receive a single S19UpgradeStatus object, passed as object, for every
        /// progress, info, success or error event.
        /// </summary>
        public delegate void statusinfo(object val);
        private byte mSlaveId;
        private uint mPort;
        private bool mEnableLogging;
        private string ms19file = string.Empty;
        private string mIpAddress = string.Empty;
        /// <summary>
        /// Combined delegate of all subscribers; it stays null until SetCallback is called, and
        /// every Send* helper checks for null before raising.
        /// </summary>
        private statusinfo mstat;
        private TFS_DEVICE_ADDRESS mDeviceType;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(s19FileUpgrade).Name);
        /// <summary>
        /// Optional stream for the S19 file. upgradefw_s19 reads the header and the records from
        /// this stream rather than only from the path.
        /// </summary>
        private System.IO.Stream mStream;

        /// <summary>
        /// Only stores the arguments and opens no connection. The port is kept as uint and cast to
        /// int whenever a ModbusClient is built.
        /// </summary>
        public s19FileUpgrade(string _filename, string _ipaddress, UInt32 nPort, byte _slaveid, TFS_DEVICE_ADDRESS _devtype, Stream fileStream = null)
        {
            ms19file = _filename;
            mIpAddress = _ipaddress;
            mPort = nPort;
            mSlaveId = _slaveid;
            mDeviceType = _devtype;
            mStream = fileStream;
        }

        /// <summary>
        /// Uses delegate combination, so calling this twice adds two subscribers and both are
        /// invoked; the same handler added twice runs twice.
        /// </summary>
        public void SetCallback(statusinfo d)
        {
            mstat = mstat + d;
        }
        /// <summary>
        /// Reads the S19 header from the file path (no stream is passed) and returns its release
        /// version. On any exception it reports the message through the error callback and returns
        /// an empty string.
        /// </summary>
        public string Gets19FileVersion()
        {
            string _ver = string.Empty;
            try
            {
                s19HeaderInfo header = new s19HeaderInfo();
                header.ReadHeaderInfo(ms19file, null);
                _ver = header.GetHeaderValue(s19Data.RELEASE_VERSION);
            }
            catch (Exception E)
            {
                SendUpgradeError(E.Message);
            }
            return _ver;
        }
        /// <summary>
        /// Same header read as Gets19FileVersion, but returns the target file name. On failure it
        /// returns an empty string after an error report.
        /// </summary>
        string Gets19FileName()
        {
            string _fname = string.Empty;
            try
            {
                s19HeaderInfo header = new s19HeaderInfo();
                header.ReadHeaderInfo(ms19file, null);
                _fname = header.GetHeaderValue(s19Data.TARGET_FILE);
            }
            catch (Exception E)
            {
                SendUpgradeError(E.Message);
            }
            return _fname;
        }

        /// <summary>
        /// Reads the installed version and sanity flag from the device's mapping file. The method
        /// connects, opens "/&lt;name&gt;.bin/&lt;name&gt;" with mode 20, reads the Version
        /// attribute and then the FileSanityCheck attribute, and closes the file. It returns false
        /// if the connection or the open fails, or if anything throws. It returns true otherwise,
        /// even when the sanity flag comes back false.
        /// </summary>
        public bool GetDeviceFirmwareVersion(out string _releasever, out bool bSanityCheck)
        {
            int nfileid = -1;
            ModbusClient modbusClient = null;
            _releasever = string.Empty;
            bSanityCheck = false;
            try
            {
                try
                {
                    modbusClient = new ModbusClient(mIpAddress, (int)mPort);		//Ip-Address and Port of Modbus-TCP-Server
                    modbusClient.UnitIdentifier = mSlaveId;
                    modbusClient.Connect();
                }
                catch (Exception)
                {
                    return false;
                }
                //Open the mapping file
                string _filename = Gets19FileName();
                // Builds the same mapping-file path that upgradefw_s19 opens after writing. For
                // example, a target "app.s19" gives "app.bin" and the path "/app.bin/app.s19".
                string _outputfilename = _filename.Split('.')[0] + ".bin";
                string filePath = "/" + _outputfilename + "/" + _filename;
                if (!SendFileOpenCmd(modbusClient, filePath, 20, mDeviceType, out nfileid))
                {
                    modbusClient.Disconnect();
                    SendUpgradeError("Couldn't open the file.");
                    return false;
                }
                //Sleep for 500 milliseconds to give little pause.
                Thread.Sleep(500);
                int[] _result = null;
                // The reply's first register holds a byte length and the following registers hold
                // the text, as SendGetFileAttributeCmd returns them.
                SendGetFileAttributeCmd(modbusClient, nfileid, TFS_FILE_ATTRIBUTES.GFileAttLabel_Version, mDeviceType, 5, out _result);
                string temp = string.Empty;
                // Starts at index 1 to skip the length register. BitConverter gives the int's
                // bytes little-endian, so byte 1 is the register's high byte and is appended
                // before the low byte; zero bytes are dropped, which removes padding.
                for (int g = 1; g < _result.Length; g++)
                {
                    byte[] tempData = BitConverter.GetBytes(_result[g]);
                    if (tempData[1] > 0)
                    {
                        char ch = (char)tempData[1];
                        temp += ch.ToString();
                    }
                    if (tempData[0] > 0)
                    {
                        char ch = (char)tempData[0];
                        temp += ch.ToString();
                    }
                }
                SendUpgradeInfo("Device file version : " + temp);
                _releasever = temp;
                Thread.Sleep(500);
                //Sanity Check Value.
                _result = null;
                SendGetFileAttributeCmd(modbusClient, nfileid, TFS_FILE_ATTRIBUTES.GFileAttLabel_FileSanityCheck, mDeviceType, 2, out _result);
                // A valid sanity reply has a length of 2 in the first register; the flag is the
                // high byte of the next register and must equal 0x59.
                if (_result[0] == 2)
                {
                    int tempdata = (_result[1] & 0xFF00) >> 8;
                    if (tempdata == 0x59)
                    {
                        Console.WriteLine("Success Get Attribute");
                        bSanityCheck = true;
                    }
                }
                SendUpgradeInfo("Sanity Check version : " + bSanityCheck.ToString());
                //Close the file.
                SendFileCloseCmd(modbusClient, nfileid, mDeviceType);
                modbusClient.Disconnect();
            }
            catch (Exception E)
            {
                //Close the file.
                if (nfileid >= 0)
                {
                    SendFileCloseCmd(modbusClient, nfileid, mDeviceType);
                }
                if (modbusClient != null)
                {
                    modbusClient.Disconnect();
                }
                SendUpgradeError(E.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Opens a separate connection just to send the close command for a file id the caller
        /// already holds. It waits one second before disconnecting and returns false only when
        /// something throws.
        /// </summary>
        public bool CloseFile(int _file)
        {
            ModbusClient modbusClient = null;
            try
            {
                modbusClient = new ModbusClient(mIpAddress, (int)mPort);		//Ip-Address and Port of Modbus-TCP-Server
                modbusClient.UnitIdentifier = mSlaveId;
                modbusClient.Connect();
                SendFileCloseCmd(modbusClient, _file, mDeviceType);
                //Sleep for 1 sec to finish closing.
                Thread.Sleep(1000);
                modbusClient.Disconnect();
            }
            catch (Exception)
            {
                if (modbusClient != null)
                {
                    modbusClient.Disconnect();
                }
                SendUpgradeError("Couldn't establish connection with IP:" + mIpAddress);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fixed list of the five device types this class handles. IFE, IO1, IO2 and FDM take the
        /// direct boot command in the upgrade paths, while IFM takes the boot.exe route.
        /// </summary>
        public static List<TFS_DEVICE_ADDRESS> GetAllDeviceType()
        {
            return new List<TFS_DEVICE_ADDRESS>() { TFS_DEVICE_ADDRESS.IFE, TFS_DEVICE_ADDRESS.IO1, TFS_DEVICE_ADDRESS.IO2, TFS_DEVICE_ADDRESS.FDM, TFS_DEVICE_ADDRESS.IFM };
        }
        /// <summary>
        /// Upgrades the firmware from mapping file download to the device.
        /// </summary>
        public S19UPGRADE_STATUS upgradefw()
        {
            S19UPGRADE_STATUS nRetVal = S19UPGRADE_STATUS.S19UPGRADE_SUCCESS;
            try
            {
                // check file type
                string extension = System.IO.Path.GetExtension(ms19file);
                // The comparison ignores case, so ".S19" and ".s19" both select the S19 path. A
                // file without an extension gives an empty string and falls into the unsupported
                // branch.
                extension = extension.ToLower();
                if (extension == ".s19")
                {
                    nRetVal = upgradefw_s19();
                }
                else if (extension == ".cms")
                {
                    nRetVal = upgradefw_cms();
                }
                else
                {
                    SendUpgradeError("This file does not support.");
                    nRetVal = S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
            }
            catch (Exception E)
            {
                // Any exception the chosen path lets escape is reduced to this generic message;
                // the exception text itself is not reported here.
                SendUpgradeError("File upgrade failed.");
                nRetVal = S19UPGRADE_STATUS.S19UPGRADE_FAILED;
            }

            return nRetVal;
        }

        /// <summary>
        /// Asks the device to run "/reset.exe" and waits one second before disconnecting. A failed
        /// connection is reported through the error callback. A failure after connecting is caught
        /// and only ends with a disconnect, so the caller gets no result either way.
        /// </summary>
        public void SendDeviceReset()
        {
            ModbusClient modbusClient = null;
            try
            {
                try
                {
                    modbusClient = new ModbusClient(this.mIpAddress, (int)mPort);		//Ip-Address and Port of Modbus-TCP-Server
                    modbusClient.UnitIdentifier = mSlaveId;
                    modbusClient.Connect();
                }
                catch (Exception E)
                {
                    SendUpgradeError("Could not establish connection with device. Please check communication configuration.");
                    return;
                }
                string FileName = "/reset.exe";
                // reset device.
                int[] write_cmd = Commands.TFS_Execute_Cmd(mDeviceType, FileName);
                // Every command in this class is a register block built by Commands and written
                // starting at 7999; replies are read starting at 8019.
                modbusClient.WriteMultipleRegisters(7999, write_cmd);
                //Sleep for 1Sec to finish restart the device.
                this.SendUpgradeInfo("Sent reset device request to - " + mIpAddress);
                Thread.Sleep(1000);
                modbusClient.Disconnect();
            }
            catch (Exception E)
            {
                if (modbusClient != null)
                {
                    modbusClient.Disconnect();
                }
            }
        }


        /// <summary>
        /// Runs the two steps in order and polls the status only when the start command was
        /// accepted. It returns false if either step returns false or throws.
        /// </summary>
        public bool ProcessDeliveryPackage()
        {
            bool bSuccess = true;
            try
            {
                if (StartProcessDeliveryPackage())
                {
                    if (!ProcessDeliveryPackageStatus())
                    {
                        bSuccess = false;
                    }
                }
                else
                {
                    bSuccess = false;
                }
            }
            catch (Exception E)
            {
                bSuccess = false;
            }
            return bSuccess;
        }
        /// <summary>
        /// Sends the process-delivery-package command and checks the immediate reply. It returns
        /// true only when register 8019 reads 0xC4C9 and the next two registers are zero. On every
        /// exit path the connection is closed before returning.
        /// </summary>
        private bool StartProcessDeliveryPackage()
        {
            ModbusClient modbusClient = null;
            try
            {
                try
                {
                    modbusClient = new ModbusClient(mIpAddress, (int)mPort);		//Ip-Address and Port of Modbus-TCP-Server
                    modbusClient.UnitIdentifier = mSlaveId;
                    modbusClient.Connect();
                }
                catch (Exception E)
                {
                    SendUpgradeError("Could not establish connection with device. Please check communication configuration.");
                    return false;
                }
                // Only FDM is put into boot mode first, with a one-second pause, before the
                // package command is sent.
                if (mDeviceType == TFS_DEVICE_ADDRESS.FDM)
                {
                    int[] write_boot_cmd = Commands.TFS_IFE_IO_GoToBoot(mDeviceType);
                    modbusClient.WriteMultipleRegisters(7999, write_boot_cmd);
                    //Sleep for 1Sec to finish restart the device.
                    this.SendUpgradeInfo("Sent process delivery package command to  - " + this.mIpAddress);
                    Thread.Sleep(1000);
                }
                // Issue boot.exe
                int[] write_cmd = Commands.TFS_Process_Delivery_Package(mDeviceType);
                modbusClient.WriteMultipleRegisters(7999, write_cmd);
                //Sleep for 1Sec to finish restart the device.
                this.SendUpgradeInfo("Sent process delivery package command to  - " + this.mIpAddress);
                Thread.Sleep(1000);
                // just read 3 registers to get cmd and status code.
                int[] _result = modbusClient.ReadHoldingRegisters(8019, 3);
                // The mask keeps the low 16 bits, so a reply that arrives as a negative int still
                // compares equal to 0xC4C9.
                if ((_result[0] & 0xFFFF) == 0xC4C9 && _result[1] == 0 && _result[2] == 0)
                {
                    SendUpgradeInfo("Process delivery package command successful.");
                }
                else
                {
                    SendUpgradeError("Process delivery package command failed");
                    if (modbusClient != null)
                    {
                        modbusClient.Disconnect();
                        modbusClient = null;
                    }
                    return false;
                }
            }
            catch (Exception E)
            {
                SendUpgradeError(E.Message);
                if (modbusClient != null)
                {
                    modbusClient.Disconnect();
                    modbusClient = null;
                }
                return false;
            }
            if (modbusClient != null)
            {
                modbusClient.Disconnect();
                modbusClient = null;
            }
            return true;
        }
        /// <summary>
        /// Repeats the status command up to 20 times at one-second intervals until the device stops
        /// reporting "executing". The result of each poll goes out through the callback. The
        /// return value is false when connecting fails, a Modbus call throws or the device reports
        /// a failure status. If all 20 polls still show "executing", the loop ends without a final
        /// message. The connection is closed before returning.
        /// </summary>
        private bool ProcessDeliveryPackageStatus()
        {
            bool _result = true;
            ModbusClient modbusClient = null;
            try
            {
                try
                {
                    modbusClient = new ModbusClient(mIpAddress, (int)mPort);		//Ip-Address and Port of Modbus-TCP-Server
                    modbusClient.UnitIdentifier = mSlaveId;
                    modbusClient.Connect();
                }
                catch (Exception E)
                {
                    SendUpgradeError("Could not establish connection with device. Please check communication configuration.");
                    return false;
                }

                int[] write_cmd = Commands.TFS_Get_Package_Status(mDeviceType);
                int[] result_cmd = null;
                int counter = 0;
                for (counter = 0; counter < 20; counter++)
                {
                    // check for status again.
                    modbusClient.WriteMultipleRegisters(7999, write_cmd);

                    //Sleep for 1Sec
                    this.SendUpgradeInfo("Sent process delivery package status command to  - " + this.mIpAddress);
                    Thread.Sleep(1000);

                    // just read 4 registers to get cmd and status code.
                    result_cmd = modbusClient.ReadHoldingRegisters(8019, 4);

                    // The 0xFFFF mask turns the fourth register into an unsigned 16-bit value.
                    // The status is its high byte; for example, 0x0100 gives status 1 and 0x0000
                    // gives status 0.
                    int nStatus = result_cmd[3] & 0xFFFF;
                    nStatus = (nStatus & 0xFF00) >> 8;

                    // A valid reply is 0xC4C1, 0, 1 in the first three registers. Status 1 means
                    // keep polling, status 0 ends the loop as finished, and anything else ends it
                    // as failed.
                    if ((result_cmd[0] & 0xFFFF) == 0xC4C1 && (result_cmd[1] & 0xFFFF) == 0 && (result_cmd[2] & 0xFFFF) == 1 && nStatus == 1)
                    {
                        this.SendUpgradeInfo("Process delivery package status command is executing.");
                        continue;
                    }
                    else if ((result_cmd[0] & 0xFFFF) == 0xC4C1 && (result_cmd[1] & 0xFFFF) == 0 && (result_cmd[2] & 0xFFFF) == 1 && nStatus == 0)
                    {
                        //Success
                        this.SendUpgradeInfo("Process delivery package status command successful.");
                        break;
                    }
                    else
                    {
                        //Some failure.
                        this.SendUpgradeError("Process delivery package status command failed. Status Code : " + nStatus.ToString());
                        _result = false;
                        break;
                    }
                }
            }
            catch (Exception E)
            {
                SendUpgradeError(E.Message);
                _result = false;
            }
            if (modbusClient != null)
            {
                modbusClient.Disconnect();
                modbusClient = null;
            }
            return _result;
        }
        private S19UPGRADE_STATUS upgradefw_cms()
        {
            List<byte[]> srcbytelist = new List<byte[]>();
            byte[] fwbytes = File.ReadAllBytes(ms19file);
            int actual_request = 120;
            // For example, a 250-byte file gives chunks of 120, 120 and 10 bytes. An empty file
            // gives no chunks, so no write command is sent and the loop below does not run.
            srcbytelist = PrepareCMSRequestBlock(fwbytes, actual_request);
            int totalbc = srcbytelist.Count;
            int srcbytescount = fwbytes.Length;
            Console.WriteLine("Total block count : " + totalbc.ToString());

            ModbusClient modbusClient = null;
            int nfileid = -1;
            TFS_DEVICE_ADDRESS _dev_type = mDeviceType;
            try
            {
                try
                {
                    modbusClient = new ModbusClient(mIpAddress, (int)mPort);		//Ip-Address and Port of Modbus-TCP-Server
                    modbusClient.UnitIdentifier = mSlaveId;
                    modbusClient.Connect();
                }
                catch (Exception E)
                {
                    SendUpgradeError("Could not establish connection with device. Please check communication configuration.");
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }

                // These four types accept the direct boot command and get no wait afterwards. Any
                // other type runs boot.exe and then waits ten seconds before the file is opened.
                if (_dev_type == TFS_DEVICE_ADDRESS.IFE ||
                    _dev_type == TFS_DEVICE_ADDRESS.IO1 ||
                    _dev_type == TFS_DEVICE_ADDRESS.IO2 ||
                    _dev_type == TFS_DEVICE_ADDRESS.FDM
                    )
                {
                    int[] write_boot_cmd = Commands.TFS_IFE_IO_GoToBoot(_dev_type);
                    modbusClient.WriteMultipleRegisters(7999, write_boot_cmd);
                    SendUpgradeInfo("Sent boot command to device...");
                }
                else
                {
                    // Issue boot.exe
                    string FileName = "/boot.exe";
                    int[] write_cmd = Commands.TFS_Execute_Cmd(_dev_type, FileName);
                    modbusClient.WriteMultipleRegisters(7999, write_cmd);
                    SendUpgradeInfo("Enabling boot mode for upgrading the device. Waiting...");
                    Thread.Sleep(10000);
                    SendUpgradeInfo("Enabled boot mode for upgrading the device.");
                }
                string fullfilename = System.IO.Path.GetFileName(ms19file);
                // Only the file name part of the local path is kept, so a local path such as
                // "C:\fw\x.cms" is written to the device as "/FWS/x.cms".
                string filePath = "/FWS/" + fullfilename;
                byte _mode = 86;
                if (this.SendFileOpenCmd(modbusClient, filePath, _mode, _dev_type, out nfileid))
                {
                    SendUpgradeInfo("File Opening Successful");
                }
                else
                {
                    modbusClient.Disconnect();
                    SendUpgradeError("File open failed..");
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                int totalwritecount = 0;
                long nPercentage = 0;
                bool bwritecheck = true;
                #region "Write content"
                for (int k = 0; k < srcbytelist.Count; k++)
                {
                    byte[] requestarr = srcbytelist[k];
                    // The first write that is not acknowledged stops the loop. The file is still
                    // closed below before failure is returned.
                    if (!this.SendWriteCmd(k, modbusClient, nfileid, requestarr, _dev_type))
                    {
                        bwritecheck = false;
                        break;
                    }
                    totalwritecount = totalwritecount + requestarr.Length;
                    // Multiplying by 100L keeps the arithmetic in long. For a 250-byte file the
                    // reports are 48%, 96% and 100%, and a report is sent only when the
                    // whole-number percentage rises.
                    long tempPercentage = (totalwritecount * 100L) / srcbytescount;
                    if (tempPercentage > nPercentage)
                    {
                        String strTempPer = tempPercentage.ToString() + "%";
                        SendUpgradePercentage(strTempPer);
                        nPercentage = tempPercentage;
                    }
                }
                if (!bwritecheck)
                {
                    this.SendUpgradeError("CMS File write failed.");
                }
                else
                {
                    this.SendUpgradeSuccess();
                    this.SendUpgradeInfo("CMS File write success.");
                }
                #endregion
                //Close the file.
                SendFileCloseCmd(modbusClient, nfileid, _dev_type);
                // The file is closed before the connection is dropped on both the success and the
                // failure path; the failure is then returned.
                modbusClient.Disconnect();
                if (!bwritecheck)
                {
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
            }
            catch (Exception E)
            {
                //Close the file.
                if (nfileid != -1)
                {
                    // Only the firmware file id is closed here. The pause gives the close time to
                    // finish before the connection is dropped.
                    SendFileCloseCmd(modbusClient, nfileid, _dev_type);
                    Thread.Sleep(1000);
                }
                if (modbusClient != null)
                {
                    modbusClient.Disconnect();
                }
                SendUpgradeError(E.Message);
                return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
            }
            return S19UPGRADE_STATUS.S19UPGRADE_SUCCESS;
        }
        /// <summary>
        /// Uploads an S19 image in several steps, and each step must succeed before the next. The
        /// method parses the header and the address mapping, then parses the records and checks
        /// their count against the mapping. It then puts the device into boot mode, deletes the old
        /// .bin and opens a new one with mode 86. Each mapped block is written after a seek to its
        /// start address, and the file is closed. Finally the mapping file is opened and its
        /// attributes and sanity flag are checked.
        /// </summary>
        private S19UPGRADE_STATUS upgradefw_s19()
        {
            ModbusClient modbusClient = null;
            int nfileid = -1;
            TFS_DEVICE_ADDRESS _dev_type = mDeviceType;

            try
            {
                try
                {
                    modbusClient = new ModbusClient(mIpAddress, (int)mPort);		//Ip-Address and Port of Modbus-TCP-Server
                    modbusClient.UnitIdentifier = mSlaveId;
                    modbusClient.Connect();
                }
                catch (Exception E)
                {
                    SendUpgradeError("Could not establish connection with device. Please check communication configuration.");
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }

                // First read header information from s19 file..
                s19HeaderInfo s19header = new s19HeaderInfo();
                // The header supplies the target file name, the mapping string, the release
                // version and the integrity key. All of them are used later in this method.
                s19header.ReadHeaderInfo(ms19file, mStream);
                string _filename = s19header.GetHeaderValue(s19Data.TARGET_FILE);
                string _mapping = s19header.GetHeaderValue(s19Data.FILE_MAPPING);
                List<MappingData> _data = null;
                // An empty mapping string makes GetAddressMapping return false, and the upload
                // stops before anything is sent to the device.
                if (!GetAddressMapping(_mapping, out _data))
                {
                    SendUpgradeError("Parsing sddress mapping from the s19 file is failed.");
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                DateTime testStart = DateTime.Now;
                //Set stream to zero when one was given....
                mStream?.Seek(0, SeekOrigin.Begin);
                // The header read above has already moved a given stream, so record parsing needs
                // it to start again from the beginning; without one both reads open the path.
                s19RecordInfo s19rec = new s19RecordInfo();
                s19rec.Parses19Records(ms19file, _data, mStream);
                // Every mapping entry must have a matching record group. A count mismatch aborts
                // the upload before the device is switched to boot mode.
                if (s19rec.GetTotalRecords() != _data.Count)
                {
                    SendUpgradeError("Mismatch found in S19 header and records.");
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                TimeSpan nParseTime = DateTime.Now - testStart;
                Console.WriteLine("Total Time used for file parsing:" + nParseTime.ToString());
                if (_dev_type == TFS_DEVICE_ADDRESS.IFE ||
                    _dev_type == TFS_DEVICE_ADDRESS.IO1 ||
                    _dev_type == TFS_DEVICE_ADDRESS.IO2 ||
                    _dev_type == TFS_DEVICE_ADDRESS.FDM
                    )
                {
                    int[] write_boot_cmd = Commands.TFS_IFE_IO_GoToBoot(_dev_type);
                    modbusClient.WriteMultipleRegisters(7999, write_boot_cmd);
                    SendUpgradeInfo("Sent boot command to device...");


                }
                else
                {
                    // Issue boot.exe
                    string FileName = "/boot.exe";
                    int[] write_cmd = Commands.TFS_Execute_Cmd(_dev_type, FileName);
                    modbusClient.WriteMultipleRegisters(7999, write_cmd);
                    SendUpgradeInfo("Enabling boot mode for upgrading the device. Waiting...");
                    //Sleep for 10Sec to finish restart the device.
                    Thread.Sleep(10000);
                    SendUpgradeInfo("Enabled boot mode for upgrading the device.");
                }

                string actualFilename = string.Empty;
                String[] splitarr = _filename.Split('.');
                // Only the part before the first dot is used, so "app.s19" gives "/app.bin". If
                // the target name starts with a dot, the first part is empty and actualFilename
                // stays empty.
                if (splitarr[0] != string.Empty)
                {
                    actualFilename = "/" + splitarr[0] + ".bin";
                }


                #region "Sending delete cmd to delete exploit.bin file."
                SendUpgradeInfo("file delete operation Starts. It will take few seconds..");
                // The delete must be confirmed before the open that follows; otherwise the method
                // disconnects and fails without opening anything.
                if (!this.SendFileDeleteCmd(modbusClient, actualFilename, _dev_type))
                {
                    //Some failure
                    SendUpgradeError("file delete operation failed.");
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                //Sleep for 500 milliseconds to give little pause.
                Thread.Sleep(500);
                SendUpgradeInfo("file delete operation Success.");
                #endregion
                // The open uses the name without a leading slash, unlike the delete path above.
                string filename = splitarr[0] + ".bin";
                byte _mode = 86;
                //variable to store the file id.
                if (this.SendFileOpenCmd(modbusClient, filename, _mode, _dev_type, out nfileid))
                {
                    SendUpgradeInfo("File Opening Successful");
                }
                else
                {
                    modbusClient.Disconnect();
                    SendUpgradeError("File open failed..");
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                SendUpgradeInfo("Firmware upgrade starts...");
                // This is the total of all record data and the denominator for the progress
                // percentage, so progress runs across all blocks rather than resetting for each
                // block.
                Int64 nTotalBytes = s19rec.GetDataSize();
                //Sleep for 500 milliseconds to give little pause during the download mode transition.
                Thread.Sleep(500);

                // These are kept outside the loop so that the failure message after the loop can
                // name the chunk index and block address where writing stopped.
                int nRecNum = 0;
                UInt32 Blockaddr = 0;
                
                bool bresult = true;
                double nPercentage = 0;
                int totalwritecount = 0;
                DateTime nTotalTime = DateTime.Now;
                // send seek cmd
                foreach (MappingData v in _data)
                {
                    Blockaddr = v.BlockStartAddress;
                    Console.WriteLine("Block Writing : " + Blockaddr.ToString());
                    // Each block is written at its own start address. A failed seek closes the
                    // file and disconnects right away instead of using the shared failure path
                    // after the loop.
                    if (!this.SendSeekCmd(modbusClient, nfileid, v.BlockStartAddress, _dev_type))
                    {
                        this.SendFileCloseCmd(modbusClient, nfileid, _dev_type);
                        modbusClient.Disconnect();
                        SendUpgradeError("Seek operation failed.");
                        return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                    }
                    List<s19Record> recList = s19rec.Gets19Records(v.BlockStartAddress);
                    int nTotalBytesinblock = 0;
                    // The records for one block are joined and cut into 120-byte chunks. The chunk
                    // index k restarts at 0 for each block.
                    List<byte[]> srcbytelist = PrepareDataBlock(recList, out nTotalBytesinblock);
                    #region "Write content"
                    for (int k = 0; k < srcbytelist.Count; k++)
                    {
                        byte[] requestarr = srcbytelist[k];
                        if (!this.SendWriteCmd(k, modbusClient, nfileid, requestarr, _dev_type))
                        {
                            nRecNum = k;
                            bresult = false;
                            break;
                        }
                        totalwritecount = totalwritecount + requestarr.Length;
                        // The percentage uses the running total over all blocks. For example, 600
                        // of 2400 bytes gives 25%, and a report is sent only when the whole number
                        // rises.
                        long tempPercentage = (totalwritecount * 100L) / nTotalBytes;
                        if (tempPercentage > nPercentage)
                        {
                            String strTempPer = tempPercentage.ToString() + "%";
                            SendUpgradePercentage(strTempPer);
                            nPercentage = tempPercentage;
                        }
                    }
                    // A write failure inside a block also stops the loop over blocks, so no
                    // further seek is sent.
                    if (!bresult)
                    {
                        Console.WriteLine("Error found while writing.. Stop downloading");
                        break;
                    }
                    #endregion
                }
                #region "Send File close."
                //Send close command
                DateTime nEndTime = DateTime.Now;
                //Send Close command.
                this.SendFileCloseCmd(modbusClient, nfileid, _dev_type);
                // The close above has already been sent whatever the outcome, so a failed write
                // still leaves the device file closed.
                if (!bresult)
                {
                    SendUpgradeError("Error found while writing.. Stop downloading");
                    Console.WriteLine("File Write Failed at record number : " + nRecNum.ToString() + " Block Address :" + Blockaddr.ToString());
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                this.SendUpgradeInfo("Firware upgrade success.");

                TimeSpan nTotalDownloadTime = nEndTime - nTotalTime;
                Console.WriteLine("Total Time for Upgrade : " + nTotalDownloadTime.ToString());
                #endregion
                //Sleep for 1 second to give little pause.
                Thread.Sleep(1000);
                #region "Send File attribute commands"
                this.SendUpgradeInfo("File sanity check started");
                //Open the mapping file
                int mapfileid = -1;
                // The attributes go on the mapping file "/<name>.bin/<target name>" rather than on
                // the data file just written, and it is opened with mode 20.
                filename = _filename.Split('.')[0] + ".bin";
                string mapFilePath = "/" + filename + "/" + _filename;
                if (!this.SendFileOpenCmd(modbusClient, mapFilePath, 20, _dev_type, out mapfileid))
                {
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                //Sleep for 500 milliseconds to give little pause.
                Thread.Sleep(500);
                //Set Version
                string _ver = s19header.GetHeaderValue(s19Data.RELEASE_VERSION);
                // The three Set attribute calls run in a fixed order: version, integrity key, then
                // mapping. Each one closes the file itself on failure, so only a disconnect is
                // needed here before returning.
                if (this.SendSetFileAttributeCmd(modbusClient, mapfileid, TFS_FILE_ATTRIBUTES.GFileAttLabel_Version, _ver, _dev_type))
                {
                    log.Info("Set Version attribute is success");
                }
                else
                {
                    log.Error("Set Version attribute is Failed");
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                //Sleep for 500 milliseconds to give little pause.
                Thread.Sleep(500);
                //Set Integrity Key
                string _key = s19header.GetHeaderValue(s19Data.INTEGRITY_KEY);
                if (this.SendSetFileAttributeCmd(modbusClient, mapfileid, TFS_FILE_ATTRIBUTES.GFileAttLabel_IntegrityKey, _key, _dev_type))
                {
                    log.Info("Set Integrity key attribute is success");
                }
                else
                {
                    log.Error("Set Integrity key is Failed");
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                //Sleep for 500 milliseconds to give little pause.
                Thread.Sleep(500);
                //Set Mapping file.
                if (this.SendSetFileAttributeCmd(modbusClient, mapfileid, TFS_FILE_ATTRIBUTES.GFileAttLabel_FileMapping, _mapping, _dev_type))
                {
                    log.Info("Set File Mapping attribute is success");
                }
                else
                {
                    log.Error("Set Set File Mapping attribute is Failed");
                    modbusClient.Disconnect();
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
                //Sleep for 500 milliseconds to give little pause.
                Thread.Sleep(500);
                bool bResult = true;
                //Sanity Check Value.
                int[] _result = null;
                // The sanity read must return a length of 2 with 0x59 in the high byte of the
                // second register. Any other reply, or a failed read, reports an error and makes
                // the method return failure after the file is closed.
                if (this.SendGetFileAttributeCmd(modbusClient, mapfileid, TFS_FILE_ATTRIBUTES.GFileAttLabel_FileSanityCheck, _dev_type, 2, out _result))
                {
                    if (_result[0] == 2)
                    {
                        int tempdata = (_result[1] & 0xFF00) >> 8;
                        if (tempdata == 0x59)
                        {
                            Console.WriteLine("Success Get Attribute");
                            this.SendUpgradeInfo("Sanity Check Success");
                            this.SendUpgradeSuccess();
                        }
                        else
                        {
                            SendUpgradeError("File sanity check failed.");
                            bResult = false;
                        }
                    }
                    else
                    {
                        SendUpgradeError("File sanity check failed.");
                        bResult = false;
                    }
                }
                else
                {
                    SendUpgradeError("File sanity check failed.");
                    bResult = false;
                }
                //Close the file.
                this.SendFileCloseCmd(modbusClient, mapfileid, _dev_type);
                // This disconnect runs for both sanity outcomes, because the failure is only
                // returned after the file has been closed and the connection dropped.
                modbusClient.Disconnect();

                #endregion
                if (!bResult)
                {
                    return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                }
            }
            catch (Exception E)
            {
                //Close the file.
                if (nfileid != -1)
                {
                    // Only the data file id is closed on an exception. The mapping file id, if it
                    // was opened, is not tracked here.
                    SendFileCloseCmd(modbusClient, nfileid, _dev_type);
                    Thread.Sleep(1000);
                }
                if (modbusClient != null)
                {
                    modbusClient.Disconnect();
                }
                SendUpgradeError(E.Message);
                return S19UPGRADE_STATUS.S19UPGRADE_FAILED;
            }

            return S19UPGRADE_STATUS.S19UPGRADE_SUCCESS;
        }
        /// <summary>
        /// Repeats the delete command up to 61 times. Each try waits one second before reading the
        /// reply, and a failed try waits two more seconds, so the retries span about three minutes.
        /// Success needs 0x020A in the first reply register and 9 in the low byte of the second.
        /// </summary>
        bool SendFileDeleteCmd(ModbusClient _client, string _filename, TFS_DEVICE_ADDRESS _dev_addr)
        {
            bool _result = false;
            for (int j = 0; j <= 60; j++)
            {
                int[] fopen_cmd = Commands.TFS_Delete_Cmd(_filename, _dev_addr);
                _client.WriteMultipleRegisters(7999, fopen_cmd);
                Thread.Sleep(1000);
                int[] update_cmd_status = _client.ReadHoldingRegisters(8019, 2);
                if (update_cmd_status[0] == 0x020A && (update_cmd_status[1] & 0xFF) == 9)
                {
                    //Success..
                    log.Info("Exploit.bin is doesn't exists.. Create a new one");
                    _result = true;
                    break;
                }
                else
                {
                    //fail..
                    Console.WriteLine("Trying to delete.. " + j.ToString());
                    Thread.Sleep(2000);
                    continue;
                }
            }
            return _result;
        }

        /// <summary>
        /// Writes the open command, waits one second, and checks that the reply is 0x0208 with
        /// status 0 and a value of 1 in the third register. It then reads a length register at 8021
        /// that must be 1 and takes the file id from 8022; any other length closes the id at 8022.
        /// nFileId stays -1 on every failure.
        /// </summary>
        private bool SendFileOpenCmd(ModbusClient _client, string _filename, byte _mode, TFS_DEVICE_ADDRESS _dev_addr, out int nFileId)
        {
            nFileId = -1;
            bool _result = true;
            int[] fopen_cmd = Commands.TFS_Open_Cmd(_filename, _mode, _dev_addr);
            _client.WriteMultipleRegisters(7999, fopen_cmd);
            //Sleep for 1Sec
            Thread.Sleep(1000);
            int[] readValues = _client.ReadHoldingRegisters(8019, 3);
            if (readValues[0] == 0x0208 && (readValues[1] & 0xFF) == 0x00 && readValues[2] == 0x1)
            {
                readValues = _client.ReadHoldingRegisters(8021, 1);
                if (readValues[0] == 1)
                {
                    readValues = _client.ReadHoldingRegisters(8022, 1);
                    nFileId = readValues[0];
                }
                else
                {
                    log.Error("Missmatch in return length... Stopping downloadig");
                    SendFileCloseCmd(_client, _client.ReadHoldingRegisters(8022, 1)[0], _dev_addr);
                    _result = false;
                }
            }
            else
            {
                log.Error("File opening failed..");
                _result = false;
            }
            return _result;
        }

        /// <summary>
        /// Sends the seek command, waits 50 ms, and then polls for the reply 0x0203, 0. GetResponse
        /// polls up to 300 times at 200 ms intervals.
        /// </summary>
        private bool SendSeekCmd(ModbusClient _client, int _fileid, UInt32 _startaddr, TFS_DEVICE_ADDRESS _dev_addr)
        {
            bool _result = true;
            //prepare seek data
            int[] seek_data = Commands.TFS_Seek_Cmd((UInt32)_fileid, _startaddr, _dev_addr);
            _client.WriteMultipleRegisters(7999, seek_data);

            //Sleep for 50 millis
            {
                int[] expectedValues = new int[] { 0x0203, 0x00 };
                System.Threading.Thread.Sleep(50);
                if (!GetResponse(_client, _dev_addr, 2, expectedValues, 200, 300))
                {
                    _result = false;
                }
            }
            return _result;
        }
        /// <summary>
        /// Writes one chunk, waits 16 ms for IFE or 25 ms for any other type, and then polls for
        /// the acknowledgement 0x0209, 0 under the same limits as a seek.
        /// </summary>
        private bool SendWriteCmd(int _recno, ModbusClient _client, int _fileid, byte[] _databytes, TFS_DEVICE_ADDRESS _dev_addr)
        {
            bool _result = true;
            //Upgrade s19 file to the device.
            int[] write_data = Commands.TFS_Write_Cmd((UInt32)_fileid, _databytes, _dev_addr);
            _client.WriteMultipleRegisters(7999, write_data);
            //Sleep for 15 to 25 millis
            if (_dev_addr == TFS_DEVICE_ADDRESS.IFE)
            {
                System.Threading.Thread.Sleep(16);
            }
            else
            {
                System.Threading.Thread.Sleep(25);
            }

            {
                int[] expectedValues = new int[] { 0x0209, 0x00 };
                if (!GetResponse(_client, _dev_addr, 2, expectedValues, 200, 300))
                {
                    _result = false;
                }
            }
            return _result;
        }
        /// <summary>
        /// Waits one second after the close command and then checks that the reply is 0x0201, 0. A
        /// failure is only logged and returned; callers on the error paths ignore the return value.
        /// </summary>
        private bool SendFileCloseCmd(ModbusClient _client, int _fileid, TFS_DEVICE_ADDRESS _dev_addr)
        {
            bool result = true;
            //Send Close command.
            int[] _close_cmd = Commands.TFS_Close_Cmd((UInt32)_fileid, _dev_addr);
            _client.WriteMultipleRegisters(7999, _close_cmd);
            //Sleep for 1 sec
            Thread.Sleep(1000);
            int[] _result = _client.ReadHoldingRegisters(7999, 10);
            _result = _client.ReadHoldingRegisters(8019, 2);
            if (_result[0] == 0x0201 && _result[1] == 0x00)
            {
                log.Info("File closing successful");
            }
            else
            {
                log.Error("File closing failed..");
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Success needs 0x020C in the first reply register and 0 in the low byte of the second. On
        /// failure this method closes the file itself, so callers must not close it again.
        /// </summary>
        bool SendSetFileAttributeCmd(ModbusClient _client, int _fileid, TFS_FILE_ATTRIBUTES _attr, string _value, TFS_DEVICE_ADDRESS _dev_addr)
        {
            bool result = true;
            int[] write_cmd = Commands.TFS_Set_Attrib_Cmd((UInt32)_fileid, _dev_addr, _attr, _value);
            _client.WriteMultipleRegisters(7999, write_cmd);
            //Sleep for 1Sec
            Thread.Sleep(1000);
            int[] result_cmd = _client.ReadHoldingRegisters(8019, 2);
            if (result_cmd[0] != 0x020c || (result_cmd[1] & 0xFF) != 0x00)
            {
                log.Error("Set attribute cmd failed..");
                SendFileCloseCmd(_client, _fileid, _dev_addr);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Polls the reply until it shows 0x0207 with status 0, then copies the length register and
        /// the data registers into _result. The first element of _result is the byte length. While
        /// the whole second register equals 3, the method waits one second and polls again, up to 60
        /// polls in all. Any other reply returns false and leaves _result null.
        /// </summary>
        private bool SendGetFileAttributeCmd(ModbusClient _client, int _fileid, TFS_FILE_ATTRIBUTES _attr, TFS_DEVICE_ADDRESS _dev_addr, int _nRegCount, out int[] _result)
        {
            bool bResult = false;
            _result = null;
            int[] write_cmd = Commands.TFS_Get_Attrib_Cmd((UInt32)_fileid, _dev_addr, _attr);
            _client.WriteMultipleRegisters(7999, write_cmd);
            int counter = 1;
            while (counter <= 60)
            {
                int[] result_cmd = _client.ReadHoldingRegisters(8019, 2);
                int _cmd1 = result_cmd[0];
                int _status = result_cmd[1] & 0xFF;
                if (_cmd1 == 0x0207 && _status == 0x00)
                {
                    result_cmd = _client.ReadHoldingRegisters(8021, 1);
                    int nCount = result_cmd[0];
                    // The count includes the length register itself. For example, a length of 5
                    // bytes needs 3 data registers, so 4 are read; a length of 6 also needs 3 data
                    // registers, so 4 are read.
                    if (nCount % 2 != 0)
                    {
                        nCount = nCount / 2 + 2;
                    }
                    else
                    {
                        nCount = nCount / 2 + 1;
                    }
                    result_cmd = _client.ReadHoldingRegisters(8021, nCount);
                    _result = new int[nCount];
                    for (int k = 0; k < nCount; k++)
                    {
                        _result[k] = result_cmd[k];
                    }
                    bResult = true;
                    break;
                }
                else
                {
                    if (result_cmd[1] == 3)
                    {
                        System.Threading.Thread.Sleep(1000);
                        counter++;
                        continue;
                    }
                    else
                    {
                        bResult = false;
                        break;
                    }
                }
            }
            return bResult;
        }
        /// <summary>
        /// Parses a mapping string of comma-separated pairs of hexadecimal numbers joined by "/".
        /// For example, "1000/200,3000/80" gives MappingData(0x1000, 0x200) and MappingData(0x3000,
        /// 0x80). Pairs with an empty side are skipped.
        /// </summary>
        private bool GetAddressMapping(string mapping, out List<MappingData> _data)
        {
            _data = new List<MappingData>();
            if (mapping == string.Empty)
            {
                return false;
            }
            string[] _datas = mapping.Split(',');
            if (_datas.Length == 0)
            {
                return false;
            }
            foreach (string _str in _datas)
            {
                string[] _s = _str.Split('/');
                if (_s[0] != string.Empty && _s[1] != string.Empty)
                {
                    // Convert.ToUInt32 with base 16 throws on text that is not hexadecimal. The
                    // exception reaches upgradefw_s19's catch, which reports the message and fails
                    // the upload.
                    UInt32 _startaddr = Convert.ToUInt32(_s[0], 16);
                    UInt32 _size = Convert.ToUInt32(_s[1], 16);
                    MappingData m = new MappingData(_startaddr, _size);
                    _data.Add(m);
                }
            }
            return true;
        }

        /// <summary>
        /// Joins the data of all records in order into one byte list and cuts it into chunks of 120
        /// bytes, with a shorter last chunk. nTotalBytes returns the joined length.
        /// </summary>
        private List<byte[]> PrepareDataBlock(List<s19Record> _recs, out int nTotalBytes)
        {
            nTotalBytes = 0;
            List<byte[]> _ret = new List<byte[]>();
            try
            {
                List<byte> srclist = new List<byte>();
                foreach (s19Record d in _recs)
                {
                    for (int k = 0; k < d.Data.Length; k++)
                    {
                        srclist.Add(d.Data[k]);
                    }
                }
                nTotalBytes = srclist.Count;
                
                int datalength = 120;
                // Fewer than 120 bytes go out as a single short chunk. An empty record list
                // therefore gives one empty chunk, not an empty list.
                if (srclist.Count < datalength)
                {
                    _ret.Add(srclist.ToArray());
                }
                else
                {
                    int nByteWriteCounter = 0;
                    int nBytesCounter = 1;
                    int nNextByteCount = nBytesCounter * datalength;
                    byte[] ar = new byte[datalength];
                    for (int k1 = 0; k1 < srclist.Count; k1++)
                    {
                        ar[nByteWriteCounter] = srclist[k1];
                        nByteWriteCounter++;
                        // A chunk is complete after bytes 119, 239, 359 and so on. For 250 bytes,
                        // two full chunks are added here and 10 bytes remain in ar.
                        if (k1 == nNextByteCount - 1)
                        {
                            nByteWriteCounter = 0;
                            nBytesCounter++;
                            nNextByteCount = nBytesCounter * datalength;
                            _ret.Add(ar);
                            ar = new byte[datalength];
                        }
                    }
                    // The partly filled buffer is copied into an array of exact length. For 240
                    // bytes the counter is back at 0, so no extra chunk is added.
                    if (nByteWriteCounter > 0)
                    {
                        byte[] ar1 = new byte[nByteWriteCounter];
                        for (int k3 = 0; k3 < nByteWriteCounter; k3++)
                        {
                            ar1[k3] = ar[k3];
                        }
                        _ret.Add(ar1);
                    }
                }
            }
            catch (Exception E)
            {
                throw E;
            }
            return _ret;
        }
        /// <summary>
        /// Reads the reply registers until they match the expected values or the poll count is used
        /// up. The delay value goes straight to Thread.Sleep, so it is in milliseconds. A low byte
        /// of 22 in the second register is also accepted as success.
        /// </summary>
        bool GetResponse(ModbusClient _client, TFS_DEVICE_ADDRESS _devtype, int _nRegCount, int[] _values, int _delayinms, int _countermax)
        {
            int nCounter = 1;

            bool bResult = false;
            while (nCounter <= _countermax)
            {
                bResult = false;
                int[] result_cmd = _client.ReadHoldingRegisters(8019, _nRegCount);
                if (_values.SequenceEqual(result_cmd))
                {
                    bResult = true;
                    break;
                }
                else if (bResult == false && _nRegCount >= 2)
                {
                    // The low byte of 22 is checked before the busy value. Any reply whose second
                    // register ends in that byte stops polling with success, whatever the first
                    // register holds.
                    int nonetosend = result_cmd[1] & 0xFF;
                    if (nonetosend == 22)
                    {
                        bResult = true;
                        break;
                    }
                    // A busy value of 3 and any other mismatch both wait the same delay and use up
                    // one poll. With 200 and 300, the wait lasts at most about a minute plus read
                    // time.
                    if (result_cmd[1] == 3)
                    {
                        //Counter increment.
                        nCounter = nCounter + 1;
                        Thread.Sleep(_delayinms);
                        continue;
                    }
                }
                System.Threading.Thread.Sleep(_delayinms);
                nCounter = nCounter + 1;

            }
            return bResult;
        }

        /// <summary>
        /// Progress reports carry the CONTINUE status and a text such as "48%". Each report is
        /// passed to s19Util.RaiseEventOnUIThread as the only argument.
        /// </summary>
        void SendUpgradePercentage(String _perc)
        {
            if (mstat != null)
            {
                S19UpgradeStatus stat = new S19UpgradeStatus();
                stat.IPAddress = mIpAddress;
                stat.Port = mPort;
                stat.SlaveId = mSlaveId;
                stat.UpgradeStatus = S19UPGRADE_STATUS.S19UPGRADE_CONTINUE;
                stat.s19FileName = ms19file;
                stat.PercentageCompleted = _perc;
                s19Util.RaiseEventOnUIThread(mstat, new object[] { stat });
            }
        }
        /// <summary>
        /// Raised once for a complete CMS write, or once after the S19 sanity check passes, with an
        /// empty percentage field.
        /// </summary>
        void SendUpgradeSuccess()
        {
            if (mstat != null)
            {
                S19UpgradeStatus stat = new S19UpgradeStatus();
                stat.IPAddress = mIpAddress;
                stat.Port = mPort;
                stat.SlaveId = mSlaveId;
                stat.UpgradeStatus = S19UPGRADE_STATUS.S19UPGRADE_SUCCESS;
                stat.s19FileName = ms19file;
                stat.PercentageCompleted = "";
                s19Util.RaiseEventOnUIThread(mstat, new object[] { stat });
            }
        }
        /// <summary>
        /// Raised for each failure. It does not stop anything, so one upload can send several error
        /// events before it returns.
        /// </summary>
        void SendUpgradeError(string _errmsg)
        {
            if (mstat != null)
            {
                S19UpgradeStatus stat = new S19UpgradeStatus();
                stat.IPAddress = mIpAddress;
                stat.Port = mPort;
                stat.SlaveId = mSlaveId;
                stat.UpgradeStatus = S19UPGRADE_STATUS.S19UPGRADE_FAILED;
                stat.s19FileName = ms19file;
                stat.ErrorMessage = _errmsg;
                s19Util.RaiseEventOnUIThread(mstat, new object[] { stat });
            }
        }
        /// <summary>
        /// Info messages use the ErrorMessage field with the INFO status, so subscribers tell
        /// errors and info apart by UpgradeStatus.
        /// </summary>
        void SendUpgradeInfo(string _msg)
        {
            if (mstat != null)
            {
                S19UpgradeStatus stat = new S19UpgradeStatus();
                stat.IPAddress = mIpAddress;
                stat.Port = mPort;
                stat.SlaveId = mSlaveId;
                stat.UpgradeStatus = S19UPGRADE_STATUS.S19UPGRADE_INFO;
                stat.s19FileName = ms19file;
                stat.ErrorMessage = _msg;
                s19Util.RaiseEventOnUIThread(mstat, new object[] { stat });
            }
        }

        /// <summary>
        /// Cuts a byte array into chunks of blockno bytes, with a shorter last chunk. Unlike
        /// PrepareDataBlock, an empty array gives an empty list.
        /// </summary>
        List<byte[]> PrepareCMSRequestBlock(byte[] _srcarr, int blockno)
        {
            List<byte[]> result = new List<byte[]>();
            int srcIndex = 0;
            int Val = 0;
            // This is a rounded-up division. For example, 240 bytes with blockno 120 gives 2
            // chunks, and 241 bytes gives 3, the last holding 1 byte.
            if (_srcarr.Length % blockno == 0)
            {
                Val = _srcarr.Length / blockno;
            }
            else
            {
                Val = _srcarr.Length / blockno + 1;
            }

            for (int k = 0; k < Val; k++)
            {
                List<byte> ar = new List<byte>();
                // Once srcIndex reaches the end, the inner loop adds nothing, so only the last
                // chunk can be shorter than blockno.
                for (int j = 0; j < blockno; j++)
                {
                    if (srcIndex < _srcarr.Length)
                    {
                        ar.Add(_srcarr[srcIndex]);
                        srcIndex++;
                    }
                }
                result.Add(ar.ToArray());
            }
            return result;
        }

    }
}
