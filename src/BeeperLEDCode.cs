namespace NGScannerCommunication
{
    /// <summary>
    /// Beeper and LED action codes; ControlBeeperLED sends a code as its number.
    /// </summary>
    public enum BeeperLEDCode
    {
    }
}
