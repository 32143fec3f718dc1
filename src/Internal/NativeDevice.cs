/*
 * Abstract base for a native device. It keeps a fixed identifier and a name that only this
 * assembly can set, and it reads the serial number anew from GetSerialNumber each time. Subclasses
 * supply connect, disconnect, write and sleep.
 */
using RennoVex.Utils;

namespace RennoVex.Internal
{

    public abstract class NativeDevice : ISleepable
    {

        private readonly string _identifier;

        public string Name { get; internal set; }
        public string Identifier { get { return _identifier; } }
        public string SerialNumber { get { return GetSerialNumber(); } }

        public abstract void Sleep(SleepType type = SleepType.Normal);
        public abstract void WriteToNativeDevice(byte[] data);

        public abstract void Connect();
        public abstract void Disconnect();

        protected abstract string GetSerialNumber();

        public NativeDevice(string identifier)
        {
            _identifier = identifier;
        }
    }
}
