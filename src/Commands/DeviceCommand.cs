/*
 * Abstract base for outgoing device commands that adds two flags, RequestsResponse and
 * ResetsTimeout; both start true and can be changed by callers.
 */
namespace RennoVex.Commands
{
    public abstract class DeviceCommand : DeviceMessage
    {
        #region Constructors

        protected DeviceCommand() {}
        protected DeviceCommand(byte[] data) : base(data) {}

        #endregion

        #region Properties

        private bool _requestsResponse = true;
        public bool RequestsResponse
        {
            get { return _requestsResponse; }
            set { _requestsResponse = value; }
        }

        private bool _resetsTimeout = true;
        public bool ResetsTimeout
        {
            get { return _resetsTimeout; }
            set { _resetsTimeout = value; }
        }

        #endregion
    }
}
