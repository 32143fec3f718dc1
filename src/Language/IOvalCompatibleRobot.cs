namespace RennoVex.Language
{
    /// <summary>
    /// A robot that can run OVAL programs: it can be driven, acks its radio writes and owns an OvalControl.
    /// </summary>
    public interface IOvalCompatibleRobot : IRobot, IRadioAckNotifier, IOvalControlManager
    {
    }
}
