using System;
using RennoVex.Utils;

namespace RennoVex.AsyncMessages
{
    public class OvmRuntimeExceptionMessage : AsyncMessage
    {
        public OvmRuntimeExceptionMessage(byte[] data) : base(data)
        {
            DLog.Error(@"
   #######  ##     ##    ###    ##
  ##     ## ##     ##   ## ##   ##
  ##     ## ##     ##  ##   ##  ##
  ##     ## ##     ## ##     ## ##
  ##     ##  ##   ##  ######### ##
  ##     ##   ## ##   ##     ## ##
   #######     ###    ##     ## ######## " +
           "\nVM Runtime Exception Code: 0x" + BitConverter.ToString(data));
        }

        public override byte CommandId
        {
            get { return (byte)AsyncId.OvmErrorNotification; }
        }
    }
}
