/*
 * Scales the first byte of an Ok reply to the range 0 to 1; for example, 128 gives about 0.502.
 * Otherwise the value stays 0.
 */
namespace RennoVex.Responses
{
    public class AddExperienceResponse : DeviceResponse
    {
        public AddExperienceResponse(byte responseCode, byte[] data) : base(responseCode, data)
        {
            if (CanParse(data, 1))
            {
                CurrentXpPercentage = data[0] / (float)byte.MaxValue;
            }
        }

        public float CurrentXpPercentage { get; private set; }
    }
}
