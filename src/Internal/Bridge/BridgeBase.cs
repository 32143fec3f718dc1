using System;
using RennoVex.Internal.FirmwareUpdate;

namespace RennoVex.Internal.Bridge
{
    /// <summary>
    /// The one way in from native code: platform code builds updates with BridgeUpdateFactory and hands them
    /// to Dispatch, which passes them on to the high level bridge (SytavanBridgeBehaviour).
    /// </summary>
    public class BridgeBase : IBridgeBase
    {
        private static readonly BridgeBase _instance = new BridgeBase();

        private IHighLevelBridge _highLevelBridge;
        private IFirmwareUpdateBridge _firmwareUpdateBridge;

        public static BridgeBase Instance
        {
            get { return _instance; }
        }

        internal IFirmwareUpdateBridge FirmwareUpdateBridge
        {
            get
            {
                if (_firmwareUpdateBridge == null)
                {
                    var type = Type.GetType("RennoVex.Platform.FirmwareUpdateBridge, Assembly-CSharp-firstpass");
                    _firmwareUpdateBridge = (IFirmwareUpdateBridge)Activator.CreateInstance(type);
                }
                return _firmwareUpdateBridge;
            }
        }

        public void SetHighLevelBridge(IHighLevelBridge bridge)
        {
            _highLevelBridge = bridge;
        }

        public void Dispatch(IBridgeUpdate update)
        {
            _highLevelBridge.ReceiveBridgeUpdate(update);
        }
    }
}
