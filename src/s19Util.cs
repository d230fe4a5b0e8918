/*
 * The status report handed to every SetCallback subscriber, and the helper that raises it on the
 * subscriber's own thread where that subscriber is a form or control.
 */
using System;
using System.ComponentModel;

namespace fwupgrade
{
    public class S19UpgradeStatus
    {
        public string IPAddress;
        public uint Port;
        public byte SlaveId;
        public S19UPGRADE_STATUS UpgradeStatus;
        public string s19FileName;
        public string PercentageCompleted;
        public string ErrorMessage;
    }

    public static class s19Util
    {
        /// <summary>
        /// Calls each subscriber of the combined delegate with args, through the target's Invoke
        /// where the target is an ISynchronizeInvoke that requires it.
        /// </summary>
        public static void RaiseEventOnUIThread(Delegate theEvent, object[] args)
        {
            foreach (Delegate d in theEvent.GetInvocationList())
            {
                ISynchronizeInvoke syncer = d.Target as ISynchronizeInvoke;
                if (syncer != null && syncer.InvokeRequired)
                {
                    syncer.Invoke(d, args);
                }
                else
                {
                    d.DynamicInvoke(args);
                }
            }
        }
    }
}
